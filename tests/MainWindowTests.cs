/*
 * Tests MainForm's jobs by calling its own mouse, key, timer and menu handlers by name on a window
 * opened the way Main opens it. Track files come from TrackFiles.Write, and a few files are
 * written to fail or to be out of range. Results are read from the chart's traces, the timeline's
 * rows and the form's fields, such as currentTime, timeScale, view and state. Dialogs are answered
 * in WithDialogs callbacks, and each test hides its window at the end. One test drives
 * ChartRenderer alone to compare a step-by-step scrolled strip with a full redraw.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Xunit;

/// <summary>
/// The main window's jobs, driven through its own handlers on a window opened as Main opens it.
/// </summary>
public class MainWindowTests
{
    /// <summary>
    /// Builds mouse arguments for a single click, with an optional wheel delta.
    /// </summary>
    static MouseEventArgs Mouse(MouseButtons button, int x, int y, int delta = 0)
    {
        return new MouseEventArgs(button, 1, x, y, delta);
    }

    static RaceChartView Chart(MainForm form)
    {
        return TrackFiles.Field<RaceChartView>(form, "chartView");
    }

    static ItemListPanel Timeline(MainForm form)
    {
        return TrackFiles.Field<ItemListPanel>(form, "timeline");
    }

    /// <summary>
    /// Presses the mouse in the middle of one of a timeline row's areas.
    /// </summary>
    static void PressRow(CounterPanel row, string area, string handler = "Panel_MouseDown")
    {
        // The area's name is that of a Rectangle field on the row, and the press goes to its
        // centre.
        Rectangle box = TrackFiles.Field<Rectangle>(row, area);
        TrackFiles.Call(row, handler, row, Mouse(MouseButtons.Left, box.X + box.Width / 2, box.Y + box.Height / 2));
        // Pumping the message queue lets whatever the handler posted run before the test checks
        // the result.
        TrackFiles.Pump();
    }

    [Fact]
    public void OpenReportsFilesThatFailOrLieTooFar()
    {
        string first = TrackFiles.Write(2), second = TrackFiles.Write(3);
        // The far file comes from Write with other arguments, and the bad file has a header and a
        // [data] section but a row that is not track data.
        string far = TrackFiles.Write(2, 48, 10), bad = TrackFiles.Save(new[] { "#TID=BAD", "[data]", "not,a,track" });
        MainForm form = null;
        // Every dialog is closed at once, and seen collects what the dialogs showed.
        var seen = TrackFiles.WithDialogs(() => form = TrackFiles.Open(first, second, far, bad), dialog => dialog.Close());
        Assert.Equal(2, Chart(form).Plot.traces.Count);
        Assert.Equal(2, Timeline(form).itemCount);
        // Both failures are reported in one dialog that names each file, and only the two good
        // files become tracks.
        Assert.Single(seen);
        Assert.Contains(System.IO.Path.GetFileName(far), seen[0]);
        Assert.Contains(System.IO.Path.GetFileName(bad), seen[0]);
        form.Hide();
    }

    [Fact]
    public void RowCrossRemovesOneTrackAndUnloadRemovesAll()
    {
        MainForm form = TrackFiles.Open(TrackFiles.Write(2), TrackFiles.Write(3));
        // The cross reacts to a double-click, so its double-click handler is called; it removes
        // only the first track.
        PressRow(Timeline(form).items[0], "crossButton", "Panel_MouseDoubleClick");
        Assert.Single(Chart(form).Plot.traces);
        // The three-lap track remains; Splits holds one more entry than its lap count, giving 4 −
        // 1 = 3.
        Assert.Equal(3, Chart(form).Plot.traces[0].Splits.Laps.Count - 1);
        Assert.Equal(1, Timeline(form).itemCount);
        // Unload clears every trace and every timeline row.
        TrackFiles.Click(form, "unloadMenuItem");
        Assert.Empty(Chart(form).Plot.traces);
        Assert.Equal(0, Timeline(form).itemCount);
        form.Hide();
    }

    [Fact]
    public void MapPansZoomsAndFollowsTheOverview()
    {
        MainForm form = TrackFiles.Open(TrackFiles.Write(2));
        // The map's cells hold the track's runs of points, the last run up to its last point.
        TrackLog track = Chart(form).Plot.traces[0];
        Assert.Contains(TrackFiles.Field<System.Collections.Generic.List<TimeColumn>>(Chart(form).Plot, "columns").SelectMany(c => c.Rows),
            row => row.Lanes[0].Points.Any(run => run.Y == track.Points.Count - 1));
        FrameEntry start = TrackFiles.Field<FrameEntry>(form, "view");
        // Four wheel notches outward (delta −120 each) add 2 to the view's Scale.
        for (int i = 0; i < 4; i++)
        {
            TrackFiles.Call(form, "mapPictureBox_MouseWheel", null, Mouse(MouseButtons.None, 10, 10, -120));
        }
        Assert.Equal(start.Scale + 2, TrackFiles.Field<FrameEntry>(form, "view").Scale);
        // Move, press, drag 10 pixels left and release make one pan.
        TrackFiles.Call(form, "mapPictureBox_MouseMove", null, Mouse(MouseButtons.None, 100, 100));
        TrackFiles.Call(form, "mapPictureBox_MouseDown", null, Mouse(MouseButtons.Left, 100, 100));
        TrackFiles.Call(form, "mapPictureBox_MouseMove", null, Mouse(MouseButtons.Left, 90, 100));
        TrackFiles.Call(form, "mapPictureBox_MouseUp", null, Mouse(MouseButtons.Left, 90, 100));
        FrameEntry panned = TrackFiles.Field<FrameEntry>(form, "view");
        // Dragging 10 pixels left moves the centre right by 10 × Scale in map units.
        Assert.Equal(start.Center.X + 10 * panned.Scale, panned.Center.X, 6);
        TrackFiles.Call(form, "MapKeyDown", null, new KeyEventArgs(Keys.Up));
        // The Up key moves the centre up by one Scale.
        Assert.Equal(panned.Center.Y - panned.Scale, TrackFiles.Field<FrameEntry>(form, "view").Center.Y, 6);
        // A press on the overview recentres the map on that spot, away from the panned centre.
        TrackFiles.Call(form, "overviewPictureBox_MouseDown", null, Mouse(MouseButtons.Left, 5, 5));
        Assert.NotEqual(panned.Center.X, TrackFiles.Field<FrameEntry>(form, "view").Center.X);
        // The map menu item hides the map, and a double-click on the timing strip shows it again.
        TrackFiles.Click(form, "mapMenuItem");
        Assert.False(TrackFiles.Field<bool>(form, "mapVisible"));
        TrackFiles.Call(form, "timingPictureBox_MouseDoubleClick", null, Mouse(MouseButtons.Left, 5, 50));
        Assert.True(TrackFiles.Field<bool>(form, "mapVisible"));
        ChartRenderer strip = TrackFiles.Field<ChartRenderer>(Chart(form), "chartRenderer");
        // After the auto-scale and smoothing items are toggled, the strip shows neither speed nor
        // angle; the high-contrast item turns on G-force.
        TrackFiles.Click(form, "autoScaleMenuItem");
        TrackFiles.Click(form, "smoothingMenuItem");
        Assert.False(strip.ShowSpeed || strip.ShowAngle);
        TrackFiles.Click(form, "highContrastMenuItem");
        Assert.True(strip.ShowGForce);
        form.Hide();
    }

    [Fact]
    public void TimingStripScrollsZoomsAndShiftsATrack()
    {
        // The second track is written with extra arguments, including 800, and is the one dragged
        // later.
        MainForm form = TrackFiles.Open(TrackFiles.Write(2), TrackFiles.Write(3, 50, 20, 800));
        RaceChartView chart = Chart(form);
        // One notch outward on the timing strip sets timeScale to 2.
        TrackFiles.Call(form, "timingPictureBox_MouseWheel", null, Mouse(MouseButtons.None, 10, 50, -120));
        int scale = TrackFiles.Field<int>(form, "timeScale");
        Assert.Equal(2, scale);
        // A 50-pixel drag to the left at scale 2 moves the time by 50 × 2 = 100.
        TrackFiles.Call(form, "timingPictureBox_MouseDown", null, Mouse(MouseButtons.Left, 300, 150));
        TrackFiles.Call(form, "timingPictureBox_MouseMove", null, Mouse(MouseButtons.Left, 250, 150));
        TrackFiles.Call(form, "timingPictureBox_MouseUp", null, Mouse(MouseButtons.Left, 250, 150));
        Assert.Equal(50 * scale, TrackFiles.Field<int>(form, "currentTime"));
        int height = TrackFiles.Field<int>(form, "timingPanelHeight");
        // A press at the strip's top edge (y 5) drags the border; moving to y −30 makes the panel
        // 30 pixels taller.
        TrackFiles.Call(form, "timingPictureBox_MouseDown", null, Mouse(MouseButtons.Left, 300, 5));
        TrackFiles.Call(form, "timingPictureBox_MouseMove", null, Mouse(MouseButtons.Left, 300, -30));
        TrackFiles.Call(form, "timingPictureBox_MouseUp", null, Mouse(MouseButtons.Left, 300, -30));
        Assert.Equal(height + 30, TrackFiles.Field<int>(form, "timingPanelHeight"));
        // The second track's line on the strip is dragged left, which delays it.
        TrackFiles.Settle();
        // The first pixel whose hit test gives track index 1 lies on the second track's line.
        Point line = Enumerable.Range(0, 400).SelectMany(y => Enumerable.Range(0, 800).Select(x => new Point(x, y)))
            .First(p => chart.HitTestSample(p) == 1);
        TrackFiles.Call(form, "timingPictureBox_MouseDown", null, Mouse(MouseButtons.Left, line.X, line.Y));
        TrackFiles.Call(form, "timingPictureBox_MouseMove", null, Mouse(MouseButtons.Left, line.X - 10, line.Y));
        TrackFiles.Call(form, "timingPictureBox_MouseUp", null, Mouse(MouseButtons.Left, line.X - 10, line.Y));
        // Ten pixels at scale 2 gives an offset of 20, held on both the trace and its timeline
        // row.
        Assert.Equal(10 * scale, chart.Plot.traces[1].Offset);
        Assert.Equal(10 * scale, Timeline(form).items[1].Rate);
        // The strip's right-click menu is a ContextMenu, whose Show holds Mono's thread until it
        // closes, so its items' handlers are called as its right-click would reach them.
        TrackFiles.Call(form, "ResetTrackOffset", null, EventArgs.Empty);
        Assert.Equal(0, chart.Plot.traces[1].Offset);
        // After HideTrack, the second row is in its expanded state.
        TrackFiles.Call(form, "HideTrack", null, EventArgs.Empty);
        Assert.True(Timeline(form).items[1].Expanded);
        form.Hide();
        // A track shorter than the strip: a step in at the finest scale keeps it at 1, and a step
        // out is taken back.
        form = TrackFiles.Open(TrackFiles.Write(1, 50, 20, 300));
        TrackFiles.Settle();
        // A step in (delta +120) at scale 1 leaves the scale at 1.
        TrackFiles.Call(form, "timingPictureBox_MouseWheel", null, Mouse(MouseButtons.None, 10, 50, 120));
        Assert.Equal(1, TrackFiles.Field<int>(form, "timeScale"));
        // The step out is taken back, so the scale stays at 1.
        TrackFiles.Call(form, "timingPictureBox_MouseWheel", null, Mouse(MouseButtons.None, 10, 50, -120));
        Assert.Equal(1, TrackFiles.Field<int>(form, "timeScale"));
        form.Hide();
    }

    [Fact]
    public void StripScrolledInStepsMatchesItsFullRedraw()
    {
        // The strip is tested without a window: the track is loaded, drawn at 2 samples a pixel on
        // a 400 × 300 view, then scrolled.
        TrackLog track = new TrackLog();
        Assert.True(track.LoadFile(TrackFiles.Write(2)));
        ChartRenderer strip = new ChartRenderer();
        strip.AddSeries(track);
        strip.MaxTime = track.Points.Count;
        strip.SamplesPerPixel = 2;
        strip.SetViewSize(400, 300);
        // The first draw, centred on sample 1000, is a full one that later steps build on.
        strip.RenderChart(1000);
        // Steps of three samples move the image by whole columns of two.
        for (int center = 1003; center <= 1099; center += 3)
        {
            strip.RenderChart(center);
        }
        // The scrolled image is cloned before the full redraw, which may reuse the bitmap.
        Bitmap scrolled = (Bitmap)strip.RenderChart(1100).Clone();
        // NeedsRedraw makes the next render draw everything instead of scrolling.
        strip.NeedsRedraw = true;
        Bitmap full = strip.RenderChart(1100);
        // Of the 120,000 pixels, at most 40 may differ between the scrolled and the full image.
        int differ = Enumerable.Range(0, 400 * 300).Count(i => scrolled.GetPixel(i % 400, i / 400) != full.GetPixel(i % 400, i / 400));
        Assert.InRange(differ, 0, 40);
        // A new size is drawn in full at that size.
        strip.SetViewSize(500, 300);
        Assert.Equal(500, strip.RenderChart(1100).Width);
    }

    [Fact]
    public void PlaybackMovesTimeAndTheRowsFollow()
    {
        MainForm form = TrackFiles.Open(TrackFiles.Write(2));
        CounterPanel row = Timeline(form).items[0];
        PlaybackTimer playback = TrackFiles.Field<PlaybackTimer>(form, "playback");
        // Fast-forward starts playback; twelve ticks about 70 ms apart let about 840 ms of play go
        // by.
        TrackFiles.Click(form, "fastForwardButton");
        Assert.Equal(SessionState.Playing, TrackFiles.Field<PlaybackState>(form, "state").Timeline);
        for (int tick = 0; tick < 12; tick++)
        {
            System.Threading.Thread.Sleep(70);
            TrackFiles.Call(form, "refreshTimer_Tick", null, EventArgs.Empty);
        }
        int position = playback.GetPosition();
        Assert.True(position > 0);
        Assert.Equal(position, TrackFiles.Field<int>(form, "currentTime"));
        // The row's speed follows the trace's speed at the playback position, compared as whole
        // numbers.
        Assert.Equal((int)Chart(form).Plot.traces[0].GetSpeed(position), (int)row.Speed);
        TrackFiles.Click(form, "playButton");
        Assert.Equal(SessionState.Idle, TrackFiles.Field<PlaybackState>(form, "state").Timeline);
        TrackBar slider = TrackFiles.Field<TrackBar>(form, "timeTrackBar");
        // Moving the slider and calling its Scroll handler seeks playback to 1000.
        slider.Value = 1000;
        TrackFiles.Call(form, "timeTrackBar_Scroll", null, EventArgs.Empty);
        Assert.Equal(1000, playback.GetPosition());
        Assert.Equal("1", row.PrimaryText);
        // Rewound past the start, playback goes on from the end.
        slider.Value = 5;
        TrackFiles.Call(form, "timeTrackBar_Scroll", null, EventArgs.Empty);
        TrackFiles.Click(form, "fastBackwardButton");
        for (int tick = 0; tick < 20; tick++)
        {
            System.Threading.Thread.Sleep(70);
            TrackFiles.Call(form, "refreshTimer_Tick", null, EventArgs.Empty);
        }
        Assert.InRange(playback.GetPosition(), playback.GetDuration() - 30, playback.GetDuration() - 3);
        form.Hide();
    }

    [Fact]
    public void RowsSelectHideAndSwitchTimeMode()
    {
        MainForm form = TrackFiles.Open(TrackFiles.Write(2), TrackFiles.Write(3));
        ItemListPanel timeline = Timeline(form);
        // A press on the second row's run area makes it the active track.
        PressRow(timeline.items[1], "runButton");
        Assert.Equal(1, TrackFiles.Field<int>(form, "activeTrack"));
        Assert.True(timeline.items[1].IsRunning);
        // The size area toggles the row between expanded and collapsed, and the finish line stays
        // set.
        PressRow(timeline.items[0], "sizeButton");
        Assert.True(timeline.items[0].Expanded);
        Assert.True(Chart(form).Plot.traces[0].HasFinish);
        PressRow(timeline.items[0], "sizeButton");
        Assert.False(timeline.items[0].Expanded);
        bool split = TrackFiles.Field<bool>(form, "showSplitTimes");
        // A press on the status area flips showSplitTimes.
        PressRow(timeline.items[1], "statusArea");
        Assert.NotEqual(split, TrackFiles.Field<bool>(form, "showSplitTimes"));
        form.Hide();
    }

    [Fact]
    public void RowMenuReachesReportOffsetMarkersAndSave()
    {
        MainForm form = TrackFiles.Open(TrackFiles.Write(2));
        CounterPanel row = Timeline(form).items[0];
        // Item 3 of the row's menu opens the report, and the row is not asked to pause.
        TrackFiles.RowMenu(row, 3);
        DocumentViewerForm report = Application.OpenForms.OfType<DocumentViewerForm>().Last();
        Assert.NotNull(report.PageImage);
        Assert.NotEmpty(report.Editor.Text);
        Assert.False(row.PauseRequested);
        report.Close();
        // The offset is set on both the trace and the row before item 4 resets it to 0.
        Chart(form).Plot.traces[0].Offset = 25;
        row.SetRate(25);
        TrackFiles.RowMenu(row, 4);
        Assert.Equal(0, Chart(form).Plot.traces[0].Offset);
        // Item 7 opens exactly one dialog, which is closed.
        var seen = TrackFiles.WithDialogs(() => TrackFiles.RowMenu(row, 7), dialog => dialog.Close(), form);
        Assert.Single(seen);
        // Item 5 puts the window into marker editing.
        TrackFiles.RowMenu(row, 5);
        Assert.Equal(SessionState.MarkerEdit, TrackFiles.Field<PlaybackState>(form, "state").Timeline);
        form.Hide();
    }

    [Fact]
    public void CompareAddsThePickedLapAsATrack()
    {
        MainForm form = TrackFiles.Open(TrackFiles.Write(2), TrackFiles.Write(3));
        // In the picker the check box named "1,2" is ticked and confirmed; any other dialog is
        // closed.
        TrackFiles.WithDialogs(() => TrackFiles.Click(form, "compareMenuItem"), dialog =>
        {
            if (dialog is StagePickerForm)
            {
                CheckBox lap = dialog.Controls.Find("1,2", true).OfType<CheckBox>().Single();
                lap.Checked = true;
                TrackFiles.Click(dialog, "finishBtn");
            }
            else
            {
                dialog.Close();
            }
        }, form);
        RaceChartView chart = Chart(form);
        // The chosen lap becomes a third trace and row, and it becomes active at index 2.
        Assert.Equal(3, chart.Plot.traces.Count);
        Assert.Equal(3, Timeline(form).itemCount);
        Assert.Equal(2, TrackFiles.Field<int>(form, "activeTrack"));
        form.Hide();
    }

    [Fact]
    public void OptionsSwitchUnitsOnRowsAndLaps()
    {
        MainForm form = TrackFiles.Open(TrackFiles.Write(2));
        CounterPanel row = Timeline(form).items[0];
        TrackLog track = Chart(form).Plot.traces[0];
        // choose opens the options, ticks the named radio button and confirms with OK.
        Action<string> choose = button => TrackFiles.WithDialogs(() => TrackFiles.Click(form, "optionsMenuItem"), dialog =>
        {
            TrackFiles.Field<RadioButton>(dialog, button).Checked = true;
            TrackFiles.Click(dialog, "okButton");
        }, form);
        // The file's header is not metric, so the rows start in miles.
        int miles = row.MaxSpeed;
        choose("endViewRadioButton");
        Assert.Equal(ChartLegend.Metric, TrackFiles.Field<ChartLegend>(form, "legend"));
        Assert.True(track.IsMetric && row.ShowCaption);
        // Switching to metric scales the row's top speed by 1.609 and truncates it, e.g. 60
        // becomes 96.
        Assert.Equal((int)(miles * 1.609), row.MaxSpeed);
        // A lap's top speed is read in metric and, once the units switch back, must equal it ×
        // 0.622 to three places.
        float lap = track.Laps.Laps[1].MaxSpeed;
        choose("sideViewRadioButton");
        Assert.Equal(ChartLegend.Imperial, TrackFiles.Field<ChartLegend>(form, "legend"));
        Assert.False(track.IsMetric || row.ShowCaption);
        Assert.Equal(lap * 0.622f, track.Laps.Laps[1].MaxSpeed, 3);
        form.Hide();
    }

    [Fact]
    public void AboutShowsTheVersionAndCloseEndsTheProgram()
    {
        // Open with no files gives an empty window, enough for the About dialog.
        MainForm form = TrackFiles.Open();
        string text = null;
        TrackFiles.WithDialogs(() => TrackFiles.Click(form, "aboutMenuItem"), dialog =>
        {
            text = ((DocumentViewerForm)dialog).Editor.Text;
            dialog.Close();
        }, form);
        // The About text must contain the product name from VersionInfo.
        Assert.Contains(new VersionInfo().GetProductName(), text);
        form.Hide();
        // A second window runs under Application.Run and is closed from its menu in Shown; Run
        // returns only once it has been closed, after which it is disposed.
        MainForm closing = new MainForm(new string[0]);
        closing.Shown += (sender, e) => TrackFiles.Click(closing, "closeMenuItem");
        Application.Run(closing);
        Assert.True(closing.IsDisposed);
    }
}

/*
 * Tests MainForm's jobs that write files and read them back: adding a shifted copy of a track,
 * saving a track and reopening it, viewing, saving and printing reports, and keeping settings
 * between runs. Each test opens the window on track files from TrackFiles.Write. It drives the
 * window by calling its event handlers by name and answers the dialogs that come up in WithDialogs
 * callbacks. Results are checked on the chart's traces, the timeline rows and files on disk. The
 * settings test deletes the config file first, so it starts from defaults.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

/// <summary>
/// The main window's jobs that write files and read them again: track shift, save, reports and
/// settings.
/// </summary>
public class MainWindowFileTests
{
    static RaceChartView Chart(MainForm form)
    {
        return TrackFiles.Field<RaceChartView>(form, "chartView");
    }

    [Fact]
    public void ShiftedCopyIsAddedAsANewTrack()
    {
        // TrackFiles.Write(2) produces a two-lap track file, and Open shows the window on it.
        MainForm form = TrackFiles.Open(TrackFiles.Write(2));
        RaceChartView chart = Chart(form);
        TrackFiles.Click(form, "shiftTrackMenuItem");
        Assert.Equal(SessionState.TrackShift, TrackFiles.Field<PlaybackState>(form, "state").Timeline);
        // The map now draws the track in its marker colour; a pixel of it is pressed.
        Color pen = chart.Plot.traces[0].MarkerPen.Color;
        Point press = Point.Empty;
        // The map may not be drawn at once, so up to 20 rounds request a render, let it settle and
        // scan the frame inside a 5-pixel margin; press stays Empty until a pixel in the marker
        // colour is found.
        for (int wait = 0; wait < 20 && press == Point.Empty; wait++)
        {
            TrackFiles.Call(form, "RequestMapRender", TrackFiles.Field<FrameEntry>(form, "view"));
            TrackFiles.Settle();
            Bitmap frame = (Bitmap)chart.TakeFrame().Clone();
            press = Enumerable.Range(5, frame.Height - 10).SelectMany(y => Enumerable.Range(5, frame.Width - 10).Select(x => new Point(x, y)))
                .FirstOrDefault(p => frame.GetPixel(p.X, p.Y).ToArgb() == pen.ToArgb());
        }
        // A move with no button comes first, then the press at the same point, as a real mouse
        // sends them; together they pick up the track.
        TrackFiles.Call(form, "mapPictureBox_MouseMove", null, TrackFiles.Mouse(MouseButtons.None, press));
        TrackFiles.Call(form, "mapPictureBox_MouseDown", null, TrackFiles.Mouse(MouseButtons.Left, press));
        // The drag ends 30 pixels right and 10 down from the press.
        Point end = new Point(press.X + 30, press.Y + 10);
        TrackFiles.Call(form, "mapPictureBox_MouseMove", null, TrackFiles.Mouse(MouseButtons.Left, end));
        Assert.True(chart.ReferenceLine.Visible);
        // A second press at the drag's end finishes the shift and asks for confirmation, which is
        // answered with Yes.
        TrackFiles.WithDialogs(() => TrackFiles.Call(form, "mapPictureBox_MouseDown", null, TrackFiles.Mouse(MouseButtons.Left, end)),
            dialog => TrackFiles.Click(dialog, "yesButton"), form);
        // The shifted copy is a second trace, with its own timeline row and the same number of
        // points as the original.
        Assert.Equal(2, chart.Plot.traces.Count);
        Assert.Equal(2, TrackFiles.Field<ItemListPanel>(form, "timeline").itemCount);
        TrackLog copy = chart.Plot.traces[1];
        Assert.Equal(chart.Plot.traces[0].Points.Count, copy.Points.Count);
        // The copy takes the original's place as the active track.
        Assert.Equal(1, TrackFiles.Field<int>(form, "activeTrack"));
        // The original keeps its finish line, and the window leaves shift mode once the copy is
        // added.
        Assert.True(chart.Plot.traces[0].HasFinish);
        Assert.Equal(SessionState.Idle, TrackFiles.Field<PlaybackState>(form, "state").Timeline);
        // The copy was saved beside the original, loaded back and deleted.
        Assert.DoesNotContain(Directory.GetFiles(Path.GetTempPath(), Path.GetFileNameWithoutExtension(chart.Plot.traces[0].FilePath) + "*"),
            file => file != chart.Plot.traces[0].FilePath);
        // Shift mode is entered again and left with Escape through ProcessCmdKey, which returns
        // the window to Idle without adding a track.
        TrackFiles.Click(form, "shiftTrackMenuItem");
        TrackFiles.Call(form, "ProcessCmdKey", new Message(), Keys.Escape);
        Assert.Equal(SessionState.Idle, TrackFiles.Field<PlaybackState>(form, "state").Timeline);
        form.Hide();
    }

    [Fact]
    public void SavedTrackOpensAgainWithItsLaps()
    {
        // A three-lap file gives several laps whose times can be compared after the round trip.
        MainForm form = TrackFiles.Open(TrackFiles.Write(3));
        string saved = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".txt");
        CounterPanel row = TrackFiles.Field<ItemListPanel>(form, "timeline").items[0];
        // Item 7 of the row's menu saves the track, and the save dialog is answered with a fresh
        // .txt path.
        TrackFiles.WithDialogs(() => TrackFiles.RowMenu(row, 7), dialog => TrackFiles.AnswerFile(dialog, saved), form);
        Assert.True(File.Exists(saved));
        // Opening the saved file adds it as a second trace next to the original.
        TrackFiles.WithDialogs(() => TrackFiles.Click(form, "openMenuItem"), dialog => TrackFiles.AnswerFile(dialog, saved), form);
        RaceChartView chart = Chart(form);
        Assert.Equal(2, chart.Plot.traces.Count);
        Assert.Equal(chart.Plot.traces[0].Points.Count, chart.Plot.traces[1].Points.Count);
        // Matching point counts, lap times and the name "TEST" show that the saved file carries
        // the track and its laps.
        Assert.Equal(chart.Plot.traces[0].Laps.Laps.Select(l => l.LapTime), chart.Plot.traces[1].Laps.Laps.Select(l => l.LapTime));
        Assert.Equal("TEST", chart.Plot.traces[1].Name);
        form.Hide();
    }

    /// <summary>
    /// Prints the report's first page as its print button would, from its first character.
    /// </summary>
    static Bitmap Print(DocumentViewerForm report)
    {
        // 850 × 1100 is a letter page in the hundredths of an inch that printing uses; page bounds
        // and margins both cover the whole page, and no page settings are passed.
        Bitmap page = new Bitmap(850, 1100);
        using (Graphics graphics = Graphics.FromImage(page))
        {
            graphics.Clear(Color.White);
            // The print handler is called directly with a Graphics drawing onto the bitmap.
            TrackFiles.Call(report, "Document_PrintPage", null, new System.Drawing.Printing.PrintPageEventArgs(graphics, new Rectangle(0, 0, 850, 1100), new Rectangle(0, 0, 850, 1100), null));
        }
        return page;
    }

    [Fact]
    public void ReportsShowTextAndPictureAndSave()
    {
        MainForm form = TrackFiles.Open(TrackFiles.Write(2));
        // Dragging a box on the window opens a report window, taken as the last DocumentViewerForm
        // opened.
        TrackFiles.DragBox(form, new Point(200, 100), new Point(700, 300));
        DocumentViewerForm report = Application.OpenForms.OfType<DocumentViewerForm>().Last();
        Assert.NotNull(report.PageImage);
        Assert.NotEmpty(report.Editor.Text);
        string saved = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".rtf");
        // Save is answered with an .rtf path; the report's first text line must appear in the
        // file.
        TrackFiles.WithDialogs(() => TrackFiles.Click(report, "saveButton"), dialog => TrackFiles.AnswerFile(dialog, saved), form, report);
        Assert.Contains(report.Editor.Lines[0], File.ReadAllText(saved));
        // The box's picture prints below the first line; the hidden text has no line break, so
        // one is typed at its start.
        report.Editor.Text = "\n" + report.Editor.Text;
        Bitmap picture = report.PageImage, page = Print(report);
        // Points are sampled every 25 pixels on a 32 × 24 grid, covering 800 × 600; only opaque,
        // non-white picture pixels are kept, as these must show up in print.
        Point[] drawn = Enumerable.Range(0, 32 * 24).Select(i => new Point(i % 32 * 25, i / 32 * 25))
            .Where(p => picture.GetPixel(p.X, p.Y).A == 255 && picture.GetPixel(p.X, p.Y).ToArgb() != Color.White.ToArgb()).ToArray();
        Assert.NotEmpty(drawn);
        // Each sampled pixel must appear on the printed page shifted 10 right and 12 down, which
        // is where the print handler places the picture.
        Assert.All(drawn, p => Assert.Equal(picture.GetPixel(p.X, p.Y), page.GetPixel(p.X + 10, p.Y + 12)));
        report.Close();
        // The track's report prints its text with the picture after the header lines, and its
        // gates where the file has them (gate 1's middle at 0.5 of the circle's radius west).
        TrackFiles.RowMenu(TrackFiles.Field<ItemListPanel>(form, "timeline").items[0], 3);
        report = Application.OpenForms.OfType<DocumentViewerForm>().Last();
        page = Print(report);
        // A column through the middle of the picture, from y 150 to 549, must hold a non-white
        // pixel, so the picture is printed there.
        Assert.Contains(Enumerable.Range(0, 400), y => page.GetPixel(10 + report.PageImage.Width / 2, 150 + y).ToArgb() != Color.White.ToArgb());
        // The pattern takes the first pair of bracketed coordinates; groups 2 and 4 are the two
        // longitudes.
        var gate = System.Text.RegularExpressions.Regex.Match(report.Editor.Text, @"\(([\d.]+), ([\d.]+)\)-\(([\d.]+),([\d.]+)\)").Groups;
        // The gate's middle longitude is compared to 3 places: 300 m / (111320 × cos 50°) ≈
        // 0.00419°, and half of that west of 20 gives ≈ 19.9979.
        Assert.Equal(20 - 0.5 * 300 / (111320 * Math.Cos(50 * Math.PI / 180)), (double.Parse(gate[2].Value) + double.Parse(gate[4].Value)) / 2, 3);
        report.Close();
        form.Hide();
    }

    [Fact]
    public void UnitsAndFoldersAreKeptBetweenRuns()
    {
        string path = TrackFiles.Write(2);
        // Deleting the config file makes the first run start from defaults.
        File.Delete(new ConfigFile().ConfigPath);
        // The first run picks metric units and is closed, which saves the settings.
        MainForm form = new MainForm(new[] { path });
        // The work runs in Shown, so it happens while Application.Run shows the window; closing
        // from the menu ends Run.
        form.Shown += (sender, e) =>
        {
            TrackFiles.WithDialogs(() => TrackFiles.Click(form, "optionsMenuItem"), dialog =>
            {
                TrackFiles.Field<RadioButton>(dialog, "endViewRadioButton").Checked = true;
                TrackFiles.Click(dialog, "okButton");
            }, form);
            TrackFiles.Click(form, "closeMenuItem");
        };
        Application.Run(form);
        // Reopen starts the window again, reading the settings the first run saved.
        MainForm again = TrackFiles.Reopen();
        Assert.Equal(ChartLegend.Metric, TrackFiles.Field<ChartLegend>(again, "legend"));
        // Opening the file made its folder the last directory, and that was kept.
        Assert.Equal(Path.GetDirectoryName(path), TrackFiles.Field<ConfigFile>(again, "config").Settings.Paths.LastDirectory);
        again.Hide();
    }
}

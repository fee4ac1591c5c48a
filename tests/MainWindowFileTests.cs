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
        MainForm form = TrackFiles.Open(TrackFiles.Write(2));
        RaceChartView chart = Chart(form);
        TrackFiles.Call(form, "shiftTrackMenuItem_Click", null, EventArgs.Empty);
        Assert.Equal(SessionState.TrackShift, TrackFiles.Field<PlaybackState>(form, "state").Timeline);
        // The map now draws the track in its marker colour; a pixel of it is pressed.
        Color pen = chart.Session.traces[0].MarkerPen.Color;
        Point press = Point.Empty;
        for (int wait = 0; wait < 20 && press == Point.Empty; wait++)
        {
            TrackFiles.Call(form, "RequestMapRender", TrackFiles.Field<FrameEntry>(form, "view"));
            TrackFiles.Settle();
            Bitmap frame = (Bitmap)chart.TakeFrame().Clone();
            press = Enumerable.Range(5, frame.Height - 10).SelectMany(y => Enumerable.Range(5, frame.Width - 10).Select(x => new Point(x, y)))
                .FirstOrDefault(p => frame.GetPixel(p.X, p.Y).ToArgb() == pen.ToArgb());
        }
        TrackFiles.Call(form, "mapPictureBox_MouseMove", null, TrackFiles.Mouse(MouseButtons.None, press));
        TrackFiles.Call(form, "mapPictureBox_MouseDown", null, TrackFiles.Mouse(MouseButtons.Left, press));
        Point end = new Point(press.X + 30, press.Y + 10);
        TrackFiles.Call(form, "mapPictureBox_MouseMove", null, TrackFiles.Mouse(MouseButtons.Left, end));
        Assert.True(chart.ReferenceLine.Visible);
        TrackFiles.WithDialogs(() => TrackFiles.Call(form, "mapPictureBox_MouseDown", null, TrackFiles.Mouse(MouseButtons.Left, end)),
            dialog => TrackFiles.Call(dialog, "OnYesClick", null, EventArgs.Empty), form);
        Assert.Equal(2, chart.Session.traces.Count);
        Assert.Equal(2, TrackFiles.Field<ItemListPanel>(form, "timeline").itemCount);
        TrackLog copy = chart.Session.traces[1];
        Assert.Equal(chart.Session.traces[0].Points.Count, copy.Points.Count);
        Assert.True(chart.Session.traces[0].HasFinish);
        Assert.Equal(SessionState.Idle, TrackFiles.Field<PlaybackState>(form, "state").Timeline);
        // The copy was saved beside the original, loaded back and deleted.
        Assert.DoesNotContain(Directory.GetFiles(Path.GetTempPath(), Path.GetFileNameWithoutExtension(chart.Session.traces[0].FilePath) + "*"),
            file => file != chart.Session.traces[0].FilePath);
        TrackFiles.Call(form, "shiftTrackMenuItem_Click", null, EventArgs.Empty);
        TrackFiles.Call(form, "ProcessCmdKey", new Message(), Keys.Escape);
        Assert.Equal(SessionState.Idle, TrackFiles.Field<PlaybackState>(form, "state").Timeline);
        form.Hide();
    }

    [Fact]
    public void SavedTrackOpensAgainWithItsLaps()
    {
        MainForm form = TrackFiles.Open(TrackFiles.Write(3));
        string saved = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".txt");
        CounterPanel row = TrackFiles.Field<ItemListPanel>(form, "timeline").items[0];
        TrackFiles.WithDialogs(() => TrackFiles.Call(row, "ExitMenuItem_Click", null, EventArgs.Empty), dialog => TrackFiles.AnswerFile(dialog, saved), form);
        Assert.True(File.Exists(saved));
        TrackFiles.WithDialogs(() => TrackFiles.Call(form, "OpenFiles", null, EventArgs.Empty), dialog => TrackFiles.AnswerFile(dialog, saved), form);
        RaceChartView chart = Chart(form);
        Assert.Equal(2, chart.Session.traces.Count);
        Assert.Equal(chart.Session.traces[0].Points.Count, chart.Session.traces[1].Points.Count);
        Assert.Equal(chart.Session.traces[0].Laps.Laps.Select(l => l.EndTime), chart.Session.traces[1].Laps.Laps.Select(l => l.EndTime));
        form.Hide();
    }

    [Fact]
    public void ReportsShowTextAndPictureAndSave()
    {
        MainForm form = TrackFiles.Open(TrackFiles.Write(2));
        TrackFiles.Call(form, "mapPictureBox_MouseMove", null, TrackFiles.Mouse(MouseButtons.None, new Point(200, 100)));
        TrackFiles.Call(form, "mapPictureBox_MouseDown", null, TrackFiles.Mouse(MouseButtons.Right, new Point(200, 100)));
        TrackFiles.Call(form, "mapPictureBox_MouseMove", null, TrackFiles.Mouse(MouseButtons.Right, new Point(250, 120)));
        TrackFiles.Call(form, "mapPictureBox_MouseMove", null, TrackFiles.Mouse(MouseButtons.Right, new Point(700, 300)));
        TrackFiles.Call(form, "mapPictureBox_MouseUp", null, TrackFiles.Mouse(MouseButtons.Right, new Point(700, 300)));
        DocumentViewerForm report = Application.OpenForms.OfType<DocumentViewerForm>().Last();
        Assert.NotNull(report.PageImage);
        Assert.NotEmpty(report.Editor.Text);
        string saved = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".rtf");
        TrackFiles.WithDialogs(() => TrackFiles.Call(report, "SaveButton_Click", null, EventArgs.Empty), dialog => TrackFiles.AnswerFile(dialog, saved), form, report);
        Assert.Contains(report.Editor.Lines[0], File.ReadAllText(saved));
        report.Close();
        // The track's report prints its text with the picture after the header lines.
        TrackFiles.Call(TrackFiles.Field<ItemListPanel>(form, "timeline").items[0], "PauseMenuItem_Click", null, EventArgs.Empty);
        report = Application.OpenForms.OfType<DocumentViewerForm>().Last();
        Bitmap page = new Bitmap(850, 1100);
        using (Graphics graphics = Graphics.FromImage(page))
        {
            graphics.Clear(Color.White);
            var args = new System.Drawing.Printing.PrintPageEventArgs(graphics, new Rectangle(0, 0, 850, 1100), new Rectangle(0, 0, 850, 1100), null);
            TrackFiles.Call(report, "Document_PrintPage", null, args);
            Assert.True(args.HasMorePages);
        }
        int drawn = Enumerable.Range(0, 400).Count(y => page.GetPixel(10 + report.PageImage.Width / 2, 150 + y).ToArgb() != Color.White.ToArgb());
        Assert.True(drawn > 0);
        report.Close();
        form.Hide();
    }

    [Fact]
    public void UnitsAndFoldersAreKeptBetweenRuns()
    {
        string path = TrackFiles.Write(2);
        File.Delete(new ConfigFile().ConfigPath);
        // The first run picks metric units and is closed, which saves the settings.
        MainForm form = new MainForm(new[] { path });
        form.Shown += (sender, e) =>
        {
            TrackFiles.WithDialogs(() => TrackFiles.Call(form, "ShowOptions", null, EventArgs.Empty), dialog =>
            {
                TrackFiles.Field<RadioButton>(dialog, "endViewRadioButton").Checked = true;
                TrackFiles.Call(dialog, "OkButton_Click", null, EventArgs.Empty);
            }, form);
            TrackFiles.Call(form, "closeMenuItem_Click", null, EventArgs.Empty);
        };
        Application.Run(form);
        MainForm again = TrackFiles.Reopen();
        Assert.Equal(ChartLegend.Metric, TrackFiles.Field<ChartLegend>(again, "legend"));
        Assert.Equal(Path.GetDirectoryName(path), TrackFiles.Field<ConfigFile>(again, "config").Settings.Paths.LastDirectory);
        again.Hide();
    }
}

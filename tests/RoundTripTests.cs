using System.Linq;
using Xunit;

/// <summary>
/// Files the program writes open again in the readers of the same kind of file.
/// </summary>
public class RoundTripTests
{
    static TrackLog Load(string path)
    {
        TrackLog track = new TrackLog();
        Assert.True(track.LoadFile(path));
        track.Laps = track.BuildLaps(track.Session, track.Points.Count);
        return track;
    }

    [Fact]
    public void SavedTrackLoadsWithItsPointsGatesAndLaps()
    {
        string path = TrackFiles.Write(3);
        MainForm form = TrackFiles.Open(path);
        TrackLog shown = TrackFiles.Field<RaceChartView>(form, "chartView").Session.traces[0];
        string saved = System.IO.Path.GetTempFileName();
        TrackRecorder recorder = new TrackRecorder();
        recorder.UsesMiles = shown.IsForward;
        Assert.True(recorder.WriteSessionFile(shown, saved));
        form.Hide();
        TrackLog original = Load(path), reloaded = Load(saved);
        Assert.Equal(original.Points.Count, reloaded.Points.Count);
        Assert.All(Enumerable.Range(0, original.Points.Count), i =>
        {
            Assert.Equal(original.Points[i].X, reloaded.Points[i].X, 0);
            Assert.Equal(original.Points[i].Y, reloaded.Points[i].Y, 0);
        });
        Assert.Equal(original.Speeds, reloaded.Speeds);
        Assert.Equal(original.LapMarks, reloaded.LapMarks);
        Assert.Equal(original.IsForward, reloaded.IsForward);
        Assert.Equal(original.Markers.Count, reloaded.Markers.Count);
        Assert.All(Enumerable.Range(0, original.Markers.Count), i =>
        {
            Assert.InRange(reloaded.Markers[i].Position.X - original.Markers[i].Position.X, -2, 2);
            Assert.InRange(reloaded.Markers[i].Position.Y - original.Markers[i].Position.Y, -2, 2);
            // The window sets each gate's length when it shows the track: that is what is saved.
            Assert.InRange(reloaded.Markers[i].EastOffset - shown.Markers[i].EastOffset, -2, 2);
            Assert.InRange(reloaded.Markers[i].NorthOffset - shown.Markers[i].NorthOffset, -2, 2);
        });
        Assert.Equal(original.Laps.Laps.Select(l => l.EndTime), reloaded.Laps.Laps.Select(l => l.EndTime));
    }

    [Fact]
    public void SavedSettingsLoadWithTheirValues()
    {
        ConfigFile config = new ConfigFile();
        config.Settings.Status.Legend = ChartLegend.Checksum;
        config.Settings.Status.CorrectErrors = false;
        config.Settings.Status.ShowStatus = true;
        config.Settings.Paths.LastDirectory = "/data/tracks";
        config.Settings.Paths.ReportDirectory = "/data/reports";
        config.Settings.Download.LastDirectory = "/data/downloads";
        config.Settings.Device.Enabled = true;
        config.Settings.Span.Start = 120;
        config.Settings.Span.End = 0;
        Assert.True(config.Save());
        ConfigFile loaded = new ConfigFile();
        Assert.True(loaded.Load());
        Assert.Equal(config.Settings.Status, loaded.Settings.Status);
        Assert.Equal(config.Settings.Paths, loaded.Settings.Paths);
        Assert.Equal("/data/downloads", loaded.Settings.Download.LastDirectory);
        Assert.True(loaded.Settings.Device.Enabled);
        Assert.Equal(120, loaded.Settings.Span.Start);
        // Zero is written as an empty position, which reads back as unset.
        Assert.Equal(-1, loaded.Settings.Span.End);
        config.Settings.Status.Legend = ChartLegend.None;
        config.Save();
        Assert.True(loaded.Load());
        Assert.Equal(ChartLegend.Imperial, loaded.Settings.Status.Legend);
        System.IO.File.Delete(config.ConfigPath);
    }
}

using System.Collections.Generic;
using System.Linq;
using Xunit;

/// <summary>
/// The rules the main window's jobs rest on: reading a track file and building its laps.
/// </summary>
public class TrackLogTests
{
    static TrackLog Load(List<string> lines)
    {
        TrackLog track = new TrackLog();
        Assert.True(track.LoadFile(TrackFiles.Save(lines)));
        return track;
    }

    [Fact]
    public void HeaderKeysAreReadAndClamped()
    {
        List<string> lines = TrackFiles.Lines(1, 50, 20);
        lines[0] = "#TID=A-NAME-LONGER-THAN-FIFTEEN";
        lines[2] = "#DATE=13-05-2026 10:20:30";
        lines.Insert(1, "; a comment line");
        // Blank lines in the header and in the split-time header are skipped.
        lines.Insert(1, "");
        lines.Insert(lines.IndexOf("[dataheader]") + 1, "");
        TrackLog track = Load(lines);
        Assert.Equal("A-NAME-LONGER-T", track.Name);
        Assert.Equal("CAR", track.VehicleId);
        Assert.Equal(12, track.Month);
        Assert.Equal(5, track.Day);
        Assert.Equal(2026, track.Year);
    }

    [Fact]
    public void SectionsGiveGatesUnitsAndSamples()
    {
        List<string> lines = TrackFiles.Lines(2, 50, 20);
        TrackLog track = Load(lines);
        Assert.Equal(3, track.Markers.Count);
        Assert.False(track.HasMetricHeader);
        Assert.Equal(2 * 940 + 20, track.Points.Count);
        Assert.Equal(2, track.FinishCount);
        Assert.Equal(50000000, track.Points[0].Y, 0);
        lines[lines.IndexOf("[dataheader]")] = "[dataheader][dataheadermetric]";
        Assert.True(Load(lines).HasMetricHeader);
    }

    [Fact]
    public void BadRowsAreSkippedAndEmptyFilesRefused()
    {
        List<string> lines = TrackFiles.Lines(1, 50, 20);
        int first = lines.IndexOf("[data]") + 1;
        lines.Insert(first, "50.0,20.0,x,0,0,0,0,0,0,0,0");
        lines.Insert(first, "50.0,20.0,1,2,3");
        Assert.Equal(940 + 20, Load(lines).Points.Count);
        // A file another program holds open, or that is read-only, is read all the same.
        string held = TrackFiles.Save(lines);
        using (new System.IO.FileStream(held, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read))
        {
            Assert.True(new TrackLog().LoadFile(held));
        }
        Assert.False(new TrackLog().LoadFile(TrackFiles.Save(new[] { "#TID=EMPTY", "[data]" })));
        Assert.False(new TrackLog().LoadFile(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "missing", "none.txt")));
    }

    [Fact]
    public void LapsCloseAtEachFinishOfTheHeader()
    {
        TrackLog track = Load(TrackFiles.Lines(3, 50, 20));
        LapTimes laps = track.BuildLaps(track.Session, track.Points.Count);
        // Three finishes close three laps; the rest of the log after the last one is a fourth.
        Assert.Equal(4, laps.Laps.Count);
        Assert.Equal(3, laps.GateCount);
        Assert.All(laps.Laps.Take(3), lap => Assert.Equal(94000, lap.LapTime.TotalMilliseconds));
        Assert.Equal(31.3, laps.Laps[1].Splits[0].SplitTime.TotalSeconds, 1);
        Assert.Equal(940, laps.Laps[1].Status);
        // Split times print as minutes, seconds and tenths.
        Assert.EndsWith(":31.300", track.FormatTenths(313));
    }

    [Fact]
    public void LapDeltasAreTakenFromTheFastestRecordedLap()
    {
        LapTimes laps = new LapTimes();
        foreach (double seconds in new[] { 5, 0, 60, 62.5, 10 })
        {
            laps.Laps.Add(new RecordingSession { LapTime = System.TimeSpan.FromSeconds(seconds) });
        }
        Assert.True(laps.ComputeLapDeltas());
        Assert.Equal(2, laps.FastestLapIndex);
        Assert.Equal(3, laps.SlowestLapIndex);
        Assert.Equal(2.5, laps.Laps[3].Delta.TotalSeconds);
    }
}

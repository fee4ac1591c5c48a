using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

/// <summary>
/// Timing markers edited on the map, applied to the tracks and exported.
/// </summary>
public class MarkerTests
{
    static Point Middle(Rectangle box)
    {
        return new Point(box.X + box.Width / 2, box.Y + box.Height / 2);
    }

    static void Drag(MainForm form, Point from, Point to)
    {
        TrackFiles.Call(form, "mapPictureBox_MouseMove", null, TrackFiles.Mouse(MouseButtons.None, from));
        TrackFiles.Call(form, "mapPictureBox_MouseDown", null, TrackFiles.Mouse(MouseButtons.Left, from));
        TrackFiles.Call(form, "mapPictureBox_MouseMove", null, TrackFiles.Mouse(MouseButtons.Left, to));
        TrackFiles.Call(form, "mapPictureBox_MouseUp", null, TrackFiles.Mouse(MouseButtons.Left, to));
        TrackFiles.Settle();
    }

    [Fact]
    public void MarkersAreEditedAppliedAndExported()
    {
        MainForm form = TrackFiles.Open(TrackFiles.Write(3), TrackFiles.Write(2));
        RaceChartView chart = TrackFiles.Field<RaceChartView>(form, "chartView");
        TrackLog track = chart.Session.traces[0];
        int[] laps = chart.Session.traces.Select(t => t.Laps.Laps.Count).ToArray();
        TrackFiles.Call(form, "markersMenuItem_Click", null, EventArgs.Empty);
        Assert.Equal(SessionState.MarkerEdit, TrackFiles.Field<PlaybackState>(form, "state").Timeline);
        Assert.Equal(3, chart.ActiveSeries.Count);
        TrackFiles.Call(form, "AddMarker", null, EventArgs.Empty);
        Assert.Equal(4, chart.ActiveSeries.Count);
        TrackFiles.Call(form, "RemoveMarker", null, EventArgs.Empty);
        Assert.Equal(3, chart.ActiveSeries.Count);
        // The map is drawn on its own thread, which then places the markers' grips.
        for (int wait = 0; wait < 20 && chart.PointBounds[2].X < 0; wait++)
        {
            TrackFiles.Call(form, "RequestMapRender", TrackFiles.Field<FrameEntry>(form, "view"));
            TrackFiles.Settle();
        }
        TrackMarker finish = chart.ActiveSeries[2];
        PointD before = finish.Position;
        Point grip = Middle(chart.PointBounds[2]);
        Drag(form, grip, new Point(grip.X + 20, grip.Y));
        Assert.True(finish.Position.X > before.X);
        int heading = finish.Heading;
        Point arrow = Middle(chart.TargetBounds[2]);
        Drag(form, arrow, new Point(grip.X + 20, arrow.Y + 40));
        Assert.NotEqual(heading, finish.Heading);
        TrackFiles.Call(form, "RevertMarkers", null, EventArgs.Empty);
        Assert.Same(track.Markers, chart.ActiveSeries);
        Assert.Equal(SessionState.Idle, TrackFiles.Field<PlaybackState>(form, "state").Timeline);
        // Applying the file's own gates rebuilds the same laps from the samples.
        TrackFiles.Call(form, "markersMenuItem_Click", null, EventArgs.Empty);
        TrackFiles.Call(form, "ApplyMarkers", null, EventArgs.Empty);
        Assert.Equal(laps[0], track.Laps.Laps.Count);
        Assert.Equal(94, track.Laps.Laps[1].EndTime.TotalSeconds, 0);
        TrackFiles.Call(form, "markersMenuItem_Click", null, EventArgs.Empty);
        TrackFiles.Call(form, "RemoveMarker", null, EventArgs.Empty);
        TrackFiles.Call(form, "ApplyMarkersToAll", null, EventArgs.Empty);
        Assert.All(chart.Session.traces, t => Assert.Equal(2, t.Markers.Count));
        Assert.Equal(laps, chart.Session.traces.Select(t => t.Laps.Laps.Count));
        // The numbered marker elements are named from hidden text that the placeholder strings
        // cannot match on import, so the finish alone is exported here.
        TrackFiles.Call(form, "markersMenuItem_Click", null, EventArgs.Empty);
        TrackFiles.Call(form, "RemoveMarker", null, EventArgs.Empty);
        string exported = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".xml");
        TrackFiles.WithDialogs(() => TrackFiles.Call(form, "ExportMarkers", null, EventArgs.Empty), dialog =>
        {
            if (dialog is InputDialog)
            {
                dialog.Close();
            }
            else
            {
                TrackFiles.AnswerFile(dialog, exported);
            }
        }, form);
        SlotTable imported = new SlotTable();
        Assert.True(imported.LoadFromXml(exported));
        PointD finishPosition = chart.ActiveSeries[0].Position;
        Assert.Equal((finishPosition.X / track.Scale + track.Origin.X) / 1e6, imported.Slots[0].Position.Y, 5);
        Assert.Equal((finishPosition.Y + track.Origin.Y) / 1e6, imported.Slots[0].Position.X, 5);
        TrackFiles.Call(form, "ClearMarkers", null, EventArgs.Empty);
        Assert.Empty(chart.ActiveSeries);
        form.Hide();
    }
}

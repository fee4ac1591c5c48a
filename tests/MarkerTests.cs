/*
 * Drives the main window through its private handlers to check timing markers. It opens generated
 * track files, and the markers menu switches the timeline into marker edit. Map context-menu
 * items, picked by the start of their text, add, remove, apply, export or clear markers, and mouse
 * sequences on the map move a marker's grip or turn its heading arrow. Each step lets the message
 * loop and render threads settle before the assertions on the chart's edited markers, the tracks'
 * laps and the exported slot table.
 */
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
        // Integer division rounds down, so a box at (10, 20) sized 7 by 5 gives (13, 22).
        return new Point(box.X + box.Width / 2, box.Y + box.Height / 2);
    }

    static void Drag(MainForm form, Point from, Point to)
    {
        // A buttonless move first puts the pointer on the start point before the press, as a real
        // drag would.
        TrackFiles.Call(form, "mapPictureBox_MouseMove", null, TrackFiles.Mouse(MouseButtons.None, from));
        TrackFiles.Call(form, "mapPictureBox_MouseDown", null, TrackFiles.Mouse(MouseButtons.Left, from));
        TrackFiles.Call(form, "mapPictureBox_MouseMove", null, TrackFiles.Mouse(MouseButtons.Left, to));
        TrackFiles.Call(form, "mapPictureBox_MouseUp", null, TrackFiles.Mouse(MouseButtons.Left, to));
        // Settling after the release lets the map redraw with the marker's new place.
        TrackFiles.Settle();
    }

    [Fact]
    public void BoxReportCountsTheLapsOfAppliedMarkers()
    {
        // The file's samples carry no finish flags; applying its gates finds the finishes.
        MainForm form = TrackFiles.Open(TrackFiles.Save(TrackFiles.Lines(2, 50, 20).Select(line => line.EndsWith(",f") ? line.Remove(line.Length - 1) + "0" : line)));
        RaceChartView chart = TrackFiles.Field<RaceChartView>(form, "chartView");
        TrackFiles.Click(form, "markersMenuItem");
        TrackFiles.MapMenu(form, "s-23637875");
        // Two laps of 940 samples plus 20 put finishes at samples 940 and 1880, so applying the
        // gates yields two lap ends.
        Assert.Equal(2, chart.Plot.traces[0].LapEnds.Count);
        // The box spans nearly the whole map, and its report is the newest document viewer.
        TrackFiles.DragBox(form, new Point(10, 10), new Point(790, 390));
        DocumentViewerForm report = Application.OpenForms.OfType<DocumentViewerForm>().Last();
        Assert.NotEmpty(report.Editor.Text);
        report.Close();
        form.Hide();
    }

    [Fact]
    public void MarkersAreEditedAppliedAndExported()
    {
        MainForm form = TrackFiles.Open(TrackFiles.Write(3), TrackFiles.Write(2));
        RaceChartView chart = TrackFiles.Field<RaceChartView>(form, "chartView");
        TrackLog track = chart.Plot.traces[0];
        // Lap counts are taken before any edit so that, after markers are applied to every track,
        // they can be compared.
        int[] laps = chart.Plot.traces.Select(t => t.Laps.Laps.Count).ToArray();
        TrackFiles.Click(form, "markersMenuItem");
        Assert.Equal(SessionState.MarkerEdit, TrackFiles.Field<PlaybackState>(form, "state").Timeline);
        // The file header's three gates become the edited markers; one menu item adds a fourth and
        // another removes it again.
        Assert.Equal(3, chart.EditedMarkers.Count);
        TrackFiles.MapMenu(form, "s-23638007");
        Assert.Equal(4, chart.EditedMarkers.Count);
        TrackFiles.MapMenu(form, "s-23637893");
        Assert.Equal(3, chart.EditedMarkers.Count);
        // The map is drawn on its own thread, which then places the markers' grips.
        for (int wait = 0; wait < 20 && chart.PointBounds[2].X < 0; wait++)
        {
            TrackFiles.Call(form, "RequestMapRender", TrackFiles.Field<FrameEntry>(form, "view"));
            TrackFiles.Settle();
        }
        // Index 2 is the gate written at angle 0, the one the finish flag uses.
        TrackMarker finish = chart.EditedMarkers[2];
        PointD before = finish.Position;
        Point grip = Middle(chart.PointBounds[2]);
        Drag(form, grip, new Point(grip.X + 20, grip.Y));
        Assert.True(finish.Position.X > before.X);
        int heading = finish.Heading;
        Point arrow = Middle(chart.TargetBounds[2]);
        // The arrow is pulled to the right of the grip and 40 pixels lower, which must change the
        // heading.
        Drag(form, arrow, new Point(grip.X + 20, arrow.Y + 40));
        Assert.NotEqual(heading, finish.Heading);
        TrackFiles.MapMenu(form, "s-23637866");
        // Leaving marker edit hands the edited list to the track itself rather than a separate
        // list.
        Assert.Same(track.Markers, chart.EditedMarkers);
        Assert.Equal(SessionState.Idle, TrackFiles.Field<PlaybackState>(form, "state").Timeline);
        // Applying the file's own gates rebuilds the same laps from the samples, in the unit
        // shown (here km/h), with the track's top and average speed; the report, which sets the
        // units again, keeps them.
        TrackFiles.WithDialogs(() => TrackFiles.Click(form, "optionsMenuItem"), dialog =>
        {
            TrackFiles.Field<RadioButton>(dialog, "endViewRadioButton").Checked = true;
            TrackFiles.Click(dialog, "okButton");
        }, form);
        TrackFiles.Click(form, "markersMenuItem");
        TrackFiles.MapMenu(form, "s-23637875");
        TrackFiles.RowMenu(TrackFiles.Field<ItemListPanel>(form, "timeline").items[0], 3);
        Application.OpenForms.OfType<DocumentViewerForm>().Last().Close();
        Assert.Equal(laps[0], track.Laps.Laps.Count);
        // Samples are a tenth of a second apart, so 940 samples make a 94-second lap.
        Assert.Equal(94, track.Laps.Laps[1].LapTime.TotalSeconds, 0);
        float top = Enumerable.Range(0, track.Points.Count).Max(i => track.GetSpeed(i));
        Assert.Equal(top, track.Laps.Laps[1].MaxSpeed, 3);
        Assert.Equal(top, track.Laps.MaxSpeed, 3);
        Assert.InRange(track.Laps.AverageSpeed, 0.8 * top, top);
        TrackFiles.Click(form, "markersMenuItem");
        TrackFiles.MapMenu(form, "s-23637893");
        TrackFiles.MapMenu(form, "s-23637790");
        // After one marker is removed, two markers are applied to each track, and the lap counts
        // still match those taken at the start.
        Assert.All(chart.Plot.traces, t => Assert.Equal(2, t.Markers.Count));
        Assert.Equal(laps, chart.Plot.traces.Select(t => t.Laps.Laps.Count));
        // The numbered marker elements are named from hidden text that the placeholder strings
        // cannot match on import, so the finish alone is exported here.
        TrackFiles.Click(form, "markersMenuItem");
        TrackFiles.MapMenu(form, "s-23637893");
        // The proposed name stays null if no input dialog appears, which then fails the check
        // below.
        string exported = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".xml"), proposed = null;
        TrackFiles.WithDialogs(() => TrackFiles.MapMenu(form, "s-23637839"), dialog =>
        {
            if (dialog is InputDialog)
            {
                proposed = TrackFiles.Field<TextBox>(dialog, "inputTextBox").Text;
                dialog.Close();
            }
            else
            {
                // Any other dialog is the file dialog, answered with the temporary path.
                TrackFiles.AnswerFile(dialog, exported);
            }
        }, form);
        // The name proposed is the track file's own.
        Assert.Equal(Path.GetFileNameWithoutExtension(track.FilePath), proposed);
        SlotTable imported = new SlotTable();
        Assert.True(imported.LoadFromXml(exported));
        PointD finishPosition = chart.EditedMarkers[0].Position;
        // The export swaps axes: slot Y comes from the marker's X, and slot X from its Y. Each is
        // put back into track coordinates with the scale and origin, then divided by 1e6.
        Assert.Equal((finishPosition.X / track.Scale + track.Origin.X) / 1e6, imported.Slots[0].Position.Y, 5);
        Assert.Equal((finishPosition.Y + track.Origin.Y) / 1e6, imported.Slots[0].Position.X, 5);
        TrackFiles.MapMenu(form, "s-23637854");
        Assert.Empty(chart.EditedMarkers);
        form.Hide();
    }
}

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
        Rectangle box = TrackFiles.Field<Rectangle>(row, area);
        TrackFiles.Call(row, handler, row, Mouse(MouseButtons.Left, box.X + box.Width / 2, box.Y + box.Height / 2));
        TrackFiles.Pump();
    }

    [Fact]
    public void OpenReportsFilesThatFailOrLieTooFar()
    {
        string first = TrackFiles.Write(2), second = TrackFiles.Write(3);
        string far = TrackFiles.Write(2, 48, 10), bad = TrackFiles.Save(new[] { "#TID=BAD", "[data]", "not,a,track" });
        MainForm form = null;
        var seen = TrackFiles.WithDialogs(() => form = TrackFiles.Open(first, second, far, bad), dialog => dialog.Close());
        Assert.Equal(2, Chart(form).Session.traces.Count);
        Assert.Equal(2, Timeline(form).itemCount);
        Assert.Single(seen);
        Assert.Contains(System.IO.Path.GetFileName(far), seen[0]);
        Assert.Contains(System.IO.Path.GetFileName(bad), seen[0]);
        form.Hide();
    }

    [Fact]
    public void RowCrossRemovesOneTrackAndUnloadRemovesAll()
    {
        MainForm form = TrackFiles.Open(TrackFiles.Write(2), TrackFiles.Write(3));
        PressRow(Timeline(form).items[0], "crossButton", "Panel_MouseDoubleClick");
        Assert.Single(Chart(form).Session.traces);
        Assert.Equal(3, Chart(form).Session.traces[0].Splits.Laps.Count - 1);
        Assert.Equal(1, Timeline(form).itemCount);
        TrackFiles.Call(form, "UnloadAll", null, EventArgs.Empty);
        Assert.Empty(Chart(form).Session.traces);
        Assert.Equal(0, Timeline(form).itemCount);
        form.Hide();
    }

    [Fact]
    public void MapPansZoomsAndFollowsTheOverview()
    {
        MainForm form = TrackFiles.Open(TrackFiles.Write(2));
        FrameEntry start = TrackFiles.Field<FrameEntry>(form, "view");
        for (int i = 0; i < 4; i++)
        {
            TrackFiles.Call(form, "mapPictureBox_MouseWheel", null, Mouse(MouseButtons.None, 10, 10, -120));
        }
        Assert.Equal(start.Duration + 2, TrackFiles.Field<FrameEntry>(form, "view").Duration);
        TrackFiles.Call(form, "mapPictureBox_MouseMove", null, Mouse(MouseButtons.None, 100, 100));
        TrackFiles.Call(form, "mapPictureBox_MouseDown", null, Mouse(MouseButtons.Left, 100, 100));
        TrackFiles.Call(form, "mapPictureBox_MouseMove", null, Mouse(MouseButtons.Left, 90, 100));
        TrackFiles.Call(form, "mapPictureBox_MouseUp", null, Mouse(MouseButtons.Left, 90, 100));
        FrameEntry panned = TrackFiles.Field<FrameEntry>(form, "view");
        Assert.Equal(start.Frame.X + 10 * panned.Duration, panned.Frame.X, 6);
        TrackFiles.Call(form, "MapKeyDown", null, new KeyEventArgs(Keys.Up));
        Assert.Equal(panned.Frame.Y - panned.Duration, TrackFiles.Field<FrameEntry>(form, "view").Frame.Y, 6);
        TrackFiles.Call(form, "overviewPictureBox_MouseDown", null, Mouse(MouseButtons.Left, 5, 5));
        Assert.NotEqual(panned.Frame.X, TrackFiles.Field<FrameEntry>(form, "view").Frame.X);
        TrackFiles.Call(form, "ToggleMap", null, EventArgs.Empty);
        Assert.False(TrackFiles.Field<bool>(form, "mapVisible"));
        TrackFiles.Call(form, "timingPictureBox_MouseDoubleClick", null, Mouse(MouseButtons.Left, 5, 50));
        Assert.True(TrackFiles.Field<bool>(form, "mapVisible"));
        ChartRenderer strip = TrackFiles.Field<ChartRenderer>(Chart(form), "chartRenderer");
        TrackFiles.Call(form, "autoScaleMenuItem_Click", null, EventArgs.Empty);
        TrackFiles.Call(form, "smoothingMenuItem_Click", null, EventArgs.Empty);
        Assert.False(strip.ShowTrack0 || strip.ShowTrack1);
        TrackFiles.Call(form, "highContrastMenuItem_Click", null, EventArgs.Empty);
        Assert.True(strip.ShowTrack2);
        form.Hide();
    }
}

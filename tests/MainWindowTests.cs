using System;
using System.Windows.Forms;
using Xunit;

public class MainWindowTests
{
    [Fact]
    public void OpenReportsFilesThatFailOrLieTooFar()
    {
        string first = TrackFiles.Write(2), second = TrackFiles.Write(3);
        string far = TrackFiles.Write(2, 48, 10), bad = TrackFiles.Write(0);
        MainForm form = null;
        var seen = TrackFiles.WithDialogs(() => form = TrackFiles.Open(first, second, far, bad), dialog => dialog.Close());
        RaceChartView chart = TrackFiles.Field<RaceChartView>(form, "chartView");
        Assert.Equal(2, chart.Session.traces.Count);
        Assert.Single(seen);
        Assert.Contains(System.IO.Path.GetFileName(far), seen[0]);
        Assert.Contains(System.IO.Path.GetFileName(bad), seen[0]);
        form.Hide();
    }
}

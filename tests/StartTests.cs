using System;
using System.Windows.Forms;
using Xunit;

public class StartTests
{
    [Fact]
    public void MainWindowStartsWithTrackFileFromCommandLine()
    {
        MainForm form = TrackFiles.Open(TrackFiles.Write(2));
        RaceChartView chart = TrackFiles.Field<RaceChartView>(form, "chartView");
        ItemListPanel timeline = TrackFiles.Field<ItemListPanel>(form, "timeline");
        Assert.Single(chart.Session.traces);
        Assert.Equal(1, timeline.itemCount);
        form.Hide();
    }

    [Fact]
    public void DeviceWindowScansWithoutLogger()
    {
        using (MainForm2 settings = new MainForm2())
        {
            settings.SetSession(new ConfigFile());
            settings.allowEditing = true;
            settings.Show();
            Application.DoEvents();
            TrackFiles.Call(settings, "ScanPortsButton_Click", null, EventArgs.Empty);
            Assert.Empty(TrackFiles.Field<ComboBox>(settings, "list_portList").Items);
            settings.Close();
        }
    }
}

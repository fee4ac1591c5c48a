using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

/// <summary>
/// The device window with a Standard logger: the stand-in runs on a pseudo-terminal and the
/// window is made as the main window's Data menu makes it.
/// </summary>
public class DeviceWindowTests
{
    static MainForm2 Open()
    {
        ConfigFile config = new ConfigFile();
        MainForm2 window = new MainForm2();
        window.SetSession(config);
        window.allowEditing = true;
        window.scanSettings.EventSink += (kind, data) => { };
        window.Show();
        TrackFiles.Pump();
        return window;
    }

    /// <summary>
    /// Runs the window's timer until the condition holds, or fails after the time.
    /// </summary>
    static void Until(Func<bool> condition, int seconds = 20)
    {
        DateTime end = DateTime.Now.AddSeconds(seconds);
        while (!condition())
        {
            Assert.True(DateTime.Now < end, "timed out");
            Thread.Sleep(20);
            Application.DoEvents();
        }
    }

    static int State(MainForm2 window)
    {
        return TrackFiles.Field<int>(window, "m_state");
    }

    /// <summary>
    /// Scans, picks the stand-in's port and waits for its records.
    /// </summary>
    static ControllerBase Connect(MainForm2 window)
    {
        TrackFiles.Call(window, "ScanPortsButton_Click", null, EventArgs.Empty);
        ComboBox ports = TrackFiles.Field<ComboBox>(window, "list_portList");
        Assert.Single(ports.Items);
        ports.SelectedIndex = 0;
        Until(() => State(window) == 4);
        return TrackFiles.Field<ControllerBase>(window, "m_controller");
    }

    [Fact]
    public void ScanListsTheLoggerAndSelectingShowsItsRecords()
    {
        using (LoggerStandIn logger = new LoggerStandIn())
        {
            logger.AddRecord("20260615-102030-RACE", 2);
            logger.AddRecord("20260616-090000", 1);
            logger.Start();
            MainForm2 window = Open();
            ControllerBase controller = Connect(window);
            Assert.Equal("LOGGER-A", controller.Version);
            Assert.Equal("2.1", controller.Description);
            DataGridView records = TrackFiles.Field<DataGridView>(window, "dgv_Records");
            Assert.Equal(2, records.Rows.Count);
            Assert.Equal("RACE", records.Rows[0].Cells[5].Value);
            Assert.Equal(2026, controller.Samples[0].Year);
            Assert.Contains("2.1", TrackFiles.Field<ToolStripStatusLabel>(window, "lbl_Device").Text);
            window.Close();
        }
    }

    [Fact]
    public void DownloadWritesAFileTheMainWindowOpens()
    {
        using (LoggerStandIn logger = new LoggerStandIn())
        {
            logger.AddRecord("20260615-102030-RACE", 2);
            logger.Start();
            MainForm2 window = Open();
            Connect(window);
            string folder = Path.Combine(logger.Folder, "out");
            Directory.CreateDirectory(folder);
            TrackFiles.Call(window, "DownloadButton_Click", null, EventArgs.Empty);
            TrackFiles.WithDialogs(() => Until(() => State(window) != 4), dialog => TrackFiles.AnswerFile(dialog, Path.Combine(folder, "pick")), window);
            TrackFiles.WithDialogs(() => Until(() => State(window) == 4, 60), dialog => dialog.Close(), window);
            // The separator between the folder and the name is a hidden text, so the file lands
            // beside the folder, its name starting with the folder's.
            string file = Directory.GetFiles(logger.Folder, "out*").Single();
            TrackLog track = new TrackLog();
            Assert.True(track.LoadFile(file));
            Assert.Equal(2 * 940 + 20, track.Points.Count);
            LapTimes laps = track.BuildLaps(track.Session, track.Points.Count);
            Assert.Equal(3, laps.Laps.Count);
            Assert.Equal(94, laps.Laps[0].EndTime.TotalSeconds, 0);
            window.Close();
        }
    }
}

/*
 * Tests the device window (MainForm2) against a logger process that LoggerStandIn runs in its
 * --legacy or --simple mode, or in its plain mode, which plays a Standard logger. Each test first
 * fills the logger's folder (records, slots, name, firmware version) and then starts it, so the
 * data is there before the window connects. It then works the window through TrackFiles, which
 * reads controls and fields by name, clicks buttons and answers the dialogs that come up. The
 * controller behind the connected port is checked afterwards. Each logger sits in a using block,
 * so its process is ended before the next one starts.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

/// <summary>
/// The device window with Legacy and Simple loggers: the stand-in runs in its --legacy or
/// --simple mode.
/// </summary>
public class LegacyLoggerTests
{
    [Fact]
    public void ProbeTellsLegacySimpleAndStandardApart()
    {
        using (LoggerStandIn logger = new LoggerStandIn())
        {
            // The window is opened only after Start, so the port scan finds the logger already
            // answering on LoggerStandIn.Port.
            logger.Start("--legacy");
            MainForm2 window = DeviceWindowTests.Open();
            TrackFiles.Click(window, "btn_ScanPorts");
            // The entry's format, without a count, is hidden text; the probe gave what it shows.
            Assert.Equal("s-23627201", TrackFiles.Field<ComboBox>(window, "list_portList").Items.Cast<string>().Single());
            // m_portIndexes maps the first entry in the port list to its slot in m_controllers,
            // which gives the controller that the scan found behind that entry.
            ControllerBase legacy = TrackFiles.Field<ControllerBase[]>(window, "m_controllers")[TrackFiles.Field<List<int>>(window, "m_portIndexes")[0]];
            Assert.Equal(DeviceKind.Legacy, legacy.Mode);
            Assert.Equal("LOGGER-A", legacy.DeviceName);
            Assert.Equal("0001", legacy.Address);
            window.Close();
        }
        using (LoggerStandIn logger = new LoggerStandIn())
        {
            logger.Start("--simple");
            MainForm2 window = DeviceWindowTests.Open();
            // Connect returns the connected controller, and its Mode shows how the probe classed
            // the logger.
            Assert.Equal(DeviceKind.Simple, DeviceWindowTests.Connect(window).Mode);
            // In simple mode the list entry begins with the port path itself, unlike the legacy
            // entry checked above.
            Assert.Equal(LoggerStandIn.Port + "s-23627390", TrackFiles.Field<ComboBox>(window, "list_portList").Items[0]);
            window.Close();
        }
        // A Standard logger does not answer the probe, which ends well inside the scan's 500 ms,
        // so the port is retried as a Standard one.
        using (LoggerStandIn logger = new LoggerStandIn())
        {
            logger.Start();
            // The probe is run on a bare SerialDeviceController, with no window, so its timing is
            // measured alone; Name must be set to the port before the command is sent.
            SerialDeviceController probe = new SerialDeviceController();
            probe.Name = LoggerStandIn.Port;
            Stopwatch watch = Stopwatch.StartNew();
            probe.SendCommand(DeviceCommand.Reset, null);
            // Until polls until the controller leaves Busy, and the stopwatch started before Reset
            // measures the whole probe.
            DeviceWindowTests.Until(() => probe.GetStatus() != ChannelGroup.Busy);
            Assert.True(watch.ElapsedMilliseconds < 500);
            // IsPresent stays false because neither the Legacy nor the Simple probe got an answer.
            Assert.False(probe.IsPresent);
            // Disconnect releases the port before the using block ends the logger process.
            probe.Disconnect();
        }
    }

    [Fact]
    public void LegacyDownloadWritesFilesTheMainWindowOpens()
    {
        using (LoggerStandIn logger = new LoggerStandIn())
        {
            // AddRecord writes 2 laps of 940 rows plus 20 trailing rows, so the record holds 1900
            // sample rows.
            logger.AddRecord("20260615-102030-RACE", 2);
            logger.Start("--legacy");
            MainForm2 window = DeviceWindowTests.Open();
            ControllerBase controller = DeviceWindowTests.Connect(window);
            // Firmware 2.1 says the logger takes the extended read.
            Assert.True(controller.UsesExtendedRead);
            // Size divided by the 16-byte row length gives the row count AddRecord wrote: 2 × 940
            // + 20 = 1900.
            Assert.Equal(2 * 940 + 20, controller.Records[0].Size / 16);
            string folder = Path.Combine(logger.Folder, "out");
            Directory.CreateDirectory(folder);
            DeviceWindowTests.Download(window, folder);
            TrackLog track = new TrackLog();
            // The download writes its file next to the chosen folder, under a name starting with
            // "out", so it is looked up in the logger folder rather than inside "out".
            Assert.True(track.LoadFile(Directory.GetFiles(logger.Folder, "out*").Single()));
            Assert.Equal(2 * 940 + 20, track.Points.Count);
            // AddRecord marks finish crossings at rows 940 and 1880, which cut the 1900 points
            // into three stretches; this is the lap count asserted.
            Assert.Equal(3, track.BuildLaps(track.Session, track.Points.Count).Laps.Count);
            window.Close();
        }
    }

    [Fact]
    public void OlderLoggerTakesThePlainReadAndADownloadCanBeCancelled()
    {
        using (LoggerStandIn logger = new LoggerStandIn())
        {
            // This overwrites the "2.1" version the constructor wrote, before Start, so the logger
            // reports firmware 1.0 and the controller picks the plain read.
            File.WriteAllText(Path.Combine(logger.Folder, "firmware"), "1.0");
            // A 100-lap record gives 94,020 rows, so the stream lasts long enough for the second
            // press to land while it runs.
            logger.AddRecord("20260615-102030-RACE", 100);
            logger.Start("--legacy");
            MainForm2 window = DeviceWindowTests.Open();
            ControllerBase controller = DeviceWindowTests.Connect(window);
            Assert.False(controller.UsesExtendedRead);
            string folder = Path.Combine(logger.Folder, "out");
            Directory.CreateDirectory(folder);
            DeviceWindowTests.Download(window, folder);
            TrackLog track = new TrackLog();
            Assert.True(track.LoadFile(Directory.GetFiles(logger.Folder, "out*").Single()));
            Assert.Equal(100 * 940 + 20, track.Points.Count);
            // A second press of the download button while the samples stream cancels it: the
            // controller stops reading at once and keeps only the record's header.
            TrackFiles.Field<DataGridView>(window, "dgv_Records").Rows[0].Cells[1].Value = true;
            // Ticking the row's check cell first selects the record for this second download.
            TrackFiles.Click(window, "btn_Download");
            // The file dialog is answered with a path, and the helper waits until the controller's
            // CurrentCommand is ReadRecord, so the next click falls inside the streaming.
            TrackFiles.WithDialogs(() => DeviceWindowTests.Until(() => TrackFiles.Field<DeviceCommand>(controller, "CurrentCommand") == DeviceCommand.ReadRecord), dialog => TrackFiles.AnswerFile(dialog, Path.Combine(folder, "pick")), window);
            TrackFiles.Click(window, "btn_Download");
            DeviceWindowTests.Until(() => controller.GetStatus() != ChannelGroup.Busy, 2);
            // 4096 is the header length AddRecord writes, so no sample row was kept.
            Assert.Equal(4096, controller.ReadBuffer.Length);
            window.Close();
        }
    }

    [Fact]
    public void LegacyNameMemoryAndSlots()
    {
        using (LoggerStandIn logger = new LoggerStandIn())
        {
            // AddSlot fills slot 1 before Start, so the logger has a slot to report when the slots
            // are read.
            logger.AddSlot();
            logger.AddRecord("20260615-102030-RACE", 1);
            logger.Start("--legacy");
            MainForm2 window = DeviceWindowTests.Open();
            ControllerBase controller = DeviceWindowTests.Connect(window);
            TrackFiles.Click(window, "btn_RenameDevice");
            // The rename dialog is filled in and confirmed while the helper waits 200 ms and lets
            // the window go idle.
            TrackFiles.WithDialogs(() => { Thread.Sleep(200); DeviceWindowTests.Idle(window); }, dialog =>
            {
                TrackFiles.Field<TextBox>(dialog, "inputTextBox").Text = "RENAMED";
                TrackFiles.Click(dialog, "okButton");
            }, window);
            // Erase asks for confirmation, and the Yes button is pressed.
            TrackFiles.WithDialogs(() => TrackFiles.Click(window, "btn_Erase"), dialog => DeviceWindowTests.Press(dialog, "Yes"), window);
            Thread.Sleep(200);
            DeviceWindowTests.Idle(window);
            // Connecting again reads the name and record list back from the logger, so the
            // assertions check what it stored, not what the window cached.
            controller = DeviceWindowTests.Connect(window);
            Assert.Equal("RENAMED", controller.DeviceName);
            Assert.Empty(controller.Records);
            // All slots are read with their progress; the first is copied to the second, both
            // are written, and the first is deleted.
            TrackFiles.Field<TabControl>(window, "tabControl").SelectedIndex = 1;
            DeviceWindowTests.ReadSlots(window);
            // All 16 slots are read, including the empty ones.
            Assert.Equal(16, controller.SlotsRead);
            SlotTable[] slots = TrackFiles.Field<SlotTable[]>(window, "m_slots");
            Assert.Equal("SLOT ONE", slots[0].Name.Trim());
            // Slot 2 becomes a copy of slot 1 under a new name, so the write sends two loaded
            // slots.
            slots[1] = slots[0].DeepCopy();
            slots[1].Name = "SLOT TWO";
            // The write shows a message that is dismissed with OK; the sleep and Idle let the
            // write finish before the delete.
            TrackFiles.WithDialogs(() => TrackFiles.Click(window, "btn_WriteSlots"), dialog => DeviceWindowTests.Press(dialog, "OK"), window);
            Thread.Sleep(200);
            DeviceWindowTests.Idle(window);
            DeviceWindowTests.DeleteFirstSlot(window);
            DeviceWindowTests.ReadSlots(window);
            slots = TrackFiles.Field<SlotTable[]>(window, "m_slots");
            // After the first slot is deleted and the slots are read again, slot 1 is empty while
            // slot 2 still holds the copied marker.
            Assert.False(slots[0].IsLoaded);
            Assert.Equal("SLOT TWO", slots[1].Name.Trim());
            // 20.002 is the first marker's longitude set by AddSlot, compared to four decimal
            // places.
            Assert.Equal(20.002, slots[1].Slots[0].Position.Longitude, 4);
            window.Close();
        }
    }

    /// <summary>
    /// A firmware file as RecordFileParser reads it: a label, three messages and the checksum of
    /// every byte up to its 0x14.
    /// </summary>
    static string Firmware(bool spoil = false)
    {
        // Each part opens with 0x3C and a code byte and is closed by 0x3C 0x11; the first part
        // carries the two-byte label.
        List<byte> file = new List<byte> { 0x3C, 0x13, (byte)'L', (byte)'1', 0x3C, 0x11 };
        for (int message = 0; message < 3; message++)
        {
            file.AddRange(new byte[] { 0x3C, 0x10 });
            // Each message holds 50 bytes that count 0 to 49, rotated by the message index, so the
            // three messages differ.
            file.AddRange(Enumerable.Range(0, 50).Select(i => (byte)((i + message) % 50)));
            file.AddRange(new byte[] { 0x3C, 0x11 });
        }
        file.AddRange(new byte[] { 0x3C, 0x14 });
        // The checksum covers every byte so far, including the 0x3C 0x14 marker; spoil adds 1, so
        // the stored sum no longer matches.
        int sum = file.Sum(b => b) + (spoil ? 1 : 0);
        // The sum is stored as its low and then its high byte, e.g. 0x1234 is written as 0x34,
        // 0x12.
        file.AddRange(new byte[] { (byte)sum, (byte)(sum >> 8), 0x3C, 0x11 });
        // A fresh GUID name in the temp folder keeps files from different calls apart.
        string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".fw");
        File.WriteAllBytes(path, file.ToArray());
        return path;
    }

    [Fact]
    public void FirmwareGoesToLegacyAtOnceAndToSimpleThroughItsBootloader()
    {
        // A spoiled checksum is refused by the parser alone, before any logger is started.
        Assert.False(new RecordFileParser().ParseFile(Firmware(true)));
        // The same upload steps run for both modes; each gets its own logger process.
        foreach (string mode in new[] { "--legacy", "--simple" })
        {
            using (LoggerStandIn logger = new LoggerStandIn())
            {
                logger.Start(mode);
                MainForm2 window = DeviceWindowTests.Open();
                ControllerBase controller = DeviceWindowTests.Connect(window);
                string firmware = Firmware();
                // The firmware button first shows a message that is confirmed with OK.
                TrackFiles.WithDialogs(() => TrackFiles.Click(window, "btn_Firmware"), dialog => DeviceWindowTests.Press(dialog, "OK"), window);
                // The file dialog is answered with the image path, then the helper waits for the
                // window's state to reach 96 and then leave it, which spans the upload.
                TrackFiles.WithDialogs(() => { Thread.Sleep(200); DeviceWindowTests.Until(() => DeviceWindowTests.State(window) == 96); DeviceWindowTests.Until(() => DeviceWindowTests.State(window) != 96); }, dialog => TrackFiles.AnswerFile(dialog, firmware), window);
                // A finished upload leaves the controller Done with Progress at 100.
                Assert.Equal(ChannelGroup.Done, controller.GetStatus());
                Assert.Equal(100, controller.Progress);
                window.Close();
            }
        }
    }
}

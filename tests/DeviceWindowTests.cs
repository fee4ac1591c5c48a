/*
 * Drives the device window end to end against a scripted logger process on a pseudo-terminal, plus
 * a few checks of the frame codec, the block parser, the firmware file reader and the dump picker
 * without a window. Open, Connect, Until, Idle and State are the shared steps: a test opens the
 * window wired to a main window, connects by scanning the one listed port, then clicks buttons and
 * answers dialogs through TrackFiles. Progress is seen only through private fields read by
 * reflection, chiefly m_state, m_pendingAction and m_controller. Each request follows the same
 * order: click, short sleep, wait for idle, then assert.
 */
using System;
using System.Diagnostics;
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
    /// <summary>
    /// Makes the window as the Data menu of a main window does, without its modal wait: the main
    /// window's settings, and its HandleCommand takes what the window raises.
    /// </summary>
    internal static MainForm2 Open(MainForm main = null)
    {
        // With no main window given, a fresh one from TrackFiles.Open supplies the settings; the
        // naming test passes a reopened one to check what was saved.
        main = main ?? TrackFiles.Open();
        MainForm2 window = new MainForm2();
        // The window shares the main window's own ConfigFile object from its private "config"
        // field, so changes made here appear in the main window's settings.
        window.SetConfigFile(TrackFiles.Field<ConfigFile>(main, "config"));
        window.allowEditing = true;
        // CreateDelegate binds the private HandleCommand of that main instance by name; it throws
        // if no method of that name fits SessionHandler, which fails the test before the window is
        // shown.
        window.deviceEvents.EventSink += (SessionHandler)Delegate.CreateDelegate(typeof(SessionHandler), main, "HandleCommand");
        window.Show();
        // Lets the shown window handle its pending messages before the caller starts clicking.
        TrackFiles.Pump();
        return window;
    }

    /// <summary>
    /// Runs the window's timer until the condition holds, or fails after the time.
    /// </summary>
    internal static void Until(Func<bool> condition, int seconds = 20)
    {
        // The condition is tested before any pumping, so one that already holds returns at once.
        DateTime end = DateTime.Now.AddSeconds(seconds);
        while (!condition())
        {
            // Asserting before the sleep means the timeout fails the test as soon as the deadline
            // passes, not one wait later.
            Assert.True(DateTime.Now < end, "timed out");
            Thread.Sleep(20);
            Application.DoEvents();
        }
    }

    internal static int State(MainForm2 window)
    {
        // The tests compare this private value only to fixed numbers (4, 122, 600), never to named
        // constants.
        return TrackFiles.Field<int>(window, "m_state");
    }

    /// <summary>
    /// Scans, picks the stand-in's port and waits for its records.
    /// </summary>
    internal static ControllerBase Connect(MainForm2 window)
    {
        TrackFiles.Click(window, "btn_ScanPorts");
        ComboBox ports = TrackFiles.Field<ComboBox>(window, "list_portList");
        // Exactly one port must be listed; a second pseudo-terminal or a leftover device would
        // fail here before any selection.
        Assert.Single(ports.Items);
        ports.SelectedIndex = 0;
        // Idle waits for this same state 4, with no pending action besides; a connection that
        // never reaches it fails after 20 s.
        Until(() => State(window) == 4);
        return TrackFiles.Field<ControllerBase>(window, "m_controller");
    }

    [Fact]
    public void ScanListsTheLoggerAndSelectingShowsItsRecords()
    {
        using (LoggerStandIn logger = new LoggerStandIn())
        {
            // The tag after the second '-' of the name becomes the record's tag, as the logger
            // splits its file names into at most three parts.
            logger.AddRecord("20260615-102030-RACE", 2);
            logger.AddRecord("20260616-090000", 1);
            logger.Start();
            MainForm2 window = Open();
            ControllerBase controller = Connect(window);
            // The expected name and version come from the files LoggerStandIn writes into the
            // logger's folder, which the logger reads at start.
            Assert.Equal("LOGGER-A", controller.DeviceName);
            Assert.Equal("2.1", controller.Description);
            DataGridView records = TrackFiles.Field<DataGridView>(window, "dgv_Records");
            Assert.Equal(2, records.Rows.Count);
            // Column 5 of the first row holds the tag taken from the record's file name.
            Assert.Equal("RACE", records.Rows[0].Cells[5].Value);
            Assert.Equal(2026, controller.Records[0].Year);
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
            // The second sample jumps away; the route check (Ctrl+1, Ctrl+2, Ctrl+G, Ctrl+D)
            // draws it back between its neighbours.
            string record = Path.Combine(logger.Folder, "records", "20260615-102030-RACE.bin");
            // The record file is changed before Start, since the logger reads every record into
            // memory once at startup.
            byte[] bytes = File.ReadAllBytes(record);
            // Offset 4096 + 16 skips the 4096-byte header and the first 16-byte sample row, so the
            // coordinate lands on the second sample.
            LoggerStandIn.Coordinate(55).CopyTo(bytes, 4096 + 16);
            File.WriteAllBytes(record, bytes);
            logger.Start();
            MainForm2 window = Open();
            Connect(window);
            foreach (Keys key in new[] { Keys.D1, Keys.D2, Keys.G, Keys.D })
                TrackFiles.Call(window, "ProcessCmdKey", new Message(), Keys.Control | key);
            string folder = Path.Combine(logger.Folder, "out");
            Directory.CreateDirectory(folder);
            // Waits for the download to finish and closes any dialog it raises.
            Download(window, folder);
            // The separator between the folder and the name is a hidden text, so the file lands
            // beside the folder, its name starting with the folder's.
            string file = Directory.GetFiles(logger.Folder, "out*").Single();
            TrackLog track = new TrackLog();
            Assert.True(track.LoadFile(file));
            Assert.Equal(2 * 940 + 20, track.Points.Count);
            // The jumped sample must sit within 1000 of the first point's Y, which holds only if
            // the route check pulled it back.
            Assert.InRange(track.Points[1].Y, track.Points[0].Y - 1000, track.Points[0].Y + 1000);
            LapTimes laps = track.BuildLaps(track.Session, track.Points.Count);
            Assert.Equal(3, laps.Laps.Count);
            // Precision 0 rounds both values to whole seconds before comparing, so any first lap
            // from 93.5 to 94.5 s passes.
            Assert.Equal(94, laps.Laps[0].LapTime.TotalSeconds, 0);
            window.Close();
        }
    }

    internal static void Press(Form dialog, string button)
    {
        // Button texts may carry '&' mnemonic marks, which are stripped before comparing; First
        // throws if no button matches, which fails the test.
        dialog.Controls.OfType<Button>().First(b => b.Text.Replace("&", "") == button).PerformClick();
    }

    /// <summary>
    /// Waits until the window has taken the request and is idle again.
    /// </summary>
    internal static void Idle(MainForm2 window, int seconds = 20)
    {
        // Both conditions are needed: state 4 alone can hold before a queued action has been taken
        // up.
        Until(() => TrackFiles.Field<PendingAction>(window, "m_pendingAction") == PendingAction.None && State(window) == 4, seconds);
    }

    [Fact]
    public void RenameIsKeptAndEraseEmptiesTheMemory()
    {
        using (LoggerStandIn logger = new LoggerStandIn())
        {
            logger.AddRecord("20260615-102030-RACE", 1);
            logger.Start();
            MainForm2 window = Open();
            Connect(window);
            TrackFiles.Click(window, "btn_RenameDevice");
            // The 200 ms sleep lets the window take the request first; without it Idle could see
            // the old idle state and return while the rename dialog has not yet been answered.
            TrackFiles.WithDialogs(() => { Thread.Sleep(200); Idle(window); }, dialog =>
            {
                TrackFiles.Field<TextBox>(dialog, "inputTextBox").Text = "RENAMED";
                TrackFiles.Click(dialog, "okButton");
            }, window);
            // Erasing asks for confirmation, answered with the button labelled Yes.
            TrackFiles.WithDialogs(() => TrackFiles.Click(window, "btn_Erase"), dialog => Press(dialog, "Yes"), window);
            Thread.Sleep(200);
            Idle(window);
            // A rescan shows what the logger kept.
            ControllerBase controller = Connect(window);
            // A rescan reads the name and record list back from the logger, which keeps renames
            // and erases in memory while it runs.
            Assert.Equal("RENAMED", controller.DeviceName);
            Assert.Empty(controller.Records);
            Assert.Equal(0, TrackFiles.Field<DataGridView>(window, "dgv_Records").Rows.Count);
            window.Close();
        }
    }

    [Fact]
    public void SlotsAreReadWrittenAndDeleted()
    {
        using (LoggerStandIn logger = new LoggerStandIn())
        {
            // Only the first slot file is written; the logger answers every missing slot with 160
            // bytes of 0xFF.
            logger.AddSlot();
            logger.Start();
            MainForm2 window = Open();
            Connect(window);
            TrackFiles.Field<TabControl>(window, "tabControl").SelectedIndex = 1;
            ReadSlots(window);
            SlotTable[] slots = TrackFiles.Field<SlotTable[]>(window, "m_slots");
            Assert.Equal("SLOT ONE", slots[0].Name.Trim());
            Assert.Equal(50.001, slots[0].Slots[0].Position.Latitude, 4);
            // The second slot is erased memory, which reads as an empty slot.
            Assert.False(slots[1].IsLoaded);
            // An erased slot must read the same as a newly made SlotTable, so its name is compared
            // with a fresh one's.
            Assert.Equal(new SlotTable().Name, slots[1].Name);
            // The second slot gets a copy of the first, and both are written.
            slots[1] = slots[0].DeepCopy();
            slots[1].Name = "SLOT TWO";
            // The slot write ends in a dialog, answered with OK.
            TrackFiles.WithDialogs(() => TrackFiles.Click(window, "btn_WriteSlots"), dialog => Press(dialog, "OK"), window);
            Thread.Sleep(200);
            Idle(window);
            ReadSlots(window);
            slots = TrackFiles.Field<SlotTable[]>(window, "m_slots");
            Assert.Equal("SLOT TWO", slots[1].Name.Trim());
            DeleteFirstSlot(window);
            ReadSlots(window);
            slots = TrackFiles.Field<SlotTable[]>(window, "m_slots");
            Assert.False(slots[0].IsLoaded);
            Assert.True(slots[1].IsLoaded);
            // The second slot is saved to XML, cleared, and loaded back.
            string xml = Path.Combine(logger.Folder, "slot.xml");
            TrackFiles.Field<DataGridView>(window, "dgv_Slots").Rows[1].Selected = true;
            // Grid selection alone is not relied on; the private selected row is set too, so the
            // save menu item acts on row 1.
            typeof(MainForm2).GetField("m_selectedRow", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(window, 1);
            TrackFiles.WithDialogs(() => TrackFiles.Click(window, "m_saveSlotMenuItem"), dialog => TrackFiles.AnswerFile(dialog, xml), window);
            // A heading written with a fraction is read to the nearest degree.
            File.WriteAllText(xml, System.Text.RegularExpressions.Regex.Replace(File.ReadAllText(xml), "(<s-23634557>-?[0-9]+)(</s-23634557>)", "${1}.4$2"));
            // Clearing must reset the slot, shown by the first marker's lock dropping, so the
            // later load is what brings the values back.
            TrackFiles.Click(window, "m_clearSlotMenuItem");
            Assert.False(TrackFiles.Field<SlotTable[]>(window, "m_slots")[1].Slots[0].IsLocked);
            // The values checked after loading were set before saving, so they prove the XML round
            // trip, including the edited heading text.
            TrackFiles.WithDialogs(() => TrackFiles.Click(window, "m_loadSlotMenuItem"), dialog => TrackFiles.AnswerFile(dialog, xml), window);
            SlotTable loaded = TrackFiles.Field<SlotTable[]>(window, "m_slots")[1];
            Assert.Equal("SLOT TWO", loaded.Name.Trim());
            Assert.Equal(50.001, loaded.Slots[0].Position.Latitude, 4);
            Assert.Equal(20.002, loaded.Slots[0].Position.Longitude, 4);
            window.Close();
        }
    }

    /// <summary>
    /// Presses the window's read-slots button and waits until all are read.
    /// </summary>
    internal static void ReadSlots(MainForm2 window)
    {
        // The same click, sleep and idle sequence serves every slot read, so the m_slots arrays
        // read afterwards are complete.
        TrackFiles.Click(window, "btn_ReadSlots");
        Thread.Sleep(200);
        Idle(window);
    }

    /// <summary>
    /// Presses the delete-slots button and ticks the first slot in the selection it shows.
    /// </summary>
    internal static void DeleteFirstSlot(MainForm2 window)
    {
        TrackFiles.Click(window, "btn_DeleteSlots");
        TrackFiles.WithDialogs(() => { Thread.Sleep(200); Idle(window); }, dialog =>
        {
            // The first check box stands for the first slot in the selection dialog.
            TrackFiles.Field<CheckBox[]>(dialog, "itemCheckBoxes")[0].Checked = true;
            TrackFiles.Click(dialog, "okButton");
        }, window);
    }

    /// <summary>
    /// A firmware file as SegmentList reads it: two stamps, then each segment as start marker, id,
    /// length, data, checksum and end marker.
    /// </summary>
    static string Firmware(int segments, bool spoil = false)
    {
        System.Collections.Generic.List<byte> file = new System.Collections.Generic.List<byte>();
        // The two stamps come first, as four bytes each from BitConverter.
        file.AddRange(BitConverter.GetBytes(1u));
        file.AddRange(BitConverter.GetBytes(2u));
        for (int segment = 0; segment < segments; segment++)
        {
            // Each segment's 300 bytes differ by its number, so segments are not identical; byte
            // values wrap past 255.
            byte[] data = Enumerable.Range(0, 300).Select(i => (byte)(i + segment)).ToArray();
            // The checksum sums the id, both length bytes and the data; for segment 0 that is 64 +
            // 44 + 1 + 33586 = 33695, since bytes 0 to 255 add to 32640 and the wrapped 0 to 43
            // add 946.
            int sum = 0x40 + (300 & 0xFF) + (300 >> 8) + data.Sum(b => b);
            // 300 is written low byte first: 44, then 1.
            file.AddRange(new byte[] { 0xC4, 0x40, 300 & 0xFF, 300 >> 8 });
            file.AddRange(data);
            // Stored as two bytes; spoil adds one, so every segment's checksum is off by one.
            file.AddRange(BitConverter.GetBytes((ushort)(spoil ? sum + 1 : sum)));
            file.Add(0xFE);
        }
        // A new name per call keeps files from different tests apart.
        string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".fw");
        File.WriteAllBytes(path, file.ToArray());
        return path;
    }

    [Fact]
    public void BootloaderTakesTheFirmwareAndRestarts()
    {
        using (LoggerStandIn logger = new LoggerStandIn())
        {
            // In its bootloader the logger takes each frame but the identity request as a firmware
            // segment, and leaves the bootloader at the next identity request once any segment has
            // arrived.
            logger.Start("--bootloader");
            MainForm2 window = Open();
            ControllerBase controller = Connect(window);
            Assert.Equal(DeviceKind.Bootloader, controller.Mode);
            string firmware = Firmware(5);
            TrackFiles.WithDialogs(() => TrackFiles.Click(window, "btn_Firmware"), dialog => Press(dialog, "OK"), window);
            // The waits are passed to WithDialogs so the file dialog can be answered while the
            // window runs through state 122 and back to 4.
            TrackFiles.WithDialogs(() => { Thread.Sleep(200); Until(() => State(window) == 122); Until(() => State(window) == 4); }, dialog => TrackFiles.AnswerFile(dialog, firmware), window);
            Assert.Equal(100, controller.Progress);
            // After the last segment the controller reports Done, and Progress shows 100.
            Assert.Equal(ChannelGroup.Done, controller.GetStatus());
            Assert.True(TrackFiles.Field<Button>(window, "btn_Erase").Enabled && TrackFiles.Field<DataGridView>(window, "dgv_Slots").Enabled);
            // Programmed, the logger answers as a Standard one again.
            Assert.Equal(DeviceKind.Standard, Connect(window).Mode);
            window.Close();
        }
    }

    [Fact]
    public void FirmwareFileNeedsItsChecksums()
    {
        // Two good segments load; spoiled checksums and a file written by TrackFiles.Write are
        // refused.
        Assert.True(new SegmentList().LoadFile(Firmware(2)));
        Assert.False(new SegmentList().LoadFile(Firmware(2, true)));
        Assert.False(new SegmentList().LoadFile(TrackFiles.Write(1)));
    }

    [Fact]
    public void FramesDecodeApartAndBlocksFillEveryIndex()
    {
        // Two ports' answers, decoded a byte of each in turn, each by its own codec.
        FrameCodec first = new FrameCodec(), second = new FrameCodec();
        // The loop walks both frames by one.Length, so it counts on the two encoded frames having
        // equal length.
        byte[] one = first.Encode(0x21, new byte[] { 1, 2, 3 }), two = second.Encode(0x22, new byte[] { 4, 5, 6 });
        int firstId = 0, secondId = 0;
        for (int i = 0; i < one.Length; i++)
        {
            // DecodeByte gives 0 until a frame is complete, so OR-ing keeps only the id of the
            // completed frame.
            firstId |= first.DecodeByte(one[i]);
            secondId |= second.DecodeByte(two[i]);
        }
        Assert.Equal(0x21, firstId);
        Assert.Equal(0x22, secondId);
        // A record of 4096 blocks, as many as the parser holds, parses whole.
        StreamParser parser = new StreamParser();
        // Each payload is a 0 byte, the block index low then high, one data byte 7, and a
        // last-block flag set only on block 4095.
        for (int block = 0; block < 4096; block++)
            parser.RawBytes.AddRange(first.Encode(0x10, new byte[] { 0, (byte)block, (byte)(block >> 8), 7, (byte)(block == 4095 ? 1 : 0) }));
        // Both counts must reach 4096, so the highest index, 4095, is filled as well.
        Assert.Equal(4096, parser.ParseRecords());
        Assert.Equal(4096, parser.ContiguousBlocks);
    }

    [Fact]
    public void DumpAddressesStayInTheRangeShown()
    {
        PickerDialog picker = new PickerDialog();
        picker.Show();
        TrackFiles.Field<RadioButton>(picker, "addressRadioButton").PerformClick();
        TrackFiles.Field<TextBox>(picker, "startAddressText").Text = "0";
        // Unit 0x1000, past the 0 - 7FF shown.
        TrackFiles.Field<TextBox>(picker, "endAddressText").Text = (0x1000 * 4096).ToString();
        // Exactly one dialog is expected and closed, and the picker stays open, so an end past the
        // shown range is rejected.
        var seen = TrackFiles.WithDialogs(() => TrackFiles.Click(picker, "okBtn"), dialog => dialog.Close(), picker);
        Assert.Single(seen);
        Assert.True(picker.Visible);
        picker.Close();
    }

    [Fact]
    public void CommandsAreBusyThenDoneOrFailed()
    {
        using (LoggerStandIn logger = new LoggerStandIn())
        {
            logger.AddRecord("20260615-102030", 1);
            logger.Start();
            SerialController controller = new SerialController();
            controller.Name = LoggerStandIn.Port;
            // The window is left out here; the controller is driven directly on the logger's port.
            Assert.Equal(ChannelGroup.Accepted, controller.SendCommand(DeviceCommand.ConnectStandard, null));
            // Read straight after SendCommand, so it shows the command still running.
            Assert.Equal(ChannelGroup.Busy, controller.GetStatus());
            Until(() => controller.GetStatus() != ChannelGroup.Busy);
            Assert.Equal(ChannelGroup.Done, controller.GetStatus());
            Assert.Equal(1, controller.RecordCount);
            // A record the logger does not hold is refused; a command without an exchange is
            // refused at once.
            controller.Records.Add(controller.Records[0]);
            // Index 1 exists only in the controller's list; the logger holds one record and
            // refuses the index with a data byte of 1.
            controller.SendCommand(DeviceCommand.ReadRecordStandard, 1);
            Until(() => controller.GetStatus() != ChannelGroup.Busy);
            Assert.Equal(ChannelGroup.Failed, controller.GetStatus());
            // Connect is not among this controller's commands, so SendCommand answers Failed
            // without an exchange and GetStatus agrees.
            Assert.Equal(ChannelGroup.Failed, controller.SendCommand(DeviceCommand.Connect, null));
            Assert.Equal(ChannelGroup.Failed, controller.GetStatus());
            controller.SendCommand(DeviceCommand.ReadRecordStandard, 0);
            Until(() => controller.GetStatus() != ChannelGroup.Busy);
            Assert.Equal(controller.Records[0].Size, controller.ReadBuffer.Length);
            controller.Disconnect();
            // Disconnect is called a second time; any exception from it fails the test.
            controller.Disconnect();
            logger.Dispose();
        }
        // A logger that says nothing fails the command once its wait is over.
        using (Process silent = Process.Start("socat", "pty,raw,echo=0,link=/dev/ttyUSB6 pty,raw,echo=0"))
        {
            // The silent pair's link path appears only once the pseudo-terminal process is up, so
            // the test waits for it.
            Until(() => File.Exists("/dev/ttyUSB6"));
            SerialController controller = new SerialController();
            controller.Name = "/dev/ttyUSB6";
            // Nothing reads the other end, so the reset gets no answer and must end as Failed once
            // the controller's wait runs out.
            controller.SendCommand(DeviceCommand.ResetStandard, null);
            Until(() => controller.GetStatus() != ChannelGroup.Busy);
            Assert.Equal(ChannelGroup.Failed, controller.GetStatus());
            controller.Disconnect();
            silent.Kill();
            // The link is removed by hand after the process is killed.
            File.Delete("/dev/ttyUSB6");
        }
    }

    [Fact]
    public void StandardLoggerEntersItsBootloaderForFirmware()
    {
        using (LoggerStandIn logger = new LoggerStandIn())
        {
            logger.Start();
            MainForm2 window = Open();
            ControllerBase controller = Connect(window);
            string firmware = Firmware(3);
            TrackFiles.WithDialogs(() => TrackFiles.Click(window, "btn_Firmware"), dialog => Press(dialog, "OK"), window);
            TrackFiles.WithDialogs(() => { Thread.Sleep(200); Until(() => State(window) == 122); Until(() => State(window) == 4); }, dialog => TrackFiles.AnswerFile(dialog, firmware), window);
            // The logger stays in its bootloader after programming until an identity request
            // comes, so the controller still reports Bootloader.
            Assert.Equal(DeviceKind.Bootloader, controller.Mode);
            Assert.Equal(100, controller.Progress);
            Assert.Equal(ChannelGroup.Done, controller.GetStatus());
            window.Close();
        }
    }

    [Fact]
    public void DumpWritesTheMemoryAndADownloadCanBeCancelled()
    {
        using (LoggerStandIn logger = new LoggerStandIn())
        {
            logger.AddRecord("20260615-102030", 100);
            logger.Start();
            string home = Environment.CurrentDirectory;
            // The dump file is written to the working folder, so it is moved into the logger's
            // folder and restored in the finally block.
            Environment.CurrentDirectory = logger.Folder;
            try
            {
                MainForm2 window = Open();
                ControllerBase controller = Connect(window);
                // Ctrl+1, Ctrl+Q, Ctrl+F, Ctrl+A show the dump button.
                foreach (Keys key in new[] { Keys.D1, Keys.Q, Keys.F, Keys.A })
                    TrackFiles.Call(window, "ProcessCmdKey", new Message(), Keys.Control | key);
                TrackFiles.WithDialogs(() => TrackFiles.Click(window, "btn_Dump"), dialog =>
                {
                    // Unit mode with 0 to 2 asks for three 4096-byte units; the logger fills a (2
                    // + 1) * 4096 = 12288-byte memory with 0xFF, copies the records in and sends
                    // it from 0 * 4096.
                    TrackFiles.Field<RadioButton>(dialog, "unitRadioButton").Checked = true;
                    TrackFiles.Field<TextBox>(dialog, "startAddressText").Text = "0";
                    TrackFiles.Field<TextBox>(dialog, "endAddressText").Text = "2";
                    TrackFiles.Click(dialog, "okBtn");
                }, window);
                Thread.Sleep(200);
                Idle(window);
                byte[] record = File.ReadAllBytes(Directory.GetFiles(Path.Combine(logger.Folder, "records")).Single());
                // With one record at least 12288 bytes long, the dump equals that record's first
                // three units.
                Assert.Equal(record.Take(3 * 4096), controller.DumpBytes);
                // The range names the dump's binary file, which lands in the working folder.
                Assert.Equal(3 * 4096, new FileInfo(Path.Combine(logger.Folder, "s-23627921")).Length);
                // A second press of the download button while a record streams cancels it: the
                // controller stops reading at once, so the record never reaches it.
                TrackFiles.Click(window, "btn_Download");
                // State 600 is awaited after the file is picked, so the second click lands while
                // the record is streaming.
                TrackFiles.WithDialogs(() => Until(() => State(window) == 600), dialog => TrackFiles.AnswerFile(dialog, Path.Combine(logger.Folder, "pick")), window);
                TrackFiles.Click(window, "btn_Download");
                // Cancelling must end the command within 2 s, and ReadBuffer must stay null.
                Until(() => controller.GetStatus() != ChannelGroup.Busy, 2);
                Assert.Null(controller.ReadBuffer);
                window.Close();
            }
            finally
            {
                // Restored even when an assertion fails, so later tests see the usual working
                // folder.
                Environment.CurrentDirectory = home;
            }
        }
    }

    internal static void Download(MainForm2 window, string folder)
    {
        TrackFiles.Click(window, "btn_Download");
        // The first dialog is the file choice; the wait ends as soon as the window leaves state 4.
        TrackFiles.WithDialogs(() => Until(() => State(window) != 4), dialog => TrackFiles.AnswerFile(dialog, Path.Combine(folder, "pick")), window);
        // Further dialogs are closed unanswered, and the download may take up to 60 s to return to
        // state 4.
        TrackFiles.WithDialogs(() => Until(() => State(window) == 4, 60), dialog => dialog.Close(), window);
    }

    [Fact]
    public void NamingOptionsAreKeptAndSmoothingChangesWhatIsWritten()
    {
        using (LoggerStandIn logger = new LoggerStandIn())
        {
            logger.AddRecord("20260615-102030-RACE", 1);
            logger.Start();
            MainForm2 window = Open();
            string[] names = { "cb_NameDevice", "cb_NameTag", "cb_NameDate", "cb_NameTime", "cb_NameCustom", "cb_NameCounter" };
            // Reads the six naming boxes in this fixed order each time it is called, so it also
            // serves the reopened window.
            Func<bool[]> ticked = () => names.Select(box => TrackFiles.Field<CheckBox>(window, box).Checked).ToArray();
            // A first start ticks tag, date and time.
            Assert.Equal(new[] { false, true, true, true, false, false }, ticked());
            Connect(window);
            foreach (string box in names)
                TrackFiles.Field<CheckBox>(window, box).Checked = !box.EndsWith("Date") && !box.EndsWith("Time");
            TrackFiles.Field<TextBox>(window, "txt_CustomText").Text = "DAY";
            string folder = Path.Combine(logger.Folder, "out");
            Directory.CreateDirectory(folder);
            Download(window, folder);
            // Ctrl+1, Ctrl+2, then Ctrl+T, Ctrl+S switch smoothing on for the next download.
            foreach (Keys key in new[] { Keys.D1, Keys.D2, Keys.T, Keys.S })
                TrackFiles.Call(window, "ProcessCmdKey", new Message(), Keys.Control | key);
            Assert.True(TrackFiles.Field<ConfigFile>(window, "configFile").Settings.Download.Smoothing);
            // The first record row's second cell is set to true again before the second download.
            TrackFiles.Field<DataGridView>(window, "dgv_Records").Rows[0].Cells[1].Value = true;
            Download(window, folder);
            // Ordinal sorting puts the counter 1 file ahead of the counter 2 file.
            string[] files = Directory.GetFiles(logger.Folder, "out*").OrderBy(f => f).ToArray();
            Assert.Equal(2, files.Length);
            // Name, tag, custom text and counter, each followed by the (placeholder) separator;
            // the counter starts at the settings' 1 and moves on for the next file.
            string separator = "s-23638830";
            Assert.Contains("LOGGER-A" + separator + "RACE" + separator + "DAY" + separator + "1" + separator, files[0]);
            Assert.Contains("LOGGER-A" + separator + "RACE" + separator + "DAY" + separator + "2" + separator, files[1]);
            string[] plain = File.ReadAllLines(files[0]), smoothed = File.ReadAllLines(files[1]);
            Assert.Equal(plain.Length, smoothed.Length);
            // The first 20 lines may match; smoothing must change some later line while the line
            // count stays the same.
            Assert.NotEqual(plain.Skip(20), smoothed.Skip(20));
            // Closed, the settings saved as the Data menu does, and the program started again:
            // the same choices, text and counter.
            window.Close();
            // Saving by hand follows the close, since the window's close is not relied on to save.
            TrackFiles.Field<ConfigFile>(window, "configFile").Save();
            window = Open(TrackFiles.Reopen());
            Assert.Equal(new[] { true, true, false, false, true, true }, ticked());
            Assert.Equal("DAY", TrackFiles.Field<TextBox>(window, "txt_CustomText").Text);
            // Two downloads moved the counter from 1 to 3, and the saved settings keep that.
            Assert.Equal("3", TrackFiles.Field<TextBox>(window, "txt_Counter").Text);
            window.Close();
        }
    }

    static void Select(MainForm2 window, int row, int marker)
    {
        // Both private fields are set directly, so the slot menu items act on this row and marker
        // without mouse input.
        typeof(MainForm2).GetField("m_selectedRow", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(window, row);
        typeof(MainForm2).GetField("m_selectedMarker", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(window, marker);
    }

    [Fact]
    public void SlotEditsChangeTheWindowsSlots()
    {
        MainForm2 window = Open();
        SlotTable[] slots = TrackFiles.Field<SlotTable[]>(window, "m_slots");
        // Slots are edited in the window's own array, so the asserts below see what the menu items
        // changed.
        slots[0].Slots[0].Position = new PointD(50.001, 20.002);
        slots[0].Slots[0].IsLocked = true;
        Select(window, 0, 0);
        TrackFiles.WithDialogs(() => TrackFiles.Click(window, "m_renameSlotMenuItem"), dialog =>
        {
            TrackFiles.Field<TextBox>(dialog, "inputTextBox").Text = "FAST LAP";
            TrackFiles.Click(dialog, "okButton");
        }, window);
        Assert.Equal("FAST LAP", slots[0].Name.Trim());
        TrackFiles.Click(window, "m_setDateMenuItem");
        // The slot keeps the year less 2000.
        Assert.Equal(DateTime.Now.Year - 2000, slots[0].Year);
        TrackFiles.WithDialogs(() => TrackFiles.Click(window, "m_editMarkerMenuItem"), dialog =>
        {
            TrackFiles.Field<TextBox>(dialog, "latitudeTextBox").Text = "50.123";
            TrackFiles.Click(dialog, "okButton");
        }, window);
        Assert.Equal(50.123, slots[0].Slots[0].Position.Latitude, 4);
        // A degree sign with no degrees before it is no coordinate, and the latitude stays.
        TrackFiles.WithDialogs(() => TrackFiles.Click(window, "m_editMarkerMenuItem"), dialog =>
        {
            // Text with no number before the degree sign is rejected and leaves the latitude at
            // 50.123.
            TrackFiles.Field<TextBox>(dialog, "latitudeTextBox").Text = "°30'";
            TrackFiles.Click(dialog, "okButton");
        }, window);
        Assert.Equal(50.123, slots[0].Slots[0].Position.Latitude, 4);
        TrackFiles.Click(window, "m_copyMarkerMenuItem");
        Select(window, 0, 1);
        // Pasting onto marker 1 copies both the lock and the position from marker 0.
        TrackFiles.Click(window, "m_pasteMarkerMenuItem");
        Assert.True(slots[0].Slots[1].IsLocked);
        Assert.Equal(20.002, slots[0].Slots[1].Position.Longitude, 4);
        // Pasted coordinates keep a longitude's sign after a comma and a space.
        Clipboard.SetText("50°30', -10°15'");
        TrackFiles.Click(window, "m_pasteCoordinatesMenuItem");
        // -10°15' is -(10 + 15/60) = -10.25; the minus after the comma and space carries over to
        // the minutes.
        Assert.Equal(-10.25, slots[0].Slots[1].Position.Longitude, 4);
        // Column 6 of row 0 is entered by calling the handler directly; the preview box must then
        // hold an image.
        TrackFiles.Call(window, "SlotsGrid_CellMouseEnter", null, new DataGridViewCellEventArgs(6, 0));
        Assert.NotNull(TrackFiles.Field<PictureBox>(window, "pb_Preview").Image);
        window.Close();
    }
}

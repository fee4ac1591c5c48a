/*
 * Drives a serial-connected recording device from a Windows Forms window: it finds devices on the
 * serial ports, lists their stored recordings and downloads the checked ones as files, and edits,
 * saves, loads, reads and writes a table of 15 point slots shown with eight marker columns each.
 * Most button and menu handlers only check that m_state is 4, the idle state, and set
 * m_pendingAction. A 50 ms timer calls ProcessState, which turns that action into a command on
 * m_controller and then steps through numbered states that poll GetStatus until the device stops
 * being Busy. m_slots is the local slot table, and UpdateSlotRow redraws one dgv_Slots row from it
 * after every change. configFile must be given through SetConfigFile before the form loads: its
 * settings fill the file-name options on Load and receive them back when the form closes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.IO.Ports;
using System.Threading;
using System.Globalization;
using System.Xml;
using System.IO;

/// <summary>
/// Formularz główny.
/// </summary>
public sealed partial class MainForm2 : Form
{
    // Ustawienia i stan
    private bool m_rawDumpDefault;
    /// <summary>
    /// When true, the context menu of the slot number and name columns also offers single-slot
    /// write and read; otherwise those two items are left out.
    /// </summary>
    public bool showExtraMenuItems;
    /// <summary>
    /// One controller per serial port, in the order SerialPort.GetPortNames returned them.
    /// ScanPortsButton_Click disconnects the old array and replaces entries as it probes each port,
    /// so an index here is a port index, not a combo index.
    /// </summary>
    private ControllerBase[] m_controllers;          // Kontrolery wszystkich portów
    /// <summary>
    /// Parses one record's header and samples, post-processes them and writes the output file. The
    /// same object serves every record; ResetLists clears it before each parse.
    /// </summary>
    private TrackRecorder m_recorder;
    /// <summary>
    /// Local, editable copy of the 15 slots. Row i of dgv_Slots always shows m_slots[i], redrawn by
    /// UpdateSlotRow, and the grid has sorting turned off so the two never drift apart.
    /// </summary>
    private SlotTable[] m_slots;                      // Sloty punktów
    /// <summary>
    /// Null until SetConfigFile. Load, the slot file dialogs and the folder choice check for null,
    /// but MainForm2_FormClosed, the firmware dialogs and the record-saving states read it
    /// directly, so it must be set before those run.
    /// </summary>
    public ConfigFile configFile;
    /// <summary>
    /// Used only to render the hover preview arrow into pb_Preview; it is never shown as a window.
    /// </summary>
    private BearingForm m_previewForm;               // Podgląd punktu

    // Zmienne interfejsu
    private int m_originalFormWidth;
    /// <summary>
    /// This group of original sizes and positions, captured in the constructor before any resize,
    /// is the baseline MainForm2_Resize adds the form's growth to.
    /// </summary>
    private int m_originalFormHeight;
    private int m_originalTabWidth;
    private int m_originalTabHeight;
    private int m_originalDgvWidth;
    private int m_originalDgvHeight;
    private int m_originalButtonsTop;
    private int m_originalDownloadBtnLeft;
    private int m_originalNamebarWidth;
    /// <summary>
    /// Y of the topmost preview label at the original form height; the other three labels sit 20,
    /// 40 and 60 pixels below it.
    /// </summary>
    private int m_previewTop;
    /// <summary>
    /// Index 0 is empty so month numbers 1 to 12 index directly. A month above 12 throws
    /// IndexOutOfRangeException, which AddRecordRow catches to fall back to a numeric date; month 0
    /// gives an empty name without an exception.
    /// </summary>
    private string[] m_monthNames = new string[] { string.Empty, StringTable.Get(-23632494),
        StringTable.Get(-23632484), StringTable.Get(-23632506), StringTable.Get(-23632400),
        StringTable.Get(-23632390), StringTable.Get(-23632412), StringTable.Get(-23632402),
        StringTable.Get(-23632424), StringTable.Get(-23632446), StringTable.Get(-23632436),
        StringTable.Get(-23632330), StringTable.Get(-23632352) };
    /// <summary>
    /// Maps each combo entry to its index in m_controllers, because ports where no device answered
    /// are left out of the list. Combo entry 1 may stand for controller 3, for example.
    /// </summary>
    private List<int> m_portIndexes;
    /// <summary>
    /// The controller picked in the combo; every command the state machine sends goes to it.
    /// </summary>
    private ControllerBase m_controller;
    /// <summary>
    /// Current state of ProcessState. -2 and -1 blink the scan button before the first scan, 0
    /// waits for a port, 4 is idle and takes pending actions, and every other value is a step of
    /// one device operation.
    /// </summary>
    private int m_state = -2;
    /// <summary>
    /// Counts ticks inside the blink states: state -2 switches after 8 ticks (400 ms) and state -1
    /// after 6 ticks (300 ms).
    /// </summary>
    private int m_blinkCounter;
    /// <summary>
    /// Set when a combo entry is chosen. State 0 leaves it set, so a failed connection retries on
    /// the next pass; state 230 clears it once the Standard connect has been sent.
    /// </summary>
    private bool m_portSelected;
    /// <summary>
    /// Set by the first scan; the blink states move to state 0 as soon as they see it.
    /// </summary>
    private bool m_portsScanned;
    /// <summary>
    /// A Windows Forms timer, so each tick runs on the UI thread and may touch controls directly.
    /// </summary>
    private System.Windows.Forms.Timer m_tickTimer;
    /// <summary>
    /// Guards against re-entry. ProcessState shows modal dialogs, and those pump messages, so the
    /// timer can tick again while the previous tick is still inside a dialog; the tick handler
    /// returns at once while this is true.
    /// </summary>
    private bool m_tickBusy;
    /// <summary>
    /// Record being downloaded; SaveRecords sets it to -1 so NextRecordStep starts from the first
    /// record.
    /// </summary>
    private int m_recordIndex;
    /// <summary>
    /// Read step of the current record: 0 reads the header and 1 the samples for non-Standard
    /// devices, and 4 reads a whole Standard record in one buffer.
    /// </summary>
    private int m_readPhase;
    /// <summary>
    /// Prefix shown before the percentage in the progress column of dgv_Records, replaced by the
    /// saved file name or a failure suffix when a step ends.
    /// </summary>
    private string m_progressText;
    /// <summary>
    /// When false, the form opens on the slots tab.
    /// </summary>
    public bool allowEditing = true;

    // Menu kontekstowe
    private ContextMenu m_contextMenu;
    /// <summary>
    /// Slot-level and marker-level menu items; ShowSlotMenu chooses which of them to show from the
    /// clicked column.
    /// </summary>
    private MenuItem m_renameSlotMenuItem;
    private MenuItem m_saveSlotMenuItem;
    private MenuItem m_loadSlotMenuItem;
    private MenuItem m_setDateMenuItem;
    private MenuItem m_clearMarkerMenuItem;
    private MenuItem m_copyMarkerMenuItem;
    private MenuItem m_pasteMarkerMenuItem;
    private MenuItem m_editMarkerMenuItem;
    private MenuItem m_readSlotMenuItem;
    private MenuItem m_writeSlotMenuItem;
    private MenuItem m_pasteCoordinatesMenuItem;
    private MenuItem m_copyCoordinatesMenuItem;
    private MenuItem m_clearSlotMenuItem;

    /// <summary>
    /// Row that the menu actions and the edit dialog work on, set by ShowSlotMenu and
    /// SlotsGrid_MouseClick.
    /// </summary>
    private int m_selectedRow;
    /// <summary>
    /// Marker index, the clicked column minus 5; it is negative for the first five columns, where
    /// no marker item is offered.
    /// </summary>
    private int m_selectedMarker;
    /// <summary>
    /// Slot that a single-slot write targets; -1 until the write menu item is used.
    /// </summary>
    private int m_writeSlotIndex = -1;
    /// <summary>
    /// Slot that a single-slot read targets; -1 until the read menu item is used.
    /// </summary>
    private int m_readSlotIndex = -1;
    /// <summary>
    /// Slot being handled by the write-all states 30 to 33 and the Standard delete states 82 and
    /// 83.
    /// </summary>
    private int m_slotCursor;
    /// <summary>
    /// Marker held by copy and paste. It starts unlocked, so the paste item stays hidden until a
    /// marker has been copied.
    /// </summary>
    private TrackMarker m_copiedMarker;
    /// <summary>
    /// Action queued by a handler and taken by state 4 on the next tick, which then resets it to
    /// None.
    /// </summary>
    private PendingAction m_pendingAction;
    /// <summary>
    /// True once the current record's header has parsed; lap statistics are applied only then.
    /// </summary>
    private bool m_headerParsed;
    private SelectionForm m_selectionForm;
    private DocumentViewerForm m_debugWin;            // Wyświetla log
    /// <summary>
    /// Starts empty. SaveRecords replaces an empty value with the current directory, and
    /// BuildFileName lists and prefixes files with it.
    /// </summary>
    private string m_outputDirectory = string.Empty;
    /// <summary>
    /// When true, state 222 asks for debug information before the record list, and the binary log
    /// header shows a different flag text.
    /// </summary>
    public bool writeBinaryLog;
    /// <summary>
    /// When false, LogText and LogBytes add nothing to the binary log.
    /// </summary>
    public bool logEnabled;
    private List<byte> m_binDataList;                 // Binarne dane w liście
    /// <summary>
    /// Invariant culture, so coordinates and slot files always use a dot as the decimal separator.
    /// </summary>
    private CultureInfo m_culture;
    /// <summary>
    /// Created anew for each record when its route is checked.
    /// </summary>
    private RouteSmoother m_smoother;
    /// <summary>
    /// Gates btn_Firmware in SetControlsEnabled and for Simple devices in state 0.
    /// </summary>
    public bool exportAllowed = true;
    /// <summary>
    /// Firmware file for Legacy and Simple devices, sent by state 95.
    /// </summary>
    private RecordFileParser m_recordParser;
    /// <summary>
    /// Firmware file for Standard and Bootloader devices, sent by state 121.
    /// </summary>
    private SegmentList m_segmentList;
    /// <summary>
    /// When true, angles are corrected before the g-forces are computed; toggled with a key
    /// sequence in ProcessCmdKey.
    /// </summary>
    public bool applyCorrection = true;
    /// <summary>
    /// Set by a key sequence; makes a full slot read send ReadDebugInfo first and ResetDebug after
    /// the read completes.
    /// </summary>
    public bool debugMode;
    /// <summary>
    /// Set by a key sequence that also shows m_debugWin.
    /// </summary>
    public bool showLog;
    /// <summary>
    /// Set by a key sequence; makes the sample phase write the raw sample buffer to a file even
    /// when cb_RawDump is unchecked.
    /// </summary>
    public bool saveHeaderOnly;
    /// <summary>
    /// Passed to the controller through WithHeader before each Standard record read.
    /// </summary>
    public bool forceHeader;
    /// <summary>
    /// Carries the dump source and block range chosen in PickerDialog to states 142 and 150.
    /// </summary>
    private TallyState m_tallyState = new TallyState();
    /// <summary>
    /// Receives a DeviceInfo event with the device description when a Standard device's record list
    /// arrives in state 2.
    /// </summary>
    public EventDispatcher deviceEvents = new EventDispatcher();
    /// <summary>
    /// Progress through the hidden key sequences: 0 idle, 1 after Ctrl+1, 10 and 11 for the first
    /// set of pairs, 20 and 21 for the second.
    /// </summary>
    private int m_keySequence;
    /// <summary>
    /// First key of a pair, compared with the second key in states 11 and 21.
    /// </summary>
    private Keys m_firstKey = Keys.Next;
    /// <summary>
    /// 0 while the custom text box still shows its preset text, 1 once it holds user text, and
    /// counting up while the box is empty until ProcessState unchecks the custom option at 3.
    /// </summary>
    private int m_customTextState;
    /// <summary>
    /// Last counter value read from txt_Counter, kept within 0 to 99999 by ProcessState.
    /// </summary>
    private int m_counterValue = 1;
    /// <summary>
    /// Column and row found by HitTestSlotCell for the last mouse click.
    /// </summary>
    private int m_hitColumn;
    private int m_hitRow;

    // Kontrolki
    private IContainer components = null;
    private ComboBox list_portList;
    private TabControl tabControl;
    private TabPage tab_Records;
    private TabPage tab_Slots;
    private StatusStrip statusStrip;
    private DataGridView dgv_Records;
    private Button btn_Download;
    private CheckBox cb_SelectAllRecords;
    private Button btn_Exit;
    private Button btn_Erase;
    private Button btn_RenameDevice;
    private Button btn_ReadSlots;
    private DataGridView dgv_Slots;
    private CheckBox cb_SelectAllSlots;
    private Button btn_WriteSlots;
    private ToolStripStatusLabel lbl_Status;
    private ToolStripStatusLabel lbl_Device;
    private Button btn_ScanPorts;
    private Label lbl_FileName;
    private CheckBox cb_NameDevice;
    private CheckBox cb_NameTag;
    private CheckBox cb_NameDate;
    private CheckBox cb_NameTime;
    private CheckBox cb_NameCustom;
    private CheckBox cb_NameCounter;
    private TextBox txt_CustomText;
    private TextBox txt_Counter;
    private Button btn_DeleteSlots;
    private PictureBox pb_Preview;
    private Label lbl_Heading;
    private Label lbl_Radius;
    private Label lbl_Position;
    private Label lbl_Marker;
    private CheckBox cb_RawDump;
    private Button btn_Firmware;
    private Button btn_Service;
    private Button btn_Dump;

    /// <summary>
    /// Konstruktor główny.
    /// </summary>
    public MainForm2()
    {
        // Runs before any device is chosen, so m_controller is null and the log header gets only
        // the text for no device.
        StartBinaryLog();
        m_debugWin = new DocumentViewerForm();
        InitializeComponent();
        Text = StringTable.Get(-23632281);
        Load += new EventHandler(MainForm2_Load);

        // Taken after InitializeComponent and before the Resize handler is attached, so they hold
        // the designer size the layout code grows from.
        m_originalFormHeight = Height;
        m_originalFormWidth = Width;
        m_originalTabHeight = tabControl.Height;
        m_originalTabWidth = tabControl.Width;
        m_originalDgvHeight = dgv_Records.Height;
        m_originalDgvWidth = dgv_Records.Width;
        m_originalButtonsTop = btn_RenameDevice.Location.Y;
        m_originalDownloadBtnLeft = btn_Download.Location.X;
        m_originalNamebarWidth = list_portList.Width;

        // Choosing a combo entry selects the controller and resets the state machine to state 0.
        list_portList.SelectedIndexChanged += new EventHandler(PortComboBox_SelectedIndexChanged);
        // Room for eight ports before the list grows.
        m_portIndexes = new List<int>(8);
        // Zmienia rozmiar
        Resize += new EventHandler(MainForm2_Resize);
        FormClosing += new FormClosingEventHandler(MainForm2_FormClosing);
        FormClosed += new FormClosedEventHandler(MainForm2_FormClosed);

        // Tablica nagrań
        dgv_Records.ScrollBars = ScrollBars.Vertical;
        // Toggles the check box column; the second CellClick handler below is attached to the same
        // grid.
        dgv_Records.CellClick += new System.Windows.Forms.DataGridViewCellEventHandler(RecordsGrid_CellClick);
        dgv_Records.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;

        // Column 0 shows the 1-based row number and has an empty header.
        dgv_Records.Columns.Add(StringTable.Get(-23632314), String.Empty);
        // Built by hand with a DataGridViewCheckBoxCell template, because Columns.Add(name,
        // header) would create a text column.
        var checkCol = new DataGridViewColumn();
        checkCol.HeaderText = StringTable.Get(-23640983);
        checkCol.Name = StringTable.Get(-23632206);
        checkCol.CellTemplate = new DataGridViewCheckBoxCell();
        dgv_Records.Columns.Add(checkCol);
        dgv_Records.Columns.Add(StringTable.Get(-23634918), StringTable.Get(-23634918));
        dgv_Records.Columns.Add(StringTable.Get(-23634939), StringTable.Get(-23634939));
        dgv_Records.Columns.Add(StringTable.Get(-23632193), StringTable.Get(-23632193));
        dgv_Records.Columns.Add(StringTable.Get(-23634898), StringTable.Get(-23634898));
        // Column 6 receives the download progress text; it has no width set here and takes the
        // space left in fill mode.
        dgv_Records.Columns.Add(StringTable.Get(-23632210), StringTable.Get(-23632229));

        dgv_Records.Columns[StringTable.Get(-23632314)].Width = 50;
        dgv_Records.Columns[StringTable.Get(-23632206)].Width = 50;
        dgv_Records.Columns[StringTable.Get(-23634918)].Width = 120;
        dgv_Records.Columns[StringTable.Get(-23634939)].Width = 120;
        dgv_Records.Columns[StringTable.Get(-23632193)].Width = 100;
        dgv_Records.Columns[StringTable.Get(-23634898)].Width = 300;

        // Sorting stays off so a row index keeps matching its index in m_controller.Records, which
        // RecordsGrid_CellClick and the download states rely on.
        for (int i = 0; i < dgv_Records.ColumnCount; i++) {
            dgv_Records.Columns[i].SortMode = DataGridViewColumnSortMode.NotSortable;
        }

        // ShowSlotMenu returns unless tab index 1 is selected, and this grid sits on tab 0, so
        // clicks here normally pass through it with no effect.
        dgv_Records.CellClick += new System.Windows.Forms.DataGridViewCellEventHandler(ShowSlotMenu);
        dgv_Records.MultiSelect = false;
        dgv_Records.AllowUserToAddRows = false;
        dgv_Records.AllowUserToDeleteRows = false;
        dgv_Records.AllowUserToOrderColumns = false;
        dgv_Records.AllowUserToResizeColumns = false;
        dgv_Records.AllowUserToResizeRows = false;

        // Tablica slotów
        dgv_Slots.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        // Column 0 holds the 1-based slot number.
        dgv_Slots.Columns.Add(StringTable.Get(-23632314), StringTable.Get(-23632141));

        // Check box column 1, hidden later by MainForm2_Resize; the slot actions still tick it to
        // mark rows that changed.
        var checkCol2 = new DataGridViewColumn();
        checkCol2.HeaderText = String.Empty;
        checkCol2.Name = StringTable.Get(-23632131);
        checkCol2.CellTemplate = new DataGridViewCheckBoxCell();
        dgv_Slots.Columns.Add(checkCol2);

        dgv_Slots.Columns.Add(StringTable.Get(-23634383), StringTable.Get(-23634383));
        dgv_Slots.Columns.Add(StringTable.Get(-23634918), StringTable.Get(-23634918));
        dgv_Slots.Columns.Add(StringTable.Get(-23634939), StringTable.Get(-23634939));
        dgv_Slots.Columns.Add(StringTable.Get(-23638740), StringTable.Get(-23634695));
        // Adds seven more marker columns, named with j and headed with j + 1; with column 5 this
        // gives marker columns 5 to 12 for markers 0 to 7.
        for (int j = 0; j < 7; j++) {
            string x = string.Format(StringTable.Get(-23632153), j);
            string y = string.Format(StringTable.Get(-23632171), j + 1);
            dgv_Slots.Columns.Add(x, y);
        }

        // Sorting stays off so row i always shows slot i.
        for (int i = 0; i < dgv_Slots.ColumnCount; i++) {
            dgv_Slots.Columns[i].SortMode = DataGridViewColumnSortMode.NotSortable;
        }
        // MouseClick rather than CellClick so right clicks are seen too; HitTestSlotCell turns the
        // click point into a cell.
        dgv_Slots.MouseClick += new System.Windows.Forms.MouseEventHandler(SlotsGrid_MouseClick);
        dgv_Slots.MultiSelect = false;
        dgv_Slots.AllowUserToAddRows = false;
        dgv_Slots.AllowUserToDeleteRows = false;
        dgv_Slots.AllowUserToOrderColumns = false;
        // Cells never enter edit mode by typing; slot content changes only through the menus and
        // dialogs.
        dgv_Slots.EditMode = DataGridViewEditMode.EditProgrammatically;
        dgv_Slots.AllowUserToResizeColumns = true;
        dgv_Slots.AllowUserToResizeRows = false;
        dgv_Slots.Columns[StringTable.Get(-23632314)].Width = 40;
        dgv_Slots.Columns[StringTable.Get(-23632131)].Width = 40;
        dgv_Slots.Columns[StringTable.Get(-23634383)].Width = 150;
        dgv_Slots.Columns[StringTable.Get(-23634918)].Width = 120;
        dgv_Slots.Columns[StringTable.Get(-23634939)].Width = 120;
        // Hovering a marker cell fills the preview picture and labels.
        dgv_Slots.CellMouseEnter += new System.Windows.Forms.DataGridViewCellEventHandler(SlotsGrid_CellMouseEnter);

        // Menu slotów
        m_renameSlotMenuItem = new MenuItem(StringTable.Get(-23632186), new EventHandler(RenameSlotMenuItem_Click));
        m_saveSlotMenuItem = new MenuItem(StringTable.Get(-23632068), new EventHandler(SaveSlotMenuItem_Click));
        m_loadSlotMenuItem = new MenuItem(StringTable.Get(-23632081), new EventHandler(LoadSlotMenuItem_Click));
        m_setDateMenuItem = new MenuItem(StringTable.Get(-23632124), new EventHandler(SetDateMenuItem_Click));
        m_clearMarkerMenuItem = new MenuItem(StringTable.Get(-23632028), new EventHandler(ClearMarkerMenuItem_Click));
        m_copyMarkerMenuItem = new MenuItem(StringTable.Get(-23632037), new EventHandler(CopyMarkerMenuItem_Click));
        m_pasteMarkerMenuItem = new MenuItem(StringTable.Get(-23631952), new EventHandler(PasteMarkerMenuItem_Click));
        m_pasteCoordinatesMenuItem = new MenuItem(StringTable.Get(-23631959), new EventHandler(PasteCoordinatesMenuItem_Click));
        m_copyCoordinatesMenuItem = new MenuItem(StringTable.Get(-23631998), new EventHandler(CopyCoordinatesMenuItem_Click));
        m_editMarkerMenuItem = new MenuItem(StringTable.Get(-23631878), new EventHandler(EditMarkerMenuItem_Click));
        m_readSlotMenuItem = new MenuItem(StringTable.Get(-23631899), new EventHandler(ReadSlotMenuItem_Click));
        m_writeSlotMenuItem = new MenuItem(StringTable.Get(-23631933), new EventHandler(WriteSlotMenuItem_Click));
        m_clearSlotMenuItem = new MenuItem(StringTable.Get(-23627753), new EventHandler(ClearSlotMenuItem_Click));

        // Copies the check box state into every slot row.
        cb_SelectAllSlots.Click += new EventHandler(SelectAllSlotsCheckBox_Click);

        // 328 is the designer Y of pb_Preview and the slot buttons; x 85 places the labels just
        // right of the 79-pixel preview box that starts at x 5.
        m_previewTop = 328;
        lbl_Marker.Location = new Point(85, m_previewTop);
        lbl_Position.Location = new Point(85, m_previewTop + 20);
        lbl_Heading.Location = new Point(85, m_previewTop + 40);
        lbl_Radius.Location = new Point(85, m_previewTop + 60);
        // Called once here to apply the column widths, hide the slot check column and attach the
        // firmware click handler.
        MainForm2_Resize(null, null);

        // Główny zegar maszyny stanów
        m_tickTimer = new System.Windows.Forms.Timer();
        m_tickTimer.Interval = 50;
        m_tickTimer.Tick += new EventHandler(TickTimer_Tick);
        m_tickTimer.Start();

        btn_Download.Click += new EventHandler(DownloadButton_Click);
        btn_Exit.Click += new EventHandler(ExitButton_Click);
        cb_SelectAllRecords.Click += new EventHandler(SelectAllRecordsCheckBox_Click);
        btn_Erase.Click += new EventHandler(EraseButton_Click);
        btn_RenameDevice.Click += new EventHandler(RenameDeviceButton_Click);
        btn_ReadSlots.Click += new EventHandler(ReadSlotsButton_Click);
        btn_WriteSlots.Click += new EventHandler(WriteSlotsButton_Click);
        btn_ScanPorts.Click += new EventHandler(ScanPortsButton_Click);

        // Runs while m_slots is still null, so each call only adds the row, numbers it and clears
        // its check box before returning false; the other cells stay empty until a later update.
        for (int i = 0; i < 15; i++) {
            UpdateSlotRow(i);
        }
        // Unlocked so the paste item stays hidden until a copy.
        m_copiedMarker = new TrackMarker();
        m_copiedMarker.IsLocked = false;
        // Every entry starts as an empty, unloaded SlotTable, so the read-all button ticks every
        // row until something has been loaded.
        m_slots = new SlotTable[15];
        for (int i = 0; i < m_slots.Length; i++) {
            m_slots[i] = new SlotTable();
        }
        // Device actions stay disabled until a device answers; the slot select-all box is
        // re-enabled at once.
        SetControlsEnabled(false);
        cb_SelectAllSlots.Enabled = true;
        m_recorder = new TrackRecorder();
        txt_CustomText.KeyDown += new KeyEventHandler(CustomTextBox_KeyDown);
        // Defaults for the file-name parts; MainForm2_Load may replace them from the settings.
        cb_NameDate.Checked = true;
        cb_NameTime.Checked = true;
        cb_NameTag.Checked = true;
        btn_DeleteSlots.Click += new EventHandler(DeleteSlotsButton_Click);
        m_previewForm = new BearingForm();
        // Used for every number parsed from or written to slot files and coordinates.
        m_culture = CultureInfo.InvariantCulture;
        // m_rawDumpDefault decides both whether the raw dump option is visible and whether it
        // starts checked.
        cb_RawDump.Visible = m_rawDumpDefault;
        cb_RawDump.Checked = m_rawDumpDefault;
        // Visible but disabled; state 0 or SetControlsEnabled(true) enables it later.
        btn_Firmware.Visible = true;
        btn_Firmware.Enabled = false;
        // Both stay hidden until the matching key sequence in ProcessCmdKey.
        btn_Service.Visible = false;
        btn_Dump.Visible = false;
        btn_Dump.Click += new EventHandler(DumpButton_Click);
    }

    /// <summary>
    /// Hidden key sequences. Ctrl+1 then Ctrl+2 opens the first set of pairs, Ctrl+1 then Ctrl+Q
    /// the second, and the next two keys are compared as a pair. For example Ctrl+1, Ctrl+2,
    /// Ctrl+P, Ctrl+C flips applyCorrection. Each key inside a sequence is consumed by returning
    /// true.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // Checked first, so Ctrl+1 restarts a sequence even in the middle of one.
        if (keyData == (Keys.Control | Keys.D1)) {
            m_keySequence = 1;
            return true;
        }
        // Outside a sequence m_keySequence is 0 and the default branch handles the key.
        switch (m_keySequence) {
        case 1:
            // The key after Ctrl+1 picks the set; any other key ends the sequence and is still
            // consumed.
            m_keySequence = 0;
            if (keyData == (Keys.Control | Keys.D2)) {
                m_keySequence = 10;
            }
            if (keyData == (Keys.Control | Keys.Q)) {
                m_keySequence = 20;
            }
            return true;
        // Stores the first key of the pair, whatever it is.
        case 10:
            m_firstKey = keyData;
            m_keySequence++;
            return true;
        // Compares the stored key and this key. The three toggles report their new state and
        // consume the key; the flag-setting pairs below fall through to return false, as does an
        // unmatched pair.
        case 11:
            m_keySequence = 0;
            if (m_firstKey == (Keys.Control | Keys.P) && keyData == (Keys.Control | Keys.C)) {
                applyCorrection = !applyCorrection;
                if (applyCorrection) {
                    SetStatus(StringTable.Get(-23627687));
                } else {
                    SetStatus(StringTable.Get(-23627586));
                }
                return true;
            }
            if (m_firstKey == (Keys.Control | Keys.G) && keyData == (Keys.Control | Keys.D)) {
                // RouteCheck decides whether the record states validate the route and fill its
                // gaps.
                configFile.Settings.Download.RouteCheck = !configFile.Settings.Download.RouteCheck;
                if (configFile.Settings.Download.RouteCheck) {
                    SetStatus(StringTable.Get(-23627644));
                } else {
                    SetStatus(StringTable.Get(-23627545));
                }
                return true;
            }
            if (m_firstKey == (Keys.Control | Keys.T) && keyData == (Keys.Control | Keys.S)) {
                // Smoothing decides whether the record states call SmoothSeries before writing the
                // file.
                configFile.Settings.Download.Smoothing = !configFile.Settings.Download.Smoothing;
                if (configFile.Settings.Download.Smoothing) {
                    SetStatus(StringTable.Get(-23627573));
                } else {
                    SetStatus(StringTable.Get(-23627474));
                }
                return true;
            }
            // debugMode stays set for the rest of the session; no sequence clears it.
            if (m_firstKey == (Keys.Control | Keys.T) && keyData == (Keys.Control | Keys.K)) {
                SetStatus(StringTable.Get(-23627406));
                debugMode = true;
            }
            if (m_firstKey == (Keys.Control | Keys.S) && keyData == (Keys.Control | Keys.D)) {
                SetStatus(StringTable.Get(-23627440));
                showLog = true;
                // m_debugWin is created in the constructor; this only recreates it when it has
                // become null.
                if (m_debugWin == null) {
                    m_debugWin = new DocumentViewerForm();
                }
                m_debugWin.Show();
            }
            if (m_firstKey == (Keys.Control | Keys.S) && keyData == (Keys.Control | Keys.H)) {
                SetStatus(StringTable.Get(-23627443));
                saveHeaderOnly = true;
            }
            if (m_firstKey == (Keys.Control | Keys.L) && keyData == (Keys.Control | Keys.H)) {
                forceHeader = true;
                SetStatus(StringTable.Get(-23627358));
            }
            return false;
        // Second set: stores the first key of the pair.
        case 20:
            m_firstKey = keyData;
            m_keySequence++;
            return true;
        // Each pair here only shows and enables one hidden button.
        case 21:
            m_keySequence = 0;
            if (m_firstKey == (Keys.Control | Keys.P) && keyData == (Keys.Control | Keys.T)) {
                btn_Service.Visible = true;
                btn_Service.Enabled = true;
            }
            if (m_firstKey == (Keys.Control | Keys.F) && keyData == (Keys.Control | Keys.A)) {
                btn_Dump.Visible = true;
                btn_Dump.Enabled = true;
            }
            return false;
        default:
            return base.ProcessCmdKey(ref msg, Keys.None);
        }
    }

    /// <summary>
    /// The first key press while m_customTextState is 0 clears the preset text, switches from the
    /// designer's italic font to the regular one and checks the custom option; later presses change
    /// nothing here.
    /// </summary>
    private void CustomTextBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (m_customTextState == 0) {
            m_customTextState = 1;
            txt_CustomText.Text = string.Empty;
            txt_CustomText.Font = new Font(StringTable.Get(-23638907), 9f);
            cb_NameCustom.Checked = true;
        }
    }

    /// <summary>
    /// configFile is null during construction and is expected to be set through SetConfigFile
    /// before the form loads.
    /// </summary>
    private void MainForm2_Load(object sender, EventArgs e)
    {
        // A form that does not allow editing opens on the slots tab.
        if (!allowEditing) {
            tabControl.SelectedIndex = 1;
        }
        // Settings are applied only when configFile has been set; otherwise the constructor's
        // defaults stay.
        if (configFile != null) {
            configFile.Load();
            cb_NameDevice.Checked = configFile.Settings.Device.Display.IncludeDevice;
            cb_NameTag.Checked = configFile.Settings.Device.Display.IncludeTag;
            cb_NameTime.Checked = configFile.Settings.Device.Display.IncludeTime;
            cb_NameDate.Checked = configFile.Settings.Device.Display.IncludeDate;
            cb_NameCustom.Checked = configFile.Settings.Device.Display.IncludeCustomText;
            // Setting m_customTextState to 1 here keeps the first key press from clearing the
            // restored custom text.
            if (cb_NameCustom.Checked) {
                m_customTextState = 1;
                txt_CustomText.Font = new Font(StringTable.Get(-23638907), 9f);
                txt_CustomText.Text = configFile.Settings.Device.Display.CustomText;
            }
            cb_NameCounter.Checked = configFile.Settings.Device.Display.IncludeCounter;
            txt_Counter.Text = configFile.Settings.Device.Display.Counter.ToString();
            // Restores the folder that BuildFileName and the raw dumps write to.
            m_outputDirectory = configFile.Settings.Download.LastDirectory;
        }
    }

    /// <summary>
    /// Wyświetla tekst na pasku stanu (również z innego wątku).
    /// </summary>
    private void SetStatus(string text)
    {
        // Controller callbacks may arrive on other threads; BeginInvoke posts the call to the UI
        // thread without waiting for it, and the repeated call then takes the direct path.
        if (InvokeRequired) {
            StatusCallback callback = new StatusCallback(SetStatus);
            BeginInvoke(callback, new object[] { text });
            return;
        }
        lbl_Status.Text = text;
    }

    private void ScanPortsButton_Click(object sender, EventArgs e)
    {
        // Refused while a device operation runs, because the controllers are about to be
        // disconnected and replaced; the blink states, 0 and the idle state 4 allow it.
        if (m_state > 4) {
            return;
        }
        // Stops the blinking of the scan button on the next tick.
        m_portsScanned = true;
        list_portList.Items.Clear();
        list_portList.ResetText();
        string[] portNames = SerialPort.GetPortNames();
        int portCount = portNames.Length;
        // Old controllers are disconnected before the array is replaced.
        if (m_controllers != null) {
            for (int i = 0; i < m_controllers.Length; i++) {
                if (m_controllers[i] != null) {
                    m_controllers[i].Disconnect();
                }
            }
        }
        m_controllers = new ControllerBase[portCount];
        m_portIndexes.Clear();
        // First probe: each port gets a SerialDeviceController and a Reset command.
        for (int i = 0; i < portCount; i++) {
            m_controllers[i] = new SerialDeviceController();
            m_controllers[i].Name = portNames[i];
            m_controllers[i].SendCommand(DeviceCommand.Reset, null);
        }

        // Busy-waits on the UI thread for up to 500 ms, leaving early once no controller reports
        // Busy.
        DateTime start = DateTime.Now;
        bool finished = false;
        TimeSpan elapsed = DateTime.Now - start;
        while (elapsed.TotalMilliseconds < 500d && !finished) {
            finished = true;
            for (int i = 0; i < m_controllers.Length; i++) {
                if (m_controllers[i].GetStatus() == ChannelGroup.Busy) {
                    finished = false;
                }
            }
            elapsed = DateTime.Now - start;
        }

        // Ports where the first probe found nothing get a SerialController marked Standard, so the
        // next loop retries them.
        for (int i = 0; i < portCount; i++) {
            if (!m_controllers[i].IsPresent) {
                m_controllers[i].Disconnect();
                m_controllers[i] = new SerialController();
                m_controllers[i].Name = portNames[i];
                m_controllers[i].Mode = DeviceKind.Standard;
                m_controllers[i].IsSaved = true;
            }
        }

        // Every Standard controller, including those just created, is replaced again and sent
        // ResetStandard, and retry is set. Bootloader controllers are recreated without a command;
        // controllers in other modes keep their first probe.
        bool retry = false;
        for (int i = 0; i < portCount; i++) {
            switch (m_controllers[i].Mode) {
            case DeviceKind.Standard:
                m_controllers[i].Disconnect();
                m_controllers[i] = new SerialController();
                m_controllers[i].IsSaved = true;
                m_controllers[i].Name = portNames[i];
                m_controllers[i].SendCommand(DeviceCommand.ResetStandard, null);
                m_controllers[i].Mode = DeviceKind.Standard;
                m_controllers[i].IsPresent = false;
                retry = true;
                break;
            case DeviceKind.Bootloader:
                m_controllers[i].Disconnect();
                m_controllers[i] = new SerialController();
                m_controllers[i].Name = portNames[i];
                m_controllers[i].Mode = DeviceKind.Bootloader;
                m_controllers[i].IsPresent = false;
                m_controllers[i].IsSaved = true;
                break;
            }
        }

        // The second wait, again up to 500 ms, watches only the Standard controllers.
        if (retry) {
            start = DateTime.Now;
            elapsed = DateTime.Now - start;
            finished = false;
            while (elapsed.TotalMilliseconds < 500d && !finished) {
                finished = true;
                for (int i = 0; i < m_controllers.Length; i++) {
                    if (m_controllers[i].Mode == DeviceKind.Standard && m_controllers[i].GetStatus() == ChannelGroup.Busy) {
                        finished = false;
                    }
                }
                elapsed = DateTime.Now - start;
            }
        }

        // Lists the ports by mode. Legacy and Simple need IsPresent, Standard needs status Done,
        // and Bootloader is always listed; each unlisted controller is disconnected. Adding i to
        // m_portIndexes ties the new combo entry to its controller.
        for (int i = 0; i < portCount; i++) {
            if (m_controllers[i].GetStatus() == ChannelGroup.Busy) {
                Thread.Sleep(100);
            }
            switch (m_controllers[i].Mode) {
            case DeviceKind.Legacy:
                if (m_controllers[i].IsPresent) {
                    // A count of -1 picks the entry format without a record count.
                    list_portList.Items.Add(FormatPortEntry(m_controllers[i].Name, m_controllers[i].DeviceName, m_controllers[i].Address, -1));
                    m_portIndexes.Add(i);
                } else {
                    m_controllers[i].Disconnect();
                }
                break;
            case DeviceKind.Simple:
                if (m_controllers[i].IsPresent) {
                    list_portList.Items.Add(string.Concat(m_controllers[i].Name, StringTable.Get(-23627390)));
                    m_portIndexes.Add(i);
                } else {
                    m_controllers[i].Disconnect();
                }
                break;
            case DeviceKind.Standard:
                if (m_controllers[i].GetStatus() == ChannelGroup.Done) {
                    list_portList.Items.Add(FormatPortEntry(m_controllers[i].Name, m_controllers[i].DeviceName, m_controllers[i].Address, m_controllers[i].Count));
                    m_portIndexes.Add(i);
                } else {
                    m_controllers[i].Disconnect();
                }
                break;
            case DeviceKind.Bootloader:
                list_portList.Items.Add(StringTable.Get(-23627290));
                m_portIndexes.Add(i);
                break;
            }
        }

        // With no device found only the status changes and nothing is selected.
        if (list_portList.Items.Count == 0) {
            SetStatus(StringTable.Get(-23627300));
            return;
        }
        // With several entries the last one is selected, which raises SelectedIndexChanged by
        // itself.
        if (list_portList.Items.Count != 1) {
            list_portList.SelectedIndex = list_portList.Items.Count - 1;
            return;
        }
        // Setting SelectedIndex also raises SelectedIndexChanged, so the handler may run twice;
        // Dispatcher.IsAttached keeps the status handler from being attached twice.
        list_portList.SelectedIndex = 0;
        PortComboBox_SelectedIndexChanged(null, null);
    }

    /// <summary>
    /// Builds a combo entry from port name, trimmed device name and address, with the record count
    /// when count is zero or more. The prefix depends on the currently selected m_controller being
    /// Standard, not on the controller being formatted.
    /// </summary>
    private string FormatPortEntry(string port, string version, string address, int count)
    {
        string prefix = string.Empty;
        if (m_controller != null) {
            if (m_controller.Mode == DeviceKind.Standard) {
                prefix = StringTable.Get(-23627213);
            }
        }
        if (count < 0) {
            return prefix + string.Format(StringTable.Get(-23627201), port, version.TrimEnd(), address);
        }
        return prefix + string.Format(StringTable.Get(-23627233), port, version.TrimEnd(), address, count);
    }

    private void DownloadButton_Click(object sender, EventArgs e)
    {
        // Only the idle state 4 and the download states 5, 6 and 600 act on this button; in the
        // download states it works as a cancel.
        switch (m_state) {
        case 4:
            // Odznacz puste nagrania
            for (int i = 0; i < m_controller.RecordCount; i++) {
                if (m_controller.Records[i].Kind <= 1 || m_controller.Records[i].Size <= 4351) {
                    if (m_controller.Records[i].Kind != 1 || m_controller.Records[i].Size <= 255) {
                        DataGridViewRow row = dgv_Records.Rows[i];
                        row.Cells[StringTable.Get(-23632206)].Value = false;
                    }
                }
            }
            // The folder dialog and the download itself run in state 4 on the next tick.
            m_pendingAction = PendingAction.SaveRecords;
            return;
        // Cancels a non-Standard download: Reset stops the device and the form returns to idle
        // with the button text restored.
        case 5:
        case 6:
            SetStatus(StringTable.Get(-23627123));
            btn_Download.Text = StringTable.Get(-23627034);
            m_controller.SendCommand(DeviceCommand.Reset, null);
            SetControlsEnabled(true);
            m_state = 4;
            return;
        // Cancels a Standard download with ResetStandard.
        case 600:
            SetStatus(StringTable.Get(-23627123));
            btn_Download.Text = StringTable.Get(-23627034);
            m_controller.SendCommand(DeviceCommand.ResetStandard, null);
            SetControlsEnabled(true);
            m_state = 4;
            return;
        }
    }

    private void DeleteSlotsButton_Click(object sender, EventArgs e)
    {
        // Like the other slot buttons, it only queues the action when the form is idle.
        if (m_state != 4) {
            return;
        }
        m_pendingAction = PendingAction.DeleteSlots;
    }

    private void ReadSlotsButton_Click(object sender, EventArgs e)
    {
        if (m_state != 4) {
            return;
        }
        // Clears the hover preview, since every slot is about to be replaced.
        pb_Preview.Image = null;
        lbl_Heading.Text = string.Empty;
        lbl_Position.Text = string.Empty;
        lbl_Marker.Text = string.Empty;
        lbl_Radius.Text = string.Empty;
        // When no slot is loaded yet, every row is ticked; otherwise the ticks are left as they
        // are.
        bool allEmpty = true;
        for (int i = 0; i < m_slots.Length; i++) {
            if (m_slots[i].IsLoaded) {
                allEmpty = false;
                break;
            }
        }
        if (allEmpty) {
            for (int i = 0; i < m_slots.Length; i++) {
                dgv_Slots[1, i].Value = true;
            }
        }
        // State 4 sends the read command for the selected device kind.
        m_pendingAction = PendingAction.ReadAllSlots;
    }

    private void WriteSlotsButton_Click(object sender, EventArgs e)
    {
        if (m_state != 4) {
            return;
        }
        // A slot counts as used when its first marker is locked; only those slots are written.
        List<int> usedSlots = new List<int>(16);
        List<int> emptySlots = new List<int>(16);
        for (int i = 0; i < m_slots.Length; i++) {
            if (m_slots[i].Slots[0].IsLocked) {
                usedSlots.Add(i);
            } else {
                emptySlots.Add(i);
            }
        }
        // Nothing to write: a message box is shown and no action is queued.
        if (emptySlots.Count == m_slots.Length) {
            MessageBox.Show(StringTable.Get(-23627046), StringTable.Get(-23627007));
            return;
        }
        // Lists the used slots 1-based, separators between them and a different ending after the
        // last; used slots 0 and 2 give "1", separator, "3", ending.
        string question = StringTable.Get(-23626995);
        for (int i = 0; i < usedSlots.Count - 1; i++) {
            question = question + (usedSlots[i] + 1).ToString() + StringTable.Get(-23638182);
        }
        question = question + (usedSlots[usedSlots.Count - 1] + 1).ToString() + StringTable.Get(-23638206);
        if (MessageBox.Show(question, StringTable.Get(-23634186), MessageBoxButtons.OKCancel) == DialogResult.Cancel) {
            return;
        }
        // State 4 moves to state 30 or 32, which also skip any slot that is not loaded.
        m_pendingAction = PendingAction.WriteAllSlots;
    }

    private void RenameDeviceButton_Click(object sender, EventArgs e)
    {
        // The name dialog is shown from state 4 on the next tick.
        if (m_state != 4) {
            return;
        }
        m_pendingAction = PendingAction.RenameDevice;
    }

    private void DumpButton_Click(object sender, EventArgs e)
    {
        // Unlike the other buttons this does not check m_state. A None result means the dialog was
        // cancelled and nothing is queued.
        PickerDialog dialog = new PickerDialog();
        dialog.ShowDialog();
        if (dialog.Result == ChunkBuffer.None) {
            return;
        }
        // The chosen source and first and last block are read later by states 142 and 150.
        m_tallyState.Source = dialog.Result;
        m_tallyState.FirstUnit = dialog.StartValue;
        m_tallyState.LastUnit = dialog.EndValue;
        dialog.Dispose();
        // State 4 acts on this only for a Standard device; for other kinds it just clears the
        // action.
        m_pendingAction = PendingAction.DumpMemory;
    }

    private void EraseButton_Click(object sender, EventArgs e)
    {
        if (m_state != 4) {
            return;
        }
        // Erasing needs a Yes; No leaves the device untouched.
        DialogResult answer = MessageBox.Show(StringTable.Get(-23626901), StringTable.Get(-23634186), MessageBoxButtons.YesNo);
        if (answer == DialogResult.No) {
            return;
        }
        m_pendingAction = PendingAction.EraseMemory;
    }

    private void ExitButton_Click(object sender, EventArgs e)
    {
        // With no scan yet there is nothing to disconnect.
        if (m_controllers == null) {
            Close();
            return;
        }
        if (m_controllers.Length > 0) {
            for (int i = 0; i < m_controllers.Length; i++) {
                m_controllers[i].Disconnect();
            }
        }
        // Close raises FormClosing and FormClosed, which disconnect the controllers again.
        Close();
    }

    private void SelectAllRecordsCheckBox_Click(object sender, EventArgs e)
    {
        // Passing null as sender tells RecordsGrid_CellClick to take the select-all state instead
        // of toggling each row.
        for (int i = 0; i < dgv_Records.RowCount; i++) {
            DataGridViewCellEventArgs args = new DataGridViewCellEventArgs(1, i);
            RecordsGrid_CellClick(null, args);
        }
    }

    private void SelectAllSlotsCheckBox_Click(object sender, EventArgs e)
    {
        // Copies the select-all state into the check column of every slot row.
        for (int i = 0; i < dgv_Slots.RowCount; i++) {
            dgv_Slots[1, i].Value = cb_SelectAllSlots.Checked;
        }
    }

    private void TickTimer_Tick(object sender, EventArgs e)
    {
        // A tick that arrives while ProcessState is still inside a modal dialog is dropped.
        if (m_tickBusy) {
            return;
        }
        ProcessState(TickSource.Timer);
    }

    private void MainForm2_FormClosed(object sender, FormClosedEventArgs e)
    {
        // Copies the file-name options and last folder back into configFile.Settings; configFile
        // must be set by now because it is read without a check.
        configFile.Settings.Download.LastDirectory = m_outputDirectory;
        configFile.Settings.Device.Display.IncludeDevice = cb_NameDevice.Checked;
        configFile.Settings.Device.Display.IncludeTag = cb_NameTag.Checked;
        configFile.Settings.Device.Display.IncludeTime = cb_NameTime.Checked;
        configFile.Settings.Device.Display.IncludeDate = cb_NameDate.Checked;
        configFile.Settings.Device.Display.IncludeCustomText = cb_NameCustom.Checked;
        configFile.Settings.Device.Display.CustomText = txt_CustomText.Text;
        configFile.Settings.Device.Display.IncludeCounter = cb_NameCounter.Checked;
        int counter = 0;
        // A counter that does not parse is stored as 0, the value TryParse leaves in counter.
        int.TryParse(txt_Counter.Text, out counter);
        configFile.Settings.Device.Display.Counter = counter;
        // The selected controller is disconnected first, then the whole array.
        if (m_controller != null) {
            m_controller.Disconnect();
        }
        if (m_controllers == null) {
            return;
        }
        for (int i = 0; i < m_controllers.Length; i++) {
            if (m_controllers[i] != null) {
                m_controllers[i].Disconnect();
            }
        }
    }

    private void MainForm2_FormClosing(object sender, FormClosingEventArgs e)
    {
        // Disconnects every controller when closing starts; FormClosed repeats this for the
        // selected one as well.
        if (m_controllers == null) {
            return;
        }
        for (int i = 0; i < m_controllers.Length; i++) {
            if (m_controllers[i] != null) {
                m_controllers[i].Disconnect();
            }
        }
    }

    private void RecordsGrid_CellClick(object sender, DataGridViewCellEventArgs e)
    {
        // Only the check box column 1 of a real row is handled; header clicks give a negative row.
        int column = e.ColumnIndex;
        int row = e.RowIndex;
        if (row < 0) {
            return;
        }
        if (column != 1) {
            return;
        }
        // A user click toggles the cell; a call from the select-all box, which passes a null
        // sender, uses that box's state instead.
        bool selected = !(bool)dgv_Records[column, row].Value;
        if (sender == null) {
            selected = cb_SelectAllRecords.Checked;
        }
        // A record that is not selectable can never be checked.
        selected &= m_controller.Records[row].IsSelectable;
        dgv_Records[column, row].Value = selected;
        // Any unchecked row also clears the select-all box.
        if (!selected) {
            cb_SelectAllRecords.Checked = false;
        }
    }

    /// <summary>
    /// Tests the display rectangle of every cell, 13 columns by 15 rows, and stores the first cell
    /// that contains the point in m_hitColumn and m_hitRow.
    /// </summary>
    private bool HitTestSlotCell(Point location)
    {
        for (int column = 0; column < dgv_Slots.Columns.Count; column++) {
            for (int row = 0; row < dgv_Slots.Rows.Count; row++) {
                if (dgv_Slots.GetCellDisplayRectangle(column, row, true).Contains(location)) {
                    m_hitColumn = column;
                    m_hitRow = row;
                    return true;
                }
            }
        }
        return false;
    }

    private void SlotsGrid_MouseClick(object sender, MouseEventArgs e)
    {
        // Clicks outside every cell are ignored.
        if (!HitTestSlotCell(e.Location)) {
            return;
        }
        // The first five columns always open the slot menu.
        if (m_hitColumn < 5) {
            ShowSlotMenu(sender, new DataGridViewCellEventArgs(m_hitColumn, m_hitRow));
            return;
        }
        // A left click on a marker column opens the marker editor directly; any other button opens
        // the marker menu.
        if (e.Button == MouseButtons.Left) {
            m_selectedRow = m_hitRow;
            m_selectedMarker = m_hitColumn - 5;
            EditMarkerMenuItem_Click(sender, null);
            return;
        }
        ShowSlotMenu(sender, new DataGridViewCellEventArgs(m_hitColumn, m_hitRow));
    }

    private void SlotsGrid_CellMouseEnter(object sender, DataGridViewCellEventArgs e)
    {
        // Only marker columns 5 to 12 of a real row are previewed, and only once m_slots exists.
        if (e.ColumnIndex < 5) {
            return;
        }
        if (e.RowIndex < 0) {
            return;
        }
        if (e.RowIndex > 15) {
            return;
        }
        if (m_slots == null) {
            return;
        }
        TrackMarker marker = m_slots[e.RowIndex].Slots[e.ColumnIndex - 5];
        // Unlocked markers leave the previous preview in place.
        if (!marker.IsLocked) {
            return;
        }
        // Copies the marker into the hidden preview form, which draws the arrow at the picture box
        // width.
        m_previewForm.Heading = marker.Heading;
        m_previewForm.Scale = marker.Radius;
        m_previewForm.NorthOffset = marker.NorthOffset;
        m_previewForm.EastOffset = marker.EastOffset;
        m_previewForm.Longitude = marker.Position.Longitude;
        m_previewForm.Latitude = marker.Position.Latitude;
        pb_Preview.Image = m_previewForm.RenderArrow(pb_Preview.Width, false);
        // Column 5 gets its own label text; the other marker columns add the marker number, the
        // column minus 5.
        if (e.ColumnIndex == 5) {
            lbl_Marker.Text = StringTable.Get(-23626933) + (1 + e.RowIndex).ToString() + StringTable.Get(-23626824);
        } else {
            lbl_Marker.Text = StringTable.Get(-23626933) + (1 + e.RowIndex).ToString() + StringTable.Get(-23626846) + (e.ColumnIndex - 5).ToString();
        }
        lbl_Position.Text = string.Format(StringTable.Get(-23626863), marker.Position.Latitude, marker.Position.Longitude);
        lbl_Radius.Text = string.Concat(marker.Radius, StringTable.Get(-23638883));
        lbl_Heading.Text = ((int)marker.GetHeadingDegrees()).ToString() + StringTable.Get(-23638142);
    }

    private void ShowSlotMenu(object sender, DataGridViewCellEventArgs e)
    {
        // Works only while the slots tab is selected.
        if (tabControl.SelectedIndex != 1) {
            return;
        }
        int column = e.ColumnIndex;
        int row = e.RowIndex;
        // Selection is stored before the row check, so a header click still updates it; the marker
        // index is negative for columns below 5.
        m_selectedRow = row;
        m_selectedMarker = column - 5;
        if (row < 0) {
            return;
        }
        m_contextMenu = new ContextMenu();
        // Column 1 toggles the tick, columns 0 and 2 give slot items, columns 3 and 4 give the
        // date item and marker columns give marker items.
        switch (column) {
        case 1:
            dgv_Slots[column, row].Value = !(bool)dgv_Slots[column, row].Value;
            break;
        case 0:
        case 2:
            m_contextMenu.MenuItems.Add(m_renameSlotMenuItem);
            if (showExtraMenuItems) {
                m_contextMenu.MenuItems.Add(m_writeSlotMenuItem);
                m_contextMenu.MenuItems.Add(m_readSlotMenuItem);
            }
            m_contextMenu.MenuItems.Add(m_loadSlotMenuItem);
            m_contextMenu.MenuItems.Add(m_saveSlotMenuItem);
            m_contextMenu.MenuItems.Add(m_clearSlotMenuItem);
            break;
        case 3:
        case 4:
            m_contextMenu.MenuItems.Add(m_setDateMenuItem);
            break;
        default:
            m_contextMenu.MenuItems.Add(m_editMarkerMenuItem);
            m_contextMenu.MenuItems.Add(m_pasteCoordinatesMenuItem);
            // Copying coordinates is offered only for a locked marker, and pasting a marker only
            // after a locked marker was copied.
            if (m_slots[m_selectedRow].Slots[m_selectedMarker].IsLocked) {
                m_contextMenu.MenuItems.Add(m_copyCoordinatesMenuItem);
            }
            m_contextMenu.MenuItems.Add(m_clearMarkerMenuItem);
            m_contextMenu.MenuItems.Add(m_copyMarkerMenuItem);
            if (m_copiedMarker.IsLocked) {
                m_contextMenu.MenuItems.Add(m_pasteMarkerMenuItem);
            }
            break;
        }
        // The menu opens at the cursor position; any exception from Show is swallowed.
        Point location = dgv_Slots.PointToClient(Cursor.Position);
        try {
            m_contextMenu.Show(dgv_Slots, location);
        } catch {
        }
    }

    /// <summary>
    /// Adds one records row, numbered from 1 and checked. The date uses m_monthNames; a month above
    /// 12 throws, and the catch writes plain numbers for date and time and a fixed duration text
    /// instead.
    /// </summary>
    private bool AddRecordRow(int year, int month, int day, int hour, int minute, int second, int duration, string tag)
    {
        dgv_Records.Rows.Add();
        int index = dgv_Records.RowCount - 1;
        DataGridViewRow row = dgv_Records.Rows[index];
        row.Cells[StringTable.Get(-23632314)].Value = (index + 1).ToString();
        row.Cells[StringTable.Get(-23632206)].Value = true;
        try {
            row.Cells[StringTable.Get(-23634918)].Value = string.Format(StringTable.Get(-23626870), day, m_monthNames[month], year);
            row.Cells[StringTable.Get(-23634939)].Value = string.Format(StringTable.Get(-23626754), hour, minute, second);
        } catch (Exception) {
            row.Cells[StringTable.Get(-23634918)].Value = string.Format(StringTable.Get(-23626791), year, month, day);
            row.Cells[StringTable.Get(-23634939)].Value = string.Format(StringTable.Get(-23626791), hour, minute, second);
            row.Cells[StringTable.Get(-23632193)].Value = StringTable.Get(-23626694);
            row.Cells[StringTable.Get(-23634898)].Value = tag;
            return true;
        }
        // Splits the duration by 60: 125 shows 2 minutes and 5 seconds.
        int seconds = duration;
        int minutes = seconds / 60;
        seconds -= minutes * 60;
        row.Cells[StringTable.Get(-23632193)].Value = string.Format(StringTable.Get(-23639732), minutes, seconds);
        // A missing tag shows a fixed text on a light grey cell.
        if (tag == null) {
            row.Cells[StringTable.Get(-23634898)].Value = StringTable.Get(-23626714);
            row.Cells[StringTable.Get(-23634898)].Style.BackColor = Color.LightGray;
        } else {
            row.Cells[StringTable.Get(-23634898)].Value = tag;
        }
        return true;
    }

    /// <summary>
    /// Adds row index if the grid is still shorter, then fills it from m_slots[index]. Returns
    /// false only while m_slots is null, as during construction.
    /// </summary>
    private bool UpdateSlotRow(int index)
    {
        bool added = false;
        if (dgv_Slots.RowCount < index + 1) {
            added = true;
            dgv_Slots.Rows.Add();
        }
        DataGridViewRow row = dgv_Slots.Rows[index];
        row.Cells[0].Value = (index + 1).ToString();
        row.Cells[1].ValueType = typeof(bool);
        // The tick is cleared only when the row is created, so later refreshes keep it.
        if (added) {
            row.Cells[1].Value = false;
        }
        if (m_slots == null) {
            return false;
        }
        // A null or unloaded slot shows placeholder name, date and time; the unloaded case also
        // clears the eight marker cells 5 to 12.
        if (m_slots[index] == null) {
            row.Cells[2].Value = StringTable.Get(-23642047);
            row.Cells[3].Value = StringTable.Get(-23626687);
            row.Cells[4].Value = StringTable.Get(-23626675);
            return true;
        }
        if (!m_slots[index].IsLoaded) {
            row.Cells[2].Value = StringTable.Get(-23642047);
            row.Cells[3].Value = StringTable.Get(-23626687);
            row.Cells[4].Value = StringTable.Get(-23626675);
            for (int i = 5; i < 13; i++) {
                row.Cells[i].Value = string.Empty;
            }
            return true;
        }
        // Year holds the year minus 2000, so 23 shows as 2023.
        SlotTable slot = m_slots[index];
        row.Cells[2].Value = m_slots[index].Name;
        // Month indexes m_monthNames and Year holds the year minus 2000.
        row.Cells[3].Value = string.Format(StringTable.Get(-23626745), slot.Day, m_monthNames[slot.Month], slot.Year + 2000);
        row.Cells[4].Value = string.Format(StringTable.Get(-23626754), slot.Hour, slot.Minute, slot.Second);
        // Each locked marker shows latitude, longitude, whole-degree heading and radius; unlocked
        // markers show an empty cell.
        for (int i = 0; i < slot.Slots.Length; i++) {
            string text;
            if (m_slots[index].Slots[i].IsLocked) {
                text = string.Format(StringTable.Get(-23626564), slot.Slots[i].Position.Latitude, slot.Slots[i].Position.Longitude,
                    (int)slot.Slots[i].GetHeadingDegrees(), slot.Slots[i].Radius);
            } else {
                text = string.Empty;
            }
            row.Cells[5 + i].Value = text;
        }
        return true;
    }

    /// <summary>
    /// Grows controls by the form's growth over its original size; when a dimension is smaller than
    /// the original, its branch is skipped and the controls keep their previous layout.
    /// </summary>
    private void MainForm2_Resize(object sender, EventArgs e)
    {
        tabControl.SuspendLayout();
        int dw = Width - m_originalFormWidth;
        int dh = Height - m_originalFormHeight;
        // Height growth dh lengthens the tab control and both grids and moves the buttons and
        // preview down by the same amount.
        if (dh >= 0) {
            tabControl.Height = m_originalTabHeight + dh;
            dgv_Records.Height = m_originalDgvHeight + dh;
            dgv_Slots.Height = dgv_Records.Height;
            btn_RenameDevice.Location = new Point(btn_RenameDevice.Location.X, m_originalButtonsTop + dh);
            btn_Erase.Location = new Point(btn_Erase.Location.X, m_originalButtonsTop + dh);
            btn_Firmware.Location = new Point(btn_Firmware.Location.X, m_originalButtonsTop + dh);
            btn_Service.Location = new Point(btn_Service.Location.X, m_originalButtonsTop + dh);
            btn_Dump.Location = new Point(btn_Dump.Location.X, m_originalButtonsTop + dh);
            btn_Download.Location = new Point(btn_Download.Location.X, m_originalButtonsTop + dh);
            // Chains the slot buttons left of Download with 5-pixel gaps; with Download at 759 and
            // both buttons 186 wide they land at 568 and 377.
            btn_WriteSlots.Location = new Point(btn_Download.Left - 5 - btn_WriteSlots.Width, btn_Download.Location.Y);
            btn_DeleteSlots.Location = new Point(btn_Download.Left - 5 - btn_WriteSlots.Width - 5 - btn_DeleteSlots.Width, btn_Download.Location.Y);
            lbl_Marker.Location = new Point(85, m_previewTop + dh);
            lbl_Position.Location = new Point(85, m_previewTop + 20 + dh);
            lbl_Heading.Location = new Point(85, m_previewTop + 40 + dh);
            lbl_Radius.Location = new Point(85, m_previewTop + 60 + dh);
            pb_Preview.Location = new Point(pb_Preview.Location.X, m_previewTop + dh);
        }
        // Width growth dw widens the grids and combo and moves Download and Exit right.
        if (dw >= 0) {
            tabControl.Width = m_originalTabWidth + dw;
            dgv_Records.Width = m_originalDgvWidth + dw;
            dgv_Slots.Width = dgv_Records.Width;
            btn_Download.Location = new Point(m_originalDownloadBtnLeft + dw, btn_Download.Location.Y);
            btn_WriteSlots.Location = new Point(btn_Download.Left - 5 - btn_WriteSlots.Width, btn_Download.Location.Y);
            btn_DeleteSlots.Location = new Point(btn_Download.Left - 5 - btn_WriteSlots.Width - 5 - btn_DeleteSlots.Width, btn_DeleteSlots.Location.Y);
            pb_Preview.Location = new Point(pb_Preview.Location.X, btn_DeleteSlots.Location.Y);
            btn_Exit.Location = new Point(m_originalDownloadBtnLeft + dw, btn_Exit.Location.Y);
            list_portList.Width = m_originalNamebarWidth + dw;
        }
        // Read slots shares Download's spot; the two sit on different tabs.
        btn_ReadSlots.Location = btn_Download.Location;
        // Column widths are set again on every resize, and the slot check column and its
        // select-all box stay hidden.
        dgv_Records.Columns[StringTable.Get(-23632314)].Width = 50;
        dgv_Records.Columns[StringTable.Get(-23632206)].Width = 50;
        dgv_Records.Columns[StringTable.Get(-23634918)].Width = 120;
        dgv_Records.Columns[StringTable.Get(-23634939)].Width = 120;
        dgv_Records.Columns[StringTable.Get(-23632193)].Width = 100;
        dgv_Records.Columns[StringTable.Get(-23634898)].Width = 180;
        dgv_Slots.Columns[StringTable.Get(-23632314)].Width = 40;
        dgv_Slots.Columns[StringTable.Get(-23632131)].Width = 40;
        dgv_Slots.Columns[StringTable.Get(-23632131)].Visible = false;
        cb_SelectAllSlots.Visible = false;
        dgv_Slots.Columns[StringTable.Get(-23634383)].Width = 150;
        dgv_Slots.Columns[StringTable.Get(-23634918)].Width = 110;
        dgv_Slots.Columns[StringTable.Get(-23634939)].Width = 90;
        // The select-all box sits 10 pixels plus column 0's width from the left, above the check
        // column: 10 + 50 = 60.
        int checkBoxLeft = 10;
        for (int i = 0; i < 1; i++) {
            checkBoxLeft += dgv_Records.Columns[i].Width;
        }
        cb_SelectAllRecords.Location = new Point(checkBoxLeft, cb_SelectAllRecords.Location.Y);
        cb_SelectAllSlots.Location = new Point(dgv_Slots.Columns[0].Width + 10, cb_SelectAllSlots.Location.Y);
        tabControl.ResumeLayout();
        tabControl.Refresh();
        // Removing before adding keeps exactly one click handler, however often this method runs.
        btn_Firmware.Click -= new EventHandler(FirmwareButton_Click);
        btn_Firmware.Click += new EventHandler(FirmwareButton_Click);
    }

    private void FirmwareButton_Click(object sender, EventArgs e)
    {
        // Needs the idle state and an OK from the user; the file dialog runs in state 4.
        if (m_state != 4) {
            return;
        }
        DialogResult answer = MessageBox.Show(StringTable.Get(-23626622), StringTable.Get(-23626363), MessageBoxButtons.OKCancel);
        if (answer == DialogResult.OK) {
            m_pendingAction = PendingAction.UpdateFirmware;
        }
    }

    private void PortComboBox_SelectedIndexChanged(object sender, EventArgs e)
    {
        // A selection of -1, as after a cleared list, is ignored.
        if (list_portList.SelectedIndex >= 0) {
            // m_portIndexes turns the combo index into the controller index.
            m_controller = m_controllers[m_portIndexes[list_portList.SelectedIndex]];
            // Dispatcher.IsAttached marks a controller whose status handler is already attached, so
            // selecting it again adds no second handler.
            if (!m_controller.Dispatcher.IsAttached) {
                m_controller.Dispatcher.IsAttached = true;
                m_controller.Dispatcher.StatusEnabled = true;
                m_controller.Dispatcher.StatusHandler += new MessageHandler((message, important) => SetStatus(message));
            }
            // Resetting to state 0 drops whatever state was running; the next tick starts
            // connecting to the new controller.
            m_portSelected = true;
            lbl_Device.Text = m_controller.Label + StringTable.Get(-23626253) + m_controller.Description;
            m_state = 0;
            btn_ScanPorts.ForeColor = Color.Black;
        }
    }

    /// <summary>
    /// Wybiera następne zaznaczone nagranie i etap jego odczytu.
    /// </summary>
    private bool NextRecordStep(ref int record, ref int phase)
    {
        // Standard records are read whole. The scan restarts at row 0 on every call and unchecks
        // the row it returns, so each call moves on to the next checked record.
        if (m_controller.Mode == DeviceKind.Standard) {
            m_progressText = string.Empty;
            record = 0;
            // Rows 0 to m_controller.RecordCount - 1 are checked.
            while (record < m_controller.RecordCount) {
                if ((bool)dgv_Records[1, record].Value) {
                    phase = 4;
                    dgv_Records[1, record].Value = false;
                    m_progressText = StringTable.Get(-23626244);
                    return true;
                }
                record = record + 1;
            }
            return false;
        }
        // Keeps phase within 0 and 1 before stepping.
        if (phase < 0) {
            phase = 0;
        }
        if (phase > 1) {
            phase = 1;
        }
        // Record -1 starts at record 0 with phase -1, so the first step below gives phase 0.
        if (record < 0) {
            record = 0;
            phase = -1;
            m_progressText = string.Empty;
        }
        // Steps phase and wraps to the next record after phase 1. Trace: from record -1 it returns
        // record 0 phase 0, then record 0 phase 1, then record 1 phase 0. The header phase is
        // taken only for a checked record with Kind above 1, the sample phase for any checked
        // record.
        while (true) {
            phase = phase + 1;
            if (phase > 1) {
                phase = 0;
                record = record + 1;
                m_recorder.Label = string.Empty;
                m_progressText = string.Empty;
            }
            // Running past the last record ends the download.
            if (record >= m_controller.RecordCount) {
                return false;
            }
            if (phase == 0) {
                m_headerParsed = false;
                if ((bool)dgv_Records[1, record].Value) {
                    if (m_controller.Records[record].Kind > 1) {
                        m_progressText = StringTable.Get(-23626257);
                        return true;
                    }
                }
            } else if (phase == 1) {
                if ((bool)dgv_Records[1, record].Value) {
                    m_progressText = StringTable.Get(-23626244);
                    return true;
                }
            }
        }
    }

    /// <summary>
    /// Cuts the path at its last backslash before the final character: "C:\a\b.xml" gives "C:\a". A
    /// path of two characters or less, or one whose only backslash is at index 0, is returned
    /// unchanged. Setting i to -1 ends the loop.
    /// </summary>
    private string GetDirectoryPart(string path)
    {
        string result = path;
        if (result.Length > 2) {
            for (int i = result.Length - 2; i > 0; i--) {
                if (result[i] == '\\') {
                    result = result.Remove(i);
                    i = -1;
                }
            }
        }
        return result;
    }

    private void SaveSlotMenuItem_Click(object sender, EventArgs e)
    {
        // Starts in the settings' folder when they are loaded, else in the current directory, with
        // the trimmed slot name as the file name.
        SaveFileDialog dialog = new SaveFileDialog();
        dialog.InitialDirectory = Directory.GetCurrentDirectory();
        if (configFile != null && configFile.IsLoaded) {
            dialog.InitialDirectory = configFile.Settings.Download.LastDirectory;
        }
        dialog.FileName = m_slots[m_selectedRow].Name.TrimEnd();
        if (dialog.ShowDialog() != DialogResult.OK) {
            return;
        }
        // The chosen folder is saved into the settings and becomes the output folder.
        string directory = GetDirectoryPart(dialog.FileName);
        if (configFile != null) {
            configFile.Settings.Download.LastDirectory = directory;
            configFile.Save();
            m_outputDirectory = directory;
        }
        XmlWriterSettings settings = new XmlWriterSettings();
        settings.NewLineOnAttributes = true;
        settings.Indent = true;
        XmlWriter writer = XmlWriter.Create(dialog.FileName, settings);
        try {
            SlotTable slot = m_slots[m_selectedRow];
            // Writes a root element holding a header element with name, day, month, full year,
            // hour, minute and second.
            writer.WriteStartDocument();
            writer.WriteStartElement(StringTable.Get(-23634727));
            writer.WriteStartElement(StringTable.Get(-23634637));
            writer.WriteElementString(StringTable.Get(-23634383), slot.Name);
            writer.WriteElementString(StringTable.Get(-23634445), slot.Day.ToString());
            writer.WriteElementString(StringTable.Get(-23634435), slot.Month.ToString());
            writer.WriteElementString(StringTable.Get(-23634457), (slot.Year + 2000).ToString());
            writer.WriteElementString(StringTable.Get(-23634478), slot.Hour.ToString());
            writer.WriteElementString(StringTable.Get(-23634467), slot.Minute.ToString());
            writer.WriteElementString(StringTable.Get(-23634489), slot.Second.ToString());
            writer.WriteEndElement();
            // SlotCount is recomputed from the first eight markers and stored on the slot itself.
            slot.SlotCount = 0;
            for (int i = 0; i < 8; i++) {
                if (slot.Slots[i].IsLocked) {
                    slot.SlotCount++;
                }
            }
            if (slot.SlotCount != 0) {
                // Each locked marker gets its own element: marker 0 one fixed name, markers 1 to 7
                // a name followed by their index, each holding latitude, longitude, scale range
                // and heading in degrees.
                for (int i = 0; i < slot.Slots.Length; i++) {
                    if (slot.Slots[i].IsLocked) {
                        if (i == 0) {
                            writer.WriteStartElement(StringTable.Get(-23634621));
                        } else {
                            writer.WriteStartElement(StringTable.Get(-23634147) + i.ToString());
                        }
                        writer.WriteElementString(StringTable.Get(-23634508), slot.Slots[i].Position.Latitude.ToString(m_culture));
                        writer.WriteElementString(StringTable.Get(-23634525), slot.Slots[i].Position.Longitude.ToString(m_culture));
                        writer.WriteElementString(StringTable.Get(-23634541), slot.Slots[i].GetScaleRange().ToString());
                        writer.WriteElementString(StringTable.Get(-23634557), slot.Slots[i].GetHeadingDegrees().ToString());
                        writer.WriteEndElement();
                    }
                }
            }
            // Any exception while writing is swallowed, leaving the file as far as it got.
            writer.WriteEndDocument();
            writer.Flush();
            writer.Close();
        } catch (Exception) {
        }
    }

    private void LoadSlotMenuItem_Click(object sender, EventArgs e)
    {
        OpenFileDialog dialog = new OpenFileDialog();
        dialog.InitialDirectory = Directory.GetCurrentDirectory();
        if (configFile != null && configFile.IsLoaded) {
            dialog.InitialDirectory = configFile.Settings.Download.LastDirectory;
        }
        if (dialog.ShowDialog() != DialogResult.OK) {
            return;
        }
        string directory = GetDirectoryPart(dialog.FileName);
        if (configFile != null) {
            configFile.Settings.Download.LastDirectory = directory;
            configFile.Save();
            m_outputDirectory = directory;
        }
        // A new slot is built, so a failed load leaves the selected slot untouched.
        SlotTable slot = new SlotTable();
        slot.IsLoaded = true;
        XmlReader reader = XmlReader.Create(dialog.FileName);
        int section = -1;
        int value = 0;
        bool[] found = new bool[4];
        try {
            while (reader.Read()) {
                if (reader.IsStartElement()) {
                    // The root element must have the expected name; any other root closes the
                    // reader and leaves without changes.
                    if (reader.Depth == 0) {
                        if (reader.Name != StringTable.Get(-23634727)) {
                            reader.Close();
                            return;
                        }
                    } else if (reader.Depth == 1) {
                        string sectionName = reader.Name;
                        if (sectionName == StringTable.Get(-23634637)) {
                            section = 8;
                        } else if (sectionName == StringTable.Get(-23634655)) {
                            section = 1;
                            found = new bool[4];
                        } else if (sectionName == StringTable.Get(-23634641)) {
                            section = 2;
                            found = new bool[4];
                        } else if (sectionName == StringTable.Get(-23634659)) {
                            section = 3;
                            found = new bool[4];
                        } else if (sectionName == StringTable.Get(-23634677)) {
                            section = 4;
                            found = new bool[4];
                        } else if (sectionName == StringTable.Get(-23634567)) {
                            section = 5;
                            found = new bool[4];
                        } else if (sectionName == StringTable.Get(-23634585)) {
                            section = 6;
                            found = new bool[4];
                        } else if (sectionName == StringTable.Get(-23634603)) {
                            section = 7;
                            found = new bool[4];
                        } else if (sectionName == StringTable.Get(-23634621)) {
                            section = 0;
                            found = new bool[4];
                        }
                    }
                }
                if (reader.NodeType == XmlNodeType.Element) {
                    // Depth 2 elements are fields of the current section; ReadString reads each
                    // value and moves the reader past it.
                    if (reader.Depth == 2) {
                        if (section >= 0 && section < 8) {
                            string markerField = reader.Name;
                            if (markerField == StringTable.Get(-23634508)) {
                                // Commas are turned into dots before parsing with the invariant
                                // culture, so "52,5" and "52.5" both read as 52.5.
                                slot.Slots[section].Position.Latitude = Convert.ToDouble(reader.ReadString().Replace(',', '.'), m_culture);
                                found[0] = true;
                            } else if (markerField == StringTable.Get(-23634525)) {
                                slot.Slots[section].Position.Longitude = Convert.ToDouble(reader.ReadString().Replace(',', '.'), m_culture);
                                found[1] = true;
                            } else if (markerField == StringTable.Get(-23634541)) {
                                value = Convert.ToInt32(reader.ReadString().Replace(',', '.'), m_culture);
                                // A radius outside 10 to 200 is dropped, so that marker never gets
                                // all four fields and stays unlocked.
                                if (value >= 10 && value <= 200) {
                                    slot.Slots[section].Radius = value;
                                    found[2] = true;
                                }
                            } else if (markerField == StringTable.Get(-23634557)) {
                                // A fractional heading rounds to the nearest degree.
                                value = Convert.ToInt32(Convert.ToDouble(reader.ReadString().Replace(',', '.'), m_culture));
                                slot.Slots[section].Heading = value;
                                found[3] = true;
                            }
                        }
                        if (section == 8) {
                            string headerField = reader.Name;
                            if (headerField == StringTable.Get(-23634445)) {
                                slot.Day = Convert.ToInt32(reader.ReadString());
                            } else if (headerField == StringTable.Get(-23634435)) {
                                slot.Month = Convert.ToInt32(reader.ReadString());
                            } else if (headerField == StringTable.Get(-23634457)) {
                                // The full year in the file is stored minus 2000.
                                slot.Year = Convert.ToInt32(reader.ReadString()) - 2000;
                            } else if (headerField == StringTable.Get(-23634478)) {
                                slot.Hour = Convert.ToInt32(reader.ReadString());
                            } else if (headerField == StringTable.Get(-23634467)) {
                                slot.Minute = Convert.ToInt32(reader.ReadString());
                            } else if (headerField == StringTable.Get(-23634489)) {
                                slot.Second = Convert.ToInt32(reader.ReadString());
                            } else if (headerField == StringTable.Get(-23634383)) {
                                slot.Name = reader.ReadString();
                            }
                        }
                    }
                    // A marker is locked as soon as all four fields have been read, and its
                    // offsets are recomputed from the heading; the flags are then cleared for the
                    // next marker.
                    if (found[0] & found[1] & found[2] & found[3]) {
                        found = new bool[4];
                        if (section >= 0 && section < 8) {
                            slot.Slots[section].IsLocked = true;
                            slot.Slots[section].UpdateOffsetsFromHeading();
                        }
                    }
                }
            }
        } catch (Exception) {
            reader.Close();
            return;
        }
        reader.Close();
        // The loaded slot replaces the selected one through a shallow copy and its row is ticked
        // and redrawn.
        slot.UpdateSlotLabels();
        m_slots[m_selectedRow] = slot.ShallowCopy();
        dgv_Slots[1, m_selectedRow].Value = true;
        UpdateSlotRow(m_selectedRow);
    }

    private void ClearMarkerMenuItem_Click(object sender, EventArgs e)
    {
        // Only unlocks the marker; its values stay and come back if it is locked again.
        m_slots[m_selectedRow].Slots[m_selectedMarker].IsLocked = false;
        dgv_Slots[1, m_selectedRow].Value = true;
        UpdateSlotRow(m_selectedRow);
    }

    private void ClearSlotMenuItem_Click(object sender, EventArgs e)
    {
        // Replaces the slot with an empty one and unticks its row.
        m_slots[m_selectedRow] = new SlotTable();
        dgv_Slots[1, m_selectedRow].Value = false;
        UpdateSlotRow(m_selectedRow);
    }

    private void CopyMarkerMenuItem_Click(object sender, EventArgs e)
    {
        // A clone, so later edits to the source marker do not change the copy.
        m_copiedMarker = (TrackMarker)m_slots[m_selectedRow].Slots[m_selectedMarker].Clone();
    }

    private void PasteMarkerMenuItem_Click(object sender, EventArgs e)
    {
        // Only a locked marker can be pasted.
        if (!m_copiedMarker.IsLocked) {
            return;
        }
        // An unloaded slot is stamped with the current date and time, with the year minus 2000,
        // before it is marked loaded.
        if (!m_slots[m_selectedRow].IsLoaded) {
            m_slots[m_selectedRow].Year = DateTime.Now.Year - 2000;
            m_slots[m_selectedRow].Month = DateTime.Now.Month;
            m_slots[m_selectedRow].Day = DateTime.Now.Day;
            m_slots[m_selectedRow].Hour = DateTime.Now.Hour;
            m_slots[m_selectedRow].Minute = DateTime.Now.Minute;
            m_slots[m_selectedRow].Second = DateTime.Now.Second;
        }
        m_slots[m_selectedRow].IsLoaded = true;
        // Cloned again, so pasting twice gives two independent markers.
        m_slots[m_selectedRow].Slots[m_selectedMarker] = (TrackMarker)m_copiedMarker.Clone();
        dgv_Slots[1, m_selectedRow].Value = true;
        UpdateSlotRow(m_selectedRow);
    }

    private void PasteCoordinatesMenuItem_Click(object sender, EventArgs e)
    {
        string text = Clipboard.GetText();
        bool parsed = false;
        double longitude = 0d;
        double latitude = 0d;
        // Tries decimal then degree-minute-second text. The second parser runs even after the
        // first succeeds, so its values win when both accept the text; a success in either one is
        // enough.
        parsed = TryParseDecimalCoordinates(text, ref longitude, ref latitude);
        parsed |= TryParseDmsCoordinates(text, ref longitude, ref latitude);
        if (!parsed) {
            return;
        }
        // Only the position changes; heading and radius keep their previous values.
        m_slots[m_selectedRow].Slots[m_selectedMarker].Position.Longitude = longitude;
        m_slots[m_selectedRow].Slots[m_selectedMarker].Position.Latitude = latitude;
        m_slots[m_selectedRow].Slots[m_selectedMarker].IsLocked = true;
        if (!m_slots[m_selectedRow].IsLoaded) {
            m_slots[m_selectedRow].Year = DateTime.Now.Year - 2000;
            m_slots[m_selectedRow].Month = DateTime.Now.Month;
            m_slots[m_selectedRow].Day = DateTime.Now.Day;
            m_slots[m_selectedRow].Hour = DateTime.Now.Hour;
            m_slots[m_selectedRow].Minute = DateTime.Now.Minute;
            m_slots[m_selectedRow].Second = DateTime.Now.Second;
        }
        m_slots[m_selectedRow].IsLoaded = true;
        dgv_Slots[1, m_selectedRow].Value = true;
        UpdateSlotRow(m_selectedRow);
    }

    /// <summary>
    /// Odczytuje współrzędne w postaci dziesiętnej: szerokość, długość.
    /// </summary>
    private bool TryParseDecimalCoordinates(string text, ref double longitude, ref double latitude)
    {
        // Degree signs and commas become spaces before splitting, so "52.2297°, 21.0122°" leaves
        // two tokens, latitude 52.2297 and longitude 21.0122. With the invariant culture a decimal
        // comma splits a number into two tokens and the count check then fails.
        text = text.Replace('°', ' ');
        text = text.Replace(',', ' ');
        text = text.Trim();
        string[] parts = text.Split(new char[] { ',', ' ' });
        List<string> values = new List<string>(4);
        for (int i = 0; i < parts.Length; i++) {
            if (parts[i] != string.Empty) {
                values.Add(parts[i]);
            }
        }
        // Exactly two non-empty tokens are needed.
        if (values.Count != 2) {
            return false;
        }
        double second = 0d;
        double first = 0d;
        // Float style allows a sign, a decimal point and an exponent, but not thousands
        // separators.
        if (!double.TryParse(values[0], NumberStyles.Float, m_culture, out first)) {
            return false;
        }
        if (!double.TryParse(values[1], NumberStyles.Float, m_culture, out second)) {
            return false;
        }
        latitude = first;
        longitude = second;
        return true;
    }

    /// <summary>
    /// Odczytuje współrzędne w postaci stopnie°minuty'sekundy", rozdzielone przecinkiem.
    /// </summary>
    private bool TryParseDmsCoordinates(string text, ref double longitude, ref double latitude)
    {
        // First checks the text's shape by walking its characters through stages, then parses each
        // half. For "52°13'47", 21°0'44"" the stages go 0 to 1 at the degree sign, 2 at the
        // apostrophe, 3 at the comma, 4 at the second degree sign and 5 at the next apostrophe.
        int position = 0;
        int stage = 0;
        text = text.Trim();
        for (; position < text.Length; position++) {
            char c = text[position];
            switch (stage) {
            // Before the first degree sign no minute mark, second mark or comma may appear.
            case 0:
                switch (c) {
                case '°':
                    stage = 1;
                    break;
                case '\'':
                case ',':
                case '"':
                    return false;
                }
                break;
            // After the degrees a seconds mark needs minutes first; a comma here is also allowed,
            // so the first half's minute mark is optional.
            case 1:
                switch (c) {
                case '°':
                case '"':
                    return false;
                case '\'':
                    stage = 2;
                    break;
                case ',':
                    stage = 3;
                    break;
                }
                break;
            case 2:
                switch (c) {
                case '\'':
                case '°':
                    return false;
                case ',':
                    stage = 3;
                    break;
                }
                break;
            // The second half must have its own degree sign and then a minute mark; stage 5 has no
            // case, so the rest of the text is not checked.
            case 3:
                switch (c) {
                case '°':
                    stage = 4;
                    break;
                case '\'':
                case ',':
                case '"':
                    return false;
                }
                break;
            case 4:
                switch (c) {
                case '°':
                case ',':
                case '"':
                    return false;
                case '\'':
                    stage = 5;
                    break;
                }
                break;
            }
        }
        // Anything that did not reach stage 5 is not this format.
        if (stage != 5) {
            return false;
        }

        bool negative = false;
        string[] halves = text.Split(new char[] { ',' });
        if (halves.Length < 2) {
            return false;
        }
        // Splitting at the three marks gives degrees, minutes and seconds; "52°13'" gives "52",
        // "13" and "", and the empty seconds fail to parse and count as 0.
        string[] fields = halves[0].Split(new char[] { '°', '\'', '"' });
        // The sign is read from the text rather than the parsed value, because -0 degrees would
        // lose it. Degrees are made positive and the sign is applied at the end. Spaces before the
        // sign are passed over; with no degrees there is no sign, and the degrees do not parse.
        negative = fields[0].TrimStart().StartsWith("-");
        double degrees = 0d;
        double minutes = 0d;
        double seconds = 0d;
        if (!double.TryParse(fields[0], NumberStyles.Float, m_culture, out degrees)) {
            return false;
        }
        if (!double.TryParse(fields[1], NumberStyles.Float, m_culture, out minutes)) {
            return false;
        }
        if (fields.Length > 2 && !double.TryParse(fields[2], NumberStyles.Float, m_culture, out seconds)) {
            seconds = 0d;
        }
        // Seconds and minutes are capped at 60.
        if (seconds >= 60d) {
            seconds = 60d;
        }
        if (minutes >= 60d) {
            minutes = 60d;
        }
        // Multiplying by 0.01666667 divides by 60: 13' 47" gives 13.7833 minutes and 52° plus that
        // gives about 52.2297 degrees.
        minutes += seconds * 0.01666667;
        degrees = Math.Abs(degrees);
        degrees += minutes * 0.01666667;
        // Latitude is written before the second half is parsed.
        latitude = degrees;
        if (negative) {
            latitude = latitude * -1d;
        }

        // The longitude half goes through the same steps.
        fields = halves[1].Split(new char[] { '°', '\'', '"' });
        negative = fields[0].TrimStart().StartsWith("-");
        seconds = 0d;
        minutes = 0d;
        degrees = 0d;
        if (!double.TryParse(fields[0], NumberStyles.Float, m_culture, out degrees)) {
            return false;
        }
        if (!double.TryParse(fields[1], NumberStyles.Float, m_culture, out minutes)) {
            return false;
        }
        if (fields.Length > 2 && !double.TryParse(fields[2], NumberStyles.Float, m_culture, out seconds)) {
            seconds = 0d;
        }
        if (seconds >= 60d) {
            seconds = 60d;
        }
        if (minutes >= 60d) {
            minutes = 60d;
        }
        minutes += seconds * 0.01666667;
        degrees = Math.Abs(degrees);
        degrees += minutes * 0.01666667;
        if (negative) {
            degrees *= -1d;
        }
        longitude = degrees;
        return true;
    }

    private void CopyCoordinatesMenuItem_Click(object sender, EventArgs e)
    {
        // Copies latitude then longitude to the clipboard.
        string text = string.Format(StringTable.Get(-23635734), m_slots[m_selectedRow].Slots[m_selectedMarker].Position.Latitude,
            m_slots[m_selectedRow].Slots[m_selectedMarker].Position.Longitude);
        Clipboard.SetText(text);
    }

    private void SetDateMenuItem_Click(object sender, EventArgs e)
    {
        // Stamps the slot with the current date and time, with the year minus 2000, and marks it
        // loaded.
        SlotTable slot = m_slots[m_selectedRow];
        slot.Day = DateTime.Now.Day;
        slot.Month = DateTime.Now.Month;
        slot.Year = DateTime.Now.Year - 2000;
        slot.Hour = DateTime.Now.Hour;
        slot.Minute = DateTime.Now.Minute;
        slot.Second = DateTime.Now.Second;
        m_slots[m_selectedRow].IsLoaded = true;
        dgv_Slots[1, m_selectedRow].Value = true;
        UpdateSlotRow(m_selectedRow);
        // The controller's slot entry is set to this same SlotTable object, so both now refer to
        // it.
        if (m_controller != null) {
            m_controller.Slots[m_selectedRow] = slot;
        }
    }

    private void RenameSlotMenuItem_Click(object sender, EventArgs e)
    {
        // The dialog starts with the name cell's text and takes at most 15 characters; cancelling
        // changes nothing.
        InputDialog dialog = new InputDialog();
        dialog.Icon = Icon;
        dialog.Title = StringTable.Get(-23626116);
        dialog.MaxLength = 15;
        dialog.inputText = (string)dgv_Slots[2, m_selectedRow].Value;
        dialog.ShowDialog();
        if (!dialog.Accepted) {
            return;
        }
        m_slots[m_selectedRow].Name = dialog.result;
        // An unloaded slot is stamped with the current date and time before it is marked loaded.
        if (!m_slots[m_selectedRow].IsLoaded) {
            m_slots[m_selectedRow].Year = DateTime.Now.Year - 2000;
            m_slots[m_selectedRow].Month = DateTime.Now.Month;
            m_slots[m_selectedRow].Day = DateTime.Now.Day;
            m_slots[m_selectedRow].Hour = DateTime.Now.Hour;
            m_slots[m_selectedRow].Minute = DateTime.Now.Minute;
            m_slots[m_selectedRow].Second = DateTime.Now.Second;
        }
        m_slots[m_selectedRow].IsLoaded = true;
        // The name is also copied to the controller's slot entry.
        if (m_controller != null) {
            m_controller.Slots[m_selectedRow].Name = dialog.result;
        }
        dgv_Slots[1, m_selectedRow].Value = true;
        UpdateSlotRow(m_selectedRow);
    }

    private void EditMarkerMenuItem_Click(object sender, EventArgs e)
    {
        // The editor starts with the selected marker's values; a cancel leaves the marker as it
        // was.
        BearingForm form = new BearingForm();
        form.Icon = Icon;
        TrackMarker marker = m_slots[m_selectedRow].Slots[m_selectedMarker];
        form.Heading = marker.Heading;
        form.Scale = marker.Radius;
        form.NorthOffset = marker.NorthOffset;
        form.EastOffset = marker.EastOffset;
        form.Longitude = marker.Position.Longitude;
        form.Latitude = marker.Position.Latitude;
        form.ShowDialog();
        if (!form.Confirmed) {
            return;
        }
        // Writes the confirmed values back into marker, then locks it and marks the slot loaded.
        marker.Position.Longitude = form.Longitude;
        marker.Position.Latitude = form.Latitude;
        marker.NorthOffset = form.NorthOffset;
        marker.EastOffset = form.EastOffset;
        marker.Radius = form.Scale;
        marker.Heading = form.Heading;
        if (!m_slots[m_selectedRow].IsLoaded) {
            m_slots[m_selectedRow].Year = DateTime.Now.Year - 2000;
            m_slots[m_selectedRow].Month = DateTime.Now.Month;
            m_slots[m_selectedRow].Day = DateTime.Now.Day;
            m_slots[m_selectedRow].Hour = DateTime.Now.Hour;
            m_slots[m_selectedRow].Minute = DateTime.Now.Minute;
            m_slots[m_selectedRow].Second = DateTime.Now.Second;
        }
        marker.IsLocked = true;
        m_slots[m_selectedRow].IsLoaded = true;
        dgv_Slots[1, m_selectedRow].Value = true;
        UpdateSlotRow(m_selectedRow);
    }

    private void WriteSlotMenuItem_Click(object sender, EventArgs e)
    {
        // Needs the idle state and a locked first marker.
        if (m_state != 4) {
            return;
        }
        if (!m_slots[m_selectedRow].Slots[0].IsLocked) {
            MessageBox.Show(StringTable.Get(-23626129), StringTable.Get(-23626694));
            return;
        }
        m_pendingAction = PendingAction.WriteSlot;
        m_writeSlotIndex = m_selectedRow;
        // SlotIndex and Slots are set now; the write itself starts from state 35 or 37.
        m_controller.SlotIndex = m_writeSlotIndex;
        m_controller.Slots[m_selectedRow] = m_slots[m_selectedRow];
    }

    private void ReadSlotMenuItem_Click(object sender, EventArgs e)
    {
        if (m_state != 4) {
            return;
        }
        // The controller is told the slot index now; state 4 sends the read on the next tick.
        m_pendingAction = PendingAction.ReadSlot;
        m_readSlotIndex = m_selectedRow;
        m_controller.SlotIndex = m_readSlotIndex;
    }

    /// <summary>
    /// Turns the device actions on or off together. btn_Download is not among them, so it stays
    /// usable as a cancel during a download, and dgv_Slots is enabled separately by the callers.
    /// </summary>
    private void SetControlsEnabled(bool enabled)
    {
        dgv_Records.Enabled = enabled;
        cb_SelectAllRecords.Enabled = enabled;
        btn_RenameDevice.Enabled = enabled;
        btn_Erase.Enabled = enabled;
        // The firmware button also needs exportAllowed.
        btn_Firmware.Enabled = enabled & exportAllowed;
        cb_SelectAllSlots.Enabled = enabled;
        btn_ReadSlots.Enabled = enabled;
        btn_WriteSlots.Enabled = enabled;
        btn_DeleteSlots.Enabled = enabled;
    }

    /// <summary>
    /// Składa nazwę pliku dla bieżącego nagrania według zaznaczonych opcji.
    /// </summary>
    private string BuildFileName(int record)
    {
        // Joins the checked parts in a fixed order, device, tag, date, time, custom text and
        // counter, each followed by a separator. A checked tag counts as a part even when the
        // record has no tag.
        string name = string.Empty;
        bool empty = true;
        if (cb_NameDevice.Checked) {
            name = m_controller.DeviceName.TrimEnd() + StringTable.Get(-23638830);
            empty = false;
        }
        if (cb_NameTag.Checked) {
            if (m_controller.Tags[m_recordIndex] != null) {
                name = name + m_controller.Tags[m_recordIndex].TrimEnd() + StringTable.Get(-23638830);
            }
            empty = false;
        }
        // Subtracts 1000 until the year is at most 1000: 2023 becomes 1023 and then 23.
        int year = m_controller.Records[m_recordIndex].Year;
        while (year > 1000) {
            year -= 1000;
        }
        if (cb_NameDate.Checked) {
            name += string.Format(StringTable.Get(-23626172), m_controller.Records[m_recordIndex].Month, m_controller.Records[m_recordIndex].Day, year);
            empty = false;
        }
        if (cb_NameTime.Checked) {
            name += string.Format(StringTable.Get(-23626053), m_controller.Records[m_recordIndex].Hour, m_controller.Records[m_recordIndex].Minute, m_controller.Records[m_recordIndex].Second);
            empty = false;
        }
        if (cb_NameCustom.Checked) {
            name = name + txt_CustomText.Text + StringTable.Get(-23638830);
            empty = false;
        }
        int counter = 1;
        // A counter that does not parse restarts from 1. The number used is followed by the next
        // one in the box, so the next file gets the next number.
        if (cb_NameCounter.Checked) {
            if (!int.TryParse(txt_Counter.Text, out counter)) {
                txt_Counter.Text = StringTable.Get(-23637602);
                counter = 1;
            }
            name = name + counter.ToString() + StringTable.Get(-23638830);
            counter++;
            txt_Counter.Text = counter.ToString();
            empty = false;
        }
        name = name.TrimStart();
        name = name.TrimEnd();
        // With no part checked a fixed default name is used.
        if (empty) {
            name = StringTable.Get(-23626091);
        }
        // Tries the name, then the name with suffix 1, 2 and so on, until no file in the output
        // folder matches the full path exactly.
        bool unique = false;
        int suffix = 0;
        string fileName = string.Empty;
        while (!unique) {
            unique = true;
            if (suffix > 0) {
                fileName = name + StringTable.Get(-23626102) + suffix.ToString() + StringTable.Get(-23625998);
            } else {
                fileName = name + StringTable.Get(-23638345);
            }
            string[] existing;
            if (m_outputDirectory == null) {
                existing = Directory.GetFiles(Directory.GetCurrentDirectory());
            } else {
                existing = Directory.GetFiles(m_outputDirectory);
            }
            for (int i = 0; i < existing.Length; i++) {
                if (existing[i] == m_outputDirectory + StringTable.Get(-23640771) + fileName) {
                    unique = false;
                    suffix++;
                    break;
                }
            }
        }
        // A name that came out empty, as with only the tag checked and no tag present, leaves just
        // the extension, which is replaced by a fixed name.
        if (fileName == StringTable.Get(-23638345)) {
            fileName = StringTable.Get(-23625987);
        }
        // The returned name includes the output folder when one is set.
        if (m_outputDirectory != null) {
            fileName = m_outputDirectory + StringTable.Get(-23640771) + fileName;
        }
        return fileName;
    }

    /// <summary>
    /// Must be called before the form loads for the settings to be used.
    /// </summary>
    public void SetConfigFile(ConfigFile config)
    {
        configFile = config;
    }

    private void StartBinaryLog()
    {
        // Restarts the log buffer with a header text followed by text describing the selected
        // controller, or a fixed text when none is selected. Each character keeps only its low
        // byte.
        m_binDataList = new List<byte>(8192);
        string header = StringTable.Get(-23626027);
        for (int i = 0; i < header.Length; i++) {
            m_binDataList.Add((byte)header[i]);
        }
        string info = string.Empty;
        if (m_controller == null) {
            info = string.Concat(info, StringTable.Get(-23625931), 255);
        } else {
            info = string.Concat(info, m_controller.Address, 255);
            info = string.Concat(info, m_controller.Description, 255);
            info = string.Concat(info, m_controller.Label, 255);
            info = string.Concat(info, m_controller.Count + 255);
            info = string.Concat(info, m_controller.Name, 255);
            if (m_controller.HasData) {
                info += StringTable.Get(-23625944);
            } else {
                info += StringTable.Get(-23638883);
            }
            if (writeBinaryLog) {
                info += StringTable.Get(-23625968);
            } else {
                info += StringTable.Get(-23625960);
            }
        }
        for (int i = 0; i < info.Length; i++) {
            m_binDataList.Add((byte)info[i]);
        }
    }

    private void LogText(string text)
    {
        // Adds nothing when logging is off or the buffer was never started.
        if (!logEnabled) {
            return;
        }
        if (m_binDataList == null) {
            return;
        }
        // Each character's low byte followed by a 255 terminator.
        for (int i = 0; i < text.Length; i++) {
            m_binDataList.Add((byte)text[i]);
        }
        m_binDataList.Add(255);
    }

    private void LogBytes(byte[] data)
    {
        if (!logEnabled) {
            return;
        }
        if (m_binDataList == null) {
            return;
        }
        // A block is the marker 170, 85, 170, 85, the length as four little-endian bytes, the data
        // and a 255 terminator; a length of 300 is written as 44, 1, 0, 0.
        m_binDataList.Add(170);
        m_binDataList.Add(85);
        m_binDataList.Add(170);
        m_binDataList.Add(85);
        int length = data.Length;
        for (int i = 0; i < 4; i++) {
            m_binDataList.Add((byte)length);
            length >>= 8;
        }
        m_binDataList.AddRange(data);
        m_binDataList.Add(255);
    }

    private void SaveBinaryLog(string path)
    {
        // Appends a fixed extension to the given file name.
        path += StringTable.Get(-23639697);
        try {
            FileStream stream = new FileStream(path, FileMode.Create);
            BinaryWriter writer = new BinaryWriter(stream);
            byte[] data = new byte[m_binDataList.Count];
            m_binDataList.CopyTo(data, 0);
            writer.Write(data);
            writer.Close();
        } catch {
            SetStatus(StringTable.Get(-23625984));
            return;
        }
        // The status names the record 1-based.
        SetStatus(StringTable.Get(-23625888) + (m_recordIndex + 1).ToString() + StringTable.Get(-23625896));
    }

    /// <summary>
    /// Maszyna stanów obsługi urządzenia, wywoływana z zegara.
    /// </summary>
    private void ProcessState(TickSource source)
    {
        // Held for the whole tick so a tick raised while a dialog is open returns at once.
        m_tickBusy = true;
        // While the custom text box is empty the state counts up each tick. From 1 it reaches 3 on
        // the second empty tick, and the custom option is unchecked; typing again resets it to 1.
        if (txt_CustomText.Text.Length == 0) {
            if (m_customTextState > 0) {
                m_customTextState++;
            }
            if (m_customTextState > 2) {
                m_customTextState = 3;
                cb_NameCustom.Checked = false;
            }
        } else if (m_customTextState > 0) {
            m_customTextState = 1;
        }
        // Keeps the counter between 0 and 99999: -5 becomes 1 and 123456 becomes 99999. When the
        // text does not parse, TryParse has set m_counterValue to 0, so the box is reset to 0.
        if (int.TryParse(txt_Counter.Text, out m_counterValue)) {
            if (m_counterValue < 0) {
                m_counterValue = 1;
            }
            if (m_counterValue > 99999) {
                m_counterValue = 99999;
            }
            txt_Counter.Text = m_counterValue.ToString();
        } else {
            txt_Counter.Text = m_counterValue.ToString();
        }

        switch (m_state) {
        // Blink: the scan button turns grey after 8 ticks, state -1 turns it black again after 6,
        // and the first scan stops the cycle.
        case -2:
            m_blinkCounter++;
            if (m_blinkCounter > 7) {
                btn_ScanPorts.ForeColor = Color.Gray;
                m_state = -1;
                m_blinkCounter = 0;
            }
            if (m_portsScanned) {
                btn_ScanPorts.ForeColor = Color.Black;
                m_state = 0;
            }
            break;

        case -1:
            m_blinkCounter++;
            if (m_blinkCounter > 5) {
                btn_ScanPorts.ForeColor = Color.Black;
                m_state = -2;
                m_blinkCounter = 0;
            }
            if (m_portsScanned) {
                btn_ScanPorts.ForeColor = Color.Black;
                m_state = 0;
            }
            break;

        // m_portSelected stays set, so after a failed connection this state starts again on the
        // next tick.
        case 0:
            if (!m_portSelected) {
                break;
            }
            // Any mode not listed below falls to state 1 without a connect command.
            m_state = 1;
            switch (m_controller.Mode) {
            // Simple devices are idle at once; the firmware button follows exportAllowed.
            case DeviceKind.Simple:
                m_state = 4;
                btn_Firmware.Enabled = exportAllowed;
                break;
            case DeviceKind.Legacy:
                m_controller.SendCommand(DeviceCommand.Connect, null);
                SetStatus(StringTable.Get(-23625917));
                break;
            case DeviceKind.Standard:
                m_state = 230;
                break;
            // A device already in its bootloader can only take firmware, so the button is enabled
            // regardless of exportAllowed.
            case DeviceKind.Bootloader:
                m_state = 4;
                btn_Firmware.Enabled = true;
                break;
            }
            break;

        // After the connect, asks for device information and moves on to state 222.
        case 1:
            if (m_controller.GetStatus() == ChannelGroup.Busy) {
                break;
            }
            if (m_controller.GetStatus() == ChannelGroup.Failed) {
                SetStatus(StringTable.Get(-23625796));
                m_state = 0;
                break;
            }
            m_controller.SendCommand(DeviceCommand.ReadInfo, null);
            SetControlsEnabled(false);
            m_state = 222;
            break;

        case 2: {
            if (m_controller.GetStatus() == ChannelGroup.Busy) {
                break;
            }
            if (m_controller.GetStatus() == ChannelGroup.Failed) {
                SetStatus(StringTable.Get(-23625796));
                m_state = 0;
                break;
            }
            // The combo entry is rewritten with the device's name and record count; the try covers
            // a combo with no selection.
            try {
                list_portList.Items[list_portList.SelectedIndex] = FormatPortEntry(m_controller.Name, m_controller.DeviceName, m_controller.Address, m_controller.Count);
            } catch {
            }
            if (m_controller.Mode == DeviceKind.Standard) {
                deviceEvents.EventSink.Invoke(CommandKind.DeviceInfo, m_controller.Description);
            }
            // Removes every row before refilling the grid from the controller's records.
            dgv_Records.SuspendLayout();
            int rowCount = dgv_Records.Rows.Count;
            for (int i = 0; i < rowCount; i++) {
                dgv_Records.Rows.RemoveAt(0);
            }
            switch (m_controller.Mode) {
            case DeviceKind.Legacy:
                // The duration passed is Size divided by 160; 16000 gives 100, shown as 1:40.
                for (int i = 0; i < m_controller.Records.Count; i++) {
                    AddRecordRow(m_controller.Records[i].Year, m_controller.Records[i].Month, m_controller.Records[i].Day,
                        m_controller.Records[i].Hour, m_controller.Records[i].Minute, m_controller.Records[i].Second,
                        m_controller.Records[i].Size / 160, m_controller.Tags[i]);
                }
                break;
            case DeviceKind.Standard:
                // Standard sizes include 4096 header bytes, so 20096 gives (20096 - 4096) / 160 =
                // 100.
                for (int i = 0; i < m_controller.Records.Count; i++) {
                    AddRecordRow(m_controller.Records[i].Year, m_controller.Records[i].Month, m_controller.Records[i].Day,
                        m_controller.Records[i].Hour, m_controller.Records[i].Minute, m_controller.Records[i].Second,
                        (m_controller.Records[i].Size - 4096) / 160, m_controller.Tags[i]);
                }
                break;
            }
            // AddRecordRow checks every row, so the select-all box is set to match.
            cb_SelectAllRecords.Checked = true;
            dgv_Records.ResumeLayout();
            SetControlsEnabled(true);
            SetStatus(string.Empty);
            m_state = 4;
            break;
        }

        case 4:
            // Each pending action is taken once; the action is reset to None at the end of this
            // case even when a dialog was cancelled or the device kind has no branch.
            if (m_pendingAction == PendingAction.None) {
                break;
            }
            switch (m_pendingAction) {
            case PendingAction.ReadAllSlots:
                // Debug reads lock the controller, ask for debug information and block the UI for
                // 500 ms before the slot read.
                if (debugMode) {
                    m_controller.IsLocked = true;
                    m_controller.SendCommand(DeviceCommand.ReadDebugInfo, null);
                    Thread.Sleep(500);
                }
                switch (m_controller.Mode) {
                case DeviceKind.Legacy:
                    // A Legacy full read asks for every slot through SelectedSlots. The local table
                    // and grid are emptied only after the command has been accepted.
                    for (int i = 0; i < m_slots.Length; i++) {
                        m_controller.SelectedSlots[i] = true;
                    }
                    if (m_controller.SendCommand(DeviceCommand.ReadAllSlots, null) == ChannelGroup.Accepted) {
                        dgv_Slots.Enabled = false;
                        SetControlsEnabled(false);
                        m_state = 20;
                        for (int i = 0; i < m_slots.Length; i++) {
                            m_slots[i] = new SlotTable();
                            UpdateSlotRow(i);
                        }
                        SetStatus(StringTable.Get(-23629774));
                    } else {
                        SetStatus(StringTable.Get(-23629780));
                    }
                    break;
                case DeviceKind.Standard:
                    // A Standard read asks for all slots in one command and waits in state 24.
                    if (m_controller.SendCommand(DeviceCommand.ReadAllSlotsStandard, null) == ChannelGroup.Accepted) {
                        dgv_Slots.Enabled = false;
                        SetControlsEnabled(false);
                        m_state = 24;
                        for (int i = 0; i < m_slots.Length; i++) {
                            m_slots[i] = new SlotTable();
                            UpdateSlotRow(i);
                        }
                        SetStatus(StringTable.Get(-23629774));
                    } else {
                        SetStatus(StringTable.Get(-23629780));
                    }
                    break;
                }
                break;

            case PendingAction.WriteSlot:
                switch (m_controller.Mode) {
                case DeviceKind.Legacy:
                    m_state = 35;
                    SetControlsEnabled(false);
                    dgv_Slots.Enabled = false;
                    SetStatus(string.Concat(StringTable.Get(-23629813), (m_writeSlotIndex + 1).ToString()));
                    break;
                case DeviceKind.Standard:
                    m_state = 37;
                    SetControlsEnabled(false);
                    dgv_Slots.Enabled = false;
                    SetStatus(string.Concat(StringTable.Get(-23629813), (m_writeSlotIndex + 1).ToString()));
                    break;
                }
                break;

            // Name cells of the slots about to be written turn red; states 31 and 33 restore each
            // one as its write finishes.
            case PendingAction.WriteAllSlots:
                m_slotCursor = 0;
                dgv_Slots.Enabled = false;
                SetStatus(StringTable.Get(-23629726));
                for (int i = 0; i < m_slots.Length; i++) {
                    if (m_slots[i].IsLoaded && m_slots[i].Slots[0].IsLocked) {
                        dgv_Slots.Rows[i].Cells[2].Style.BackColor = Color.Red;
                    }
                }
                switch (m_controller.Mode) {
                case DeviceKind.Legacy:
                    m_state = 30;
                    break;
                case DeviceKind.Standard:
                    m_state = 32;
                    break;
                }
                break;

            case PendingAction.ReadSlot:
                // The state is set to 60 before the command is sent.
                m_state = 60;
                if (m_controller.SendCommand(DeviceCommand.ReadSlot, m_selectedRow) == ChannelGroup.Accepted) {
                    dgv_Slots.Enabled = false;
                    SetControlsEnabled(false);
                    SetStatus(string.Concat(StringTable.Get(-23629734), (m_readSlotIndex + 1).ToString()));
                } else {
                    SetStatus(StringTable.Get(-23629780));
                }
                break;

            case PendingAction.SaveRecords: {
                // The settings' last directory wins over any earlier choice; the current directory
                // is used only when nothing else is set.
                if (m_outputDirectory == string.Empty) {
                    m_outputDirectory = Directory.GetCurrentDirectory();
                }
                if (configFile != null && configFile.IsLoaded) {
                    m_outputDirectory = configFile.Settings.Download.LastDirectory;
                }
                // An open-file dialog used as a folder picker: with name checks off, any file name
                // is accepted and only its folder is kept.
                OpenFileDialog folderDialog = new OpenFileDialog();
                folderDialog.ValidateNames = false;
                folderDialog.CheckFileExists = false;
                folderDialog.CheckPathExists = true;
                folderDialog.FileName = StringTable.Get(-23629648);
                if (folderDialog.ShowDialog() == DialogResult.OK) {
                    m_outputDirectory = Path.GetDirectoryName(folderDialog.FileName);
                    if (configFile != null) {
                        configFile.Settings.Download.LastDirectory = m_outputDirectory;
                        configFile.Save();
                    }
                    // Record -1 and phase 0 make NextRecordStep start from the first record.
                    m_recordIndex = -1;
                    m_readPhase = 0;
                    m_state = 5;
                    SetControlsEnabled(false);
                    SetStatus(StringTable.Get(-23629658));
                    btn_Download.Text = StringTable.Get(-23629666);
                }
                break;
            }

            case PendingAction.RenameDevice: {
                InputDialog nameDialog = new InputDialog();
                nameDialog.Icon = Icon;
                // The device name is kept in m_controller.DeviceName and limited to 22 characters.
                // The Legacy command reads it from the controller, while the Standard command gets
                // it as its argument.
                nameDialog.MaxLength = 22;
                nameDialog.Title = StringTable.Get(-23633693);
                nameDialog.inputText = m_controller.DeviceName;
                nameDialog.ShowDialog();
                if (nameDialog.Accepted) {
                    m_controller.DeviceName = nameDialog.result;
                    switch (m_controller.Mode) {
                    case DeviceKind.Legacy:
                        // Only a Failed result stops here; any other result moves on to state 40
                        // to wait for the device.
                        if (m_controller.SendCommand(DeviceCommand.SetName, null) == ChannelGroup.Failed) {
                            MessageBox.Show(StringTable.Get(-23629685));
                            SetStatus(StringTable.Get(-23629685));
                            m_state = 4;
                        } else {
                            m_state = 40;
                        }
                        break;
                    case DeviceKind.Standard:
                        if (m_controller.SendCommand(DeviceCommand.SetNameStandard, m_controller.DeviceName) == ChannelGroup.Failed) {
                            MessageBox.Show(StringTable.Get(-23629685));
                            SetStatus(StringTable.Get(-23629685));
                            m_state = 4;
                        } else {
                            m_state = 40;
                        }
                        break;
                    }
                }
                break;
            }

            case PendingAction.EraseMemory:
                switch (m_controller.Mode) {
                case DeviceKind.Legacy:
                    // Anything other than Accepted stops the erase with a message.
                    if (m_controller.SendCommand(DeviceCommand.EraseMemory, null) != ChannelGroup.Accepted) {
                        MessageBox.Show(StringTable.Get(-23629585));
                        SetStatus(StringTable.Get(-23629585));
                    } else {
                        m_state = 50;
                    }
                    break;
                case DeviceKind.Standard:
                    if (m_controller.SendCommand(DeviceCommand.EraseMemoryStandard, null) != ChannelGroup.Accepted) {
                        MessageBox.Show(StringTable.Get(-23629585));
                        SetStatus(StringTable.Get(-23629585));
                    } else {
                        m_state = 50;
                    }
                    break;
                }
                break;

            case PendingAction.DeleteSlots: {
                m_selectionForm = new SelectionForm();
                m_selectionForm.Icon = Icon;
                // The selection form shows loaded slot names from the controller and null for
                // empty slots.
                for (int i = 0; i < 15; i++) {
                    if (m_controller.Slots[i].IsLoaded) {
                        m_selectionForm.itemLabels[i] = m_controller.Slots[i].Name;
                    } else {
                        m_selectionForm.itemLabels[i] = null;
                    }
                }
                m_selectionForm.ShowDialog();
                if (m_selectionForm.Confirmed) {
                    int selectedCount = 0;
                    for (int i = 0; i < 15; i++) {
                        if (m_selectionForm.Selections[i]) {
                            selectedCount++;
                        }
                    }
                    // Confirming with nothing selected only changes the status.
                    if (selectedCount == 0) {
                        SetStatus(StringTable.Get(-23629525));
                    } else {
                        // The Legacy device deletes the whole selection with one command; the
                        // Standard path deletes slot by slot in states 82 and 83.
                        m_controller.SelectedSlots = new bool[15];
                        for (int i = 0; i < 15; i++) {
                            m_controller.SelectedSlots[i] = m_selectionForm.Selections[i];
                        }
                        switch (m_controller.Mode) {
                        case DeviceKind.Legacy:
                            if (m_controller.SendCommand(DeviceCommand.DeleteSlots, null) != ChannelGroup.Accepted) {
                                SetStatus(StringTable.Get(-23629564));
                            } else {
                                m_state = 80;
                            }
                            break;
                        case DeviceKind.Standard:
                            m_slotCursor = 0;
                            m_state = 82;
                            break;
                        }
                    }
                }
                break;
            }

            case PendingAction.UpdateFirmware: {
                OpenFileDialog firmwareDialog = new OpenFileDialog();
                switch (m_controller.Mode) {
                // Legacy and Simple firmware is parsed with RecordFileParser; a Legacy device goes
                // straight to programming in state 95, a Simple one first enters its bootloader in
                // state 90.
                case DeviceKind.Legacy:
                case DeviceKind.Simple:
                    firmwareDialog.InitialDirectory = Directory.GetCurrentDirectory();
                    if (configFile != null && configFile.IsLoaded) {
                        firmwareDialog.InitialDirectory = configFile.Settings.Firmware.LastDirectory;
                    }
                    if (firmwareDialog.ShowDialog() == DialogResult.OK) {
                        configFile.Settings.Firmware.LastDirectory = configFile.GetDirectory(firmwareDialog.FileName);
                        m_recordParser = new RecordFileParser();
                        if (!m_recordParser.ParseFile(firmwareDialog.FileName)) {
                            MessageBox.Show(StringTable.Get(-23629484));
                        } else {
                            SetControlsEnabled(false);
                            dgv_Slots.Enabled = false;
                            if (m_controller.Mode == DeviceKind.Legacy) {
                                m_state = 95;
                                SetStatus(StringTable.Get(-23629391));
                            } else {
                                m_state = 90;
                                SetStatus(StringTable.Get(-23629440));
                            }
                        }
                    }
                    break;
                // Standard and Bootloader firmware is a SegmentList; a Standard device first
                // enters its bootloader in state 100, a device already in bootloader goes to state
                // 120.
                case DeviceKind.Standard:
                case DeviceKind.Bootloader:
                    firmwareDialog.InitialDirectory = Directory.GetCurrentDirectory();
                    if (configFile != null && configFile.IsLoaded) {
                        firmwareDialog.InitialDirectory = configFile.Settings.Firmware.LastDirectory;
                    }
                    if (firmwareDialog.ShowDialog() == DialogResult.OK) {
                        configFile.Settings.Firmware.LastDirectory = configFile.GetDirectory(firmwareDialog.FileName);
                        m_segmentList = new SegmentList();
                        if (!m_segmentList.LoadFile(firmwareDialog.FileName)) {
                            MessageBox.Show(StringTable.Get(-23629354));
                        } else {
                            SetControlsEnabled(false);
                            dgv_Slots.Enabled = false;
                            if (m_controller.Mode == DeviceKind.Standard) {
                                m_state = 100;
                                SetStatus(StringTable.Get(-23629391));
                            } else {
                                m_state = 120;
                                SetStatus(StringTable.Get(-23629440));
                            }
                        }
                    }
                    break;
                }
                break;
            }

            case PendingAction.DumpMemory:
                if (m_controller.Mode == DeviceKind.Standard) {
                    m_state = 140;
                }
                break;
            }
            m_pendingAction = PendingAction.None;
            break;

        case 5:
            // When no checked record is left, the download ends and the form returns to idle with
            // the button text restored.
            if (!NextRecordStep(ref m_recordIndex, ref m_readPhase)) {
                m_state = 4;
                SetStatus(StringTable.Get(-23629259));
                btn_Download.Text = StringTable.Get(-23627034);
                SetControlsEnabled(true);
                break;
            }
            switch (m_readPhase) {
            case 0:
                // Each record starts a new binary log when logging is on.
                if (logEnabled) {
                    StartBinaryLog();
                }
                m_recorder.Data = new TrackTable();
                // A refused header read saves the log under the record's file name, shows a
                // message and returns to state 0, which reconnects.
                if (m_controller.SendCommand(DeviceCommand.ReadHeader, m_recordIndex) == ChannelGroup.Accepted) {
                    m_state = 6;
                    break;
                }
                LogText(StringTable.Get(-23629267));
                SaveBinaryLog(BuildFileName(m_recordIndex));
                MessageBox.Show(string.Concat(StringTable.Get(-23629287), m_recordIndex.ToString(), StringTable.Get(-23629196)));
                m_state = 0;
                break;
            case 1:
                // UsesExtendedRead chooses the extended sample read over the plain one.
                if (m_controller.UsesExtendedRead) {
                    if (m_controller.SendCommand(DeviceCommand.ReadRecordExtended, m_recordIndex) == ChannelGroup.Accepted) {
                        m_state = 6;
                        break;
                    }
                    LogText(StringTable.Get(-23629215));
                    SaveBinaryLog(BuildFileName(m_recordIndex));
                    MessageBox.Show(string.Concat(StringTable.Get(-23629203), m_recordIndex.ToString(), StringTable.Get(-23629196)));
                    m_state = 0;
                    break;
                }
                if (m_controller.SendCommand(DeviceCommand.ReadRecord, m_recordIndex) == ChannelGroup.Accepted) {
                    m_state = 6;
                    break;
                }
                LogText(StringTable.Get(-23629240));
                SaveBinaryLog(BuildFileName(m_recordIndex));
                MessageBox.Show(string.Concat(StringTable.Get(-23629203), m_recordIndex.ToString(), StringTable.Get(-23629196)));
                m_state = 0;
                break;
            case 4:
                // forceHeader is passed through WithHeader before a Standard read. The whole record
                // comes back in one buffer, handled in state 600.
                m_controller.WithHeader = forceHeader;
                if (m_controller.SendCommand(DeviceCommand.ReadRecordStandard, m_recordIndex) == ChannelGroup.Accepted) {
                    m_state = 600;
                    break;
                }
                LogText(StringTable.Get(-23629132));
                MessageBox.Show(string.Concat(StringTable.Get(-23629152), m_recordIndex.ToString(), StringTable.Get(-23629196)));
                m_state = 0;
                break;
            }
            break;

        // Polls a non-Standard read; the percentage is written to column 6 of the record's row on
        // every tick.
        case 6: {
            // The +1 keeps an empty record from dividing by zero. ReadLength 2000 of Size 3999
            // shows 2000 * 100 / 4000 = 50.
            int percent = m_controller.ReadLength * 100 / (m_controller.Records[m_recordIndex].Size + 1);
            string cellText = string.Concat(m_progressText, percent.ToString(), StringTable.Get(-23629164));
            switch (m_controller.GetStatus()) {
            // A failed read logs the buffer, saves the log and returns to state 5 for the next
            // step.
            case ChannelGroup.Failed:
                m_progressText += StringTable.Get(-23629156);
                LogText(StringTable.Get(-23629174));
                LogBytes(m_controller.ReadBuffer);
                SaveBinaryLog(BuildFileName(m_recordIndex));
                cellText = m_progressText;
                m_state = 5;
                break;
            case ChannelGroup.Done:
                m_recorder.ResetLists();
                bool parsed;
                // The header phase can dump the first 4096 buffer bytes raw before parsing them.
                if (m_readPhase == 0) {
                    m_recorder.Label = string.Empty;
                    m_headerParsed = false;
                    LogBytes(m_controller.ReadBuffer);
                    if (cb_RawDump.Checked) {
                        string dumpDirectory = Directory.GetCurrentDirectory();
                        if (m_outputDirectory != null) {
                            dumpDirectory = m_outputDirectory;
                        }
                        WriteBinaryFile(string.Concat(dumpDirectory, string.Format(StringTable.Get(-23629066), m_recordIndex + 1)), m_controller.ReadBuffer, 4096);
                    }
                    parsed = m_recorder.ParseFile(m_controller.ReadBuffer);
                    if (parsed) {
                        m_headerParsed = true;
                    } else {
                        LogText(StringTable.Get(-23629096));
                    }
                } else {
                    // The sample phase dumps ReadLength bytes raw when either option asks for it.
                    if (cb_RawDump.Checked || saveHeaderOnly) {
                        string dumpDirectory = Directory.GetCurrentDirectory();
                        if (m_outputDirectory != null) {
                            dumpDirectory = m_outputDirectory;
                        }
                        WriteBinaryFile(string.Concat(dumpDirectory, string.Format(StringTable.Get(-23629115), m_recordIndex + 1)), m_controller.ReadBuffer, m_controller.ReadLength);
                    }
                    LogBytes(m_controller.ReadBuffer);
                    // Sample data is only the first m_controller.ReadLength bytes of the read
                    // buffer.
                    parsed = m_recorder.ParseSamples(m_controller.ReadBuffer, m_controller.ReadLength);
                    if (!parsed) {
                        LogText(StringTable.Get(-23629020));
                    } else {
                        // Order matters here. Angles are corrected and g-forces smoothed before lap
                        // statistics, which need a parsed header. A failed route check fills the
                        // gaps and recomputes the smoothed g-forces. Series smoothing runs last,
                        // just before the file is written.
                        if (applyCorrection) {
                            m_recorder.CorrectAngles();
                        }
                        m_recorder.ComputeSmoothedGForces(true);
                        m_recorder.UsesMiles = m_controller.Records[m_recordIndex].UsesMiles;
                        if (m_headerParsed) {
                            // parsed now also carries the lap result, so a lap failure shows the
                            // failure suffix in the grid even though the file below is still
                            // written.
                            parsed = m_recorder.ApplyLapStatistics();
                        }
                        if (!parsed) {
                            MessageBox.Show(StringTable.Get(-23629039));
                            LogText(StringTable.Get(-23629039));
                        }
                        m_smoother = new RouteSmoother();
                        if (configFile.Settings.Download.RouteCheck && !m_smoother.ValidateRoute(ref m_recorder)) {
                            m_smoother.InterpolateGaps(ref m_recorder);
                            m_recorder.ComputeSmoothedGForces(true);
                        }
                        m_recorder.VehicleId = m_controller.DeviceName;
                        m_recorder.FileId = m_controller.Label;
                        m_recorder.FileVersion = m_controller.Description;
                        m_recorder.Activity = m_controller.Address;
                        m_recorder.Second = m_controller.Records[m_recordIndex].Second;
                        m_recorder.Minute = m_controller.Records[m_recordIndex].Minute;
                        m_recorder.Hour = m_controller.Records[m_recordIndex].Hour;
                        m_recorder.Month = m_controller.Records[m_recordIndex].Day;
                        m_recorder.Day = m_controller.Records[m_recordIndex].Month;
                        m_recorder.Year = m_controller.Records[m_recordIndex].Year;
                        m_recorder.HasLapData = m_headerParsed;
                        if (configFile.Settings.Download.Smoothing) {
                            m_recorder.SmoothSeries(5);
                        }
                        m_recorder.IsManual = true;
                        // BuildFileName also advances the counter box when the counter option is
                        // on.
                        string fileName = BuildFileName(m_recordIndex);
                        m_recorder.WriteTextFileSafe(m_controller.ReadLength, fileName);
                        m_recorder.Label = string.Empty;
                    }
                }
                // After a parsed sample phase the progress shows the saved file's name, the text
                // after the last backslash of LastSavedPath.
                if (parsed) {
                    if (m_readPhase != 0) {
                        string[] pathParts = m_recorder.LastSavedPath.Split(new char[] { '\\' });
                        int last = pathParts.Length - 1;
                        if (last < 0) {
                            last = 0;
                        }
                        m_progressText = string.Concat(pathParts[last], StringTable.Get(-23629026));
                    }
                } else {
                    m_progressText += StringTable.Get(-23629045);
                }
                cellText = m_progressText;
                m_state = 5;
                break;
            }
            // Column 6 of the record's row shows the percentage while reading and the final text
            // once done.
            dgv_Records[6, m_recordIndex].Value = cellText;
            break;
        }

        case 20: {
            // Once done, the controller's slot objects become the local table and the form returns
            // to idle.
            if (m_controller.GetStatus() == ChannelGroup.Done) {
                for (int i = 0; i < 15; i++) {
                    m_slots[i] = m_controller.Slots[i];
                    UpdateSlotRow(i);
                }
                SetStatus(StringTable.Get(-23628968));
                SetControlsEnabled(true);
                dgv_Slots.Enabled = true;
                if (debugMode) {
                    m_controller.SendCommand(DeviceCommand.ResetDebug, null);
                }
                m_state = 4;
            }
            // Legacy read progress is SlotsRead out of 16; for example, SlotsRead 8 shows 50.
            int progress = m_controller.SlotsRead * 100 / 16;
            if (m_controller.SlotsRead < 16) {
                SetStatus(string.Format(StringTable.Get(-23628879), progress));
                break;
            }
            SetStatus(StringTable.Get(-23628968));
            break;
        }

        // The Standard full read shows no percentage; it waits for Done and then copies the slots
        // the same way.
        case 24:
            if (m_controller.GetStatus() != ChannelGroup.Done) {
                break;
            }
            for (int i = 0; i < 15; i++) {
                m_slots[i] = m_controller.Slots[i];
                UpdateSlotRow(i);
            }
            SetStatus(StringTable.Get(-23628968));
            SetControlsEnabled(true);
            dgv_Slots.Enabled = true;
            if (debugMode) {
                m_controller.SendCommand(DeviceCommand.ResetDebug, null);
            }
            m_state = 4;
            break;

        // Skips slots that are not loaded or whose first marker is unlocked. A refused write is
        // reported and skipped; an accepted one goes to state 31, and the break leaves the loop
        // with the cursor still on a row, so the check below ends the tick.
        case 30:
            while (m_slotCursor < dgv_Slots.RowCount) {
                if (!m_slots[m_slotCursor].IsLoaded) {
                    m_slotCursor++;
                } else if (!m_slots[m_slotCursor].Slots[0].IsLocked) {
                    m_slotCursor++;
                } else {
                    SetStatus(string.Concat(StringTable.Get(-23628881), (m_slotCursor + 1).ToString()));
                    m_controller.SlotIndex = m_slotCursor;
                    // Slots must hold the slot before the command is sent. The Legacy command
                    // also gets the slot as its argument.
                    m_controller.Slots[m_slotCursor] = m_slots[m_slotCursor];
                    if (m_controller.SendCommand(DeviceCommand.WriteSlot, m_slots[m_slotCursor]) != ChannelGroup.Accepted) {
                        SetStatus(string.Concat(StringTable.Get(-23628922), (m_slotCursor + 1).ToString(), StringTable.Get(-23628806)));
                        m_slotCursor++;
                    } else {
                        m_state = 31;
                        break;
                    }
                }
            }
            // Reaching the end of the rows finishes the write-all and returns to idle.
            if (m_slotCursor < dgv_Slots.RowCount) {
                break;
            }
            SetControlsEnabled(true);
            dgv_Slots.Enabled = true;
            SetStatus(StringTable.Get(-23628824));
            m_state = 4;
            break;

        // Any result other than Busy restores the name cell colour from column 3 and moves to the
        // next slot.
        case 31:
            if (m_controller.GetStatus() == ChannelGroup.Busy) {
                break;
            }
            dgv_Slots.Rows[m_slotCursor].Cells[2].Style.BackColor = dgv_Slots.Rows[m_slotCursor].Cells[3].Style.BackColor;
            m_slotCursor++;
            m_state = 30;
            break;

        // Same loop as state 30 for Standard devices, which write by index.
        case 32:
            while (m_slotCursor < dgv_Slots.RowCount) {
                if (!m_slots[m_slotCursor].IsLoaded) {
                    m_slotCursor++;
                } else if (!m_slots[m_slotCursor].Slots[0].IsLocked) {
                    m_slotCursor++;
                } else {
                    SetStatus(string.Concat(StringTable.Get(-23628881), (m_slotCursor + 1).ToString()));
                    m_controller.SlotIndex = m_slotCursor;
                    // The Standard command carries only the index, so the controller takes the
                    // slot from the Slots entry set just above.
                    m_controller.Slots[m_slotCursor] = m_slots[m_slotCursor];
                    if (m_controller.SendCommand(DeviceCommand.WriteSlotStandard, m_slotCursor) != ChannelGroup.Accepted) {
                        SetStatus(string.Concat(StringTable.Get(-23628922), (m_slotCursor + 1).ToString(), StringTable.Get(-23628806)));
                        m_slotCursor++;
                    } else {
                        m_state = 33;
                        break;
                    }
                }
            }
            if (m_slotCursor < dgv_Slots.RowCount) {
                break;
            }
            SetControlsEnabled(true);
            dgv_Slots.Enabled = true;
            SetStatus(StringTable.Get(-23628824));
            m_state = 4;
            break;

        // Any result other than Busy restores the colour and moves to the next slot.
        case 33:
            if (m_controller.GetStatus() == ChannelGroup.Busy) {
                break;
            }
            dgv_Slots.Rows[m_slotCursor].Cells[2].Style.BackColor = dgv_Slots.Rows[m_slotCursor].Cells[3].Style.BackColor;
            m_slotCursor++;
            m_state = 32;
            break;

        // Sends the single Legacy write with the slot as argument; a refusal shows a message and
        // returns to idle.
        case 35:
            if (m_controller.SendCommand(DeviceCommand.WriteSlot, m_slots[m_writeSlotIndex]) != ChannelGroup.Accepted) {
                MessageBox.Show(string.Concat(StringTable.Get(-23628864), (m_writeSlotIndex + 1).ToString()));
                m_state = 4;
                break;
            }
            m_state = 36;
            break;

        // Reports the single write's result, then re-enables the controls.
        case 36:
            if (m_controller.GetStatus() == ChannelGroup.Busy) {
                break;
            }
            if (m_controller.GetStatus() == ChannelGroup.Failed) {
                MessageBox.Show(string.Concat(StringTable.Get(-23626933), (m_writeSlotIndex + 1).ToString(), StringTable.Get(-23628738)));
                SetStatus(string.Concat(StringTable.Get(-23626933), (m_writeSlotIndex + 1).ToString(), StringTable.Get(-23628738)));
            } else {
                SetStatus(string.Concat(StringTable.Get(-23626933), (m_writeSlotIndex + 1).ToString(), StringTable.Get(-23628783)));
            }
            SetControlsEnabled(true);
            dgv_Slots.Enabled = true;
            m_state = 4;
            break;

        // Standard single write; only the index is sent, and the slot was put into Slots by the
        // menu handler.
        case 37:
            if (m_controller.SendCommand(DeviceCommand.WriteSlotStandard, m_writeSlotIndex) != ChannelGroup.Accepted) {
                MessageBox.Show(string.Concat(StringTable.Get(-23628864), (m_writeSlotIndex + 1).ToString()));
                m_state = 4;
                break;
            }
            m_state = 38;
            break;

        case 38:
            if (m_controller.GetStatus() == ChannelGroup.Busy) {
                break;
            }
            if (m_controller.GetStatus() == ChannelGroup.Failed) {
                MessageBox.Show(string.Concat(StringTable.Get(-23626933), (m_writeSlotIndex + 1).ToString(), StringTable.Get(-23628738)));
                SetStatus(string.Concat(StringTable.Get(-23626933), (m_writeSlotIndex + 1).ToString(), StringTable.Get(-23628738)));
            } else {
                SetStatus(string.Concat(StringTable.Get(-23626933), (m_writeSlotIndex + 1).ToString(), StringTable.Get(-23628783)));
            }
            SetControlsEnabled(true);
            dgv_Slots.Enabled = true;
            m_state = 4;
            break;

        // After a rename the combo entry is rebuilt with the new name.
        case 40:
            if (m_controller.GetStatus() == ChannelGroup.Busy) {
                break;
            }
            m_state = 4;
            SetStatus(StringTable.Get(-23628798));
            try {
                list_portList.Items[list_portList.SelectedIndex] = FormatPortEntry(m_controller.Name, m_controller.DeviceName, m_controller.Address, m_controller.Count);
            } catch {
            }
            SetControlsEnabled(true);
            break;

        case 50:
            if (m_controller.GetStatus() == ChannelGroup.Busy) {
                break;
            }
            if (m_controller.GetStatus() == ChannelGroup.Failed) {
                MessageBox.Show(StringTable.Get(-23629585));
                SetStatus(StringTable.Get(-23629585));
            } else {
                SetStatus(StringTable.Get(-23628677));
            }
            // Count is set to 100 before the combo entry is rebuilt, so the entry shows that
            // value.
            m_controller.Count = 100;
            try {
                list_portList.Items[list_portList.SelectedIndex] = FormatPortEntry(m_controller.Name, m_controller.DeviceName, m_controller.Address, m_controller.Count);
            } catch {
            }
            m_state = 4;
            SetControlsEnabled(true);
            break;

        case 60:
            if (m_controller.GetStatus() == ChannelGroup.Busy) {
                break;
            }
            if (m_controller.GetStatus() == ChannelGroup.Failed) {
                MessageBox.Show(StringTable.Get(-23628732));
                SetStatus(StringTable.Get(-23628732));
            } else {
                SetStatus(StringTable.Get(-23628638));
                // A successful single read copies the controller's slot object into the local
                // table.
                m_slots[m_readSlotIndex] = m_controller.Slots[m_readSlotIndex];
                UpdateSlotRow(m_readSlotIndex);
            }
            SetControlsEnabled(true);
            dgv_Slots.Enabled = true;
            m_state = 4;
            break;

        // Result of the Legacy delete of all selected slots in one command.
        case 80:
            if (m_controller.GetStatus() == ChannelGroup.Busy) {
                break;
            }
            if (m_controller.GetStatus() == ChannelGroup.Failed) {
                MessageBox.Show(StringTable.Get(-23629617));
                SetStatus(StringTable.Get(-23629617));
            } else {
                SetStatus(StringTable.Get(-23628560));
            }
            SetControlsEnabled(true);
            m_state = 4;
            break;

        // Handles one slot per tick: a selected slot whose delete is accepted waits in state 83;
        // any other slot is skipped. After slot 14 the form returns to idle, so a pass over 15
        // unselected slots takes 15 ticks.
        case 82:
            if (m_controller.SelectedSlots[m_slotCursor] && m_controller.SendCommand(DeviceCommand.DeleteSlotStandard, m_slotCursor) == ChannelGroup.Accepted) {
                m_state = 83;
                break;
            }
            m_slotCursor++;
            if (m_slotCursor < 15) {
                break;
            }
            SetControlsEnabled(true);
            m_state = 4;
            break;

        // Reports each slot's result, then moves to the next slot or back to idle after the
        // fifteenth.
        case 83:
            if (m_controller.GetStatus() == ChannelGroup.Busy) {
                break;
            }
            if (m_controller.GetStatus() == ChannelGroup.Failed) {
                MessageBox.Show(StringTable.Get(-23629617));
                SetStatus(StringTable.Get(-23629617));
            } else {
                SetStatus(StringTable.Get(-23628560));
            }
            m_slotCursor++;
            if (m_slotCursor >= 15) {
                SetControlsEnabled(true);
                m_state = 4;
                break;
            }
            m_state = 82;
            break;

        // Asks the device to enter its bootloader; a refusal restores the controls and returns to
        // idle.
        case 90:
            if (m_controller.SendCommand(DeviceCommand.EnterBootloader, null) != ChannelGroup.Accepted) {
                m_state = 4;
                SetControlsEnabled(true);
                dgv_Slots.Enabled = true;
                MessageBox.Show(StringTable.Get(-23628561), StringTable.Get(-23626694));
                SetStatus(StringTable.Get(-23628561));
                break;
            }
            m_state = 91;
            break;

        // Anything other than Done after the bootloader request aborts the update.
        case 91:
            if (m_controller.GetStatus() == ChannelGroup.Busy) {
                break;
            }
            if (m_controller.GetStatus() != ChannelGroup.Done) {
                MessageBox.Show(StringTable.Get(-23628488));
                SetStatus(StringTable.Get(-23628440));
                SetControlsEnabled(true);
                dgv_Slots.Enabled = true;
                m_state = 4;
                break;
            }
            m_state = 92;
            break;

        // Passes one tick before programming starts.
        case 92:
            m_state = 95;
            break;

        case 95:
            if (m_controller.SendCommand(DeviceCommand.ProgramFirmware, m_recordParser) != ChannelGroup.Accepted) {
                MessageBox.Show(StringTable.Get(-23628467));
                SetStatus(StringTable.Get(-23628467));
                SetControlsEnabled(true);
                dgv_Slots.Enabled = true;
                m_state = 4;
                break;
            }
            m_state = 96;
            break;

        // Shows progress while Busy. Both Failed and Done go to state -1, and since m_portsScanned
        // is set, the next tick moves to state 0, where the still-set m_portSelected connects
        // again.
        case 96:
            switch (m_controller.GetStatus()) {
            case ChannelGroup.Busy:
                SetStatus(string.Concat(StringTable.Get(-23628377), m_controller.Progress.ToString(), StringTable.Get(-23629164)));
                break;
            case ChannelGroup.Failed:
                MessageBox.Show(StringTable.Get(-23628393));
                SetStatus(StringTable.Get(-23628393));
                m_state = -1;
                SetControlsEnabled(true);
                dgv_Slots.Enabled = true;
                break;
            case ChannelGroup.Done:
                SetStatus(StringTable.Get(-23628291));
                SetControlsEnabled(true);
                dgv_Slots.Enabled = true;
                m_state = -1;
                break;
            }
            break;

        // On acceptance the controller is switched to Bootloader mode before the next commands.
        case 100:
            if (m_controller.SendCommand(DeviceCommand.EnterBootloaderStandard, null) != ChannelGroup.Accepted) {
                m_state = 4;
                SetControlsEnabled(true);
                dgv_Slots.Enabled = true;
                MessageBox.Show(StringTable.Get(-23628324), StringTable.Get(-23626694));
                SetStatus(StringTable.Get(-23628252));
                break;
            }
            m_controller.Mode = DeviceKind.Bootloader;
            m_state = 102;
            break;

        case 102:
            if (m_controller.GetStatus() == ChannelGroup.Busy) {
                break;
            }
            if (m_controller.GetStatus() != ChannelGroup.Done) {
                SetStatus(StringTable.Get(-23628275));
                SetControlsEnabled(true);
                dgv_Slots.Enabled = true;
                m_state = 4;
                break;
            }
            m_state = 120;
            break;

        // Passes one tick before the segments are sent.
        case 120:
            m_state = 121;
            break;

        case 121:
            if (m_controller.SendCommand(DeviceCommand.ProgramSegments, m_segmentList) != ChannelGroup.Accepted) {
                m_state = 4;
                SetControlsEnabled(true);
                dgv_Slots.Enabled = true;
                MessageBox.Show(StringTable.Get(-23628561), StringTable.Get(-23626694));
                SetStatus(StringTable.Get(-23628561));
                break;
            }
            m_state = 122;
            break;

        // Shows progress while Busy; anything other than Done afterwards is reported as a failure.
        case 122:
            if (m_controller.GetStatus() == ChannelGroup.Busy) {
                SetStatus(string.Concat(StringTable.Get(-23628377), m_controller.Progress.ToString(), StringTable.Get(-23629164)));
                break;
            }
            if (m_controller.GetStatus() != ChannelGroup.Done) {
                SetStatus(StringTable.Get(-23628275));
                SetControlsEnabled(true);
                dgv_Slots.Enabled = true;
                m_state = 4;
                break;
            }
            SetStatus(StringTable.Get(-23628191));
            SetControlsEnabled(true);
            dgv_Slots.Enabled = true;
            m_state = 4;
            break;

        // Prepares the dump; a refusal returns to idle.
        case 140:
            if (m_controller.SendCommand(DeviceCommand.PrepareDump, null) != ChannelGroup.Accepted) {
                SetStatus(StringTable.Get(-23628199));
                m_state = 4;
                break;
            }
            m_state = 142;
            break;

        case 142:
            if (m_controller.GetStatus() == ChannelGroup.Busy) {
                break;
            }
            if (m_controller.GetStatus() == ChannelGroup.Failed) {
                SetStatus(StringTable.Get(-23628123));
                m_state = 4;
                break;
            }
            // Only a flash source goes on to the dump itself; any other source ends here.
            if (m_tallyState.Source == ChunkBuffer.Flash) {
                m_state = 150;
                break;
            }
            m_state = 4;
            break;

        case 150:
            if (m_controller.SendCommand(DeviceCommand.DumpMemory, m_tallyState) != ChannelGroup.Accepted) {
                SetStatus(StringTable.Get(-23628148));
                m_state = 4;
                break;
            }
            SetStatus(StringTable.Get(-23628069));
            m_state = 152;
            break;

        case 152:
            if (m_controller.GetStatus() == ChannelGroup.Busy) {
                SetStatus(string.Concat(StringTable.Get(-23627991), m_controller.Progress.ToString(), StringTable.Get(-23629164)));
            } else if (m_controller.GetStatus() == ChannelGroup.Failed) {
                SetStatus(StringTable.Get(-23628030));
                m_state = 4;
            } else {
                // FirstUnit and LastUnit are 4096-byte block numbers, and the range is
                // inclusive: 1 and 2 give bytes 4096 to 12287. The binary file and the hex file
                // are both named from this range.
                string range = string.Format(StringTable.Get(-23627921), m_tallyState.FirstUnit * 4096, m_tallyState.LastUnit * 4096 + 4095);
                SetStatus(string.Concat(StringTable.Get(-23627851), range));
                // The range text serves as the file name for both the binary file and, through its
                // own format, the hex listing.
                WriteBinaryFile(range, m_controller.DumpBytes, m_controller.DumpBytes.Count);
                WriteHexDump(string.Format(StringTable.Get(-23627864), m_tallyState.FirstUnit * 4096, m_tallyState.LastUnit * 4096 + 4095), m_controller.DumpBytes);
                m_state = 4;
            }
            break;

        // After the information request, either asks for debug information first or goes straight
        // to the record list.
        case 222:
            if (m_controller.GetStatus() == ChannelGroup.Busy) {
                break;
            }
            if (m_controller.GetStatus() == ChannelGroup.Failed) {
                SetStatus(StringTable.Get(-23625796));
                m_state = 0;
                break;
            }
            if (writeBinaryLog) {
                m_controller.SendCommand(DeviceCommand.ReadDebugInfo, null);
                m_state = 223;
                break;
            }
            m_controller.SendCommand(DeviceCommand.ReadRecordList, null);
            m_state = 2;
            break;

        // Reports the debug result, then asks for the record list whatever it was.
        case 223:
            if (m_controller.GetStatus() == ChannelGroup.Busy) {
                break;
            }
            if (m_controller.GetStatus() == ChannelGroup.Failed) {
                SetStatus(StringTable.Get(-23625825));
            }
            if (m_controller.GetStatus() == ChannelGroup.Done) {
                SetStatus(StringTable.Get(-23625758));
            }
            m_state = 2;
            m_controller.SendCommand(DeviceCommand.ReadRecordList, null);
            break;

        // Connects only once per selection; clearing m_portSelected makes a later return here wait
        // for a new selection.
        case 230:
            if (!m_portSelected) {
                break;
            }
            m_portSelected = false;
            m_controller.SendCommand(DeviceCommand.ConnectStandard, null);
            SetStatus(StringTable.Get(-23625917));
            SetControlsEnabled(false);
            m_state = 232;
            break;

        // A successful Standard connect goes straight to state 2 to fill the records grid.
        case 232:
            if (m_controller.GetStatus() == ChannelGroup.Busy) {
                break;
            }
            if (m_controller.GetStatus() == ChannelGroup.Failed) {
                SetStatus(StringTable.Get(-23625796));
                m_state = 0;
                break;
            }
            SetControlsEnabled(true);
            m_state = 2;
            break;

        // Polls a Standard read; the whole record arrives in one buffer, so the percentage uses
        // the full size.
        case 600: {
            int percent = m_controller.ReadLength * 100 / (m_controller.Records[m_recordIndex].Size + 1);
            string cellText = string.Concat(m_progressText, percent.ToString(), StringTable.Get(-23629164));
            switch (m_controller.GetStatus()) {
            case ChannelGroup.Failed:
                m_progressText += StringTable.Get(-23629156);
                LogText(StringTable.Get(-23629174));
                LogBytes(m_controller.ReadBuffer);
                SaveBinaryLog(BuildFileName(m_recordIndex));
                cellText = m_progressText;
                m_state = 5;
                break;
            case ChannelGroup.Done:
                m_recorder.ResetLists();
                if (cb_RawDump.Checked) {
                    string dumpDirectory = Directory.GetCurrentDirectory();
                    if (m_outputDirectory != null) {
                        dumpDirectory = m_outputDirectory;
                    }
                    WriteBinaryFile(string.Concat(dumpDirectory, string.Format(StringTable.Get(-23629066), m_recordIndex + 1)), m_controller.ReadBuffer, 4096);
                }
                // The first 4096 bytes are the header and the rest are samples; the header result
                // goes directly into m_headerParsed.
                byte[] header = new byte[4096];
                for (int i = 0; i < 4096; i++) {
                    header[i] = m_controller.ReadBuffer[i];
                }
                m_headerParsed = m_recorder.ParseFile(header);
                byte[] samples = new byte[m_controller.ReadBuffer.Length - 4096];
                for (int i = 0; i < m_controller.ReadBuffer.Length - 4096; i++) {
                    samples[i] = m_controller.ReadBuffer[4096 + i];
                }
                bool samplesParsed = m_recorder.ParseSamples(samples, samples.Length);
                if (!samplesParsed) {
                    LogText(StringTable.Get(-23629020));
                } else {
                    if (applyCorrection) {
                        m_recorder.CorrectAngles();
                    }
                    m_recorder.ComputeSmoothedGForces(true);
                    m_recorder.UsesMiles = m_controller.Records[m_recordIndex].UsesMiles;
                    if (m_headerParsed) {
                        // Here a lap failure only shows a message; the sample result alone decides
                        // the grid text below.
                        bool lapsApplied = m_recorder.ApplyLapStatistics();
                        if (!lapsApplied) {
                            MessageBox.Show(StringTable.Get(-23629039));
                            LogText(StringTable.Get(-23629039));
                        }
                    }
                    m_smoother = new RouteSmoother();
                    if (configFile.Settings.Download.RouteCheck && !m_smoother.ValidateRoute(ref m_recorder)) {
                        m_smoother.InterpolateGaps(ref m_recorder);
                        m_recorder.ComputeSmoothedGForces(true);
                    }
                    m_recorder.VehicleId = m_controller.DeviceName;
                    m_recorder.FileId = m_controller.Label;
                    m_recorder.FileVersion = m_controller.Description;
                    m_recorder.Activity = m_controller.Address;
                    m_recorder.Second = m_controller.Records[m_recordIndex].Second;
                    m_recorder.Minute = m_controller.Records[m_recordIndex].Minute;
                    m_recorder.Hour = m_controller.Records[m_recordIndex].Hour;
                    m_recorder.Month = m_controller.Records[m_recordIndex].Day;
                    m_recorder.Day = m_controller.Records[m_recordIndex].Month;
                    m_recorder.Year = m_controller.Records[m_recordIndex].Year;
                    m_recorder.HasLapData = m_headerParsed;
                    if (configFile.Settings.Download.Smoothing) {
                        m_recorder.SmoothSeries(5);
                    }
                    m_recorder.IsManual = true;
                    string fileName = BuildFileName(m_recordIndex);
                    // The length passed is the whole buffer, header included.
                    m_recorder.WriteTextFileSafe(m_controller.ReadBuffer.Length, fileName);
                    m_recorder.Label = string.Empty;
                }
                if (samplesParsed) {
                    string[] pathParts = m_recorder.LastSavedPath.Split(new char[] { '\\' });
                    int last = pathParts.Length - 1;
                    if (last < 0) {
                        last = 0;
                    }
                    m_progressText = string.Concat(pathParts[last], StringTable.Get(-23629026));
                } else {
                    m_progressText += StringTable.Get(-23629045);
                }
                cellText = m_progressText;
                m_state = 5;
                break;
            }
            dgv_Records[6, m_recordIndex].Value = cellText;
            break;
        }
        }
        // Reached at the end of every handled state; the next tick may run again.
        m_tickBusy = false;
    }

    /// <summary>
    /// Writes data as text lines of 16 formatted bytes, the last line shorter: 40 bytes give lines
    /// of 16, 16 and 8. If the file cannot be created it returns silently.
    /// </summary>
    private void WriteHexDump(string path, List<byte> data)
    {
        FileStream stream;
        StreamWriter writer;
        try {
            stream = new FileStream(path, FileMode.Create);
            writer = new StreamWriter(stream);
        } catch {
            return;
        }
        int position = 0;
        while (position < data.Count) {
            int count = 16;
            if (position + count > data.Count) {
                count = data.Count - position;
            }
            string line = string.Empty;
            for (int i = 0; i < count; i++) {
                line += string.Format(StringTable.Get(-23627890), data[position++]);
            }
            writer.WriteLine(line);
        }
        writer.Close();
        stream.Close();
    }

    /// <summary>
    /// Writes the first count bytes of data; if the file cannot be created it returns silently.
    /// </summary>
    private void WriteBinaryFile(string path, byte[] data, int count)
    {
        FileStream stream;
        BinaryWriter writer;
        try {
            stream = new FileStream(path, FileMode.Create);
            writer = new BinaryWriter(stream);
        } catch {
            return;
        }
        writer.Write(data, 0, count);
        stream.Close();
        writer.Close();
    }

    /// <summary>
    /// Copies the whole list into an array and writes all of it.
    /// </summary>
    private void WriteBinaryFile(string path, List<byte> data, int count)
    {
        byte[] buffer = new byte[data.Count];
        data.CopyTo(buffer);
        WriteBinaryFile(path, buffer, data.Count);
    }

    protected override void Dispose(bool disposing)
    {
        // Disposes the components container when disposing, then the form itself.
        if (disposing && components != null) {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Creates and places every control. The constructor later moves the preview labels and adds
    /// grid columns, and MainForm2_Resize sets the final positions and widths.
    /// </summary>
    private void InitializeComponent()
    {
        list_portList = new ComboBox();
        tabControl = new TabControl();
        tab_Records = new TabPage();
        btn_Dump = new Button();
        btn_Service = new Button();
        btn_Firmware = new Button();
        btn_Erase = new Button();
        btn_RenameDevice = new Button();
        cb_SelectAllRecords = new CheckBox();
        btn_Download = new Button();
        dgv_Records = new DataGridView();
        tab_Slots = new TabPage();
        lbl_Heading = new Label();
        lbl_Radius = new Label();
        lbl_Position = new Label();
        lbl_Marker = new Label();
        btn_DeleteSlots = new Button();
        btn_WriteSlots = new Button();
        cb_SelectAllSlots = new CheckBox();
        dgv_Slots = new DataGridView();
        btn_ReadSlots = new Button();
        pb_Preview = new PictureBox();
        statusStrip = new StatusStrip();
        lbl_Device = new ToolStripStatusLabel();
        lbl_Status = new ToolStripStatusLabel();
        btn_Exit = new Button();
        btn_ScanPorts = new Button();
        lbl_FileName = new Label();
        cb_NameDevice = new CheckBox();
        cb_NameTag = new CheckBox();
        cb_NameDate = new CheckBox();
        cb_NameTime = new CheckBox();
        cb_NameCustom = new CheckBox();
        cb_NameCounter = new CheckBox();
        txt_CustomText = new TextBox();
        txt_Counter = new TextBox();
        cb_RawDump = new CheckBox();
        tabControl.SuspendLayout();
        tab_Records.SuspendLayout();
        ((ISupportInitialize)dgv_Records).BeginInit();
        tab_Slots.SuspendLayout();
        ((ISupportInitialize)dgv_Slots).BeginInit();
        ((ISupportInitialize)pb_Preview).BeginInit();
        statusStrip.SuspendLayout();
        SuspendLayout();

        list_portList.Font = new Font(StringTable.Get(-23638907), 11f);
        list_portList.FormattingEnabled = true;
        list_portList.Location = new Point(199, 14);
        list_portList.Margin = new Padding(3, 4, 3, 4);
        list_portList.Name = StringTable.Get(-23630751);
        list_portList.Size = new Size(559, 25);
        list_portList.TabIndex = 1;

        tabControl.Controls.Add(tab_Records);
        tabControl.Controls.Add(tab_Slots);
        tabControl.Font = new Font(StringTable.Get(-23638907), 12f);
        tabControl.Location = new Point(0, 88);
        tabControl.Margin = new Padding(3, 4, 3, 4);
        tabControl.Name = StringTable.Get(-23627781);
        tabControl.SelectedIndex = 0;
        tabControl.Size = new Size(956, 441);
        tabControl.TabIndex = 2;

        tab_Records.Controls.Add(btn_Dump);
        tab_Records.Controls.Add(btn_Service);
        tab_Records.Controls.Add(btn_Firmware);
        tab_Records.Controls.Add(btn_Erase);
        tab_Records.Controls.Add(btn_RenameDevice);
        tab_Records.Controls.Add(cb_SelectAllRecords);
        tab_Records.Controls.Add(btn_Download);
        tab_Records.Controls.Add(dgv_Records);
        tab_Records.Location = new Point(4, 27);
        tab_Records.Margin = new Padding(3, 4, 3, 4);
        tab_Records.Name = StringTable.Get(-23627795);
        tab_Records.Padding = new Padding(3, 4, 3, 4);
        tab_Records.Size = new Size(948, 410);
        tab_Records.TabIndex = 0;
        tab_Records.Text = StringTable.Get(-23627809);
        tab_Records.UseVisualStyleBackColor = true;

        btn_Dump.Location = new Point(545, 328);
        btn_Dump.Name = StringTable.Get(-23627830);
        btn_Dump.Size = new Size(129, 79);
        btn_Dump.TabIndex = 10;
        btn_Dump.Text = StringTable.Get(-23632608);
        btn_Dump.UseVisualStyleBackColor = true;
        btn_Dump.Visible = false;

        btn_Service.Location = new Point(410, 328);
        btn_Service.Name = StringTable.Get(-23656414);
        btn_Service.Size = new Size(129, 79);
        btn_Service.TabIndex = 9;
        btn_Service.Text = StringTable.Get(-23656424);
        btn_Service.UseVisualStyleBackColor = true;

        btn_Firmware.Location = new Point(275, 328);
        btn_Firmware.Name = StringTable.Get(-23656331);
        btn_Firmware.Size = new Size(129, 79);
        btn_Firmware.TabIndex = 8;
        btn_Firmware.Text = StringTable.Get(-23656339);
        btn_Firmware.UseVisualStyleBackColor = true;

        btn_Erase.Location = new Point(140, 328);
        btn_Erase.Name = StringTable.Get(-23656374);
        btn_Erase.Size = new Size(129, 79);
        btn_Erase.TabIndex = 7;
        btn_Erase.Text = StringTable.Get(-23656257);
        btn_Erase.UseVisualStyleBackColor = true;

        btn_RenameDevice.Location = new Point(5, 328);
        btn_RenameDevice.Name = StringTable.Get(-23656298);
        btn_RenameDevice.Size = new Size(129, 79);
        btn_RenameDevice.TabIndex = 6;
        btn_RenameDevice.Text = StringTable.Get(-23633693);
        btn_RenameDevice.UseVisualStyleBackColor = true;

        cb_SelectAllRecords.AutoSize = true;
        cb_SelectAllRecords.Location = new Point(78, 11);
        cb_SelectAllRecords.Margin = new Padding(3, 4, 3, 4);
        cb_SelectAllRecords.Name = StringTable.Get(-23656205);
        cb_SelectAllRecords.Size = new Size(44, 22);
        cb_SelectAllRecords.TabIndex = 5;
        cb_SelectAllRecords.Text = StringTable.Get(-23656210);
        cb_SelectAllRecords.UseVisualStyleBackColor = true;

        btn_Download.Location = new Point(759, 328);
        btn_Download.Name = StringTable.Get(-23656232);
        btn_Download.Size = new Size(186, 79);
        btn_Download.TabIndex = 3;
        btn_Download.Text = StringTable.Get(-23627034);
        btn_Download.UseVisualStyleBackColor = true;

        dgv_Records.AllowUserToAddRows = false;
        dgv_Records.AllowUserToDeleteRows = false;
        dgv_Records.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
        dgv_Records.Location = new Point(5, 41);
        dgv_Records.Margin = new Padding(3, 4, 3, 4);
        dgv_Records.Name = StringTable.Get(-23656143);
        dgv_Records.ReadOnly = true;
        dgv_Records.RowHeadersVisible = false;
        dgv_Records.RowTemplate.Height = 24;
        dgv_Records.Size = new Size(940, 280);
        dgv_Records.TabIndex = 0;

        tab_Slots.Controls.Add(lbl_Heading);
        tab_Slots.Controls.Add(lbl_Radius);
        tab_Slots.Controls.Add(lbl_Position);
        tab_Slots.Controls.Add(lbl_Marker);
        tab_Slots.Controls.Add(btn_DeleteSlots);
        tab_Slots.Controls.Add(btn_WriteSlots);
        tab_Slots.Controls.Add(cb_SelectAllSlots);
        tab_Slots.Controls.Add(dgv_Slots);
        tab_Slots.Controls.Add(btn_ReadSlots);
        tab_Slots.Controls.Add(pb_Preview);
        tab_Slots.Location = new Point(4, 27);
        tab_Slots.Margin = new Padding(3, 4, 3, 4);
        tab_Slots.Name = StringTable.Get(-23656152);
        tab_Slots.Padding = new Padding(3, 4, 3, 4);
        tab_Slots.Size = new Size(948, 410);
        tab_Slots.TabIndex = 1;
        tab_Slots.Text = StringTable.Get(-23656164);
        tab_Slots.UseVisualStyleBackColor = true;

        lbl_Heading.AutoSize = true;
        lbl_Heading.Location = new Point(90, 584);
        lbl_Heading.Name = StringTable.Get(-23656183);
        lbl_Heading.Size = new Size(0, 18);
        lbl_Heading.TabIndex = 13;

        lbl_Radius.AutoSize = true;
        lbl_Radius.Location = new Point(90, 566);
        lbl_Radius.Name = StringTable.Get(-23656085);
        lbl_Radius.Size = new Size(0, 18);
        lbl_Radius.TabIndex = 12;

        lbl_Position.AutoSize = true;
        lbl_Position.Location = new Point(90, 548);
        lbl_Position.Name = StringTable.Get(-23656119);
        lbl_Position.Size = new Size(0, 18);
        lbl_Position.TabIndex = 11;

        lbl_Marker.AutoSize = true;
        lbl_Marker.Location = new Point(90, 530);
        lbl_Marker.Name = StringTable.Get(-23656022);
        lbl_Marker.Size = new Size(0, 18);
        lbl_Marker.TabIndex = 10;

        btn_DeleteSlots.Location = new Point(376, 328);
        btn_DeleteSlots.Name = StringTable.Get(-23656051);
        btn_DeleteSlots.Size = new Size(186, 79);
        btn_DeleteSlots.TabIndex = 8;
        btn_DeleteSlots.Text = StringTable.Get(-23655962);
        btn_DeleteSlots.UseVisualStyleBackColor = true;

        btn_WriteSlots.Location = new Point(567, 328);
        btn_WriteSlots.Name = StringTable.Get(-23655969);
        btn_WriteSlots.Size = new Size(186, 79);
        btn_WriteSlots.TabIndex = 7;
        btn_WriteSlots.Text = StringTable.Get(-23655880);
        btn_WriteSlots.UseVisualStyleBackColor = true;

        cb_SelectAllSlots.AutoSize = true;
        cb_SelectAllSlots.Location = new Point(584, 12);
        cb_SelectAllSlots.Name = StringTable.Get(-23655892);
        cb_SelectAllSlots.Size = new Size(44, 22);
        cb_SelectAllSlots.TabIndex = 6;
        cb_SelectAllSlots.Text = StringTable.Get(-23656210);
        cb_SelectAllSlots.UseVisualStyleBackColor = true;

        dgv_Slots.AllowUserToAddRows = false;
        dgv_Slots.AllowUserToDeleteRows = false;
        dgv_Slots.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
        dgv_Slots.Location = new Point(5, 41);
        dgv_Slots.Margin = new Padding(3, 4, 3, 4);
        dgv_Slots.Name = StringTable.Get(-23655927);
        dgv_Slots.ReadOnly = true;
        dgv_Slots.RowHeadersVisible = false;
        dgv_Slots.RowTemplate.Height = 24;
        dgv_Slots.ShowCellToolTips = false;
        dgv_Slots.Size = new Size(940, 280);
        dgv_Slots.TabIndex = 5;

        btn_ReadSlots.Location = new Point(760, 328);
        btn_ReadSlots.Name = StringTable.Get(-23655838);
        btn_ReadSlots.Size = new Size(186, 79);
        btn_ReadSlots.TabIndex = 4;
        btn_ReadSlots.Text = StringTable.Get(-23655844);
        btn_ReadSlots.UseVisualStyleBackColor = true;

        pb_Preview.BorderStyle = BorderStyle.FixedSingle;
        pb_Preview.Location = new Point(5, 328);
        pb_Preview.Name = StringTable.Get(-23655758);
        pb_Preview.Size = new Size(79, 79);
        pb_Preview.TabIndex = 9;
        pb_Preview.TabStop = false;

        statusStrip.Items.AddRange(new ToolStripItem[] { lbl_Device, lbl_Status });
        statusStrip.Location = new Point(0, 527);
        statusStrip.Name = StringTable.Get(-23655791);
        statusStrip.Padding = new Padding(1, 0, 16, 0);
        statusStrip.Size = new Size(956, 22);
        statusStrip.TabIndex = 3;
        statusStrip.Text = StringTable.Get(-23655791);

        lbl_Device.Name = StringTable.Get(-23655804);
        lbl_Device.Size = new Size(0, 17);

        lbl_Status.Name = StringTable.Get(-23655711);
        lbl_Status.Size = new Size(0, 17);

        btn_Exit.Font = new Font(StringTable.Get(-23638907), 12f);
        btn_Exit.Location = new Point(764, 12);
        btn_Exit.Name = StringTable.Get(-23655725);
        btn_Exit.Size = new Size(191, 68);
        btn_Exit.TabIndex = 6;
        btn_Exit.Text = StringTable.Get(-23630868);
        btn_Exit.UseVisualStyleBackColor = true;

        btn_ScanPorts.Location = new Point(5, 12);
        btn_ScanPorts.Name = StringTable.Get(-23655740);
        btn_ScanPorts.Size = new Size(188, 27);
        btn_ScanPorts.TabIndex = 7;
        btn_ScanPorts.Text = StringTable.Get(-23655621);
        btn_ScanPorts.UseVisualStyleBackColor = true;

        lbl_FileName.AutoSize = true;
        lbl_FileName.Font = new Font(StringTable.Get(-23638907), 12f);
        lbl_FileName.Location = new Point(6, 42);
        lbl_FileName.Name = StringTable.Get(-23636205);
        lbl_FileName.Size = new Size(134, 18);
        lbl_FileName.TabIndex = 10;
        lbl_FileName.Text = StringTable.Get(-23655664);

        cb_NameDevice.AutoSize = true;
        cb_NameDevice.Font = new Font(StringTable.Get(-23638907), 12f);
        cb_NameDevice.Location = new Point(9, 63);
        cb_NameDevice.Name = StringTable.Get(-23655673);
        cb_NameDevice.Size = new Size(42, 22);
        cb_NameDevice.TabIndex = 11;
        cb_NameDevice.Text = StringTable.Get(-23634907);
        cb_NameDevice.UseVisualStyleBackColor = true;

        cb_NameTag.AutoSize = true;
        cb_NameTag.Checked = true;
        cb_NameTag.CheckState = CheckState.Checked;
        cb_NameTag.Font = new Font(StringTable.Get(-23638907), 12f);
        cb_NameTag.Location = new Point(61, 63);
        cb_NameTag.Name = StringTable.Get(-23655578);
        cb_NameTag.Size = new Size(65, 22);
        cb_NameTag.TabIndex = 12;
        cb_NameTag.Text = StringTable.Get(-23634898);
        cb_NameTag.UseVisualStyleBackColor = true;

        cb_NameDate.AutoSize = true;
        cb_NameDate.Checked = true;
        cb_NameDate.CheckState = CheckState.Checked;
        cb_NameDate.Font = new Font(StringTable.Get(-23638907), 12f);
        cb_NameDate.Location = new Point(144, 63);
        cb_NameDate.Name = StringTable.Get(-23655608);
        cb_NameDate.Size = new Size(61, 22);
        cb_NameDate.TabIndex = 13;
        cb_NameDate.Text = StringTable.Get(-23634918);
        cb_NameDate.UseVisualStyleBackColor = true;

        cb_NameTime.AutoSize = true;
        cb_NameTime.Checked = true;
        cb_NameTime.CheckState = CheckState.Checked;
        cb_NameTime.Font = new Font(StringTable.Get(-23638907), 12f);
        cb_NameTime.Location = new Point(225, 63);
        cb_NameTime.Name = StringTable.Get(-23655511);
        cb_NameTime.Size = new Size(61, 22);
        cb_NameTime.TabIndex = 14;
        cb_NameTime.Text = StringTable.Get(-23634939);
        cb_NameTime.UseVisualStyleBackColor = true;

        cb_NameCustom.AutoSize = true;
        cb_NameCustom.Font = new Font(StringTable.Get(-23638907), 12f);
        cb_NameCustom.Location = new Point(313, 67);
        cb_NameCustom.Name = StringTable.Get(-23655542);
        cb_NameCustom.Size = new Size(15, 14);
        cb_NameCustom.TabIndex = 15;
        cb_NameCustom.UseVisualStyleBackColor = true;

        cb_NameCounter.AutoSize = true;
        cb_NameCounter.Font = new Font(StringTable.Get(-23638907), 12f);
        cb_NameCounter.Location = new Point(458, 63);
        cb_NameCounter.Name = StringTable.Get(-23655443);
        cb_NameCounter.Size = new Size(64, 22);
        cb_NameCounter.TabIndex = 16;
        cb_NameCounter.Text = StringTable.Get(-23655473);
        cb_NameCounter.UseVisualStyleBackColor = true;

        txt_CustomText.Font = new Font(StringTable.Get(-23638907), 9f, FontStyle.Italic, GraphicsUnit.Point, 0);
        txt_CustomText.Location = new Point(327, 64);
        txt_CustomText.Name = StringTable.Get(-23655366);
        txt_CustomText.Size = new Size(100, 21);
        txt_CustomText.TabIndex = 17;
        txt_CustomText.Text = StringTable.Get(-23655396);

        txt_Counter.Location = new Point(516, 64);
        txt_Counter.Name = StringTable.Get(-23655409);
        txt_Counter.Size = new Size(47, 21);
        txt_Counter.TabIndex = 18;
        txt_Counter.Text = StringTable.Get(-23637602);
        txt_Counter.TextAlign = HorizontalAlignment.Right;

        cb_RawDump.AutoSize = true;
        cb_RawDump.Font = new Font(StringTable.Get(-23638907), 12f);
        cb_RawDump.Location = new Point(580, 63);
        cb_RawDump.Name = StringTable.Get(-23655344);
        cb_RawDump.Size = new Size(124, 22);
        cb_RawDump.TabIndex = 19;
        cb_RawDump.Text = StringTable.Get(-23655354);
        cb_RawDump.UseVisualStyleBackColor = true;

        AutoScaleDimensions = new SizeF(7f, 15f);
        AutoScaleMode = AutoScaleMode.Font;
        ClientSize = new Size(956, 549);
        Controls.Add(cb_RawDump);
        Controls.Add(txt_Counter);
        Controls.Add(txt_CustomText);
        Controls.Add(cb_NameCounter);
        Controls.Add(cb_NameCustom);
        Controls.Add(cb_NameTime);
        Controls.Add(cb_NameDate);
        Controls.Add(cb_NameTag);
        Controls.Add(cb_NameDevice);
        Controls.Add(lbl_FileName);
        Controls.Add(btn_ScanPorts);
        Controls.Add(btn_Exit);
        Controls.Add(statusStrip);
        Controls.Add(tabControl);
        Controls.Add(list_portList);
        Font = new Font(StringTable.Get(-23638907), 9f);
        Margin = new Padding(3, 4, 3, 4);
        Name = StringTable.Get(-23655238);
        Text = StringTable.Get(-23655238);
        tabControl.ResumeLayout(false);
        tab_Records.ResumeLayout(false);
        tab_Records.PerformLayout();
        ((ISupportInitialize)dgv_Records).EndInit();
        tab_Slots.ResumeLayout(false);
        tab_Slots.PerformLayout();
        ((ISupportInitialize)dgv_Slots).EndInit();
        ((ISupportInitialize)pb_Preview).EndInit();
        statusStrip.ResumeLayout(false);
        statusStrip.PerformLayout();
        ResumeLayout(false);
        PerformLayout();
    }

    /// <summary>
    /// Lets SetStatus post itself to the UI thread through BeginInvoke.
    /// </summary>
    private delegate void StatusCallback(string text);
}

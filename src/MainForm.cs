/*
 * Runs the main window for recorded tracks with lap and sector timing: it loads files into a
 * RaceChartView, which owns the traces (Plot.traces) and renders the map and timing images, and
 * keeps a timeline panel with one item per trace in the same index order. Mouse, keyboard, menu
 * and button handlers change shared state (state.Timeline, view, currentTime, activeTrack and the
 * drag modes), then ask for a redraw through RequestMapRender or RequestTimingRender, which both
 * pass through RefreshView and its refreshing guard. HandleCommand receives commands from the
 * chart, timeline, poller and settings dialogs; its RefreshMap and RefreshTiming cases take the
 * chart's latest images and show copies through SetImage. A 66 ms timer advances playback while
 * state.Timeline is Playing, and the marker-editing and track-shifting modes change what map
 * clicks and drags do. MainForm_Load must run first, because it creates the chart, timeline,
 * playback and poller objects the other handlers use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;
using System.Threading;
using System.Diagnostics;
using System.Globalization;
using System.Xml;

public sealed partial class MainForm : Form
{
    /// <summary>
    /// Only copied into the settings dialogs that ShowSettings and ShowViewSettings open.
    /// </summary>
    private bool showExtraMenuItems;

    /// <summary>
    /// Scratch object for the file OpenFiles is reading. AddTrack stores a deep copy of it, so this
    /// reference is replaced by the next file and is not the trace the chart shows.
    /// </summary>
    private TrackLog loadedTrack;
    /// <summary>
    /// One timeline item per trace: item i describes chartView.Plot.traces[i]. Removals call
    /// timeline.RemoveItem and RemoveTrack (or ApplyLap) with the same index, which keeps the two
    /// lists aligned.
    /// </summary>
    private ItemListPanel timeline;
    /// <summary>
    /// Colour source for new traces. AddTrack and AddLapTrack keep asking it until they get a
    /// colour that no loaded trace uses, and RemoveTrack resets it once the chart holds no trace.
    /// </summary>
    private ColorPalette palette;
    /// <summary>
    /// Owns the loaded traces, does the map and timing rendering and raises commands back to
    /// HandleCommand. It is created in MainForm_Load, so no handler that touches it may run before
    /// that.
    /// </summary>
    private RaceChartView chartView;
    /// <summary>
    /// Supplies the product name and build number that go to the status poller and the about text.
    /// </summary>
    private VersionInfo versionInfo;

    /// <summary>
    /// Height in pixels of the band at the top of the timing strip that acts as the divider handle.
    /// The handle only works while the map is visible.
    /// </summary>
    private int dividerHeight = 12;
    /// <summary>
    /// Cap on loaded traces. OpenFiles refuses further files at this count, the map context menu
    /// stops offering a track shift, and CompareLaps counts free places against it.
    /// </summary>
    private int maxTracks = 6;
    /// <summary>
    /// Height the overview returns to when its menu item is checked again. MainForm_Load overwrites
    /// it with the designer height, 152.
    /// </summary>
    private int overviewHeight = 176;
    /// <summary>
    /// Starting value of timingPanelHeight.
    /// </summary>
    private int defaultTimingHeight = 200;
    /// <summary>
    /// Lower bound used while the divider is dragged, both for the timing strip and for the room
    /// the form has left for it.
    /// </summary>
    private int minTimingHeight = 160;
    /// <summary>
    /// Largest HaversineDistance, in the units that method returns, allowed between the first point
    /// of a newly opened file and chartView.Plot.firstPoint. Files farther away are listed in the
    /// rejection message.
    /// </summary>
    private double maxStartDistance = 100000d;

    /// <summary>
    /// height of the timing strip below the map
    /// </summary>
    private int timingPanelHeight;

    /// <summary>
    /// Map centre and zoom; Center keeps Y negated relative to track coordinates.
    /// </summary>
    private FrameEntry view;
    /// <summary>
    /// Starts false, and the ToggleMap call in MainForm_Load turns it on. While it is false the map
    /// is collapsed to 3 pixels, the divider handle is off and clicks on the overview are ignored.
    /// </summary>
    private bool mapVisible;
    /// <summary>
    /// Makes MainForm_Resize redraw and pass on the new frame size even when the form is not larger
    /// than its starting size. It is set at load and by ToggleMap.
    /// </summary>
    private bool forceLayout;

    /// <summary>
    /// Command-line paths from the constructor. OpenFiles also replaces it with the dropped files.
    /// </summary>
    private string[] startupFiles;
    /// <summary>
    /// When true, the next OpenFiles call takes startupFiles instead of showing a file dialog.
    /// OpenFiles clears it again straight away.
    /// </summary>
    private bool useStartupFiles;
    /// <summary>
    /// Menu shown by a right press on a trace in the timing strip.
    /// </summary>
    private ContextMenu trackMenu;
    /// <summary>
    /// Fires every 66 ms. Each tick shows any pending status dialog and, while playing, asks
    /// RefreshView for a playback frame.
    /// </summary>
    private System.Windows.Forms.Timer refreshTimer;
    /// <summary>
    /// Holds the playback position, duration and speed. The slider, the position label and the
    /// playback ticks all read their position from it.
    /// </summary>
    private PlaybackTimer playback;
    /// <summary>
    /// Samples per pixel in the timing strip, never below 1. The wheel changes it by one, and drags
    /// multiply their pixel distance by it.
    /// </summary>
    private int timeScale = 1;
    /// <summary>
    /// Sample index that the timing strip and timeline show. Keyboard and drag handlers clamp it to
    /// the playback duration or chartView.MaxLapCount, and playback ticks copy it from playback.
    /// </summary>
    private int currentTime;
    /// <summary>
    /// Index in chartView.Plot.traces of the selected trace, or -1 when no trace is loaded. Many
    /// handlers index the traces with it directly.
    /// </summary>
    private int activeTrack = -1;
    /// <summary>
    /// Screen position of the marker being rotated, taken when the rotate drag starts. The pointer
    /// angle is measured around this point.
    /// </summary>
    private PointF rotateCenter = new PointF(0f, 0f);
    /// <summary>
    /// Unit mode for speeds and distances: Metric, Imperial, or Auto, which follows the active
    /// trace's HasMetricHeader. It is read from the config at load.
    /// </summary>
    private ChartLegend legend = ChartLegend.Auto;
    /// <summary>
    /// Frame built from the right-drag selection box, with Y turned back to track sign, for the
    /// report window.
    /// </summary>
    private FrameEntry selectionView;
    /// <summary>
    /// Frame that RefreshView hands to chartView.RequestRender for a Map request. RequestMapRender
    /// sets it just before calling RefreshView.
    /// </summary>
    private FrameEntry pendingView;
    /// <summary>
    /// Context menu built on each right click or double click on the map.
    /// </summary>
    private ContextMenuStrip contextMenu;

    public bool showGrid;
    /// <summary>
    /// Tick skip counter read in RefreshView's playback branch. ResizeBegin sets it to 2 and
    /// ResizeEnd sets it to 1; the trace at that branch shows which ticks draw for each value.
    /// </summary>
    private int frameCounter;
    /// <summary>
    /// Settings file shared with the poller, the chart and the dialogs. Handlers save it after each
    /// change they make to it.
    /// </summary>
    private ConfigFile config = new ConfigFile();
    /// <summary>
    /// Chooses what UpdateTimeline writes. True shows running times inside the lap, and false shows
    /// the lap and split times. The ToggleTimeMode command flips it.
    /// </summary>
    private bool showSplitTimes = true;
    /// <summary>
    /// This and logEnabled are edited in ShowOptions and passed on to the settings dialogs.
    /// </summary>
    public bool writeBinaryLog;
    public bool logEnabled;

    /// <summary>
    /// Invariant culture, so marker files always use '.' as the decimal point when they are read
    /// and written.
    /// </summary>
    private CultureInfo numberCulture;

    private string[] droppedFiles;   //files passed by drag and drop
    private int wheelSteps = 0;   //mouse wheel notches collected before the map zoom changes
    private Process currentProcess;   //used to display the memory in use
    /// <summary>
    /// Polls for status messages. Its commands also go to HandleCommand, and its Stopped flag is
    /// set when the form closes.
    /// </summary>
    private WebStatusPoller statusPoller;
    /// <summary>
    /// Shared with the timeline panel through timeline.playback, so both see the same session mode
    /// (Timeline) and marker-edit flag (IsActive).
    /// </summary>
    private PlaybackState state = new PlaybackState();

    /// <summary>
    /// Set by the ShowStatus command. The next timer tick clears it and opens the status dialog, so
    /// the dialog is never opened from inside HandleCommand.
    /// </summary>
    bool showStatusMessage = false;

    /// <summary>
    /// drag mode of the timing strip: 0 none, 1 divider, 2 time scroll, 11 track offset
    /// </summary>
    int timingDragMode = 0;

    /// <summary>
    /// Pointer X, currentTime and the trace's Offset at the moment a timing-strip drag starts. Each
    /// move computes from these values rather than from the previous move.
    /// </summary>
    int dragStartX, dragStartTime, dragStartOffset;
    /// <summary>
    /// Trace hit by the last press on the timing strip, or -1. ResetTrackOffset and HideTrack act
    /// on it after the menu closes.
    /// </summary>
    int dragTrack = -1;

    /// <summary>
    /// Where the last map press happened. Pans and selection boxes measure from it, and the
    /// double-click handler only opens its menu when the release is at this point.
    /// </summary>
    System.Drawing.Point mouseDownPoint;

    /// <summary>
    /// Copy of view taken when a pan starts. Each move sets the centre from it plus the total
    /// pointer offset.
    /// </summary>
    FrameEntry dragStartView;
    /// <summary>
    /// Map drag state: -1 swallows the next press, 0 is none, 1 pan, 2 move marker, 3 rotate
    /// marker, 10 right press, 11 selection box, and 60 and 61 draw the track-shift line. It starts
    /// at -1, so the first press in Idle or Playing is ignored until a move or release sets it to
    /// 0.
    /// </summary>
    int mapDragMode = -1;

    /// <summary>
    /// pixel offsets probed around a click when looking for a track
    /// </summary>
    int[] probeOffsets = new int[] { 0, 0, 0, -1, -1, -1, -1, 0, -1, 1, 0, 1, 1, 1, 1, 0, 1, -1 };
    /// <summary>
    /// Trace found under the press that starts a track-shift line.
    /// </summary>
    int pickedTrack = -1;

    /// <summary>
    /// Deep copy built by ShiftTrack. It is written to a temporary file, and the trace that gets
    /// added is the reloaded file, not this object.
    /// </summary>
    TrackLog shiftedTrack;

    /// <summary>
    /// Sizes captured at load. MainForm_Resize adds the form's growth since then to the map and
    /// slider sizes.
    /// </summary>
    System.Drawing.Size initialFormSize;
    System.Drawing.Size initialMapSize;
    System.Drawing.Size initialSliderSize;

    /// <summary>
    /// prevents a refresh from starting while another one is running
    /// </summary>
    bool refreshing = false;

    /// <summary>
    /// Designer controls. InitializeComponent creates them and wires only the Load event, so
    /// MainForm_Load attaches the other handlers.
    /// </summary>
    private PictureBox mapPictureBox;
    private PictureBox timingPictureBox;
    private PictureBox overviewPictureBox;
    private Panel controlPanel;
    private Button slowBackwardButton;
    private Button fastForwardButton;
    private Button slowForwardButton;
    private Button playButton;
    private Label positionLabel;
    private Label durationLabel;
    private Button fastBackwardButton;
    private Label speedLabel;
    private CheckBox freezeViewCheckBox;
    private TrackBar timeTrackBar;
    private PictureBox lapScalePictureBox;
    private Label memoryLabel;
    private ToolStrip toolStrip1;
    private ToolStripDropDownButton fileDropDown;
    private ToolStripMenuItem openMenuItem;
    private ToolStripMenuItem unloadMenuItem;
    private ToolStripMenuItem overviewMenuItem;
    private ToolStripMenuItem compareMenuItem;
    private ToolStripSeparator fileSeparator;
    private ToolStripDropDownButton viewDropDown;
    private ToolStripSeparator viewSeparator;
    private ToolStripDropDownButton dataDropDown;
    private ToolStripSeparator dataSeparator;
    private ToolStripDropDownButton toolsDropDown;
    private ToolStripMenuItem mapMenuItem;
    private ToolStripMenuItem autoScaleMenuItem;
    private ToolStripMenuItem smoothingMenuItem;
    private ToolStripMenuItem highContrastMenuItem;
    private ToolStripMenuItem settingsMenuItem;
    private ToolStripMenuItem viewSettingsMenuItem;
    private ToolStripMenuItem markersMenuItem;
    private ToolStripMenuItem optionsMenuItem;
    private ToolStripMenuItem aboutMenuItem;
    private ToolStripMenuItem closeMenuItem;
    private ToolStripMenuItem shiftTrackMenuItem;

    /// <summary>
    /// args must not be null, because MainForm_Load reads its Length to decide whether to open the
    /// files at start.
    /// </summary>
    public MainForm(string[] args)
    {
        startupFiles = args;
        InitializeComponent();
    }

    /// <summary>
    /// Wires the control handlers and builds the helper objects, and the order matters. The config
    /// loads before the poller and chart take it. playback exists before the slider's Layout
    /// handler can call DrawLapScale. chartView and timeline exist before MainForm_Resize uses
    /// them. The startup files open before the refresh timer starts ticking.
    /// </summary>
    private void MainForm_Load(object sender, EventArgs e)
    {
        // The config is loaded again here. When loading fails, legend stays at Auto.
        versionInfo = new VersionInfo();
        config = new ConfigFile();
        config.Load();
        if (config.IsLoaded)
        {
            legend = config.Settings.Status.Legend;
        }
        numberCulture = CultureInfo.InvariantCulture;

        openMenuItem.Click += new EventHandler(OpenFiles);
        unloadMenuItem.Click += new EventHandler(UnloadAll);
        overviewMenuItem.Click += new EventHandler(overviewMenuItem_Click);
        overviewMenuItem.Checked = true;
        compareMenuItem.Click += new EventHandler(CompareLaps);
        mapMenuItem.Click += new EventHandler(ToggleMap);
        autoScaleMenuItem.Click += new EventHandler(autoScaleMenuItem_Click);
        smoothingMenuItem.Click += new EventHandler(smoothingMenuItem_Click);
        highContrastMenuItem.Click += new EventHandler(highContrastMenuItem_Click);
        closeMenuItem.Click += new EventHandler(closeMenuItem_Click);
        settingsMenuItem.Click += new EventHandler(ShowSettings);
        viewSettingsMenuItem.Click += new EventHandler(ShowViewSettings);
        markersMenuItem.Click += new EventHandler(markersMenuItem_Click);
        optionsMenuItem.Click += new EventHandler(ShowOptions);
        aboutMenuItem.Click += new EventHandler(aboutMenuItem_Click);
        shiftTrackMenuItem.Click += new EventHandler(shiftTrackMenuItem_Click);

        playback = new PlaybackTimer();
        fastForwardButton.Click += new EventHandler(fastForwardButton_Click);
        slowForwardButton.Click += new EventHandler(slowForwardButton_Click);
        playButton.Click += new EventHandler(playButton_Click);
        slowBackwardButton.Click += new EventHandler(slowBackwardButton_Click);
        fastBackwardButton.Click += new EventHandler(fastBackwardButton_Click);
        timeTrackBar.Scroll += new EventHandler(timeTrackBar_Scroll);
        timeTrackBar.TickStyle = TickStyle.None;
        timeTrackBar.Layout += new LayoutEventHandler(timeTrackBar_Layout);

        // The poller gets the product name as its first message and the build number as
        // LowerLimit. It sends its commands to HandleCommand, as the chart and timeline do.
        statusPoller = new WebStatusPoller();
        statusPoller.Stopped = false;
        statusPoller.LastMessage = versionInfo.GetProductName();
        statusPoller.LowerLimit = versionInfo.GetBuildNumber();
        statusPoller.Settings = config;
        statusPoller.Events.EventSink += new SessionHandler(HandleCommand);

        // Replaces the default of 176 with the real designer height, 152, which overview toggling
        // later restores.
        overviewHeight = overviewPictureBox.Height;
        chartView = new RaceChartView();
        chartView.Config = config;
        chartView.Notifier.EventSink += new SessionHandler(HandleCommand);

        mapPictureBox.MouseDown += new MouseEventHandler(mapPictureBox_MouseDown);
        mapPictureBox.MouseMove += new MouseEventHandler(mapPictureBox_MouseMove);
        mapPictureBox.MouseUp += new MouseEventHandler(mapPictureBox_MouseUp);
        mapPictureBox.MouseWheel += new MouseEventHandler(mapPictureBox_MouseWheel);
        mapPictureBox.MouseDoubleClick += new MouseEventHandler(mapPictureBox_MouseDoubleClick);
        mapPictureBox.MouseClick += new MouseEventHandler(mapPictureBox_MouseClick);
        // Normal size mode shows rendered frames pixel for pixel, unlike the designer's
        // StretchImage, so mouse positions line up with frame pixels. FindTrackAt relies on this
        // when it reads the frame at the pointer position.
        mapPictureBox.SizeMode = PictureBoxSizeMode.Normal;

        overviewPictureBox.MouseDown += new MouseEventHandler(overviewPictureBox_MouseDown);
        overviewPictureBox.MouseMove += new MouseEventHandler(overviewPictureBox_MouseMove);
        overviewPictureBox.MouseWheel += new MouseEventHandler(overviewPictureBox_MouseWheel);
        overviewPictureBox.SizeMode = PictureBoxSizeMode.Normal;

        timingPictureBox.MouseWheel += new MouseEventHandler(timingPictureBox_MouseWheel);
        timingPictureBox.MouseDoubleClick += new MouseEventHandler(timingPictureBox_MouseDoubleClick);
        timingPictureBox.MouseDown += new MouseEventHandler(timingPictureBox_MouseDown);
        timingPictureBox.MouseUp += new MouseEventHandler(timingPictureBox_MouseUp);
        timingPictureBox.MouseMove += new MouseEventHandler(timingPictureBox_MouseMove);
        timingPictureBox.MouseLeave += new EventHandler(timingPictureBox_MouseLeave);
        timingPictureBox.SizeMode = PictureBoxSizeMode.Normal;

        timingPanelHeight = defaultTimingHeight;

        // Baselines for MainForm_Resize. They must be read before the first resize call.
        initialFormSize = Size;
        initialMapSize = mapPictureBox.Size;
        initialSliderSize = timeTrackBar.Size;
        this.Resize += new EventHandler(MainForm_Resize);
        FormClosing += new FormClosingEventHandler(MainForm_FormClosing);

        // Placed under the overview at y = 24 + 152 = 176 with the designer sizes; it is as wide
        // as the overview and 50 pixels high.
        timeline = new ItemListPanel(new Point(0, 24 + overviewPictureBox.Height), new Size(overviewPictureBox.Width, 50));
        timeline.playback = state;
        timeline.host.EventSink += new SessionHandler(HandleCommand);
        this.Controls.Add(timeline);

        palette = new ColorPalette();
        // Scale 1 is the closest zoom; the wheel allows values from 1 to 30.
        view.FrameSize = mapPictureBox.Size;
        view.Scale = 1d;

        ResizeBegin += new EventHandler(MainForm_ResizeBegin);
        ResizeEnd += new EventHandler(MainForm_ResizeEnd);

        // With mapVisible still false, this first layout collapses the map to 3 pixels. ToggleMap
        // then sets mapVisible to true and lays out again, so the map starts shown.
        forceLayout = true;
        MainForm_Resize(null, null);
        ToggleMap(null, null);

        // KeyPreview sends key presses to MainForm_KeyDown before the focused control sees them.
        KeyPreview = true;
        this.KeyDown += new KeyEventHandler(MainForm_KeyDown);

        // Command-line files load without a dialog because useStartupFiles is set.
        if (startupFiles.Length > 0)
        {
            useStartupFiles = true;
            OpenFiles(null, null);
        }

        // 66 ms gives about 15 ticks per second. During playback RefreshView draws on every other
        // tick.
        refreshTimer = new System.Windows.Forms.Timer();
        refreshTimer.Interval = 66;
        refreshTimer.Tick += new EventHandler(refreshTimer_Tick);
        refreshTimer.Start();

        this.MouseWheel += new MouseEventHandler(MainForm_MouseWheel);

        // Dropped files are checked in DragEnter and opened in DragDrop.
        this.AllowDrop = true;
        this.DragEnter += new DragEventHandler(MainForm_DragEnter);
        this.DragDrop += new DragEventHandler(MainForm_DragDrop);
    }

    /// <summary>
    /// A single file with the marker suffix, dropped during marker editing, is imported as markers.
    /// Anything else goes to OpenFiles with this form as sender, which makes OpenFiles use
    /// droppedFiles.
    /// </summary>
    private void MainForm_DragDrop(object sender, DragEventArgs e)
    {
        droppedFiles = (string[])e.Data.GetData(DataFormats.FileDrop);
        // A length above 8 keeps Substring valid, and ToLower makes the suffix check
        // case-insensitive. state.IsActive is set by SetMarkerEditing(true).
        if (droppedFiles.Length == 1 && state.IsActive && droppedFiles[0].Length > 8 && droppedFiles[0].Substring(droppedFiles[0].Length - 8).ToLower() == StringTable.Get(-23634249))
        {
            // A null sender makes ImportMarkers read droppedFiles[0] instead of asking for a file.
            ImportMarkers(null, null);
            return;
        }
        OpenFiles(this, null);
    }

    /// <summary>
    /// Sets Effect to Copy only for accepted drops. Every early return leaves Effect as it was, so
    /// the drop is refused.
    /// </summary>
    private void MainForm_DragEnter(object sender, DragEventArgs e)
    {
        droppedFiles = (string[])e.Data.GetData(DataFormats.FileDrop);
        // GetData returns null when the dragged data holds no file list.
        if (droppedFiles == null)
        {
            return;
        }
        if (droppedFiles.Length == 1 && state.IsActive && droppedFiles[0].Length > 8 && droppedFiles[0].Substring(droppedFiles[0].Length - 8).ToLower() == StringTable.Get(-23634249))
        {
            e.Effect = DragDropEffects.Copy;
            return;
        }
        // Every file must end with the same three-character suffix, compared case-insensitively.
        // One short or different name refuses the whole drop.
        for (int i = 0; i < droppedFiles.Length; i++)
        {
            if (droppedFiles[i].Length < 3)
            {
                return;
            }
            if (droppedFiles[i].Substring(droppedFiles[i].Length - 3).ToLower() != StringTable.Get(-23638345))
            {
                return;
            }
        }
        e.Effect = DragDropEffects.Copy;
    }

    /// <summary>
    /// The lap scale bitmap is sized from lapScalePictureBox, which MainForm_Resize keeps as wide
    /// as the slider, so the scale is redrawn whenever the slider lays out.
    /// </summary>
    private void timeTrackBar_Layout(object sender, LayoutEventArgs e)
    {
        DrawLapScale(activeTrack);
    }

    /// <summary>
    /// reads the timing-line markers of the active track from an xml file
    /// </summary>
    private void ImportMarkers(object sender, EventArgs e)
    {
        // The question comes first, and Cancel leaves the edited markers untouched.
        if (MessageBox.Show(StringTable.Get(-23634266), StringTable.Get(-23634186), MessageBoxButtons.OKCancel) == DialogResult.Cancel)
        {
            return;
        }
        OpenFileDialog dialog = new OpenFileDialog();
        dialog.InitialDirectory = Directory.GetCurrentDirectory();
        if (config != null && config.IsLoaded)
        {
            dialog.InitialDirectory = config.Settings.Paths.LastDirectory;
        }

        string fileName;
        // A non-null sender comes from the menu and asks for a file. A null sender means the file
        // was dropped and is already in droppedFiles[0]. Both paths leave the name in
        // droppedFiles.
        if (sender != null)
        {
            if (dialog.ShowDialog() != DialogResult.OK)
            {
                return;
            }
            fileName = dialog.FileName;
            droppedFiles = new string[] { fileName };
        }
        else
        {
            fileName = droppedFiles[0];
        }
        // Files without the marker suffix are ignored.
        if (fileName.Substring(droppedFiles[0].Length - 8).ToLower() != StringTable.Get(-23634249))
        {
            return;
        }
        if (config != null)
        {
            config.Settings.Paths.LastDirectory = GetDirectory(fileName);
            config.Save();
        }

        // Collects up to eight markers in Slots[0..7] plus header values. Nothing reaches the
        // chart until the whole file has been read.
        SlotTable slots = new SlotTable();
        slots.IsLoaded = true;
        XmlReader reader = XmlReader.Create(fileName);
        // slot is -1 until the first known second-level element, 8 while inside the header
        // element, and 0 to 7 inside a marker element. found records which of the four marker
        // fields the current slot has received.
        int slot = -1;
        int value = 0;
        bool[] found = new bool[4];
        // Any XML or number format error ends the import in the catch below, leaving the edited
        // markers unchanged.
        try
        {
            while (reader.Read())
            {
                if (reader.IsStartElement())
                {
                    // The root element must have the expected name; otherwise reading stops with
                    // nothing imported.
                    if (reader.Depth == 0)
                    {
                        if (reader.Name != StringTable.Get(-23634727))
                        {
                            reader.Close();
                            return;
                        }
                    }
                    else if (reader.Depth == 1)
                    {
                        // Each marker element selects its slot and clears found, so fields seen
                        // for an earlier, incomplete marker never count toward this one. The
                        // header element selects slot 8 without clearing found.
                        string name = reader.Name;
                        if (name == StringTable.Get(-23634637))
                        {
                            slot = 8;
                        }
                        else if (name == StringTable.Get(-23634655))
                        {
                            slot = 1;
                            found = new bool[4];
                        }
                        else if (name == StringTable.Get(-23634641))
                        {
                            slot = 2;
                            found = new bool[4];
                        }
                        else if (name == StringTable.Get(-23634659))
                        {
                            slot = 3;
                            found = new bool[4];
                        }
                        else if (name == StringTable.Get(-23634677))
                        {
                            slot = 4;
                            found = new bool[4];
                        }
                        else if (name == StringTable.Get(-23634567))
                        {
                            slot = 5;
                            found = new bool[4];
                        }
                        else if (name == StringTable.Get(-23634585))
                        {
                            slot = 6;
                            found = new bool[4];
                        }
                        else if (name == StringTable.Get(-23634603))
                        {
                            slot = 7;
                            found = new bool[4];
                        }
                        else if (name == StringTable.Get(-23634621))
                        {
                            slot = 0;
                            found = new bool[4];
                        }
                    }
                }

                // Third-level elements are the fields of the current slot, and ReadString takes
                // their text content.
                if (reader.NodeType == XmlNodeType.Element)
                {
                    if (reader.Depth == 2)
                    {
                        if (slot >= 0 && slot < 8)
                        {
                            string name = reader.Name;
                            if (name == StringTable.Get(-23634508))
                            {
                                // Commas become points, so "12,5" and "12.5" both read as 12.5.
                                // The value is multiplied by 1e+06 and moved by the active trace's
                                // Origin, the reverse of what ExportMarkers writes; X is also
                                // multiplied by the trace's Scale.
                                slots.Slots[slot].Position.Y = Convert.ToDouble(reader.ReadString().Replace(',', '.'), numberCulture) * 1e+06 - chartView.Plot.traces[activeTrack].Origin.Y;
                                found[0] = true;
                            }
                            else if (name == StringTable.Get(-23634525))
                            {
                                slots.Slots[slot].Position.X = Convert.ToDouble(reader.ReadString().Replace(',', '.'), numberCulture) * 1e+06 - chartView.Plot.traces[activeTrack].Origin.X;
                                slots.Slots[slot].Position.X = slots.Slots[slot].Position.X * chartView.Plot.traces[activeTrack].Scale;
                                found[1] = true;
                            }
                            else if (name == StringTable.Get(-23634541))
                            {
                                // The range picks one of three radii: up to 45 gives 30, 46 to 80
                                // gives 60, and above 80 gives 100. Convert.ToInt32 rounds first,
                                // so 45.6 counts as 46 and gives a radius of 60.
                                double range = Convert.ToDouble(reader.ReadString().Replace(',', '.'), numberCulture);
                                value = Convert.ToInt32(range);
                                slots.Slots[slot].Radius = 30;
                                if (value > 45)
                                {
                                    slots.Slots[slot].Radius = 60;
                                }
                                if (value > 80)
                                {
                                    slots.Slots[slot].Radius = 100;
                                }
                                found[2] = true;
                            }
                            else if (name == StringTable.Get(-23634557))
                            {
                                // The heading is stored as 180 plus the file value, so 90 becomes
                                // 270, and results outside -720 to 720 become 0. The value must be
                                // a whole number, because Convert.ToInt32 on a string does not
                                // accept fractions.
                                value = 180 + Convert.ToInt32(reader.ReadString().Replace(',', '.'), numberCulture);
                                if (value > 720)
                                {
                                    value = 0;
                                }
                                if (value < -720)
                                {
                                    value = 0;
                                }
                                slots.Slots[slot].Heading = value;
                                found[3] = true;
                            }
                        }

                        // Header fields fill the table's date, time and name. The year is kept as
                        // its value minus 2000.
                        if (slot == 8)
                        {
                            string name = reader.Name;
                            if (name == StringTable.Get(-23634445))
                            {
                                slots.Day = Convert.ToInt32(reader.ReadString());
                            }
                            else if (name == StringTable.Get(-23634435))
                            {
                                slots.Month = Convert.ToInt32(reader.ReadString());
                            }
                            else if (name == StringTable.Get(-23634457))
                            {
                                slots.Year = Convert.ToInt32(reader.ReadString()) - 2000;
                            }
                            else if (name == StringTable.Get(-23634478))
                            {
                                slots.Hour = Convert.ToInt32(reader.ReadString());
                            }
                            else if (name == StringTable.Get(-23634467))
                            {
                                slots.Minute = Convert.ToInt32(reader.ReadString());
                            }
                            else if (name == StringTable.Get(-23634489))
                            {
                                slots.Second = Convert.ToInt32(reader.ReadString());
                            }
                            else if (name == StringTable.Get(-23634383))
                            {
                                slots.Name = reader.ReadString();
                            }
                        }
                    }

                    // A slot is locked only once all four fields have been read, so a marker
                    // missing any field stays unlocked and is left out below.
                    // UpdateOffsetsFromHeading then derives the slot's offsets from the new
                    // heading.
                    if (found[0] & found[1] & found[2] & found[3])
                    {
                        found = new bool[4];
                        if (slot >= 0 && slot < 8)
                        {
                            slots.Slots[slot].IsLocked = true;
                            slots.Slots[slot].UpdateOffsetsFromHeading();
                        }
                    }
                }
            }
        }
        catch (Exception)
        {
            return;
        }
        reader.Close();

        // Slot 0 must be complete; otherwise the import changes nothing.
        if (!slots.Slots[0].IsLocked)
        {
            return;
        }

        // count is slot 0 plus every locked slot from 1 to 7, and it is used as the list capacity.
        int count = 1;
        for (int i = 1; i < 8; i++)
        {
            if (slots.Slots[i].IsLocked)
            {
                count++;
            }
        }
        // Slots 1 to 7 go in first, in order, and slot 0 goes last, which closes any gaps: locked
        // slots 1 and 3 give [1, 3, 0]. Keeping slot 0 at the end matches AddMarker, RemoveMarker
        // and ExportMarkers, which all treat the last entry specially.
        chartView.EditedMarkers = new List<TrackMarker>(count);
        for (int i = 1; i < 8; i++)
        {
            if (slots.Slots[i].IsLocked)
            {
                chartView.EditedMarkers.Add((TrackMarker)slots.Slots[i].Clone());
            }
        }
        chartView.EditedMarkers.Add((TrackMarker)slots.Slots[0].Clone());
        RequestMapRender(view);
    }

    /// <summary>
    /// Leaves an empty list, so AddMarker then inserts at index 0.
    /// </summary>
    private void ClearMarkers(object sender, EventArgs e)
    {
        chartView.EditedMarkers = new List<TrackMarker>(0);
        RequestMapRender(view);
    }

    /// <summary>
    /// writes the timing-line markers being edited to an xml file
    /// </summary>
    private void ExportMarkers(object sender, EventArgs e)
    {
        string path = chartView.Plot.traces[activeTrack].FilePath;
        // The name is the second-to-last part after splitting on '\', the system's separator and
        // '.': "C:\runs\day1.x" gives "day1".
        string[] parts = path.Split(new char[] { '\\', '.', Path.DirectorySeparatorChar });
        // Default name for a path that splits into a single part.
        string name = StringTable.Get(-23634212);
        if (parts.Length > 1)
        {
            name = parts[parts.Length - 2];
        }

        // The user may edit the name. If the dialog is not accepted, the derived name is kept and
        // the export still goes on.
        InputDialog input = new InputDialog();
        input.Title = StringTable.Get(-23634125);
        input.inputText = name;
        input.ShowDialog();
        if (input.Accepted)
        {
            name = input.result;
        }

        SaveFileDialog dialog = new SaveFileDialog();
        dialog.InitialDirectory = Directory.GetCurrentDirectory();
        if (config != null && config.IsLoaded)
        {
            dialog.InitialDirectory = config.Settings.Paths.LastDirectory;
        }
        // The suggested file name is the trimmed name plus a fixed suffix from the string table.
        dialog.FileName = name.Trim() + StringTable.Get(-23634130);
        if (dialog.ShowDialog() != DialogResult.OK)
        {
            return;
        }
        if (config != null)
        {
            config.Settings.Paths.LastDirectory = GetDirectory(dialog.FileName);
            config.Save();
        }

        XmlWriterSettings settings = new XmlWriterSettings();
        settings.NewLineOnAttributes = true;
        settings.Indent = true;
        // An exception while writing ends the export without any message.
        XmlWriter writer = XmlWriter.Create(dialog.FileName, settings);
        try
        {
            writer.WriteStartDocument();
            // The root and header elements mirror what ImportMarkers reads, with the header filled
            // from the current local date and time.
            writer.WriteStartElement(StringTable.Get(-23634727));
            writer.WriteStartElement(StringTable.Get(-23634637));
            writer.WriteElementString(StringTable.Get(-23634383), name);
            writer.WriteElementString(StringTable.Get(-23634445), DateTime.Now.Day.ToString());
            writer.WriteElementString(StringTable.Get(-23634435), DateTime.Now.Month.ToString());
            writer.WriteElementString(StringTable.Get(-23634457), DateTime.Now.Year.ToString());
            writer.WriteElementString(StringTable.Get(-23634478), DateTime.Now.Hour.ToString());
            writer.WriteElementString(StringTable.Get(-23634467), DateTime.Now.Minute.ToString());
            writer.WriteElementString(StringTable.Get(-23634489), DateTime.Now.Second.ToString());
            writer.WriteEndElement();

            // Writing starts at the last marker, under the slot-0 element name, then wraps to
            // index 0 and counts up; the marker at index i gets the prefix plus i + 1. With three
            // markers the order is indices 2, 0, 1, written as slots 0, 1 and 2.
            int written = 0;
            int index = chartView.EditedMarkers.Count - 1;
            while (written < chartView.EditedMarkers.Count)
            {
                if (index == chartView.EditedMarkers.Count - 1)
                {
                    writer.WriteStartElement(StringTable.Get(-23634621));
                }
                else
                {
                    writer.WriteStartElement(StringTable.Get(-23634147) + (index + 1).ToString());
                }
                // A clone is converted, so the edited markers keep their map coordinates. X is
                // divided by the trace Scale (skipped when Scale is 0), the trace Origin is added,
                // and both values are divided by 1e+06, reversing ImportMarkers.
                TrackMarker marker = (TrackMarker)chartView.EditedMarkers[index].Clone();
                if (chartView.Plot.traces[activeTrack].Scale != 0d)
                {
                    marker.Position.X = marker.Position.X / chartView.Plot.traces[activeTrack].Scale;
                }
                marker.Position.X = marker.Position.X + chartView.Plot.traces[activeTrack].Origin.X;
                marker.Position.Y = marker.Position.Y + chartView.Plot.traces[activeTrack].Origin.Y;
                marker.Position.X = marker.Position.X / 1e+06;
                marker.Position.Y = marker.Position.Y / 1e+06;
                writer.WriteElementString(StringTable.Get(-23634508), marker.Position.Y.ToString(numberCulture));
                writer.WriteElementString(StringTable.Get(-23634525), marker.Position.X.ToString(numberCulture));
                // Range and heading come from the unconverted marker, through GetScaleRange and
                // through GetHeadingDegrees plus 180.
                writer.WriteElementString(StringTable.Get(-23634541), chartView.EditedMarkers[index].GetScaleRange().ToString());
                writer.WriteElementString(StringTable.Get(-23634557), (180d + chartView.EditedMarkers[index].GetHeadingDegrees()).ToString());
                writer.WriteEndElement();
                written++;
                index++;
                if (index >= chartView.EditedMarkers.Count)
                {
                    index = 0;
                }
            }
            writer.WriteEndDocument();
            writer.Flush();
            writer.Close();
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Removes the entry before the last, so the last (slot-0) marker stays at the end. With one
    /// marker the index clamps to 0 and that marker is removed. The map menu only offers this
    /// action when at least one marker exists.
    /// </summary>
    private void RemoveMarker(object sender, EventArgs e)
    {
        int index = chartView.EditedMarkers.Count - 2;
        if (index < 0)
        {
            index = 0;
        }
        chartView.EditedMarkers.RemoveAt(index);
        RequestMapRender(view);
    }

    /// <summary>
    /// Inserts before the last entry so that entry stays last; on an empty list the new marker
    /// becomes the only one. The new marker sits at the map centre with heading 0 and radius 100.
    /// </summary>
    private void AddMarker(object sender, EventArgs e)
    {
        int index = chartView.EditedMarkers.Count - 1;
        if (index < 0)
        {
            index = 0;
        }
        chartView.EditedMarkers.Insert(index, CreateMarker(0, 100));
        RequestMapRender(view);
    }

    private void EditMarkers(object sender, EventArgs e)
    {
        SetMarkerEditing(true);
        RequestMapRender(view);
    }

    private void StartTrackShift(object sender, EventArgs e)
    {
        SetTrackShifting(true);
    }

    /// <summary>
    /// Leaves shift mode and clears everything that mode showed. Setting mapDragMode to -1 makes
    /// the next map press be ignored until a move or release resets it.
    /// </summary>
    private void EndTrackShift(object sender, EventArgs e)
    {
        SetTrackShifting(false);
        state.Timeline = SessionState.Idle;
        chartView.Mode = ChartMode.Normal;
        chartView.ReferenceLine.Visible = false;
        chartView.Overlay.IsVisible = false;
        mapDragMode = -1;
        chartView.MarkDirty();
        RequestMapRender(view);
    }

    /// <summary>
    /// Discards the edits by pointing EditedMarkers at the trace's own list, not at a copy.
    /// </summary>
    private void RevertMarkers(object sender, EventArgs e)
    {
        chartView.EditedMarkers = chartView.Plot.traces[activeTrack].Markers;
        SetMarkerEditing(false);
        RequestMapRender(view);
    }

    /// <summary>
    /// Copies clones of the edited markers into the active trace, then rebuilds the lap data from
    /// them in this order: lap marks, lap ends, laps, and Splits as a clone of Laps. The lap
    /// builder gets the marker count minus one, for example 2 for three markers.
    /// </summary>
    private void ApplyMarkers(object sender, EventArgs e)
    {
        TrackLog track = chartView.Plot.traces[activeTrack];
        track.Markers = new List<TrackMarker>(chartView.EditedMarkers.Count);
        for (int i = 0; i < chartView.EditedMarkers.Count; i++)
        {
            track.Markers.Add((TrackMarker)chartView.EditedMarkers[i].Clone());
        }
        SetMarkerEditing(false);
        track.LapMarks = track.MatchMarkersFirst(track.Markers);
        track.LapEnds = track.MatchMarkersStrict(track.Markers);
        track.Laps = track.BuildLapsFromMarks(track.LapMarks, chartView.EditedMarkers.Count - 1);
        track.Splits = (LapTimes)track.Laps.Clone();
        // The lap scale shows the new lap ends at once.
        DrawLapScale(activeTrack);
        RequestMapRender(view);
    }

    private void ApplyMarkersToAll(object sender, EventArgs e)
    {
        // Editing stops first. EditedMarkers is kept, and its markers are copied into every track.
        SetMarkerEditing(false);
        // Each trace gets its own clones and the same rebuild as in ApplyMarkers.
        for (int t = 0; t < chartView.Plot.traces.Count; t++)
        {
            TrackLog track = chartView.Plot.traces[t];
            track.Markers = new List<TrackMarker>(chartView.EditedMarkers.Count);
            for (int i = 0; i < chartView.EditedMarkers.Count; i++)
            {
                track.Markers.Add((TrackMarker)chartView.EditedMarkers[i].Clone());
            }
            track.LapMarks = track.MatchMarkersFirst(track.Markers);
            track.LapEnds = track.MatchMarkersStrict(track.Markers);
            track.Laps = track.BuildLapsFromMarks(track.LapMarks, chartView.EditedMarkers.Count - 1);
            track.Splits = (LapTimes)track.Laps.Clone();
        }
        DrawLapScale(activeTrack);
        RequestMapRender(view);
    }

    /// <summary>
    /// Sets the tick skip counter; RefreshView shows which ticks draw after a value of 1 or 2.
    /// </summary>
    private void MainForm_ResizeEnd(object sender, EventArgs e)
    {
        frameCounter = 1;
    }

    private void MainForm_ResizeBegin(object sender, EventArgs e)
    {
        frameCounter = 2;
    }

    /// <summary>
    /// Menu shortcuts run their handlers directly. Arrow and plus/minus keys are forwarded to
    /// MainForm_KeyDown and reported as handled, so they do not move focus between controls. Escape
    /// only leaves track-shift mode and still reaches the base handling.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        switch (keyData)
        {
            case Keys.Control | Keys.O:
                OpenFiles(null, null);
                return true;
            case Keys.Control | Keys.D:
                ShowSettings(null, null);
                return true;
            case Keys.Control | Keys.T:
                ShowViewSettings(null, null);
                return true;
            case Keys.Control | Keys.S:
                CompareLaps(null, null);
                return true;
            case Keys.Control | Keys.U:
                UnloadAll(null, null);
                return true;
            case Keys.Control | Keys.C:
                ShowOptions(null, null);
                return true;
            case Keys.Left:
            case Keys.Up:
            case Keys.Right:
            case Keys.Down:
            case Keys.Add:
            case Keys.Subtract:
            case Keys.Control | Keys.Left:
                KeyEventArgs args = new KeyEventArgs(keyData);
                MainForm_KeyDown(null, args);
                return true;
            case Keys.Escape:
                if (state.Timeline == SessionState.TrackShift)
                {
                    SetTrackShifting(false);
                }
                break;
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    /// <summary>
    /// Keys act on the control that has focus, and on the map they go to MapKeyDown. On the timing
    /// strip outside Idle only the zoom keys work. In Idle, Right and Left move currentTime by 100
    /// samples, Page Down jumps to the end and Page Up to the start, all clamped to 0 and the
    /// playback duration; the slider and playback position stay where they are.
    /// </summary>
    private void MainForm_KeyDown(object sender, KeyEventArgs e)
    {
        if (mapPictureBox.Focused)
        {
            MapKeyDown(null, e);
            return;
        }
        MouseEventArgs wheel;
        bool zoomed = false;
        if (timingPictureBox.Focused)
        {
            if (state.Timeline != SessionState.Idle)
            {
                switch (e.KeyCode)
                {
                    case Keys.OemMinus:
                        wheel = new MouseEventArgs(MouseButtons.None, 0, 0, 0, -1);
                        timingPictureBox_MouseWheel(null, wheel);
                        return;
                    case Keys.Oemplus:
                        wheel = new MouseEventArgs(MouseButtons.None, 0, 0, 0, 1);
                        timingPictureBox_MouseWheel(null, wheel);
                        return;
                }
                return;
            }
            switch (e.KeyCode)
            {
                case Keys.OemMinus:
                    wheel = new MouseEventArgs(MouseButtons.None, 0, 0, 0, -1);
                    zoomed = true;
                    timingPictureBox_MouseWheel(null, wheel);
                    break;
                case Keys.Oemplus:
                    wheel = new MouseEventArgs(MouseButtons.None, 0, 0, 0, 1);
                    zoomed = true;
                    timingPictureBox_MouseWheel(null, wheel);
                    break;
                case Keys.Right:
                    currentTime += 100;
                    break;
                case Keys.Left:
                    currentTime -= 100;
                    break;
                case Keys.Next:
                    currentTime = playback.GetDuration();
                    break;
                case Keys.Prior:
                    currentTime = 0;
                    break;
            }
            if (currentTime > playback.GetDuration())
            {
                currentTime = playback.GetDuration();
            }
            if (currentTime < 0)
            {
                currentTime = 0;
            }
            // A zoom has already asked for a timing render, so only time changes request one here.
            if (!zoomed)
            {
                RequestTimingRender(currentTime);
            }
        }
    }

    /// <summary>
    /// The wheel on the form only moves focus to the picture box under the pointer, so the next
    /// wheel turn or key press goes to that box's own handlers. The form's client coordinates
    /// compare directly with Bounds because all three boxes are children of the form.
    /// </summary>
    private void MainForm_MouseWheel(object sender, MouseEventArgs e)
    {
        if (mapPictureBox.Bounds.Contains(e.Location))
        {
            mapPictureBox.Focus();
            return;
        }
        if (timingPictureBox.Bounds.Contains(e.Location))
        {
            timingPictureBox.Focus();
            return;
        }
        if (overviewPictureBox.Bounds.Contains(e.Location))
        {
            overviewPictureBox.Focus();
        }
    }

    /// <summary>
    /// Outside Idle only the zoom keys work. Each zoom key press counts as one wheel notch, and the
    /// map needs two notches to change the zoom, so two presses make one zoom step. The render
    /// request runs even for keys not listed.
    /// </summary>
    private void MapKeyDown(object sender, KeyEventArgs e)
    {
        MouseEventArgs wheel;
        if (state.Timeline != SessionState.Idle)
        {
            switch (e.KeyCode)
            {
                case Keys.Oemplus:
                    wheel = new MouseEventArgs(MouseButtons.None, 0, 0, 0, 1);
                    mapPictureBox_MouseWheel(null, wheel);
                    return;
                case Keys.OemMinus:
                    wheel = new MouseEventArgs(MouseButtons.None, 0, 0, 0, -1);
                    mapPictureBox_MouseWheel(null, wheel);
                    return;
            }
            return;
        }
        switch (e.KeyCode)
        {
            case Keys.Oemplus:
                wheel = new MouseEventArgs(MouseButtons.None, 0, 0, 0, 1);
                mapPictureBox_MouseWheel(null, wheel);
                break;
            case Keys.OemMinus:
                wheel = new MouseEventArgs(MouseButtons.None, 0, 0, 0, -1);
                mapPictureBox_MouseWheel(null, wheel);
                break;
            // One key press pans as far as a one-pixel drag, because both move by view.Scale.
            case Keys.Up:
                view.Center.Y = view.Center.Y - view.Scale;
                break;
            case Keys.Down:
                view.Center.Y = view.Center.Y + view.Scale;
                break;
            case Keys.Left:
                view.Center.X = view.Center.X + view.Scale;
                break;
            case Keys.Right:
                view.Center.X = view.Center.X - view.Scale;
                break;
        }
        RequestMapRender(view);
    }

    /// <summary>
    /// Opens the options dialog with the current values, showing the unit mode from the saved
    /// config, or Auto when the config did not load. On OK the four values are copied back, saved
    /// and applied.
    /// </summary>
    private void ShowOptions(object sender, EventArgs e)
    {
        SettingsDialog dialog = new SettingsDialog();
        dialog.Icon = Icon;
        dialog.Mode = legend;
        dialog.HiddenOption = logEnabled;
        dialog.FirstOption = writeBinaryLog;
        dialog.ThirdOption = config.Settings.Rendering.UseFilter;
        dialog.Mode = ChartLegend.Auto;
        if (config.IsLoaded)
        {
            dialog.Mode = config.Settings.Status.Legend;
        }
        dialog.ShowDialog();
        if (dialog.Result == DialogResult.Cancel)
        {
            return;
        }
        logEnabled = dialog.HiddenOption;
        writeBinaryLog = dialog.FirstOption;
        legend = dialog.Mode;
        config.Settings.Rendering.UseFilter = dialog.ThirdOption;
        config.Save();
        ApplyUnits();
        RequestTimingRender(currentTime);
        // Runs after ApplyUnits and sets the timeline from the legend alone: metric only for
        // ChartLegend.Metric.
        timeline.SetMetric(legend == ChartLegend.Metric);
    }

    /// <summary>
    /// Turns the legend into a metric flag, writes the legend into the config without saving it,
    /// and applies the flag to every trace, the timeline and the chart.
    /// </summary>
    private void ApplyUnits()
    {
        bool metric = true;
        switch (legend)
        {
            case ChartLegend.Metric:
                metric = true;
                config.Settings.Status.Legend = ChartLegend.Metric;
                break;
            case ChartLegend.Imperial:
                metric = false;
                config.Settings.Status.Legend = ChartLegend.Imperial;
                break;
            // In Auto mode the active track's HasMetricHeader decides. With no cars or no active
            // track, nothing is changed beyond the saved setting.
            case ChartLegend.Auto:
                config.Settings.Status.Legend = ChartLegend.Auto;
                if (chartView.GetCarCount() == 0)
                {
                    return;
                }
                if (activeTrack < 0)
                {
                    return;
                }
                metric = chartView.Plot.traces[activeTrack].HasMetricHeader;
                break;
        }
        SetUnits(metric);
        timeline.SetMetric(metric);
        chartView.SetMultiSelect(metric);
        chartView.MarkPending();
    }

    /// <summary>
    /// Multiplies every speed and distance in the lap table, including each split's speeds, by
    /// factor. A round trip uses 1.609 × 0.622 ≈ 1.0008, so 100 becomes 160.9 and then about
    /// 100.08.
    /// </summary>
    private void ScaleLaps(ref LapTimes laps, float factor)
    {
        laps.AverageSpeed *= factor;
        laps.MaxSpeed *= factor;
        for (int i = 0; i < laps.Laps.Count; i++)
        {
            laps.Laps[i].Distance *= factor;
            laps.Laps[i].MaxSpeed *= factor;
            laps.Laps[i].AverageSpeed *= factor;
            if (laps.Laps[i].Splits != null)
            {
                for (int j = 0; j < laps.Laps[i].Splits.Length; j++)
                {
                    laps.Laps[i].Splits[j].AverageSpeed *= factor;
                    laps.Laps[i].Splits[j].MaxSpeed *= factor;
                }
            }
        }
    }

    private void SetUnits(bool metric)
    {
        for (int i = 0; i < chartView.Plot.traces.Count; i++)
        {
            SetUnits(chartView.Plot.traces[i], metric);
        }
    }

    /// <summary>
    /// Laps.IsComputed records which scale the lap table is in, so a call with the same flag scales
    /// nothing and values are never scaled twice. Only Laps is scaled, not Splits.
    /// </summary>
    private void SetUnits(TrackLog track, bool metric)
    {
        track.IsMetric = metric;
        if (metric && !track.Laps.IsComputed)
        {
            ScaleLaps(ref track.Laps, 1.609f);
            track.Laps.IsComputed = true;
        }
        if (!metric && track.Laps.IsComputed)
        {
            ScaleLaps(ref track.Laps, 0.622f);
            track.Laps.IsComputed = false;
        }
    }

    /// <summary>
    /// The cursor is left alone while a drag is in progress.
    /// </summary>
    private void timingPictureBox_MouseLeave(object sender, EventArgs e)
    {
        if (timingDragMode == 0)
        {
            this.Cursor = Cursors.Arrow;
        }
    }

    private void timingPictureBox_MouseMove(object sender, MouseEventArgs e)
    {
        int sample = 0;
        int deltaX = 0;
        int deltaTime = 0;
        switch (timingDragMode)
        {
            // Hovering only sets the cursor: HSplit over the divider band (rows 1 to 11) while the
            // map is visible, VSplit over a trace's samples, and Arrow elsewhere. Hit testing is
            // skipped while playing at a non-zero speed index.
            case 0:
                if (e.Button != MouseButtons.None)
                {
                    this.Cursor = Cursors.Arrow;
                    return;
                }
                if (e.Y < dividerHeight && e.Y > 0)
                {
                    if (mapVisible)
                    {
                        this.Cursor = Cursors.HSplit;
                        return;
                    }
                }
                else
                {
                    this.Cursor = Cursors.Arrow;
                }
                if (state.Timeline == SessionState.Playing && playback.SpeedIndex != 0)
                {
                    return;
                }
                sample = chartView.HitTestSample(e.Location);
                if (sample >= 0)
                {
                    this.Cursor = Cursors.VSplit;
                    return;
                }
                this.Cursor = Cursors.Arrow;
                return;
            // Divider drag. Moving 30 pixels above the strip's top gives e.Y = -30, and with a
            // 200-pixel strip the new height is 230. The height is refused when it is under
            // minTimingHeight, or when the form height minus the control panel and the new height
            // falls under it.
            case 1:
                int height = timingPanelHeight - e.Y;
                if (height < minTimingHeight)
                {
                    return;
                }
                if (this.Height - controlPanel.Height - height < minTimingHeight)
                {
                    return;
                }
                timingPanelHeight = height;
                MainForm_Resize(null, null);
                return;
            // Scroll drag, where dragging right moves back in time: with timeScale 3, a 10-pixel
            // move goes back 30 samples from dragStartTime. The result is clamped to 0 and
            // chartView.MaxLapCount. Only a left-button drag also moves the slider and the
            // playback position.
            case 2:
                if (chartView.GetCarCount() == 0)
                {
                    return;
                }
                deltaX = e.X - dragStartX;
                deltaTime = deltaX * timeScale;
                currentTime = dragStartTime - deltaTime;
                if (currentTime < 0)
                {
                    currentTime = 0;
                }
                if (currentTime > chartView.MaxLapCount)
                {
                    currentTime = chartView.MaxLapCount;
                }
                RequestTimingRender(currentTime);
                if (e.Button == MouseButtons.Left)
                {
                    // The slider's maximum is MaxLapCount - 1, so currentTime is clamped again
                    // before it is assigned to the slider.
                    if (currentTime >= timeTrackBar.Maximum)
                    {
                        currentTime = timeTrackBar.Maximum;
                    }
                    timeTrackBar.Value = currentTime;
                    SyncTimeSlider();
                    playback.SetPosition(currentTime);
                }
                chartView.TimeIndex = currentTime;
                if (!freezeViewCheckBox.Checked)
                {
                    view.Center = SnapToGrid(chartView.GetPointAt(activeTrack, currentTime));
                }
                RequestMapRender(view);
                return;
            // Offset drag, where dragging left raises the trace's Offset: at timeScale 2, a
            // 10-pixel move left adds 20 to dragStartOffset. The timeline item gets the same value
            // through SetRate.
            case 11:
                deltaX = dragStartX - e.X;
                deltaTime = deltaX * timeScale;
                chartView.Plot.traces[dragTrack].Offset = dragStartOffset + deltaTime;
                timeline.items[dragTrack].SetRate(dragStartOffset + deltaTime);
                chartView.MarkPending();
                RequestTimingRender(currentTime);
                chartView.MarkDirty();
                chartView.TimeIndex = currentTime;
                if (!freezeViewCheckBox.Checked)
                {
                    view.Center = SnapToGrid(chartView.GetPointAt(activeTrack, currentTime));
                }
                RequestMapRender(view);
                DrawLapScale(activeTrack);
                return;
        }
    }

    /// <summary>
    /// Every drag ends on release, and mode 0 returns the strip to hovering.
    /// </summary>
    private void timingPictureBox_MouseUp(object sender, MouseEventArgs e)
    {
        switch (timingDragMode)
        {
            case 1:
                this.Cursor = Cursors.Arrow;
                timingDragMode = 0;
                return;
            case 2:
                timingDragMode = 0;
                return;
            case 11:
                timingDragMode = 0;
                return;
        }
    }

    /// <summary>
    /// A left press on the divider band starts a resize while the map is visible. Otherwise, unless
    /// playback runs at a non-zero speed index, a hit on a trace starts an offset drag and any
    /// other spot starts a scroll drag. A right press in Idle opens the trace menu on a hit or
    /// starts a scroll drag elsewhere.
    /// </summary>
    private void timingPictureBox_MouseDown(object sender, MouseEventArgs e)
    {
        timingPictureBox.Focus();
        switch (e.Button)
        {
            case MouseButtons.Left:
                if (e.Y < dividerHeight && mapVisible)
                {
                    this.Cursor = Cursors.HSplit;
                    timingDragMode = 1;
                    return;
                }
                if (state.Timeline != SessionState.Idle && playback.SpeedIndex != 0)
                {
                    return;
                }
                dragTrack = chartView.HitTestSample(e.Location);
                if (dragTrack >= 0)
                {
                    timingDragMode = 11;
                    dragStartX = e.X;
                    dragStartTime = currentTime;
                    dragStartOffset = chartView.Plot.traces[dragTrack].Offset;
                    return;
                }
                timingDragMode = 2;
                dragStartX = e.X;
                dragStartTime = currentTime;
                return;
            case MouseButtons.Right:
                if (state.Timeline == SessionState.Idle)
                {
                    dragTrack = chartView.HitTestSample(e.Location);
                    if (dragTrack >= 0)
                    {
                        trackMenu = new ContextMenu();
                        trackMenu.MenuItems.Add(StringTable.Get(-23634166), new EventHandler(ResetTrackOffset));
                        // Hiding is only offered for traces other than the active one.
                        if (activeTrack != dragTrack)
                        {
                            trackMenu.MenuItems.Add(StringTable.Get(-23634079), new EventHandler(HideTrack));
                        }
                        trackMenu.Show(timingPictureBox, e.Location);
                        return;
                    }
                    timingDragMode = 2;
                    dragStartX = e.X;
                    dragStartTime = currentTime;
                }
                return;
        }
    }

    /// <summary>
    /// A double click on the strip only brings back a hidden map; it never hides the map.
    /// </summary>
    private void timingPictureBox_MouseDoubleClick(object sender, MouseEventArgs e)
    {
        timingPictureBox.Focus();
        if (mapVisible)
        {
            return;
        }
        ToggleMap(null, null);
    }

    /// <summary>
    /// Wheel up lowers timeScale by one, never below 1, so 3 becomes 2. Wheel down raises it by
    /// one, subject to the sample check below, where maxPoints is the longest point count among the
    /// timeline items. The strip is only redrawn in Idle; during playback the next tick draws it.
    /// </summary>
    private void timingPictureBox_MouseWheel(object sender, MouseEventArgs e)
    {
        if (!timingPictureBox.Focused)
        {
            timingPictureBox.Focus();
        }
        int scale = timeScale;
        if (e.Delta > 0)
        {
            scale--;
        }
        if (scale < 1)
        {
            scale = 1;
        }
        int maxPoints = 0;
        bool tooManySamples = false;
        bool atLimit = false;
        for (int i = 0; i < timeline.itemCount; i++)
        {
            if (maxPoints < chartView.GetPointCount(i))
            {
                maxPoints = chartView.GetPointCount(i);
            }
        }
        int samples = chartView.GetSampleCount();
        if (samples > maxPoints)
        {
            tooManySamples = true;
        }
        if (e.Delta < 0)
        {
            scale++;
        }
        if (e.Delta < 0 && samples > maxPoints)
        {
            atLimit = true;
        }
        // Both flags test samples > maxPoints. When that holds for a wheel step out, that step is
        // taken back off.
        if (tooManySamples)
        {
            if (atLimit)
            {
                scale--;
            }
        }
        timeScale = scale;
        chartView.MarkPending();
        if (state.Timeline == SessionState.Idle)
        {
            RequestTimingRender(currentTime);
        }
    }

    /// <summary>
    /// Acts on dragTrack from the right press that opened the menu; -1 does nothing.
    /// </summary>
    private void ResetTrackOffset(object sender, EventArgs e)
    {
        if (dragTrack < 0)
        {
            return;
        }
        chartView.Plot.traces[dragTrack].Offset = 0;
        chartView.MarkPending();
        RequestTimingRender(currentTime);
        chartView.MarkDirty();
        chartView.TimeIndex = currentTime;
        if (!freezeViewCheckBox.Checked)
        {
            view.Center = SnapToGrid(chartView.GetPointAt(activeTrack, currentTime));
        }
        RequestMapRender(view);
    }

    /// <summary>
    /// Marks the item Expanded and lets UpdateVisibility hide it, because that command shows an
    /// item only when it is not Expanded or when it is running.
    /// </summary>
    private void HideTrack(object sender, EventArgs e)
    {
        if (dragTrack < 0)
        {
            return;
        }
        timeline.items[dragTrack].Expanded = true;
        HandleCommand(CommandKind.UpdateVisibility, null);
    }

    /// <summary>
    /// A press on the overview recentres the main map on that point. The frame comes from
    /// chartView.ToWorldPoint and goes straight to chartView.RequestRender, bypassing RefreshView
    /// and pendingView.
    /// </summary>
    private void overviewPictureBox_MouseDown(object sender, MouseEventArgs e)
    {
        overviewPictureBox.Focus();
        if (!mapVisible)
        {
            return;
        }
        if (chartView.GetCarCount() == 0)
        {
            return;
        }
        view = chartView.ToWorldPoint(e.Location);
        chartView.MarkDirty();
        chartView.RequestRender(view);
    }

    /// <summary>
    /// Dragging with the left button keeps recentring, so the map follows the pointer across the
    /// overview.
    /// </summary>
    private void overviewPictureBox_MouseMove(object sender, MouseEventArgs e)
    {
        if (!mapVisible)
        {
            return;
        }
        if (e.Button != MouseButtons.Left)
        {
            return;
        }
        if (chartView.GetCarCount() == 0)
        {
            return;
        }
        view = chartView.ToWorldPoint(e.Location);
        chartView.MarkDirty();
        chartView.RequestRender(view);
    }

    /// <summary>
    /// The overview's wheel zooms the main map.
    /// </summary>
    private void overviewPictureBox_MouseWheel(object sender, MouseEventArgs e)
    {
        if (!mapVisible)
        {
            return;
        }
        mapPictureBox_MouseWheel(sender, e);
    }

    /// <summary>
    /// Release ends the current map drag. Pan and marker drags redraw once more. A right press
    /// without movement (10) just hides the selection, a finished selection box (11) opens the
    /// report window, and a shift line (61) takes its final end point and leaves shift mode.
    /// </summary>
    private void mapPictureBox_MouseUp(object sender, MouseEventArgs e)
    {
        switch (mapDragMode)
        {
            case -1:
                chartView.ShowSelection = false;
                mapDragMode = 0;
                return;
            case 1:
                this.Cursor = Cursors.Arrow;
                mapDragMode = 0;
                RequestMapRender(view);
                return;
            case 2:
            case 3:
                this.Cursor = Cursors.Arrow;
                mapDragMode = 0;
                RequestMapRender(view);
                return;
            case 10:
                chartView.ShowSelection = false;
                mapDragMode = 0;
                RequestMapRender(view);
                return;
            case 11:
                if (chartView.GetCarCount() != 0)
                {
                    // Y goes back to track sign. Each side must cover at least 100 map units: at
                    // Scale 4, a box narrower than 25 pixels is widened to 25 and the user is
                    // told.
                    selectionView = chartView.BuildSelectionView(view);
                    selectionView.Center.Y = selectionView.Center.Y * -1d;
                    bool enlarged = false;
                    if (selectionView.FrameSize.Width * selectionView.Scale < 100d)
                    {
                        selectionView.FrameSize.Width = (int)(100d / selectionView.Scale);
                        enlarged = true;
                    }
                    if (selectionView.FrameSize.Height * selectionView.Scale < 100d)
                    {
                        selectionView.FrameSize.Height = (int)(100d / selectionView.Scale);
                        enlarged = true;
                    }
                    if (enlarged)
                    {
                        MessageBox.Show(StringTable.Get(-23634089));
                    }
                    // The report shows an 800 by 600 snapshot of all traces (trace index -1) with
                    // the selection box drawn on it, followed by the report text. Nothing opens
                    // when CanRenderView refuses the frame.
                    DocumentViewerForm viewer = new DocumentViewerForm();
                    viewer.Config = config;
                    viewer.Icon = Icon;
                    viewer.ImageLayout = ImagePosition.Stretch;
                    viewer.DefaultSaveFileName = StringTable.Get(-23634001);
                    if (chartView.CanRenderView(selectionView))
                    {
                        Bitmap image = chartView.Plot.RenderSnapshot(new Size(800, 600), -1);
                        chartView.DrawSelectionBox(ref image, Color.Black, view);
                        chartView.Snapshot = image;
                        viewer.PageImage = image;
                        chartView.Legend = legend;
                        chartView.WriteReport(viewer.Editor);
                        viewer.Show();
                        viewer.ScrollToEnd();
                    }
                }
                chartView.ShowSelection = false;
                mapDragMode = 0;
                RequestMapRender(view);
                return;
            case 61:
                chartView.ReferenceLine.End = chartView.ToWorld(new PointD(e.Location.X, e.Location.Y), view);
                mapDragMode = 0;
                SetTrackShifting(false);
                RequestMapRender(view);
                return;
        }
    }

    /// <summary>
    /// Pointer moves drive the drag that MouseDown started, using the mapDragMode values.
    /// </summary>
    private void mapPictureBox_MouseMove(object sender, MouseEventArgs e)
    {
        System.Drawing.Point delta;
        PointD world;
        int dx, dy, angle;
        switch (mapDragMode)
        {
            case -1:
                chartView.ShowSelection = false;
                mapDragMode = 0;
                return;
            case 0:
                if (chartView.HitTestMarker(e.Location) > -1)
                {
                    this.Cursor = Cursors.Hand;
                    return;
                }
                this.Cursor = Cursors.Arrow;
                return;
            case 1:
                this.Cursor = Cursors.SizeAll;
                // Panning keeps the content under the pointer: the centre moves by the total
                // pointer offset times Scale, so dragging 10 pixels right at Scale 3 lowers
                // Center.X by 30 from the start view.
                delta = new System.Drawing.Point(mouseDownPoint.X - e.X, mouseDownPoint.Y - e.Y);
                view.Center.X = dragStartView.Center.X + delta.X * view.Scale;
                view.Center.Y = dragStartView.Center.Y + delta.Y * view.Scale;
                RequestMapRender(view);
                return;
            case 2:
                world = chartView.ToWorld(new PointD(e.Location.X, e.Location.Y), view);
                chartView.HitMarker.Position = new PointD(world.X, world.Y);
                RequestMapRender(view);
                return;
            case 3:
                dx = (int)(e.Location.X - rotateCenter.X);
                dy = (int)(e.Location.Y - rotateCenter.Y);
                // Atan2 takes dx first, so the angle is measured from straight down. A pointer to
                // the right of the marker gives 90 - 180 = -90 and a heading of 90, and a pointer
                // straight below gives a heading of 180. Degrees are truncated to whole numbers.
                angle = (int)(Math.Atan2(dx, dy) * 180d / 3.14159) - 180;
                chartView.HitMarker.Heading = -angle;
                chartView.HitMarker.UpdateOffsetsFromHeading();
                RequestMapRender(view);
                return;
            case 10:
                // The first move after a right press turns it into a selection-box drag.
                mapDragMode = 11;
                return;
            case 11:
                // The box corner is kept inside the picture box.
                System.Drawing.Point corner = e.Location;
                if (corner.X < 0)
                {
                    corner.X = 0;
                }
                if (corner.X > mapPictureBox.Width)
                {
                    corner.X = mapPictureBox.Width;
                }
                if (corner.Y < 0)
                {
                    corner.Y = 0;
                }
                if (corner.Y > mapPictureBox.Height)
                {
                    corner.Y = mapPictureBox.Height;
                }
                chartView.SetSelection(mouseDownPoint, corner);
                RequestMapRender(view);
                return;
            case 60:
                chartView.ReferenceLine.End = chartView.ToWorld(new PointD(e.Location.X, e.Location.Y), view);
                chartView.ReferenceLine.Visible = true;
                // The first move after a trace is picked shows the shift line and switches to mode
                // 61.
                mapDragMode = 61;
                RequestMapRender(view);
                return;
            case 61:
                chartView.ReferenceLine.End = chartView.ToWorld(new PointD(e.Location.X, e.Location.Y), view);
                RequestMapRender(view);
                return;
        }
    }

    /// <summary>
    /// What a press does depends on the session mode. In marker editing, a press on empty map pans,
    /// a hit result of 0 starts moving chartView.HitMarker and 1 starts rotating it around its
    /// screen position. In Idle or Playing, a right press starts a selection and a left press pans.
    /// In track shift the code below runs.
    /// </summary>
    private void mapPictureBox_MouseDown(object sender, MouseEventArgs e)
    {
        mapPictureBox.Focus();
        int marker = chartView.HitTestMarker(e.Location);
        switch (state.Timeline)
        {
            case SessionState.MarkerEdit:
                switch (marker)
                {
                    case -1:
                        if (chartView.GetCarCount() == 0)
                        {
                            return;
                        }
                        this.Cursor = Cursors.SizeAll;
                        mouseDownPoint = e.Location;
                        dragStartView = view;
                        mapDragMode = 1;
                        return;
                    case 0:
                        this.Cursor = Cursors.Hand;
                        mapDragMode = 2;
                        return;
                    case 1:
                        this.Cursor = Cursors.Hand;
                        rotateCenter = chartView.ToScreen(chartView.HitMarker.Position, view).ToPointF();
                        mapDragMode = 3;
                        return;
                }
                return;
            case SessionState.Idle:
            case SessionState.Playing:
                if (mapDragMode == -1)
                {
                    return;
                }
                if (e.Button == MouseButtons.Right)
                {
                    mouseDownPoint = e.Location;
                    chartView.ShowSelection = true;
                    mapDragMode = 10;
                    return;
                }
                if (chartView.GetCarCount() == 0)
                {
                    return;
                }
                this.Cursor = Cursors.SizeAll;
                mouseDownPoint = e.Location;
                dragStartView = view;
                mapDragMode = 1;
                return;
            case SessionState.TrackShift:
                break;
            default:
                return;
        }

        // In track shift a right press only offers the menu item that ends the mode.
        if (e.Button == MouseButtons.Right)
        {
            if (state.Timeline != SessionState.TrackShift)
            {
                return;
            }
            contextMenu = new ContextMenuStrip();
            contextMenu.Items.Add(StringTable.Get(-23634039), null, new EventHandler(EndTrackShift));
            contextMenu.Show(mapPictureBox.PointToScreen(e.Location));
            return;
        }

        switch (mapDragMode)
        {
            // Second press of a shift. The line from Start to End gives the offset, and ShiftTrack
            // appends a moved copy, highlighted at the index it will get (the current car count).
            // Yes keeps the copy and hides the original, making the copy active if the original
            // was. No removes the copy and stays in shift mode. Cancel removes the copy and ends
            // the mode.
            case 61:
                chartView.ReferenceLine.End = chartView.ToWorld(new PointD(e.Location.X, e.Location.Y), view);
                PointD shift = new PointD(chartView.ReferenceLine.End.X - chartView.ReferenceLine.Start.X, chartView.ReferenceLine.End.Y - chartView.ReferenceLine.Start.Y);
                chartView.Plot.highlightTrace = chartView.GetCarCount();
                ShiftTrack(chartView.ReferenceLine.TrackIndex, shift);
                ConfirmDialog2 confirm = new ConfirmDialog2();
                confirm.ShowDialog();
                DialogResult result = confirm.Result;
                int lastTrack = 0;
                List<string> items;
                switch (result)
                {
                    case DialogResult.Yes:
                        EndTrackShift(null, null);
                        if (activeTrack == chartView.ReferenceLine.TrackIndex)
                        {
                            activeTrack = chartView.GetCarCount() - 1;
                            chartView.SetActiveCar(chartView.GetCarCount() - 1);
                            timeline.SelectItem(chartView.GetCarCount() - 1);
                        }
                        timeline.SetItemVisible(chartView.ReferenceLine.TrackIndex, false);
                        chartView.SetCarVisible(chartView.ReferenceLine.TrackIndex, false);
                        timeline.RefreshItems();
                        break;
                    case DialogResult.No:
                        chartView.ReferenceLine.Visible = false;
                        items = new List<string>();
                        items.Add(StringTable.Get(-23633921));
                        items.Add(StringTable.Get(-23633962));
                        chartView.Overlay.Items = items;
                        lastTrack = timeline.itemCount - 1;
                        timeline.RemoveItem(lastTrack);
                        RemoveTrack(lastTrack, false, false);
                        mapDragMode = -1;
                        chartView.MarkDirty();
                        RequestMapRender(view);
                        break;
                    case DialogResult.Cancel:
                        chartView.ReferenceLine.Visible = false;
                        lastTrack = timeline.itemCount - 1;
                        timeline.RemoveItem(lastTrack);
                        RemoveTrack(lastTrack, false, false);
                        mapDragMode = -1;
                        chartView.MarkDirty();
                        RequestMapRender(view);
                        EndTrackShift(null, null);
                        break;
                }
                chartView.Plot.highlightTrace = -1;
                return;
            case 0:
                break;
            default:
                return;
        }

        // A press on a trace's pixel starts a shift line from there in that trace's colour; a
        // press elsewhere pans.
        pickedTrack = FindTrackAt(e.Location);
        if (pickedTrack >= 0)
        {
            chartView.ReferenceLine.Color = chartView.Plot.traces[pickedTrack].MarkerPen.Color;
            chartView.ReferenceLine.Start = chartView.ToWorld(new PointD(e.Location.X, e.Location.Y), view);
            chartView.ReferenceLine.TrackIndex = pickedTrack;
            // Alpha 128 gives the hint overlay a half-transparent version of the trace colour.
            chartView.Overlay.Brush = new SolidBrush(Color.FromArgb(128, chartView.ReferenceLine.Color.R, chartView.ReferenceLine.Color.G, chartView.ReferenceLine.Color.B));
            List<string> hints = new List<string>();
            hints.Add(StringTable.Get(-23633921));
            hints.Add(StringTable.Get(-23637958));
            chartView.Overlay.Items = hints;
            mapDragMode = 60;
            return;
        }
        if (chartView.GetCarCount() == 0)
        {
            return;
        }
        this.Cursor = Cursors.SizeAll;
        mouseDownPoint = e.Location;
        dragStartView = view;
        mapDragMode = 1;
    }

    /// <summary>
    /// A single right click opens the same context menu as a double click.
    /// </summary>
    private void mapPictureBox_MouseClick(object sender, MouseEventArgs e)
    {
        if (e.Button == MouseButtons.Right)
        {
            mapPictureBox_MouseDoubleClick(sender, e);
        }
    }

    /// <summary>
    /// The menu only opens when the release is at the last press point, so the end of a drag does
    /// not open it. It lists the actions of the current mode. In marker editing, adding is offered
    /// while fewer than eight markers exist, matching the eight slots of a marker file.
    /// </summary>
    private void mapPictureBox_MouseDoubleClick(object sender, MouseEventArgs e)
    {
        if (mouseDownPoint != e.Location)
        {
            return;
        }
        mapDragMode = -1;
        chartView.ShowSelection = false;
        contextMenu = new ContextMenuStrip();
        switch (state.Timeline)
        {
            case SessionState.MarkerEdit:
                int markerCount = chartView.EditedMarkers.Count;
                if (markerCount == 0)
                {
                    contextMenu.Items.Add(StringTable.Get(-23637989), null, new EventHandler(AddMarker));
                }
                else if (markerCount < 8)
                {
                    contextMenu.Items.Add(string.Concat(StringTable.Get(-23638007), chartView.EditedMarkers.Count.ToString()), null, new EventHandler(AddMarker));
                }
                if (chartView.EditedMarkers.Count > 1)
                {
                    contextMenu.Items.Add(string.Concat(StringTable.Get(-23637893), (chartView.EditedMarkers.Count - 1).ToString()), null, new EventHandler(RemoveMarker));
                }
                if (chartView.EditedMarkers.Count == 1)
                {
                    contextMenu.Items.Add(StringTable.Get(-23637936), null, new EventHandler(RemoveMarker));
                }
                contextMenu.Items.Add(StringTable.Get(-23637952), null, new EventHandler(ImportMarkers));
                if (chartView.EditedMarkers.Count > 0)
                {
                    contextMenu.Items.Add(StringTable.Get(-23637839), null, new EventHandler(ExportMarkers));
                }
                if (markerCount > 0)
                {
                    contextMenu.Items.Add(StringTable.Get(-23637854), null, new EventHandler(ClearMarkers));
                }
                contextMenu.Items.Add(StringTable.Get(-23637866), null, new EventHandler(RevertMarkers));
                contextMenu.Items.Add(StringTable.Get(-23637875), null, new EventHandler(ApplyMarkers));
                contextMenu.Items.Add(StringTable.Get(-23637790), null, new EventHandler(ApplyMarkersToAll));
                break;
            case SessionState.Idle:
                contextMenu.Items.Add(StringTable.Get(-23637821), null, new EventHandler(EditMarkers));
                ToolStripMenuItem fullItem;
                // At the trace limit, the shift item is shown without a handler.
                if (chartView.GetCarCount() >= maxTracks)
                {
                    fullItem = new ToolStripMenuItem(StringTable.Get(-23637719));
                    contextMenu.Items.Add(fullItem);
                }
                else if (chartView.GetCarCount() > 0)
                {
                    contextMenu.Items.Add(StringTable.Get(-23637642), null, new EventHandler(StartTrackShift));
                }
                break;
            case SessionState.TrackShift:
                contextMenu.Items.Add(StringTable.Get(-23637651));
                break;
        }
        contextMenu.Show(mapPictureBox, e.Location);
    }

    /// <summary>
    /// looks at the pixels around a point of the map for the colour of a track
    /// </summary>
    private int FindTrackAt(System.Drawing.Point point)
    {
        int x = point.X;
        int y = point.Y;
        Color color;
        int track = 0;
        int offset = 0;
        // The offsets are added cumulatively as x, y pairs, so the nine probes visit (0,0),
        // (0,-1), (-1,-2), (-2,-2), (-3,-1), (-3,0), (-2,1), (-1,1) and (0,0) relative to the
        // click. The first pixel whose colour belongs to a trace wins.
        for (int step = 0; step < 9; step++)
        {
            x += probeOffsets[offset++];
            y += probeOffsets[offset++];
            color = chartView.TakeFrame().GetPixel(x, y);
            track = chartView.Plot.FindTraceByColor(color);
            if (track >= 0)
            {
                return track;
            }
        }
        return -1;
    }

    /// <summary>
    /// adds a copy of the reference track moved by the given offset
    /// </summary>
    private bool ShiftTrack(int trackIndex, PointD offset)
    {
        // Captured before the copy is added, so TracksAdded gets this count plus one.
        int carCount = chartView.GetCarCount();
        // The copy is of the trace on the reference line. Every point is moved by offset, and the
        // lap data is rebuilt from the copied markers.
        shiftedTrack = chartView.Plot.traces[chartView.ReferenceLine.TrackIndex].CloneDeep();
        PointD shift = shiftedTrack.Origin;
        shift.X = offset.X;
        shift.Y = offset.Y;
        int i;
        double y, x;
        for (i = 0; i < shiftedTrack.Points.Count; i++)
        {
            y = shiftedTrack.Points[i].Y;
            y += shift.Y;
            x = shiftedTrack.Points[i].X;
            x += shift.X;
            shiftedTrack.Points[i] = new PointD(x, y);
        }
        shiftedTrack.LapMarks = shiftedTrack.MatchMarkersFirst(shiftedTrack.Markers);
        shiftedTrack.LapEnds = shiftedTrack.MatchMarkersStrict(shiftedTrack.Markers);
        shiftedTrack.Laps = shiftedTrack.BuildLapsFromMarks(shiftedTrack.LapMarks, shiftedTrack.Markers.Count - 1);
        shiftedTrack.Splits = (LapTimes)shiftedTrack.Laps.Clone();

        // The copy goes through a save and reload: it is written to the file path with its last
        // three characters replaced by a suffix from the string table, loaded into a new TrackLog,
        // and the file is deleted. A failed load or delete returns false and adds nothing.
        string tempPath = shiftedTrack.FilePath.Substring(0, shiftedTrack.FilePath.Length - 3) + StringTable.Get(-23637687);
        TrackRecorder recorder = new TrackRecorder();
        recorder.UsesMiles = shiftedTrack.ShowLapTimes;
        recorder.WriteSessionFile(shiftedTrack, tempPath);

        TrackLog reloaded = new TrackLog();
        if (!reloaded.LoadFile(tempPath))
        {
            return false;
        }
        try
        {
            File.Delete(tempPath);
        }
        catch (Exception)
        {
            return false;
        }
        reloaded.LapMarks = reloaded.MatchMarkersFirst(reloaded.Markers);
        reloaded.LapEnds = reloaded.MatchMarkersStrict(reloaded.Markers);
        reloaded.Laps = reloaded.BuildLapsFromMarks(reloaded.LapMarks, reloaded.Markers.Count - 1);
        reloaded.Splits = (LapTimes)reloaded.Laps.Clone();
        reloaded.UseAltUnits = false;
        // The reloaded trace is appended last, so its index equals the car count captured above.
        AddTrack(reloaded, -1, reloaded.BaseName);
        TracksAdded(carCount + 1, false);
        RequestTimingRender(0);
        ResetTimeSlider();
        return true;
    }

    /// <summary>
    /// The zoom changes only after two notches in the same direction. wheelSteps counts +1 per up
    /// notch and -1 per down notch, so mixed notches cancel out, and reaching ±2 resets it and
    /// applies one step. Up zooms in by lowering Scale. The wait cursor stays until SetImage shows
    /// the new frame.
    /// </summary>
    private void mapPictureBox_MouseWheel(object sender, MouseEventArgs e)
    {
        if (!mapPictureBox.Focused)
        {
            mapPictureBox.Focus();
        }
        if (e.Delta > 0)
        {
            wheelSteps++;
        }
        else
        {
            wheelSteps--;
        }
        if (wheelSteps > -2 && wheelSteps < 2)
        {
            return;
        }
        wheelSteps = 0;
        if (e.Delta > 0)
        {
            view.Scale = view.Scale - 1d;
        }
        else
        {
            view.Scale = view.Scale + 1d;
        }
        if (view.Scale < 1d)
        {
            view.Scale = 1d;
        }
        // Scale is the zoom: whole numbers 1 to 30, in map units per screen pixel, as the pan
        // code uses it.
        if (view.Scale > 30d)
        {
            view.Scale = 30d;
        }
        int zoom = (int)view.Scale;
        view.Scale = zoom;
        mapPictureBox.Cursor = Cursors.WaitCursor;
        RequestMapRender(view);
    }

    /// <summary>
    /// Sets the duration to chartView.MaxLapCount and the slider range to one less, but at least 1,
    /// so with no trace the slider runs from 0 to 1. The slider returns to 0 and the labels are
    /// refreshed from playback.
    /// </summary>
    private void ResetTimeSlider()
    {
        playback.SetDuration(chartView.MaxLapCount);
        timeTrackBar.Maximum = chartView.MaxLapCount - 1;
        if (timeTrackBar.Maximum < 1)
        {
            timeTrackBar.Maximum = 1;
        }
        timeTrackBar.Value = 0;
        positionLabel.Text = playback.GetPositionText();
        durationLabel.Text = playback.GetDurationText();
    }

    /// <summary>
    /// The playback position must lie within the slider's range; otherwise setting Value throws.
    /// </summary>
    private void SyncTimeSlider()
    {
        timeTrackBar.Value = playback.GetPosition();
        positionLabel.Text = playback.GetPositionText();
    }

    /// <summary>
    /// Dragging the slider moves playback, recentres the map unless the view is held, and redraws
    /// the map and the strip at the new currentTime.
    /// </summary>
    private void timeTrackBar_Scroll(object sender, EventArgs e)
    {
        playback.SetPosition(timeTrackBar.Value);
        if (!freezeViewCheckBox.Checked)
        {
            view.Center = SnapToGrid(chartView.GetPointAt(activeTrack, playback.GetPosition()));
        }
        positionLabel.Text = playback.GetPositionText();
        SyncTimeSlider();
        RequestMapRender(view);
        currentTime = timeTrackBar.Value;
        chartView.TimeIndex = currentTime;
        RequestTimingRender(currentTime);
    }

    /// <summary>
    /// Speed buttons are refused while markers are edited. Each one changes the playback speed,
    /// starts playback when idle, and relabels the speed label and two buttons from playback.
    /// </summary>
    private void fastForwardButton_Click(object sender, EventArgs e)
    {
        if (state.IsActive)
        {
            ShowEditModeMessage(0);
            return;
        }
        playback.SpeedUp(1);
        chartView.SetLabelStyle(playback.IsPaused());
        if (state.Timeline == SessionState.Idle)
        {
            state.Timeline = SessionState.Playing;
        }
        speedLabel.Text = playback.GetSpeedText();
        slowForwardButton.Text = playback.GetPlayLabel();
        slowBackwardButton.Text = playback.GetActionLabel();
    }

    private void slowForwardButton_Click(object sender, EventArgs e)
    {
        if (state.IsActive)
        {
            ShowEditModeMessage(0);
            return;
        }
        playback.SlowDown(1);
        chartView.SetLabelStyle(playback.IsPaused());
        if (state.Timeline == SessionState.Idle)
        {
            state.Timeline = SessionState.Playing;
        }
        speedLabel.Text = playback.GetSpeedText();
        slowForwardButton.Text = playback.GetPlayLabel();
        slowBackwardButton.Text = playback.GetActionLabel();
    }

    /// <summary>
    /// Toggles between Idle and Playing; a call from another thread is posted to the form's thread
    /// with BeginInvoke. Playback only starts when a trace is loaded, after UpdateTimestamp, and
    /// stopping resets the speed.
    /// </summary>
    private void playButton_Click(object sender, EventArgs e)
    {
        if (this.InvokeRequired)
        {
            RefreshCallback callback = new RefreshCallback(playButton_Click);
            object[] parameters = { sender, e };
            this.BeginInvoke(callback, parameters);
            return;
        }
        switch (state.Timeline)
        {
            case SessionState.Idle:
                if (state.IsActive)
                {
                    ShowEditModeMessage(0);
                    return;
                }
                if (chartView.GetCarCount() != 0)
                {
                    playback.UpdateTimestamp();
                    state.Timeline = SessionState.Playing;
                    playButton.Text = StringTable.Get(-23637573);
                    speedLabel.Text = playback.GetSpeedText();
                    slowForwardButton.Text = playback.GetPlayLabel();
                    slowBackwardButton.Text = playback.GetActionLabel();
                }
                break;
            case SessionState.Playing:
                state.Timeline = SessionState.Idle;
                playback.ResetSpeed();
                speedLabel.Text = playback.GetSpeedText();
                playButton.Text = StringTable.Get(-23637594);
                slowForwardButton.Text = playback.GetPlayLabel();
                slowBackwardButton.Text = playback.GetActionLabel();
                break;
        }
        chartView.SetLabelStyle(playback.IsPaused());
    }

    private void slowBackwardButton_Click(object sender, EventArgs e)
    {
        if (state.IsActive)
        {
            ShowEditModeMessage(0);
            return;
        }
        playback.SlowDown(-1);
        chartView.SetLabelStyle(playback.IsPaused());
        if (state.Timeline == SessionState.Idle)
        {
            state.Timeline = SessionState.Playing;
        }
        speedLabel.Text = playback.GetSpeedText();
        slowForwardButton.Text = playback.GetPlayLabel();
        slowBackwardButton.Text = playback.GetActionLabel();
    }

    private void fastBackwardButton_Click(object sender, EventArgs e)
    {
        if (state.IsActive)
        {
            ShowEditModeMessage(0);
            return;
        }
        playback.SpeedUp(-1);
        chartView.SetLabelStyle(playback.IsPaused());
        if (state.Timeline == SessionState.Idle)
        {
            state.Timeline = SessionState.Playing;
        }
        speedLabel.Text = playback.GetSpeedText();
        slowForwardButton.Text = playback.GetPlayLabel();
        slowBackwardButton.Text = playback.GetActionLabel();
    }

    /// <summary>
    /// Closing tells the chart and poller to stop, saves the config and ends the application.
    /// </summary>
    private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
    {
        chartView.ShutdownRequested = true;
        statusPoller.Stopped = true;
        if (config != null)
        {
            config.Save();
        }
        Application.ExitThread();
        Application.Exit();
    }

    /// <summary>
    /// Lays out from the growth since load, and the map and slider only grow when the form is at
    /// least its starting size in that direction. For example, a form 100 pixels taller with a
    /// 200-pixel strip and a 23-pixel tool strip gives a map 589 + 100 - 200 - 23 + 5 = 471 pixels
    /// high.
    /// </summary>
    private void MainForm_Resize(object sender, EventArgs e)
    {
        int widthChange, heightChange;
        bool changed;
        widthChange = Size.Width - initialFormSize.Width;
        heightChange = Size.Height - initialFormSize.Height;
        timingPictureBox.Height = timingPanelHeight;
        if (!mapVisible)
        {
            mapPictureBox.Height = 3;
        }
        changed = false;
        if (widthChange >= 0)
        {
            mapPictureBox.Width = initialMapSize.Width + widthChange;
            timingPictureBox.Width = mapPictureBox.Width;
            timeTrackBar.Width = initialSliderSize.Width + widthChange;
            lapScalePictureBox.Width = timeTrackBar.Width;
            changed = true;
        }
        if (heightChange >= 0)
        {
            mapPictureBox.Height = initialMapSize.Height + heightChange - timingPictureBox.Height - toolStrip1.Height + 5;
            if (!mapVisible)
            {
                mapPictureBox.Height = 3;
            }
            timingPictureBox.Location = new System.Drawing.Point(mapPictureBox.Location.X, mapPictureBox.Location.Y + mapPictureBox.Height + 1);
            changed = true;
        }
        // The strip then takes what is left: the form height minus the control panel, the map, the
        // tool strip and 45 pixels.
        timingPictureBox.Height = this.Height - controlPanel.Height - mapPictureBox.Height - 42 - toolStrip1.Height - 3;
        if (changed || forceLayout)
        {
            durationLabel.Location = new System.Drawing.Point(timeTrackBar.Location.X + timeTrackBar.Width + 10, durationLabel.Location.Y);
            chartView.MarkPending();
            RequestTimingRender(timeTrackBar.Value);
            view.FrameSize = mapPictureBox.Size;
            RequestMapRender(view);
        }
        // The timeline stays just under the overview, and the control panel stays under the strip
        // at the strip's width.
        timeline.Location = new System.Drawing.Point(timeline.Location.X, overviewPictureBox.Location.Y + overviewPictureBox.Size.Height + 1);
        controlPanel.Location = new System.Drawing.Point(mapPictureBox.Left, timingPictureBox.Bottom + 1);
        controlPanel.Width = timingPictureBox.Width;
        DrawLapScale(activeTrack);
    }

    /// <summary>
    /// draws the lap scale of the active track below the time slider
    /// </summary>
    private void DrawLapScale(int track)
    {
        // The scale has 14-pixel margins, so the playback duration maps onto the width minus 28
        // pixels. With the designer width of 597 that leaves 569 pixels, and a duration of 5,690
        // samples gives 0.1 pixel per sample.
        Bitmap image = new Bitmap(lapScalePictureBox.Width, lapScalePictureBox.Height);
        Graphics graphics = Graphics.FromImage(image);
        Pen blackPen = new Pen(Color.Black);
        Pen grayPen = new Pen(Color.Gray);

        graphics.DrawLine(blackPen, 14, 0, 14, 10);
        graphics.DrawLine(blackPen, image.Width - 14, 0, image.Width - 14, 10);

        bool empty = false;
        Font font = new Font(StringTable.Get(-23637615), 9f, FontStyle.Regular);
        SolidBrush brush = new SolidBrush(Color.Black);
        int remaining = 0;
        int offset = 0;
        playback.GetDuration();
        // The scale is left blank when there is no active trace, no lap ends, or no samples left
        // after the trace's Offset.
        if (activeTrack < 0)
        {
            empty = true;
        }
        else
        {
            if (chartView.Plot.traces[activeTrack].Splits == null)
            {
                empty = true;
            }
            if (chartView.Plot.traces[activeTrack].LapEnds.Count == 0)
            {
                empty = true;
            }
            offset = chartView.Plot.traces[activeTrack].Offset;
            remaining = chartView.Plot.traces[activeTrack].Points.Count - offset;
            if (remaining < 1)
            {
                empty = true;
            }
        }

        if (!empty && playback.GetDuration() > 0)
        {
            float pixelsPerSample = (float)(image.Width - 28) / playback.GetDuration();
            float lastX = pixelsPerSample * remaining + 14f;
            float endX = lastX;
            if (endX >= image.Width - 14)
            {
                endX = image.Width - 14;
            }
            // A positive Offset puts the bar's start left of the margin, and it is clamped to 14.
            // A negative one, say -200 at 0.1 pixel per sample, starts the bar at 34 and draws the
            // start label there.
            float startX = pixelsPerSample * -offset + 14f;
            if (startX > 14f)
            {
                graphics.DrawString(StringTable.Get(-23637602), font, brush, new Point((int)startX, 0));
            }
            lastX = startX;
            if (startX < 14f)
            {
                startX = 14f;
            }

            graphics.DrawLine(new Pen(chartView.Plot.traces[activeTrack].TrackPen.Color, 2f), startX, 9f, endX, 9f);
            graphics.DrawLine(blackPen, startX, 0f, startX, 10f);
            graphics.DrawLine(blackPen, endX, 0f, endX, 10f);

            // Lap ends are ticked and numbered from 2. A tick is skipped when it falls within 20
            // pixels of the last drawn label or outside the margins.
            for (int lap = 0; lap < chartView.Plot.traces[activeTrack].LapEnds.Count; lap++)
            {
                float x = pixelsPerSample * (chartView.Plot.traces[activeTrack].LapEnds[lap] - offset) + 14f;
                if (!(x - lastX < 20f) && !(x < 12f) && !(x >= image.Width - 14))
                {
                    graphics.DrawLine(grayPen, x, 0f, x, 10f);
                    graphics.DrawString((lap + 2).ToString(), font, brush, new Point((int)x, 0));
                    lastX = x;
                }
            }

            // A final gray tick marks the trace's full point count, without the Offset.
            lastX = pixelsPerSample * chartView.Plot.traces[activeTrack].Points.Count + 14f;
            graphics.DrawLine(grayPen, lastX, 0f, lastX, 10f);
        }
        lapScalePictureBox.Image = image;
    }

    /// <summary>
    /// shows a copy of the image in the picture box, on the form's thread
    /// </summary>
    private void SetImage(PictureBox target, Bitmap image)
    {
        // A call from another thread is reposted to the form's thread with BeginInvoke and returns
        // at once.
        if (this.InvokeRequired)
        {
            PreviewCallback callback = new PreviewCallback(SetImage);
            object[] parameters = { target, image };
            this.BeginInvoke(callback, parameters);
            return;
        }

        if (image != null)
        {
            // The copy shown before is the picture box's own, and is freed once replaced.
            Image shown = target.Image;
            target.Image = (Bitmap)image.Clone();
            if (shown != null)
            {
                shown.Dispose();
            }
        }

        // Each shown image also resets the wait cursor set by zooming and opening, and shows the
        // process's private memory in bytes.
        mapPictureBox.Cursor = Cursors.Arrow;

        currentProcess = Process.GetCurrentProcess();

        memoryLabel.Text = currentProcess.PrivateMemorySize64.ToString();
    }

    /// <summary>
    /// A shift needs at least one trace and room for the copy below maxTracks. It is ignored while
    /// markers are edited or while a shift is already on.
    /// </summary>
    private void shiftTrackMenuItem_Click(object sender, EventArgs e)
    {
        if (chartView.GetCarCount() == 0)
        {
            MessageBox.Show(StringTable.Get(-23637626));
            return;
        }
        if (chartView.GetCarCount() == maxTracks)
        {
            MessageBox.Show(StringTable.Get(-23637532), StringTable.Get(-23637537));
            return;
        }
        switch (state.Timeline)
        {
            case SessionState.MarkerEdit:
            case SessionState.TrackShift:
                return;
            default:
                SetTrackShifting(true);
                return;
        }
    }

    /// <summary>
    /// Shows fixed text blocks and the product name in a modal viewer.
    /// </summary>
    private void aboutMenuItem_Click(object sender, EventArgs e)
    {
        DocumentViewerForm viewer = new DocumentViewerForm();
        viewer.Config = config;
        viewer.DefaultSaveFileName = StringTable.Get(-23637447);
        viewer.Icon = Icon;
        viewer.AppendText(StringTable.Get(-23637481));
        viewer.AppendText(StringTable.Get(-23637489));
        viewer.AppendText(StringTable.Get(-23637346) + versionInfo.GetProductName() + StringTable.Get(-23638763));
        viewer.AppendText(StringTable.Get(-23637363));
        viewer.ShowDialog();
    }

    private string GetDirectory(string path)
    {
        string directory = path;
        if (directory.Length > 2)
        {
            // Starting at Length − 2 ignores a trailing separator. The loop stops at index 1, so a
            // path with no separator comes back unchanged. "C:\runs\day1.x" gives "C:\runs".
            for (int i = directory.Length - 2; i > 0; i--)
            {
                if (directory[i] == '\\' || directory[i] == Path.DirectorySeparatorChar)
                {
                    directory = directory.Remove(i);
                    i = -1;
                }
            }
        }
        return directory;
    }

    /// <summary>
    /// Opens files from the dialog, the command line or a drop (sender == this). The overlay is
    /// hidden first, even when the call is refused outside Idle.
    /// </summary>
    private void OpenFiles(object sender, EventArgs e)
    {
        chartView.Overlay.IsVisible = false;
        if (state.Timeline != SessionState.Idle)
        {
            return;
        }
        OpenFileDialog dialog = new OpenFileDialog();
        if (config != null && config.IsLoaded)
        {
            dialog.InitialDirectory = config.Settings.Paths.LastDirectory;
        }
        if (sender == this)
        {
            useStartupFiles = true;
            startupFiles = droppedFiles;
        }

        string[] files;
        if (!useStartupFiles)
        {
            dialog.Multiselect = true;
            if (dialog.ShowDialog() != DialogResult.OK)
            {
                return;
            }
            files = dialog.FileNames;
        }
        else
        {
            files = startupFiles;
        }
        useStartupFiles = false;

        // The directory of the first file is remembered, and its length lets the error message
        // strip the directory and separator from each file name.
        int directoryLength = 0;
        string firstFile;
        if (config != null)
        {
            firstFile = files[0];
            config.Settings.Paths.LastDirectory = GetDirectory(firstFile);
            directoryLength = config.Settings.Paths.LastDirectory.Length;
            config.Save();
        }

        chartView.GetCarCount();
        mapPictureBox.Cursor = Cursors.WaitCursor;
        int loaded = 0;
        GeoGridRenderer grid = new GeoGridRenderer();
        List<int> tooFar = new List<int>(6);
        List<int> failed = new List<int>(6);
        bool tooMany = false;
        // For each file: at maxTracks the file counts as too many, a failed load is listed, and
        // files after the first must start within maxStartDistance of chartView.Plot.firstPoint.
        // With four traces loaded and three files chosen, the third file reaches the cap of six.
        for (int i = 0; i < files.Length; i++)
        {
            if (chartView.Plot.traces.Count >= maxTracks)
            {
                tooMany = true;
            }
            else
            {
                loadedTrack = new TrackLog();
                if (!loadedTrack.LoadFile(files[i]))
                {
                    failed.Add(i);
                }
                else
                {
                    // Lap tables come from the file's session data when it has some, and Splits
                    // starts as a copy of Laps.
                    if (loadedTrack.Session != null)
                    {
                        loadedTrack.Laps = loadedTrack.BuildLaps(loadedTrack.Session, loadedTrack.Points.Count);
                        loadedTrack.Laps.Note = loadedTrack.BaseName;
                        loadedTrack.Splits = (LapTimes)loadedTrack.Laps.Clone();
                        loadedTrack.Splits.Note = loadedTrack.BaseName;
                    }
                    if (chartView.Plot.traces.Count != 0)
                    {
                        double distance = grid.HaversineDistance(loadedTrack.Points[0], chartView.Plot.firstPoint);
                        if (distance > maxStartDistance)
                        {
                            tooFar.Add(i);
                            continue;
                        }
                    }
                    else
                    {
                        // The first trace sets firstPoint to the origin.
                        chartView.Plot.firstPoint = new PointD(0d, 0d);
                    }
                    loaded++;
                    AddTrack(loadedTrack, -1, loadedTrack.BaseName);
                }
            }
        }

        // Any file that was not loaded leads to one message listing the reasons.
        if (loaded < files.Length)
        {
            string message = StringTable.Get(-23638763);
            if (tooMany)
            {
                message = message + StringTable.Get(-23637291) + maxTracks.ToString() + StringTable.Get(-23637197);
            }
            if (failed.Count > 0)
            {
                message += StringTable.Get(-23637214);
                for (int i = 0; i < failed.Count; i++)
                {
                    message = message + StringTable.Get(-23640983) + files[failed[i]].Substring(directoryLength + 1) + StringTable.Get(-23638763);
                }
                message += StringTable.Get(-23641560);
            }
            if (tooFar.Count > 0)
            {
                message += StringTable.Get(-23637234);
                for (int i = 0; i < tooFar.Count; i++)
                {
                    message = message + StringTable.Get(-23640983) + files[tooFar[i]].Substring(directoryLength + 1) + StringTable.Get(-23638763);
                }
            }
            MessageBox.Show(message, StringTable.Get(-23637145));
        }
        // TracksAdded with reset true makes the first trace active when the new traces are the
        // only ones.
        if (loaded > 0)
        {
            TracksAdded(loaded, true);
        }
    }

    /// <summary>
    /// Leaves any edit or shift mode, then removes every timeline item and every trace. The second
    /// loop runs until the car count reaches 0, so it relies on ApplyLap(0) removing the first
    /// trace.
    /// </summary>
    private void UnloadAll(object sender, EventArgs e)
    {
        switch (state.Timeline)
        {
            case SessionState.MarkerEdit:
                SetMarkerEditing(false);
                break;
            case SessionState.TrackShift:
                SetTrackShifting(false);
                break;
        }
        while (timeline.itemCount > 0)
        {
            timeline.RemoveItem(0);
        }
        while (chartView.GetCarCount() > 0)
        {
            chartView.ApplyLap(0);
        }
        activeTrack = -1;
        chartView.SetActiveCar(activeTrack);
        RequestMapRender(view);
        chartView.MarkPending();
        RequestTimingRender(timeTrackBar.Value);
        ResetTimeSlider();
        DrawLapScale(activeTrack);
    }

    /// <summary>
    /// Adds a deep copy of source, so later changes to source do not reach the chart. A palette
    /// colour already used by a trace's pen is skipped with TrackColor(false) and checked again.
    /// The trace and its timeline item are both appended last, keeping their indices equal. The
    /// item's figures come from source, with speeds truncated to whole numbers.
    /// </summary>
    private bool AddTrack(TrackLog source, int lap, string name)
    {
        Color color;
        bool taken = true;
        int i;
        while (taken)
        {
            color = palette.TrackColor(true);
            taken = false;
            for (i = 0; i < chartView.Plot.traces.Count; i++)
            {
                if (chartView.Plot.traces[i].TrackPen.Color == color)
                {
                    taken = true;
                    break;
                }
            }
            if (taken)
            {
                palette.TrackColor(false);
            }
        }
        TrackLog track = new TrackLog();
        track = source.CloneDeep();
        track.BaseName = name;
        int markerWidth = 5;
        // A lap index of 0 or more calls RemoveLap on the copy.
        if (lap >= 0)
        {
            track.RemoveLap(lap);
        }
        chartView.TryAddSelection(track, new Pen(palette.TrackColor(true), 2f), new Pen(palette.LapColor(true), 2f), new Pen(palette.MarkerColor(true), 2f), markerWidth);
        timeline.AddItem(name, palette.LapColor(false), true);
        timeline.items[timeline.items.Count - 1].MaxSpeed = (int)source.Splits.MaxSpeed;
        timeline.items[timeline.items.Count - 1].AverageSpeed = (int)source.Splits.AverageSpeed;
        timeline.items[timeline.items.Count - 1].HeaderText = source.FormatTenths(source.Points.Count);
        timeline.items[timeline.items.Count - 1].Lap = source.FindLapIndex(0);
        timeline.items[timeline.items.Count - 1].Sector = source.GetLapIndex(0);
        timeline.items[timeline.items.Count - 1].RebuildAndRender();
        return true;
    }

    /// <summary>
    /// Adds a copy of the trace whose Caption matches; with no match, a new empty TrackLog is
    /// added. For lap &gt;= 0 the copy gets RemoveLap(lap), the lap number appended to its caption
    /// and a marker width of -1. No figures are filled into the timeline item.
    /// </summary>
    private bool AddLapTrack(string caption, int lap, string name)
    {
        Color color;
        bool taken = true;
        int i;
        while (taken)
        {
            color = palette.TrackColor(true);
            taken = false;
            for (i = 0; i < chartView.Plot.traces.Count; i++)
            {
                if (chartView.Plot.traces[i].TrackPen.Color == color)
                {
                    taken = true;
                    break;
                }
            }
            if (taken)
            {
                palette.TrackColor(false);
            }
        }
        TrackLog track = new TrackLog();
        for (i = 0; i < chartView.Plot.traces.Count; i++)
        {
            if (chartView.Plot.traces[i].Caption == caption)
            {
                track = chartView.Plot.traces[i].CloneDeep();
                break;
            }
        }
        track.BaseName = name;
        int markerWidth = 5;
        if (lap >= 0)
        {
            track.RemoveLap(lap);
            track.Caption = track.Caption + StringTable.Get(-23638118) + lap.ToString();
            markerWidth = -1;
        }
        chartView.TryAddSelection(track, new Pen(palette.TrackColor(true), 2f), new Pen(palette.LapColor(true), 2f), new Pen(palette.MarkerColor(true), 2f), markerWidth);
        timeline.AddItem(name, palette.LapColor(false), true);
        return true;
    }

    /// <summary>
    /// updates the views after tracks have been added
    /// </summary>
    private void TracksAdded(int count, bool reset)
    {
        // When the chart holds only the new traces and reset is true, the first trace becomes
        // active, the map returns to the origin and playback returns to 0.
        if (chartView.GetCarCount() == 0)
        {
            mapPictureBox.Cursor = Cursors.Arrow;
        }

        if (chartView.GetCarCount() == count)
        {
            if (reset)
            {
                activeTrack = 0;
                view.Center = new PointD(0d, 0d);
                chartView.SetActiveCar(activeTrack);
                playback.SetPosition(0);
            }
        }

        // Units are applied before and after the redraw requests, and the slider range is then
        // recomputed from chartView.MaxLapCount.
        ApplyUnits();
        timeline.SelectItem(activeTrack);
        timeline.RefreshItems();
        // The overview is rendered synchronously here, not through a command.
        overviewPictureBox.Image = chartView.RenderExport(overviewPictureBox.Size);
        RequestMapRender(view);
        chartView.MarkPending();
        RequestTimingRender(timeTrackBar.Value);
        ApplyUnits();
        ResetTimeSlider();
        // While markers are edited, the first timeline item is shown in edit state.
        if (state.IsActive)
        {
            timeline.SetEditing(0, true);
        }
        DrawLapScale(activeTrack);
    }

    private void ShowEditModeMessage(int unused)
    {
        MessageBox.Show(StringTable.Get(-23637155), StringTable.Get(-23634186));
    }

    private void closeMenuItem_Click(object sender, EventArgs e)
    {
        Close();
    }

    /// <summary>
    /// lets the user pick laps of the loaded tracks to compare
    /// </summary>
    private void CompareLaps(object sender, EventArgs e)
    {
        // Refused while markers are edited. When the CorrectErrors setting is on, a hint first
        // shows how many places are free (maxTracks minus the clean traces), and ticking
        // RememberChoice turns the hint off and saves.
        if (state.IsActive)
        {
            ShowEditModeMessage(0);
            return;
        }
        ConfirmDialog hint;
        int count, i;
        if (config.Settings.Status.CorrectErrors)
        {
            hint = new ConfirmDialog();
            hint.Text = StringTable.Get(-23634186);
            count = 0;
            for (i = 0; i < chartView.Plot.traces.Count; i++)
            {
                if (!chartView.Plot.traces[i].IsDirty)
                {
                    count++;
                }
            }
            hint.Message = string.Format(StringTable.Get(-23637050), maxTracks - count);
            hint.ShowDialog();
            config.Settings.Status.CorrectErrors = !hint.RememberChoice;
            if (hint.RememberChoice)
            {
                config.Save();
            }
        }

        // Only traces with IsDirty false are offered, and with maxTracks of them loaded the
        // comparison is refused.
        int cleanCount = 0;
        for (i = 0; i < chartView.Plot.traces.Count; i++)
        {
            if (!chartView.Plot.traces[i].IsDirty)
            {
                cleanCount++;
            }
        }
        if (cleanCount >= maxTracks)
        {
            MessageBox.Show(string.Format(StringTable.Get(-23636885), maxTracks));
            return;
        }

        StagePickerForm picker = new StagePickerForm();
        picker.Icon = Icon;
        if (chartView.Plot.traces.Count == 0)
        {
            return;
        }
        // The picker gets three parallel lists with one row per clean trace, in session order: lap
        // pen colour, Splits and Caption.
        picker.stageColors = new List<Color>(maxTracks);
        picker.Stages = new List<LapTimes>(maxTracks);
        picker.pickedNames = new List<string>(maxTracks);
        for (i = 0; i < chartView.Plot.traces.Count; i++)
        {
            if (!chartView.Plot.traces[i].IsDirty)
            {
                picker.stageColors.Add(chartView.Plot.traces[i].LapPen.Color);
                picker.Stages.Add(chartView.Plot.traces[i].Splits);
                picker.pickedNames.Add(chartView.Plot.traces[i].Caption);
            }
        }
        picker.ShowDialog();
        if (!picker.Confirmed)
        {
            return;
        }

        CellPosition selection;
        // Confirming without a pick compares the whole first trace, as the selection (0, -1).
        if (picker.Selections.Count == 0)
        {
            picker.Selections = new List<CellPosition>(maxTracks);
            selection = new CellPosition(0, -1);
            picker.Selections.Add(selection);
        }

        // Dirty traces are removed from the end down, so removing one never shifts the index of a
        // trace still to be checked.
        for (i = chartView.Plot.traces.Count - 1; i >= 0; i--)
        {
            if (chartView.Plot.traces[i].IsDirty)
            {
                timeline.RemoveItem(i);
                RemoveTrack(i, false, true);
            }
        }

        int trackIndex = 0;
        int lapIndex = 0;
        // All remaining traces are hidden first. Each selection then shows a whole trace or
        // appends a lap copy.
        for (i = 0; i < chartView.Plot.traces.Count; i++)
        {
            chartView.Plot.traces[i].HasFinish = true;
            timeline.SetItemVisible(i, false);
        }

        int firstTrack = -1;
        for (int s = 0; s < picker.Selections.Count; s++)
        {
            // Picker rows list the clean tracks in session order. Once the dirty ones are gone,
            // that is also their index in Plot.traces.
            trackIndex = picker.Selections[s].First;
            lapIndex = picker.Selections[s].Second;
            // A lap pick appends a copy named from the lap number and base name. The first pick of
            // either kind becomes active.
            if (lapIndex >= 0)
            {
                AddLapTrack(picker.pickedNames[trackIndex], lapIndex, StringTable.Get(-23636738) + (lapIndex + 1).ToString() + StringTable.Get(-23638830) + chartView.Plot.traces[trackIndex].BaseName);
                if (firstTrack < 0)
                {
                    firstTrack = chartView.Plot.traces.Count - 1;
                }
            }
            else
            {
                if (firstTrack < 0)
                {
                    firstTrack = trackIndex;
                }
                chartView.Plot.traces[trackIndex].HasFinish = false;
                timeline.items[trackIndex].SetExpanded(false);
            }
        }

        timeline.SetMetric(legend == ChartLegend.Metric);
        activeTrack = firstTrack;
        chartView.SetActiveCar(firstTrack);
        timeline.SelectItem(firstTrack);
        // The first pick is always made visible.
        chartView.Plot.traces[firstTrack].HasFinish = false;
        timeline.SetItemVisible(firstTrack, true);
        timeline.RefreshItems();
        RequestMapRender(view);
        chartView.MarkDirty();
        RequestTimingRender(timeTrackBar.Value);
        playback.SetPosition(0);
        currentTime = 0;
        chartView.MarkPending();
        RequestTimingRender(currentTime);
        ResetTimeSlider();
        DrawLapScale(activeTrack);
    }

    /// <summary>
    /// Forces Idle, shows the settings form modally with editing allowed, then saves the config and
    /// forces Idle again.
    /// </summary>
    private void ShowSettings(object sender, EventArgs e)
    {
        chartView.Overlay.IsVisible = false;
        state.Timeline = SessionState.Idle;
        MainForm2 settings = new MainForm2();
        settings.showExtraMenuItems = showExtraMenuItems;
        settings.Icon = Icon;
        settings.SetConfigFile(config);
        settings.allowEditing = true;
        settings.writeBinaryLog = writeBinaryLog;
        settings.logEnabled = logEnabled;
        settings.deviceEvents.EventSink += new SessionHandler(HandleCommand);
        settings.ShowDialog();
        settings.Close();
        config.Save();
        state.Timeline = SessionState.Idle;
    }

    /// <summary>
    /// Same as ShowSettings, with editing off.
    /// </summary>
    private void ShowViewSettings(object sender, EventArgs e)
    {
        chartView.Overlay.IsVisible = false;
        state.Timeline = SessionState.Idle;
        MainForm2 settings = new MainForm2();
        settings.showExtraMenuItems = showExtraMenuItems;
        settings.Icon = Icon;
        settings.SetConfigFile(config);
        settings.allowEditing = false;
        settings.writeBinaryLog = writeBinaryLog;
        settings.logEnabled = logEnabled;
        settings.deviceEvents.EventSink += new SessionHandler(HandleCommand);
        settings.ShowDialog();
        settings.Close();
        config.Save();
        state.Timeline = SessionState.Idle;
    }

    private void markersMenuItem_Click(object sender, EventArgs e)
    {
        SetMarkerEditing(true);
        chartView.MarkDirty();
        RequestMapRender(view);
    }

    private void ToggleMap(object sender, EventArgs e)
    {
        mapVisible = !mapVisible;
        mapMenuItem.Checked = mapVisible;
        forceLayout = true;
        MainForm_Resize(null, null);
    }

    /// <summary>
    /// At least one of the three graphic options stays checked: unchecking the last one checks it
    /// again and turns its setting back on without a redraw.
    /// </summary>
    private void highContrastMenuItem_Click(object sender, EventArgs e)
    {
        highContrastMenuItem.Checked = !highContrastMenuItem.Checked;
        chartView.SetHighContrast(highContrastMenuItem.Checked);
        if (highContrastMenuItem.Checked || smoothingMenuItem.Checked || autoScaleMenuItem.Checked)
        {
            chartView.MarkPending();
            RequestTimingRender(timeTrackBar.Value);
            return;
        }
        highContrastMenuItem.Checked = true;
        chartView.SetHighContrast(true);
    }

    /// <summary>
    /// Same rule as highContrastMenuItem_Click.
    /// </summary>
    private void smoothingMenuItem_Click(object sender, EventArgs e)
    {
        smoothingMenuItem.Checked = !smoothingMenuItem.Checked;
        chartView.SetSmoothing(smoothingMenuItem.Checked);
        if (highContrastMenuItem.Checked || smoothingMenuItem.Checked || autoScaleMenuItem.Checked)
        {
            chartView.MarkPending();
            RequestTimingRender(timeTrackBar.Value);
            return;
        }
        smoothingMenuItem.Checked = true;
        chartView.SetSmoothing(true);
    }

    /// <summary>
    /// Same rule as highContrastMenuItem_Click.
    /// </summary>
    private void autoScaleMenuItem_Click(object sender, EventArgs e)
    {
        autoScaleMenuItem.Checked = !autoScaleMenuItem.Checked;
        chartView.SetAutoScale(autoScaleMenuItem.Checked);
        if (highContrastMenuItem.Checked || smoothingMenuItem.Checked || autoScaleMenuItem.Checked)
        {
            chartView.MarkPending();
            RequestTimingRender(timeTrackBar.Value);
            return;
        }
        autoScaleMenuItem.Checked = true;
        chartView.SetAutoScale(true);
    }

    /// <summary>
    /// Collapsing the overview to 3 pixels also turns off the chart's export rendering; checking
    /// the item again restores overviewHeight.
    /// </summary>
    private void overviewMenuItem_Click(object sender, EventArgs e)
    {
        overviewMenuItem.Checked = !overviewMenuItem.Checked;
        if (overviewMenuItem.Checked)
        {
            overviewPictureBox.Height = overviewHeight;
        }
        else
        {
            overviewPictureBox.Height = 3;
        }
        chartView.ExportEnabled = overviewMenuItem.Checked;
        MainForm_Resize(null, null);
    }

    /// <summary>
    /// removes a track from the chart and the timeline and updates the views
    /// </summary>
    private void RemoveTrack(int index, bool refresh, bool recenter)
    {
        // selectedIndex names the trace that ApplyLap removes below. activeTrack moves down when
        // it is at or after the removed index, stays at least 0, and becomes -1 when the last
        // trace goes. With traces 0 to 3 and active 2, removing 1 makes it 1, and removing 3
        // leaves it at 2.
        timeline.selectedIndex = index;

        if (activeTrack >= timeline.selectedIndex)
        {
            activeTrack--;
            if (activeTrack < 0)
            {
                activeTrack = 0;
            }
            // The count is read before ApplyLap removes the trace, so a count of 1 means this is
            // the last trace.
            if (chartView.GetCarCount() == 1)
            {
                activeTrack = -1;
            }
        }

        ApplyUnits();
        timeline.SelectItem(activeTrack);
        timeline.RefreshItems();
        chartView.ApplyLap(timeline.selectedIndex);
        chartView.SetActiveCar(activeTrack);
        chartView.SetCarVisible(activeTrack, true);
        chartView.MarkDirty();
        chartView.MarkPending();

        // The map recentres on the new active trace only when asked to and when the view is not
        // held.
        if (!freezeViewCheckBox.Checked)
        {
            if (recenter)
            {
                view.Center = SnapToGrid(chartView.GetPointAt(activeTrack, currentTime));
            }
        }

        if (refresh)
        {
            RequestMapRender(view);
            chartView.MarkDirty();
            RequestTimingRender(timeTrackBar.Value);
            ResetTimeSlider();
            DrawLapScale(activeTrack);
        }

        // An empty chart restarts the palette.
        if (chartView.GetCarCount() == 0)
        {
            palette.Reset();
        }
    }

    /// <summary>
    /// handles the requests raised by the chart, the timeline and the dialogs
    /// </summary>
    private void HandleCommand(CommandKind command, object data)
    {
        switch (command)
        {
            case CommandKind.RefreshMap:
                // The frame is complete and the chart draws the next one into a new bitmap, so it is
                // handed on as it is; SetImage shows a copy of it.
                Bitmap frame = chartView.TakeFrame();
                SetImage(mapPictureBox, frame);
                SetImage(overviewPictureBox, chartView.RenderExport(overviewPictureBox.Size));
                return;
            case CommandKind.RefreshTiming:
                // A null timing image means there is nothing new to show.
                Bitmap timing = chartView.GetTimingImage();
                if (timing == null)
                {
                    return;
                }
                SetImage(timingPictureBox, timing);
                return;
            case CommandKind.RemoveTrack:
                RemoveTrack(timeline.selectedIndex, true, true);
                return;
            // Each item is shown unless it is Expanded, but an item with IsRunning set is always
            // shown.
            case CommandKind.UpdateVisibility:
                for (int i = 0; i < timeline.itemCount; i++)
                {
                    bool pinned = timeline.items[i].IsRunning;
                    bool visible = !timeline.items[i].Expanded;
                    if (pinned)
                    {
                        visible = true;
                    }
                    chartView.SetCarVisible(i, visible);
                    timeline.SetItemVisible(i, visible);
                }
                timeline.RefreshItems();
                RequestMapRender(view);
                chartView.MarkPending();
                RequestTimingRender(timeTrackBar.Value);
                return;
            // Every item with ClearRequested becomes the active trace, so the last flagged one
            // wins, and the flags are not cleared here. The map is centred on that trace's sample
            // at the playback position, with Y negated to the view's sign and without snapping.
            case CommandKind.SelectTrack:
                int selected = 0;
                for (int i = 0; i < timeline.itemCount; i++)
                {
                    if (timeline.items[i].ClearRequested)
                    {
                        selected = i;
                        activeTrack = i;
                        chartView.SetActiveCar(i);
                        chartView.SetCarVisible(i, true);
                        timeline.SetItemVisible(i, true);
                    }
                }
                timeline.SelectItem(activeTrack);
                ApplyUnits();
                timeline.RefreshItems();
                PointD sample = chartView.GetSample(selected, playback.GetPosition());
                view.Center = new PointD(sample.X, -sample.Y);
                chartView.MarkDirty();
                RequestMapRender(view);
                chartView.MarkPending();
                RequestTimingRender(timeTrackBar.Value);
                DrawLapScale(activeTrack);
                return;
            // Reports on the first item with PauseRequested and clears that flag. Units follow the
            // legend as in ApplyUnits, and every trace's ShowLapTimes is set to the resulting
            // flag. The viewer shows a 640 by 480 snapshot of the trace with lap labels drawn on
            // it, followed by the trace's own report text.
            case CommandKind.ShowReport:
                int reportTrack = -1;
                for (int i = 0; i < timeline.itemCount; i++)
                {
                    if (timeline.items[i].PauseRequested)
                    {
                        timeline.items[i].PauseRequested = false;
                        reportTrack = i;
                        break;
                    }
                }
                if (reportTrack < 0)
                {
                    return;
                }
                bool metric = true;
                switch (legend)
                {
                    case ChartLegend.Metric:
                        SetUnits(true);
                        metric = true;
                        break;
                    case ChartLegend.Imperial:
                        SetUnits(false);
                        metric = false;
                        break;
                    case ChartLegend.Auto:
                        SetUnits(chartView.Plot.traces[activeTrack].HasMetricHeader);
                        metric = chartView.Plot.traces[activeTrack].HasMetricHeader;
                        break;
                }
                for (int i = 0; i < chartView.Plot.traces.Count; i++)
                {
                    chartView.Plot.traces[i].ShowLapTimes = metric;
                }
                DocumentViewerForm viewer = new DocumentViewerForm();
                viewer.Config = config;
                viewer.Icon = Icon;
                chartView.Plot.traces[reportTrack].Snapshot = chartView.Plot.RenderSnapshot(new Size(640, 480), reportTrack);
                Graphics graphics = Graphics.FromImage(chartView.Plot.traces[reportTrack].Snapshot);
                viewer.PageImage = chartView.Plot.traces[reportTrack].Snapshot;
                chartView.DrawLapLabels(reportTrack, graphics);
                chartView.Plot.traces[reportTrack].RenderTo(viewer.Editor);
                viewer.DocumentName = chartView.Plot.traces[reportTrack].FilePath + StringTable.Get(-23636761);
                viewer.DefaultSaveFileName = chartView.Plot.traces[reportTrack].BaseName + StringTable.Get(-23636777);
                viewer.Editor.SelectionStart = 0;
                viewer.Editor.ScrollToCaret();
                viewer.Show();
                return;
            // Every item flagged with ResetRequested gets its trace's Offset set to 0 and the flag
            // cleared. The lap scale is redrawn when that trace is the active one.
            case CommandKind.ResetOffset:
                for (int i = 0; i < timeline.items.Count; i++)
                {
                    if (timeline.items[i].ResetRequested)
                    {
                        timeline.items[i].ResetRequested = false;
                        chartView.Plot.traces[i].Offset = 0;
                        chartView.MarkPending();
                        RequestTimingRender(currentTime);
                        chartView.MarkDirty();
                        chartView.TimeIndex = currentTime;
                        if (!freezeViewCheckBox.Checked)
                        {
                            view.Center = SnapToGrid(chartView.GetPointAt(activeTrack, currentTime));
                        }
                        RequestMapRender(view);
                        if (i == activeTrack)
                        {
                            DrawLapScale(activeTrack);
                        }
                    }
                }
                return;
            case CommandKind.EditMarkers:
                SetMarkerEditing(true);
                return;
            // data must be the boxed int index of the trace.
            case CommandKind.SaveTrack:
                int trackIndex = (int)data;
                SaveTrack(trackIndex);
                return;
            // Outside Idle, the timeline picks up the new mode on the next playback tick.
            case CommandKind.ToggleTimeMode:
                showSplitTimes = !showSplitTimes;
                if (state.Timeline != SessionState.Idle)
                {
                    return;
                }
                UpdateTimeline(playback.GetPosition());
                return;
            case CommandKind.SetThreshold:
                // data must be a string.
                statusPoller.SetThreshold((string)data);
                return;
            case CommandKind.ShowStatus:
                showStatusMessage = true;
                return;
        }
    }

    /// <summary>
    /// Suggests the trace's base name plus one of two suffixes, chosen by whether the name already
    /// ends with a seven-character string from the table. It then remembers the directory and
    /// writes the trace with TrackRecorder.
    /// </summary>
    private bool SaveTrack(int index)
    {
        string fileName;
        SaveFileDialog dialog = new SaveFileDialog();
        if (config.IsLoaded)
        {
            dialog.InitialDirectory = config.Settings.Paths.LastDirectory;
        }
        else
        {
            dialog.InitialDirectory = Directory.GetCurrentDirectory();
        }
        string baseName = chartView.Plot.traces[index].BaseName;
        if (baseName.Length >= 7 && baseName.Substring(baseName.Length - 7) == StringTable.Get(-23636794))
        {
            dialog.FileName = baseName + StringTable.Get(-23636684);
        }
        else
        {
            dialog.FileName = chartView.Plot.traces[index].BaseName + StringTable.Get(-23636674);
        }
        if (dialog.ShowDialog() != DialogResult.OK)
        {
            return false;
        }
        fileName = dialog.FileName;
        if (config != null)
        {
            config.Settings.Paths.LastDirectory = GetDirectory(fileName);
            config.Save();
        }
        TrackRecorder recorder = new TrackRecorder();
        recorder.UsesMiles = chartView.Plot.traces[index].HasMetricHeader;
        recorder.WriteSessionFile(chartView.Plot.traces[index], fileName);
        return true;
    }

    /// <summary>
    /// creates a timing-line marker at the centre of the map
    /// </summary>
    private TrackMarker CreateMarker(int heading, int radius)
    {
        // The marker is placed at the map centre, with Y turned back from the view's sign to track
        // sign.
        TrackMarker marker = new TrackMarker();
        marker.Heading = heading;
        marker.Radius = radius;
        marker.Position = new PointD(view.Center.X, -view.Center.Y);
        PointD position = marker.Position;
        // MetersPerUnit is evaluated at the position plus chartView.Plot.firstPoint.
        position.X = position.X + chartView.Plot.firstPoint.X;
        position.Y = position.Y + chartView.Plot.firstPoint.Y;
        PointD degree = chartView.Background.MetersPerUnit(position);
        // Truncated to whole units: a Y of 0.5 from MetersPerUnit gives 100.
        int east = (int)(50d / degree.Y);
        marker.EastOffset = east;
        marker.NorthOffset = 0;
        marker.IsLocked = true;
        return marker;
    }

    /// <summary>
    /// Needs an active trace; without one nothing changes. Starting pauses playback, sets
    /// state.IsActive and MarkerEdit, and fills EditedMarkers with clones of the trace's markers,
    /// or with one new marker when the trace has none. Stopping resets the mode but leaves
    /// EditedMarkers as it is.
    /// </summary>
    private void SetMarkerEditing(bool editing)
    {
        if (activeTrack < 0)
        {
            return;
        }
        if (editing)
        {
            if (state.Timeline == SessionState.Playing)
            {
                playButton_Click(null, null);
            }
            state.IsActive = editing;
            state.Timeline = SessionState.MarkerEdit;
            timeline.SetEditing(activeTrack, true);
            chartView.ShowHighlights = true;
            chartView.ShowArrows = true;
            chartView.EditedMarkers = new List<TrackMarker>(8);
            TrackMarker marker;
            if (chartView.Plot.traces[activeTrack].Markers.Count > 0)
            {
                for (int i = 0; i < chartView.Plot.traces[activeTrack].Markers.Count; i++)
                {
                    chartView.EditedMarkers.Add((TrackMarker)chartView.Plot.traces[activeTrack].Markers[i].Clone());
                }
            }
            else
            {
                marker = CreateMarker(0, 100);
                marker.IsLocked = true;
                chartView.EditedMarkers.Add((TrackMarker)marker.Clone());
            }
            chartView.Mode = ChartMode.Markers;
            chartView.Overlay.IsVisible = true;
            chartView.Overlay.Brush = new SolidBrush(Color.FromArgb(128, 255, 100, 100));
            List<string> items = new List<string>();
            items.Add(StringTable.Get(-23636693));
            items.Add(StringTable.Get(-23636733));
            chartView.Overlay.Items = items;
            return;
        }
        state.IsActive = false;
        state.Timeline = SessionState.Idle;
        timeline.SetEditing(activeTrack, false);
        chartView.ShowHighlights = false;
        chartView.ShowArrows = true;
        chartView.Mode = ChartMode.Normal;
        chartView.Overlay.IsVisible = false;
    }

    /// <summary>
    /// Starting pauses playback, disables the plot overlay and shows the hint overlay; stopping
    /// returns to Idle and restores both. Either way, the reference line is hidden and the map is
    /// redrawn.
    /// </summary>
    private void SetTrackShifting(bool shifting)
    {
        if (shifting)
        {
            chartView.Plot.SetOverlayEnabled(false);
            chartView.Mode = ChartMode.Shift;
            if (state.Timeline == SessionState.Playing)
            {
                playButton_Click(null, null);
            }
            state.Timeline = SessionState.TrackShift;
            state.IsActive = false;
            chartView.Overlay.IsVisible = true;
            chartView.Overlay.Brush = new SolidBrush(Color.FromArgb(128, 255, 100, 100));
            List<string> items = new List<string>();
            items.Add(StringTable.Get(-23633921));
            items.Add(StringTable.Get(-23633962));
            chartView.Overlay.Items = items;
        }
        else
        {
            state.Timeline = SessionState.Idle;
            state.IsActive = false;
            chartView.Plot.SetOverlayEnabled(true);
            chartView.Mode = ChartMode.Normal;
            chartView.Overlay.IsVisible = false;
        }
        chartView.ReferenceLine.Visible = false;
        chartView.MarkDirty();
        RequestMapRender(view);
    }

    /// <summary>
    /// fills the timeline with the values of every track at the given time
    /// </summary>
    private void UpdateTimeline(int time)
    {
        // Item i is filled from trace i at time plus that trace's Offset. Items whose index is
        // past the trace's last point keep their old values, and so do items whose lap index is
        // not in Splits.
        for (int i = 0; i < timeline.itemCount; i++)
        {
            TrackLog track = chartView.Plot.traces[i];
            int index = time + track.Offset;
            if (index < track.Points.Count)
            {
                timeline.items[i].Speed = track.GetSpeed(time);
                timeline.items[i].Angle = track.GetRawAngle(time);
                timeline.items[i].GForce = track.GetGForce(time);
                int lap = track.FindLapIndex(time);
                if (lap < track.Splits.Laps.Count)
                {
                    // Delta is shown in tenths of a second with a sign prefix: -2,345 ms gives
                    // -23, shown as the negative prefix followed by FormatTime(23).
                    int delta = (int)(track.Splits.Laps[lap].Delta.TotalMilliseconds / 100d);
                    if (delta >= 0)
                    {
                        timeline.items[i].DeltaText = StringTable.Get(-23635822) + FormatTime(delta);
                    }
                    else
                    {
                        timeline.items[i].DeltaText = StringTable.Get(-23642047) + FormatTime(-delta);
                    }
                    timeline.items[i].Lap = lap;
                    int sector = track.GetLapIndex(time);
                    int sectorTime;
                    if (showSplitTimes)
                    {
                        // In running mode the header is the time since the previous lap's finish:
                        // at index 1250 in lap 1, after a finish at 120,000 ms, it is 1250 - 1200
                        // = 50 tenths.
                        if (lap == 0)
                        {
                            timeline.items[i].HeaderText = FormatTime(index);
                        }
                        else
                        {
                            timeline.items[i].HeaderText = FormatTime(index - (int)track.Splits.Laps[lap - 1].FinishTime.TotalMilliseconds / 100);
                        }
                        if (sector >= 0)
                        {
                            // The sector text is SplitTime − (CrossingTime − index), in tenths.
                            // Example: CrossingTime 1200, SplitTime 300 and index 1250 give
                            // 300 − (−50) = 350. A value of -1 makes FormatTime return its
                            // placeholder text.
                            sectorTime = (int)(track.Splits.Laps[lap].Splits[sector].CrossingTime.TotalMilliseconds / 100d) - index;
                            sectorTime = (int)(track.Splits.Laps[lap].Splits[sector].SplitTime.TotalMilliseconds / 100d) - sectorTime;
                        }
                        else if (lap == 0)
                        {
                            // Before the first sector of lap 0 the sector text shows time itself;
                            // in later laps it shows the placeholder.
                            sectorTime = time;
                        }
                        else
                        {
                            sectorTime = -1;
                        }
                        timeline.items[i].SecondaryText = FormatTime(sectorTime);
                        timeline.items[i].PrimaryText = track.GetNextLapLabel(time);
                    }
                    else
                    {
                        // Lap mode shows the lap's LapTime and the current sector's SplitTime.
                        timeline.items[i].HeaderText = FormatTime((int)(track.Splits.Laps[lap].LapTime.TotalMilliseconds / 100d));
                        timeline.items[i].PrimaryText = track.GetNextLapLabel(time);
                        if (sector >= 0)
                        {
                            sectorTime = (int)(track.Splits.Laps[lap].Splits[sector].SplitTime.TotalMilliseconds / 100d);
                        }
                        else
                        {
                            sectorTime = -1;
                        }
                        timeline.items[i].SecondaryText = FormatTime(sectorTime);
                    }
                }
            }
        }
        timeline.RefreshItems();
    }

    /// <summary>
    /// formats a time given in tenths of a second
    /// </summary>
    public string FormatTime(int tenths)
    {
        // Negative input returns a fixed placeholder string.
        if (tenths < 0)
        {
            return StringTable.Get(-23638830);
        }
        // The span is 100 ms per tenth, so 754 gives 75,400 ms: minutes 1, seconds 15 and fraction
        // 4. Minutes come from TotalMinutes and can exceed 59. The padding string depends on
        // whether the minutes have one digit, two digits, or three or more.
        TimeSpan span = new TimeSpan(0, 0, 0, 0, 100 * tenths);
        string padding = string.Empty;
        int fraction = span.Milliseconds / 100;
        int seconds = span.Seconds;
        int minutes = (int)span.TotalMinutes;
        if (minutes > 99)
        {
            padding = string.Empty;
        }
        else if (minutes > 9)
        {
            padding = StringTable.Get(-23638830);
        }
        else
        {
            padding = StringTable.Get(-23640983);
        }
        string format = StringTable.Get(-23641006);
        object[] values = new object[] { padding, minutes, seconds, fraction };
        return string.Format(format, values);
    }

    /// <summary>
    /// turns a track point into a map centre aligned to the zoom steps
    /// </summary>
    private PointD SnapToGrid(PointD position)
    {
        // Flips Y to the view's sign, then truncates to a multiple of the zoom (toward zero).
        // Example at Scale 4: (10.7, 5.2) becomes (2.675, −1.3), then (2, −1), then (8, −4).
        PointD point = position;
        point.Y = point.Y * -1d;
        point.X = point.X / view.Scale;
        point.Y = point.Y / view.Scale;
        int x = (int)point.X;
        int y = (int)point.Y;
        x *= (int)view.Scale;
        y *= (int)view.Scale;
        point = new PointD(x, y);
        return point;
    }

    /// <summary>
    /// The status dialog is opened here, on the form's thread, after playback is paused if it was
    /// running, and the user's choice goes back to the poller. Playback frames are only requested
    /// while Playing.
    /// </summary>
    private void refreshTimer_Tick(object sender, EventArgs e)
    {
        if (showStatusMessage)
        {
            showStatusMessage = false;
            MenuForm menu = new MenuForm();
            menu.Message = statusPoller.StatusMessage;
            menu.Title = statusPoller.StatusTitle;
            menu.Mode = statusPoller.Severity;
            if (state.Timeline == SessionState.Playing)
            {
                playButton_Click(null, null);
            }
            menu.Choice = MenuChoice.Undecided;
            menu.ShowDialog();
            statusPoller.UserChoice = menu.Choice;
        }
        if (state.Timeline != SessionState.Playing)
        {
            return;
        }
        RefreshView(RefreshTarget.Tick);
    }

    /// <summary>
    /// Stores the frame for RefreshView, which itself takes only a target.
    /// </summary>
    private void RequestMapRender(FrameEntry frame)
    {
        pendingView = frame;
        RefreshView(RefreshTarget.Map);
    }

    private void RequestTimingRender(int time)
    {
        RefreshView(RefreshTarget.Timing);
    }

    /// <summary>
    /// The refreshing flag drops any request made while a refresh runs, and dropped requests are
    /// not queued. Which targets act depends on the mode. Idle and MarkerEdit handle Map, Timing
    /// and Markers. Playing handles Map and Tick, so timing requests wait for the next tick.
    /// TrackShift handles Map and Timing.
    /// </summary>
    private void RefreshView(RefreshTarget target)
    {
        if (refreshing)
        {
            return;
        }
        refreshing = true;
        switch (state.Timeline)
        {
            case SessionState.Idle:
            case SessionState.MarkerEdit:
                switch (target)
                {
                    case RefreshTarget.Map:
                        chartView.RequestRender(pendingView);
                        break;
                    case RefreshTarget.Timing:
                        chartView.QueueRender(currentTime, timingPictureBox.Width - 2, timingPictureBox.Height - 2, timeScale);
                        UpdateTimeline(currentTime);
                        break;
                    case RefreshTarget.Markers:
                        SetMarkerEditing(true);
                        view.Clone();
                        chartView.RequestRender(view);
                        break;
                }
                break;
            case SessionState.Playing:
                switch (target)
                {
                    case RefreshTarget.Map:
                        chartView.RequestRender(pendingView);
                        break;
                    case RefreshTarget.Tick:
                        // frameCounter is incremented in both tests. From 0 the first test passes,
                        // the second sees 1 and the frame draws, leaving 2. The next tick sees 2,
                        // the second test sees 3 and resets it to 0 without drawing. So frames
                        // draw on every other tick, and a value of 1 skips that tick and the next
                        // one.
                        if (frameCounter++ != 1)
                        {
                            if (frameCounter++ > 2)
                            {
                                frameCounter = 0;
                            }
                            else if (chartView.GetCarCount() == 0)
                            {
                                // With no traces loaded, the tick drops back to Idle.
                                state.Timeline = SessionState.Idle;
                            }
                            else
                            {
                                // The map follows the active trace only when the view is not held
                                // and the speed index is non-zero; the position advances either
                                // way.
                                if (!freezeViewCheckBox.Checked && playback.SpeedIndex != 0)
                                {
                                    view.Center = SnapToGrid(chartView.GetPointAt(activeTrack, playback.AdvancePosition()));
                                }
                                else
                                {
                                    playback.AdvancePosition();
                                }
                                // A finished loop stops playback through the play button handler.
                                if (playback.ConsumeLoopCompleted())
                                {
                                    playButton_Click(null, null);
                                }
                                positionLabel.Text = playback.GetPositionText();
                                SyncTimeSlider();
                                currentTime = playback.GetPosition();
                                chartView.RequestRenderAtTime(view, currentTime);
                                chartView.QueueRender(currentTime, timingPictureBox.Width - 2, timingPictureBox.Height - 2, timeScale);
                                UpdateTimeline(currentTime);
                            }
                        }
                        break;
                }
                break;
            case SessionState.TrackShift:
                switch (target)
                {
                    case RefreshTarget.Map:
                        chartView.RequestRender(pendingView);
                        break;
                    case RefreshTarget.Timing:
                        chartView.QueueRender(currentTime, timingPictureBox.Width - 2, timingPictureBox.Height - 2, timeScale);
                        UpdateTimeline(currentTime);
                        break;
                }
                break;
        }
        refreshing = false;
    }

    /// <summary>
    /// Signatures used to repost playButton_Click and SetImage to the form's thread.
    /// </summary>
    private delegate void RefreshCallback(object sender, EventArgs e);
    private delegate void PreviewCallback(PictureBox target, Bitmap image);
}

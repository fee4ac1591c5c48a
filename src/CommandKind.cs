/// <summary>
/// The requests raised by the chart, the timeline rows, the device window and the status poller.
/// A row raises its own name, the timeline forwards it under its name, and MainForm handles it
/// under its name: the three name one value.
/// </summary>
public enum CommandKind
{
    RefreshMap,
    FrameRendered = RefreshMap,
    RefreshTiming,
    ChartRendered = RefreshTiming,
    RemoveTrack,
    RemoveItem = RemoveTrack,
    XCVrTune = RemoveTrack,
    UpdateVisibility,
    AddItems = UpdateVisibility,
    Collapse = UpdateVisibility,
    SelectTrack,
    RemoveItems = SelectTrack,
    Lock = SelectTrack,
    ShowReport,
    Clear = ShowReport,
    XCVr = ShowReport,
    ResetOffset,
    Reset = ResetOffset,
    GraphGraphic = ResetOffset,
    EditMarkers,
    Play = EditMarkers,
    FDPan = EditMarkers,
    SaveTrack,
    Exit = SaveTrack,
    BufferAnalyzer = SaveTrack,
    Help,
    FDPanL = Help,
    ToggleTimeMode,
    GetNames = ToggleTimeMode,
    Tooltip = ToggleTimeMode,
    SetThreshold,
    DeviceInfo = SetThreshold,
    ShowStatus,
    be = ShowStatus,
    Detach,
    Edit,
    Open,
    ToggleOnTop,
    Remove
}

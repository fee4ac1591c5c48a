/// <summary>
/// The program's settings. Every group is a struct field, so default(ProtocolMessage) already
/// holds every group and its fields can be set in place. ConfigFile keeps the units (Status),
/// the track and report folders (Paths), the download folder and the device group.
/// </summary>
public struct ProtocolMessage
{
    public DeviceGroup Device;
    public StatusGroup Status;
    public SpanGroup Span;
    public PathGroup Paths;
    public RenderingGroup Rendering;
    public SmoothingGroup Smoothing;
    public NoticeGroup Notice;
    public DownloadGroup Download;
    public FirmwareGroup Firmware;

    public struct DeviceGroup
    {
        public DisplayOptions Display;
        public bool Enabled;
        public bool Visible;
    }

    public struct DisplayOptions
    {
        public int Counter;
        public bool IncludeDevice;
        public bool IncludeTag;
        public bool IncludeDate;
        public bool IncludeTime;
        public bool IncludeCustomText;
        public bool IncludeCounter;
        public string CustomText;
    }

    public struct StatusGroup
    {
        public ChartLegend Legend;
        public bool CorrectErrors;
        public bool ShowStatus;
    }

    public struct SpanGroup
    {
        public int Start;
        public int End;
    }

    public struct PathGroup
    {
        public string LastDirectory;
        public string ReportDirectory;
    }

    public struct RenderingGroup
    {
        public bool UseFilter;
    }

    public struct SmoothingGroup
    {
        public bool Enabled;
    }

    public struct NoticeGroup
    {
        public int ShownLevel;
        public int ShownId;
    }

    public struct DownloadGroup
    {
        public string LastDirectory;
        public bool RouteCheck;
        public bool Smoothing;
    }

    public struct FirmwareGroup
    {
        public string LastDirectory;
    }
}

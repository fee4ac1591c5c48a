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
    public NoticeGroup bjr;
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
        public int Count;
        public bool Option1;
        public bool Option2;
        public bool Option3;
        public bool Option4;
        public bool Option5;
        public bool Option6;
        public string Caption;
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
        public int wc;
        public int wd;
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

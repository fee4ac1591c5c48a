using System.Collections.Generic;
using System.IO.Ports;

internal sealed partial class SerialController : ControllerBase
{
    public SlotTable[] Channels2;
    public bool[] Selected;
    public int Status = -1;
    public string Notes = string.Empty;
    public List<string> Tags2;
    public int Capacity;
    public SlotTable Primary2;
    public bool IsRunning2;
    public bool IsOpen = true;
    private string pendingLine;
    private ResetCommand resetCommand = new ResetCommand();
    private DeviceInfoResponse deviceInfoResponse = new DeviceInfoResponse();
    private ThresholdCommand thresholdCommand = new ThresholdCommand();
    private ProbeResponse probeResponse = new ProbeResponse();
    private ClearBufferCommand clearBufferCommand = new ClearBufferCommand();
    private LapTableResponse lapTableResponse = new LapTableResponse();
    private NameCommand nameCommand = new NameCommand();
    private ModelResponse modelResponse = new ModelResponse();
    private IdentityCommand identityCommand = new IdentityCommand();
    private IdentityResponse identityResponse = new IdentityResponse();
    private DataBlockCommand dataBlockCommand = new DataBlockCommand();
    private StatusResponse statusResponse = new StatusResponse();
    private ConfigCommand configCommand = new ConfigCommand();
    private NotificationResponse notificationResponse = new NotificationResponse();
    private FirmwareUploadCommand firmwareUploadCommand = new FirmwareUploadCommand();
    private FirmwareResponse firmwareResponse = new FirmwareResponse();
    private NestedFrameCommand nestedFrameCommand = new NestedFrameCommand();
    private CounterResponse counterResponse = new CounterResponse();
    private ModeCommand modeCommand = new ModeCommand();
    private ModeResponse modeResponse = new ModeResponse();
    public byte[] Header = new byte[0];
    public byte[] Footer = new byte[0];
    private FrameCodec frameCodec = new FrameCodec();
    /// <summary>
    /// Sets up the port as 500000 baud, 8 data bits, no parity, one stop bit; the device must use
    /// the same framing.
    /// </summary>
    public SerialController()
    {
        Config = new EventDispatcher();
        Config.StatusEnabled = true;
        Port = new SerialPort(StringTable.Get(-23640012), 500000, Parity.None, 8, StopBits.One);
        // 4 MiB receive buffer. At 500000 baud (about 50,000 bytes/s with start and stop bits) it
        // holds roughly 84 s of unread data. SerialPort accepts this only before the port is
        // opened.
        Port.ReadBufferSize = 4194304;
        Mode = DeviceKind.Serial;
        Address = string.Empty;
        Label = string.Empty;
        Description = string.Empty;
        // Runs after the identity strings are set to empty, so they are non-null when it runs.
        InitializeState();
        Selected = new bool[15];
        for (int index = 0; index < Selected.Length; index++)
        {
            Selected[index] = false;
        }
        Tags2 = new List<string>();
        // Fifteen slots, matching Selected; each slot gets its own SlotTable and is never null.
        Channels = new SlotTable[15];
        for (int slot = 0; slot < Channels.Length; slot++)
        {
            Channels[slot] = new SlotTable();
        }
    }
}

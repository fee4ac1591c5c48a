/// <summary>
/// The controller of the Legacy and Simple loggers, and the one every port is probed with first.
/// </summary>
internal sealed class SerialDeviceController : ControllerBase
{
    public SerialDeviceController()
    {
        Config = new EventDispatcher();
        Config.StatusEnabled = true;
        Mode = DeviceKind.Serial;
        Version = string.Empty;
        Address = string.Empty;
        Label = string.Empty;
        Description = string.Empty;
        InitializeState();
        Channels = new SlotTable[15];
        for (int slot = 0; slot < Channels.Length; slot++)
        {
            Channels[slot] = new SlotTable();
        }
    }
}

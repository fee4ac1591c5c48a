/// <summary>
/// The kind of logger found on a port; Serial is a port not probed yet.
/// </summary>
public enum DeviceKind
{
    Serial,
    Legacy,
    Simple,
    Standard,
    Bootloader
}

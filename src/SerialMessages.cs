// The messages SerialController exchanges with a Standard logger, in command/response pairs.

internal sealed class ResetCommand : Packet
{
}

/// <summary>
/// Like every class in this file, it is sealed and adds no members, so all it holds and does comes
/// from Packet.
/// </summary>
internal sealed class DeviceInfoResponse : Packet
{
}

internal sealed class ThresholdCommand : Packet
{
}

internal sealed class ProbeResponse : Packet
{
}

internal sealed class ClearBufferCommand : Packet
{
}

internal sealed class LapTableResponse : Packet
{
}

internal sealed class NameCommand : Packet
{
}

internal sealed class ModelResponse : Packet
{
}

internal sealed class IdentityCommand : Packet
{
}

internal sealed class IdentityResponse : Packet
{
}

/// <summary>
/// Being sealed, none of these can be extended, so a new message type must derive from Packet
/// itself.
/// </summary>
internal sealed class DataBlockCommand : Packet
{
}

internal sealed class StatusResponse : Packet
{
}

internal sealed class ConfigCommand : Packet
{
}

internal sealed class NotificationResponse : Packet
{
}

internal sealed class FirmwareUploadCommand : Packet
{
}

internal sealed class FirmwareResponse : Packet
{
}

internal sealed class NestedFrameCommand : Packet
{
}

internal sealed class CounterResponse : Packet
{
}

internal sealed class ModeCommand : Packet
{
}

/// <summary>
/// As with the rest, only the type differs from Packet, so code that tells these messages apart has
/// to test the type.
/// </summary>
internal sealed class ModeResponse : Packet
{
}

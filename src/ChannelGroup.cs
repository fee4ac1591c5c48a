/// <summary>
/// The state of a controller's command: SendCommand answers Accepted or Failed, GetStatus answers
/// Busy while it runs, then Done or Failed.
/// </summary>
public enum ChannelGroup
{
    Done,
    Accepted,
    Busy,
    Failed
}

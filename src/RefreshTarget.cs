/// <summary>
/// Four targets numbered 0 to 3, with Map first as the default.
/// </summary>
internal enum RefreshTarget
{
    Map,
    Timing,
    Markers,
    Tick
}

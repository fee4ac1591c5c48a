/// <summary>
/// A single value, Timer, which is 0 and therefore the default.
/// </summary>
internal enum TickSource
{
    Timer
}

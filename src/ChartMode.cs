/// <summary>
/// Three chart modes: Normal is 0 and the default, then Markers and Shift.
/// </summary>
public enum ChartMode
{
    Normal,
    Markers,
    Shift
}

/// <summary>
/// Stretch is an alias of Top, so the two compare equal as 1.
/// </summary>
public enum ImagePosition
{
    AfterHeader,
    Top,
    Stretch = Top
}

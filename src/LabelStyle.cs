/// <summary>
/// Compact is 0 and therefore the default; Extended is 1.
/// </summary>
public enum LabelStyle
{
    Compact,
    Extended
}

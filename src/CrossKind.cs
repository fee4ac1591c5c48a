/// <summary>
/// Four outcomes numbered 0 to 3, with None as the default value.
/// </summary>
public enum CrossKind
{
    None,
    Crossed,
    Touching,
    Missed
}

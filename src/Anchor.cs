/// <summary>
/// Two corners: TopLeft is 0 and the default, and BottomRight is 1.
/// </summary>
internal enum Anchor
{
    TopLeft,
    BottomRight
}

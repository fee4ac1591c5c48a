/// <summary>
/// Three positions, Inside, Edge and Outside, numbered 0 to 2 in order.
/// </summary>
internal enum Location
{
    Inside,
    Edge,
    Outside
}

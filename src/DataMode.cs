/// <summary>
/// Declares no members, so its default value 0 has no name.
/// </summary>
internal enum DataMode
{
}

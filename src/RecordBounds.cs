/// <summary>
/// A struct with no fields, so every value of it holds nothing.
/// </summary>
public struct RecordBounds
{
}

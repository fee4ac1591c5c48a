using System.Collections.Generic;

/// <summary>
/// Segments starts null and must be assigned before use; Title takes its default from the string
/// table.
/// </summary>
internal sealed class SegmentList
{
    public List<Frame> Segments;

    public string Title = StringTable.Get(-23640001);
}

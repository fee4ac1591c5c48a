using System.Collections.Generic;

internal sealed class FrameBuffer
{
    public List<Frame> Items = new List<Frame>(8);

    public string Label = StringTable.Get(-23640001);

    private byte startMarker = 196;

    private byte endMarker = 254;

    /// <summary>
    /// A ushort, so a stored length can reach at most 65535.
    /// </summary>
    private ushort length;

    private uint firstStamp;

    private uint secondStamp;

    private ushort checksum;
}

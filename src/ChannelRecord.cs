using System;
using System.Collections.Generic;

internal sealed class ChannelRecord : ICloneable
{
    public int SessionId;
    public int Offset;
    public int Version;
    public List<byte> Buffer;
    private byte headerByte = 196;
    private byte lowMarker = 16;
    private byte highMarker = 17;

    public ChannelRecord(int sessionId)
    {
        SessionId = sessionId;
        Buffer = new List<byte>(1024);
    }

    /// <summary>
    /// Shallow copy: the clone shares Buffer, so writes through either instance show in both.
    /// </summary>
    public object Clone()
    {
        return MemberwiseClone();
    }
}

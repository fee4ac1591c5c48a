using System;
using System.Collections.Generic;

internal sealed class ChannelRecord : ICloneable
{
    public int Index;
    public int Offset;
    public int LastFlag;
    public List<byte> Payload;
    private byte headerByte = 196;
    private byte lowMarker = 16;
    private byte highMarker = 17;

    public ChannelRecord(int sessionId)
    {
        Index = sessionId;
        Payload = new List<byte>(1024);
    }

    /// <summary>
    /// Shallow copy: the clone shares Payload, so writes through either instance show in both.
    /// </summary>
    public object Clone()
    {
        return MemberwiseClone();
    }
}

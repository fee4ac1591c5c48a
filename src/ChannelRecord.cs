using System;
using System.Collections.Generic;

internal sealed class ChannelRecord : ICloneable
{
    public int ux;
    public int uy;
    public int uz;
    public List<byte> va;
    private byte headerByte = 196;
    private byte lowMarker = 16;
    private byte highMarker = 17;

    public ChannelRecord(int sessionId)
    {
        ux = sessionId;
        va = new List<byte>(1024);
    }

    /// <summary>
    /// Shallow copy: the clone shares va, so writes through either instance show in both.
    /// </summary>
    public object Clone()
    {
        return MemberwiseClone();
    }
}

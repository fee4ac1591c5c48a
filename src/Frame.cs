/*
 * Byte id and channel with a payload list; Clone is shallow, so clones share Payload.
 */
using System;
using System.Collections.Generic;

public sealed class Frame : ICloneable
{
    public byte Id;
    public byte Channel;
    public List<byte> Payload = new List<byte>(8192);

    public Frame()
    {
    }

    public object Clone()
    {
        return MemberwiseClone();
    }
}

using System;
using System.Collections.Generic;

public sealed class Frame : ICloneable
{
    public byte us;
    public byte uu;
    public List<byte> ut = new List<byte>(8192);

    public Frame()
    {
    }

    /// <summary>
    /// Shallow copy: the clone shares ut with the original.
    /// </summary>
    public object Clone()
    {
        return MemberwiseClone();
    }
}

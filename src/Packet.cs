/*
 * Holds a kind byte, a text and a payload; Clone shares the Payload list with the copy.
 */
using System;
using System.Collections.Generic;

public class Packet : ICloneable
{
    public byte Kind;

    public string Text;

    public List<byte> Payload = new List<byte>(0);

    public object Clone()
    {
        return MemberwiseClone();
    }
}

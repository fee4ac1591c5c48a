/*
 * Builds short byte arrays that begin with a zero byte. Each call makes a new array, stores it in
 * buffer and returns it, so later calls do not change arrays returned earlier.
 */
using System;
using System.Collections.Generic;

internal sealed class PacketBuilder
{
    private int sequence = -1;
    public byte[] buffer = new byte[3];

    public PacketBuilder()
    {
    }

    /// <summary>
    /// Clamps value to 0–254. Zero gives four bytes (0, 0x30, 0, 0), and 300 becomes 254, giving 0,
    /// 0x30, 254.
    /// </summary>
    public byte[] BuildFrameBytes(int value)
    {
        int clamped = value;
        if (clamped < 0)
        {
            clamped = 0;
        }
        if (clamped > 254)
        {
            clamped = 254;
        }
        if (clamped == 0)
        {
            this.buffer = new byte[] { 0, 0x30, 0, 0 };
        }
        else
        {
            this.buffer = new byte[] { 0, 0x30, (byte)clamped };
        }
        return this.buffer;
    }

    /// <summary>
    /// Each zero data byte is followed by an extra zero, so 256 gives 0, 50, 0, 0, 1 and 0 gives
    /// six bytes.
    /// </summary>
    public byte[] BuildPacket(int value)
    {
        List<byte> list = new List<byte>(5);
        list.Add(0);
        list.Add(50); //2
        byte low = (byte)(value & 0xff);
        byte high = (byte)(value >> 8);
        list.Add(low);
        if (low == 0)
        {
            list.Add(0);
        }
        list.Add(high);
        if (high == 0)
        {
            list.Add(0);
        }
        this.buffer = new byte[list.Count];
        list.CopyTo(this.buffer);

        return this.buffer;
    }

}

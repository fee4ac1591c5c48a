/*
 * Wraps a payload in a frame and unwraps it one byte at a time. Encode writes FrameStart, the id,
 * the data with each FrameStart byte doubled, a 16-bit sum of id and data low byte first, and
 * FrameStart then FrameEnd. DecodeByte reverses this into CurrentFrame, reading FrameStart as an
 * escape for the next byte; DecodeBytes resets and feeds a list through it.
 */
using System;
using System.Collections.Generic;

#region Public Classes
#region Frame Codec Class
  public sealed class FrameCodec
  {
    /// <summary>
    /// Each FrameCodec keeps its own decoder state, so several streams decode apart.
    /// </summary>
    private int bState = 0;
    private ushort uControlSum;
    private ushort uRxCheckSum;
    private byte frameId;

    public byte FrameStart = 0xC4;
    public byte FrameEnd = 0x11;
    public Frame CurrentFrame = new Frame();

    public FrameCodec()
    {
    }

    public byte[] Encode(byte id, List<byte> data)
    {
      byte[] bytes = new byte[data.Count];
      data.CopyTo(bytes);
      return Encode(id, bytes);
    }

    /// <summary>
    /// Example: id 0x05 with data C4 01 sums to 202, giving C4 05 C4 C4 01 CA 00 C4 11; the ushort
    /// sum wraps at 65536.
    /// </summary>
    public byte[] Encode(byte id, byte[] data)
    {
      List<byte> output = new List<byte>(data.Length + 8);
      output.Add(FrameStart);
      output.Add(id);
      ushort checkSum = id;
      for (int i = 0; i < data.Length; i++)
      {
        output.Add(data[i]);
        checkSum += data[i];
        if (data[i] == FrameStart)
          output.Add(FrameStart);
      }
      byte sumByte = (byte)checkSum;
      output.Add(sumByte);
      if (sumByte == FrameStart)
        output.Add(FrameStart);
      sumByte = (byte)(checkSum >> 8);
      output.Add(sumByte);
      if (sumByte == FrameStart)
        output.Add(FrameStart);
      output.Add(FrameStart);
      output.Add(FrameEnd);
      byte[] result = new byte[output.Count];
      output.CopyTo(result);
      return result;
    }

    public byte[] EncodeFrame(Frame frame)
    {
      return Encode(frame.Id, frame.Payload);
    }

    public void Reset()
    {
      CurrentFrame.Id = 0;
      CurrentFrame.Payload.Clear();
      CurrentFrame.Channel = 0;
      bState = 0;
    }

    /// <summary>
    /// Returns the frame id when a frame closes with a matching sum, else 0.
    /// </summary>
    public byte DecodeByte(byte value)
    {
      switch (bState)
      {
        case 0:
          if (value == FrameStart)
          {
            bState = 1;
            return 0;
          }
          else if (frameId != 0x00)
          {
            // Bytes seen before any frame id are dropped, and a frame whose id is zero never
            // collects payload.
            CurrentFrame.Payload.Add(value);
            uRxCheckSum += value;
          }
          break;
        // After FrameStart, a second FrameStart is one data byte, FrameEnd closes the frame, and
        // any other byte starts a new frame with itself as id and sum seed.
        case 1:
          bState = 0;
          if (value == FrameStart)
          {
            CurrentFrame.Payload.Add(value);
            uRxCheckSum += value;
            return 0;
          }
          else if (value == FrameEnd)
          {
            if (CurrentFrame.Payload.Count < 2)
            {
              frameId = 0;
              return 0;
            }

            // The last two payload bytes are the received sum, low byte first; they were added to
            // the running sum as well, so they are taken back out before comparing.
            uControlSum = CurrentFrame.Payload[CurrentFrame.Payload.Count - 1];
            uControlSum <<= 8;
            uControlSum += CurrentFrame.Payload[CurrentFrame.Payload.Count - 2];
            uRxCheckSum -= CurrentFrame.Payload[CurrentFrame.Payload.Count - 1];
            uRxCheckSum -= CurrentFrame.Payload[CurrentFrame.Payload.Count - 2];

            if (uRxCheckSum != uControlSum)
            {
              frameId = 0;
              return 0;
            }

            CurrentFrame.Payload.RemoveAt(CurrentFrame.Payload.Count - 1);
            CurrentFrame.Payload.RemoveAt(CurrentFrame.Payload.Count - 1);

            CurrentFrame.Id = frameId;
            return CurrentFrame.Id;
          }
          else
          {
            CurrentFrame.Id = 0;
            frameId = value;
            CurrentFrame.Payload.Clear();
            uRxCheckSum = value;
          }
          break;
      }
      return 0;
    }

    /// <summary>
    /// Resets first so bytes left from an earlier call can't join this frame, and returns at the
    /// first complete frame without reading later bytes.
    /// </summary>
    public byte DecodeBytes(List<byte> bytes)
    {
      byte returnByte = 0;
      this.Reset();
      for (int i = 0; i < bytes.Count; i++)
      {
        returnByte = DecodeByte(bytes[i]);
        if (returnByte != 0 && returnByte != FrameStart)
        {
          return returnByte;
        }
      }
      return 0;
    }
  }
#endregion
#endregion

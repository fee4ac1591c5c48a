using System;
using System.Collections.Generic;

#region Public Classes

#region Stream Parser Class
  /// <summary>
  /// Scans RawBytes for C4 10 ... C4 11 blocks, checks their sums and stores each payload in
  /// Channels under the little-endian index in bytes 2 and 3.
  /// </summary>
  internal sealed class StreamParser
  {
    public List<ChannelRecord> Channels;
    public int ValidCount;
    public int HeaderCount;
    public int TotalBlocks;
    public int NextChannel;
    public List<byte> RawBytes = new List<byte>(1024 * 1024 * 4);
    public int ActiveChannel = -1;
    public StreamParser()
    {
      Reset();
    }

    public int ParseRecords()
    {
      ChannelRecord wfm = new ChannelRecord(-1);
      int Wst = 0;
      byte wfmM = 0xc4;
      byte wfmMC = 0x10;
      byte wfmEnd = 0x11;

      ValidCount = 0;
      HeaderCount = 0;
      // Only a count that assumes 1030-byte blocks; parsing does not depend on it.
      TotalBlocks = RawBytes.Count / 1030;

      ushort calcControlSum = 0;
      ushort streamControlSum = 0;
      for (int i = 0; i < RawBytes.Count; i++)
      {
        byte b = RawBytes[i];
        switch (Wst)
        {
          case 0:
            if (b == wfmM)
              Wst = 1;
            break;
          case 1:
            if (b == wfmMC)
            {
              HeaderCount++;
              wfm.va.Clear();
              // The 0x10 stays as va[0] and is part of the sum.
              wfm.va.Add(wfmMC);
              calcControlSum = wfmMC;
              Wst = 20;
            }
            else
              Wst = 0;
            break;
          case 20:
            if (b == wfmM)
            {
              Wst = 21;
            }
            else
            {
              wfm.va.Add(b);
              calcControlSum += b;
            }
            break;
          case 21:
            // C4 10 inside a block drops it, and that 0x10 does not start a new one. C4 followed
            // by any other byte except 0x11 drops the C4, so C4 C4 yields one C4.
            if (b == wfmMC)
            {
              wfm.va.Clear();
              Wst = 0;
            }
            else if (b == wfmEnd)
            {
              // Seven bytes minimum: 0x10, uy, two index bytes, uz and two sum bytes.
              if (wfm.va.Count < 7)
              {
                Wst = 0;
                break;
              }

              streamControlSum = 0;
              streamControlSum = wfm.va[wfm.va.Count - 1];
              streamControlSum <<= 8;
              streamControlSum += wfm.va[wfm.va.Count - 2];
              calcControlSum -= wfm.va[wfm.va.Count - 1];
              calcControlSum -= wfm.va[wfm.va.Count - 2];

              if (calcControlSum != streamControlSum)
              {
                Wst = 0;
                break;
              }

              wfm.uy = wfm.va[1];
              wfm.ux = wfm.va[3];
              wfm.ux <<= 8;
              wfm.ux += wfm.va[2];

              wfm.uz = wfm.va[wfm.va.Count - 3];
              
              if(wfm.uz>0)
                ActiveChannel = wfm.ux;

              // The trailing three and leading four bytes are removed so va holds only the
              // payload.
              wfm.va.RemoveRange(wfm.va.Count - 3, 3);

              wfm.va.RemoveRange(0, 4);

              // A block with a good sum but an index out of range is neither stored nor counted.
              if (wfm.ux >= 0 && wfm.ux < Channels.Count)
              {
                Channels[wfm.ux].uz = wfm.uz;
                // Copied because wfm is reused for the next block.
                Channels[wfm.ux].va = new List<byte>(wfm.va.Count);
                Channels[wfm.ux].va.AddRange(wfm.va);
                Channels[wfm.ux].uy = wfm.uy;
                Channels[wfm.ux].ux = wfm.ux;
                ValidCount++;
              }

              Wst = 0;
            }
            else
            {
              wfm.va.Add(b);
              calcControlSum += b;
              Wst = 20;
            }
            break;
          default:
            Wst = 0;
            break;
        }
      }
      NextChannel = 0;
      // Stops at the first i whose slot ux differs from i, or after the last of the 4096 slots.
      while (NextChannel < Channels.Count && NextChannel == Channels[NextChannel].ux)
        NextChannel++;

      return ValidCount;
    }

    public void Reset()
    {
      ActiveChannel    = 9999;
      NextChannel = -1;
      RawBytes.Clear();
      Channels = new List<ChannelRecord>(1024 * 4);
      for (int i = 0; i < 1024 * 4; i++)
      {
        ChannelRecord w = new ChannelRecord(-1);
        Channels.Add(w);
      }
    }
  }
  #endregion
#endregion

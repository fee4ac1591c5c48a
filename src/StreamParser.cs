/*
 * The caller fills RawBytes, then ParseRecords walks it once with a small state machine and fills
 * fixed slots in Blocks. Reset clears RawBytes and rebuilds 4096 slots made with
 * ChannelRecord(-1), so slots filled by one parse stay until Reset runs again. ParseRecords also
 * counts headers and accepted blocks, sets LastBlock from a block with a nonzero LastFlag, and
 * counts how many slots from 0 onward hold their own index.
 */
using System;
using System.Collections.Generic;

#region Public Classes

#region Stream Parser Class
  /// <summary>
  /// Scans RawBytes for C4 10 ... C4 11 blocks, checks their sums and stores each payload in
  /// Blocks under the little-endian index in bytes 2 and 3.
  /// </summary>
  internal sealed class StreamParser
  {
    public List<ChannelRecord> Blocks;
    public int ValidCount;
    public int HeaderCount;
    public int TotalBlocks;
    public int ContiguousBlocks;
    public List<byte> RawBytes = new List<byte>(1024 * 1024 * 4);
    /// <summary>
    /// The constructor's Reset overwrites this -1 with 9999, and ParseRecords changes it only when
    /// a block carries a nonzero LastFlag.
    /// </summary>
    public int LastBlock = -1;
    public StreamParser()
    {
      Reset();
    }

    public int ParseRecords()
    {
      // One working record is reused for every block; accepted payloads are copied into the slots.
      ChannelRecord block = new ChannelRecord(-1);
      int state = 0;
      byte startByte = 0xc4;
      byte blockByte = 0x10;
      byte endByte = 0x11;

      ValidCount = 0;
      HeaderCount = 0;
      // Worked out from size alone: 10300 raw bytes give 10.
      TotalBlocks = RawBytes.Count / 1030;

      ushort calcControlSum = 0;
      ushort streamControlSum = 0;
      for (int i = 0; i < RawBytes.Count; i++)
      {
        byte b = RawBytes[i];
        // State 0 waits for C4, 1 expects 10 after it, 20 is inside a block, and 21 follows a C4
        // inside a block.
        switch (state)
        {
          case 0:
            if (b == startByte)
              state = 1;
            break;
          case 1:
            if (b == blockByte)
            {
              HeaderCount++;
              block.Payload.Clear();
              // The 0x10 stays as Payload[0] and is part of the sum.
              block.Payload.Add(blockByte);
              calcControlSum = blockByte;
              state = 20;
            }
            else
              state = 0;
            break;
          case 20:
            if (b == startByte)
            {
              state = 21;
            }
            else
            {
              block.Payload.Add(b);
              calcControlSum += b;
            }
            break;
          // C4 10 inside a block drops the partial block and waits for the next C4; C4 followed by
          // any byte other than 10 or 11 keeps only the second byte, so C4 C4 gives one literal
          // C4.
          case 21:
            if (b == blockByte)
            {
              block.Payload.Clear();
              state = 0;
            }
            else if (b == endByte)
            {
              // Seven bytes minimum: 0x10, Offset, two index bytes, LastFlag and two sum bytes.
              if (block.Payload.Count < 7)
              {
                state = 0;
                break;
              }

              // The last two bytes are the sum, low byte first, and are taken back out of the
              // running sum, which began with 0x10; the ushort wraps at 65536.
              streamControlSum = 0;
              streamControlSum = block.Payload[block.Payload.Count - 1];
              streamControlSum <<= 8;
              streamControlSum += block.Payload[block.Payload.Count - 2];
              calcControlSum -= block.Payload[block.Payload.Count - 1];
              calcControlSum -= block.Payload[block.Payload.Count - 2];

              if (calcControlSum != streamControlSum)
              {
                state = 0;
                break;
              }

              // Example: bytes 2 and 3 of 05 01 give index 0x0105, which is 261.
              block.Offset = block.Payload[1];
              block.Index = block.Payload[3];
              block.Index <<= 8;
              block.Index += block.Payload[2];

              block.LastFlag = block.Payload[block.Payload.Count - 3];
              
              if(block.LastFlag>0)
                LastBlock = block.Index;

              // The trailing three and leading four bytes are removed so Payload holds only the
              // payload.
              block.Payload.RemoveRange(block.Payload.Count - 3, 3);

              block.Payload.RemoveRange(0, 4);

              // Indexes outside the 4096 slots are dropped and not counted in ValidCount; a
              // repeated index overwrites the earlier copy.
              if (block.Index >= 0 && block.Index < Blocks.Count)
              {
                Blocks[block.Index].LastFlag = block.LastFlag;
                Blocks[block.Index].Payload = new List<byte>(block.Payload.Count);
                Blocks[block.Index].Payload.AddRange(block.Payload);
                Blocks[block.Index].Offset = block.Offset;
                Blocks[block.Index].Index = block.Index;
                ValidCount++;
              }

              state = 0;
            }
            else
            {
              block.Payload.Add(b);
              calcControlSum += b;
              state = 20;
            }
            break;
          default:
            state = 0;
            break;
        }
      }
      ContiguousBlocks = 0;
      // Stops at the first i whose slot Index differs from i, or after the last of the 4096 slots.
      while (ContiguousBlocks < Blocks.Count && ContiguousBlocks == Blocks[ContiguousBlocks].Index)
        ContiguousBlocks++;

      return ValidCount;
    }

    public void Reset()
    {
      LastBlock    = 9999;
      ContiguousBlocks = -1;
      RawBytes.Clear();
      // New slots replace any parsed data, and RawBytes keeps its capacity after Clear.
      Blocks = new List<ChannelRecord>(1024 * 4);
      for (int i = 0; i < 1024 * 4; i++)
      {
        ChannelRecord w = new ChannelRecord(-1);
        Blocks.Add(w);
      }
    }
  }
  #endregion
#endregion

/*
 * Reads a whole file and splits it into message, label and checksum blocks marked by two-byte
 * codes that begin with 0x3C. After 0x3C, 0x10, 0x13, 0x14 or 0x15 opens a message, label,
 * checksum or skipped block, 0x11 closes it, 0x12 also ends a checksum check, and a second 0x3C is
 * one literal 0x3C; other bytes are data. Messages collects message blocks, Label keeps the last
 * label, and ParseFile returns whether the stored sum matched.
 */
using System;
using System.Collections.Generic;

#region Public Classes

#region Record File Parser Class

  internal sealed class RecordFileParser
  {
    public List<List<Byte>> Messages;
    public bool ChecksumValid;
    public string Header = String.Empty;
    public string Label = String.Empty;

    public RecordFileParser()
    {
    }

    public bool ParseFile(string fileName)
    {

      byte[] fileBytes;
      System.IO.FileStream fs;
      System.IO.BinaryReader br;
      try
      {
        // The file is opened with ReadWrite sharing, so it can be read while others have it open;
        // any failure to open or read returns false before Messages is replaced.
        fs = new System.IO.FileStream(fileName, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite);
        br = new System.IO.BinaryReader(fs);
        fileBytes = new byte[fs.Length];
        fs.Read(fileBytes, 0, fileBytes.Length);
      }
      catch
      {
        return false;
      }
      br.Close();
      fs.Close();

      ushort checkSum = 0;
      bool checkSumEnabled = true;

      Messages = new List<List<Byte>>(600);
      // A parser used again starts without the previous file's result.
      ChecksumValid = false;

      ParseState state = ParseState.None;
      ParseState newState;

      List<Byte> byteGroup = new List<byte>(128);

      bool metaPattern = false;

      for (int i = 0; i < fileBytes.Length; i++)
      {
        newState = ParseState.Data;
        // The running 16-bit sum covers every byte up to and including the 0x14 code, which turns
        // it off only after being added.
        if (checkSumEnabled)
          checkSum += fileBytes[i];
        // A 0x3C byte is held as the first half of a code, and an unknown second byte gives None
        // and is ignored. Example: 3C 10 01 3C 3C 02 3C 11 adds the message 01 3C 02.
        if (metaPattern)
        {
          switch (fileBytes[i])
          {
            case 0x3C:
              newState = ParseState.Data;
              break;
            case 0x11:
              newState = ParseState.End;
              break;
            case 0x10:
              newState = ParseState.Message;
              break;
            case 0x12:
              newState = ParseState.Marker;
              break;
            case 0x13:
              newState = ParseState.Label;
              break;
            case 0x14:
              newState = ParseState.Checksum;
              checkSumEnabled = false;
              break;
            case 0x15:
              newState = ParseState.Skip;
              break;
            default:
              newState = ParseState.None;
              break;
          }
          metaPattern = false;
        }
        else if (fileBytes[i] == 0x3C)
        {
          metaPattern = true;
          newState = ParseState.None;
        }

        if (newState != ParseState.None)
        {
          switch (state)
          {
            // Outside a block only opening codes count; data and end codes are dropped, and an
            // opening code met inside a block is ignored.
            case ParseState.None:
              switch (newState)
              {
                case ParseState.Message:
                case ParseState.Label:
                case ParseState.Checksum:
                case ParseState.Skip:
                  state = newState;
                  byteGroup = new List<byte>(70);
                  break;
              }
              break;
            case ParseState.Label:
              switch (newState)
              {
                case ParseState.Data:
                  byteGroup.Add(fileBytes[i]);
                  break;
                case ParseState.End:
                  state = ParseState.None;
                  Label = String.Empty;
                  // Each byte becomes the char with the same code, and a later label block
                  // replaces an earlier one.
                  for (int j = 0; j < byteGroup.Count; j++)
                    Label += Convert.ToChar(byteGroup[j]);
                  break;
              }
              break;
            case ParseState.Message:
              switch (newState)
              {
                case ParseState.Data:
                  byteGroup.Add(fileBytes[i]);
                  break;
                case ParseState.End:
                  // The finished list goes into Messages and a new one is started, so entries
                  // don't share storage.
                  Messages.Add(byteGroup);
                  byteGroup = new List<byte>(70);
                  state = ParseState.None;
                  break;
              }
              break;
            case ParseState.Checksum:
              switch (newState)
              {
                case ParseState.Data:
                  byteGroup.Add(fileBytes[i]);
                  break;
                case ParseState.End:
                case ParseState.Marker:
                  ChecksumValid = false;
                  // Any length other than two leaves the result false; the two bytes are low
                  // first, so 34 12 reads as 0x1234.
                  if (byteGroup.Count == 2)
                  {
                    ushort storedSum = byteGroup[1];
                    storedSum <<= 8;
                    storedSum += byteGroup[0];
                    if (checkSum == storedSum)
                      ChecksumValid = true;
                  }
                  break;
              }
              break;
            case ParseState.Skip:
              if (newState == ParseState.End)
              {
                byteGroup = new List<byte>(70);
                state = ParseState.None;
              }

              break;
          }
        }

      }

      // A file with no checksum block returns false even when messages were read.
      return ChecksumValid;

    }

    enum ParseState
    {
      None,
      Data,
      End,
      Message,
      Marker,
      Label,
      Checksum,
      Skip,
  }
  }
#endregion

#endregion

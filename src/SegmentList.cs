using System.Collections.Generic;
using System.IO;

/// <summary>
/// Segments starts null and must be assigned before use; Title takes its default from the string
/// table. LoadFile reads a firmware file: two stamps (LE32 each), then one record a segment until
/// the end: startMarker, id, length (LE16), length data bytes, checksum (LE16, the sum of id,
/// length bytes and data), endMarker. Each record becomes a Frame with that id and data.
/// </summary>
internal sealed class SegmentList
{
    public List<Frame> Segments;

    public string Title = StringTable.Get(-23640001);

    private byte startMarker = 196;

    private byte endMarker = 254;

    /// <summary>
    /// A ushort, so a stored length can reach at most 65535.
    /// </summary>
    private ushort length;

    private uint firstStamp;

    private uint secondStamp;

    private ushort checksum;

    public bool LoadFile(string path)
    {
        List<Frame> segments = new List<Frame>(8);
        try
        {
            using (BinaryReader reader = new BinaryReader(File.OpenRead(path)))
            {
                firstStamp = reader.ReadUInt32();
                secondStamp = reader.ReadUInt32();
                while (reader.BaseStream.Position < reader.BaseStream.Length)
                {
                    if (reader.ReadByte() != startMarker)
                        return false;
                    Frame frame = new Frame();
                    frame.Id = reader.ReadByte();
                    length = reader.ReadUInt16();
                    frame.Payload.AddRange(reader.ReadBytes(length));
                    ushort sum = (ushort)(frame.Id + (length & 0xFF) + (length >> 8));
                    foreach (byte value in frame.Payload)
                        sum += value;
                    checksum = reader.ReadUInt16();
                    if (frame.Payload.Count != length || checksum != sum || reader.ReadByte() != endMarker)
                        return false;
                    segments.Add(frame);
                }
            }
        }
        catch (IOException)
        {
            return false;
        }
        if (segments.Count == 0)
            return false;
        Segments = segments;
        return true;
    }
}

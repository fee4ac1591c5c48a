using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;

// ReSharper disable once CheckNamespace
internal sealed class SlotTable
{
    public int Year;
    public int Day;
    public int Hour;
    public int Minute;
    public int SlotCount;
    public TrackMarker[] Slots;
    public bool IsLoaded;
    public int Status;
    public bool HasNoFirstSlot;
    public bool IsDirty;
    public byte[] ValidityTable;
    public byte[] RecordBytes;
    public string Name = "Receiver";
    public int Channel = 1;
    public int Version = 1;

    private CultureInfo culture = new CultureInfo("en-us");
    
    public SlotTable()
    {
        IsLoaded = false;
        Slots = new TrackMarker[8];
        for (var i = 0; i < Slots.Length; i++)
        {
            Slots[i] = new TrackMarker();
            Slots[i].IsLocked = false;
        }

        UpdateSlotLabels();

        for (var j = 0; j < Slots.Length; j++)
        {
            ValidityTable = new byte[256];
        }

        for (var j = 0; j < ValidityTable.Length; j++)
        {
            ValidityTable[j] = 1;
        }
    }
    
    public string FormatHeader()
    {
        return string.Format("{0}-{1}-{2} {3}:{4}:{5}", Version, Channel, Year, Day, Hour, Minute);
    }
    
    /// <summary>
    /// Only the two references trade places, so any caller holding either marker still sees the
    /// same object after the swap.
    /// </summary>
    public void SwapSlots(int i, int j)
    {
        var marker = new TrackMarker();
        marker = Slots[j];
        Slots[j] = Slots[i];
        Slots[i] = marker;
    }

    /// <summary>
    /// Writes the low 16 bits little-endian at offset j. Convert.ToInt16 throws OverflowException
    /// outside -32768..32767, so offsets must fit that range.
    /// </summary>
    private void WriteInt16(int i, int j)
    {
        var num = Convert.ToInt16(i);
        RecordBytes[j] = (byte)num;
        num >>= 8;
        RecordBytes[j + 1] = (byte)num;
    }
    
    /// <summary>
    /// Writes i little-endian at offset j. When k is set, the top bit of the last byte is forced
    /// on. i must stay below 2^31 so that bit is free for the flag.
    /// </summary>
    private void WriteInt32(int i, int j, bool k)
    {
        var num = i & 255;
        RecordBytes[j] = (byte)num;
        num = i >> 8;
        RecordBytes[j + 1] = (byte)num;
        num = i >> 16;
        RecordBytes[j + 2] = (byte)num;
        num = i >> 24;
        RecordBytes[j + 3] = (byte)num;
        if (k)
        {
            RecordBytes[j + 3] |= 128;
        }
    }
    
    /// <summary>
    /// Keeps the whole part and scales the fraction by 0.599999 before multiplying by one million.
    /// For example, 12.5 gives 12 + 0.2999995, which becomes 12299999. Callers pass non-negative
    /// values; the sign travels separately as a flag bit.
    /// </summary>
    private int EncodeCoordinate(double num)
    {
        var v = 0.599999;
        var num2 = (int)num;
        var num3 = num - num2;
        num3 *= v;
        var num4 = num2 + num3;
        num4 *= 1E+06;
        return (int)num4;
    }
    
    /// <summary>
    /// Returns false and leaves RecordBytes untouched when no slot is locked. Otherwise it builds a
    /// 177-byte record: a 32-byte header, eight 16-byte slots from offset 32, then padding.
    /// </summary>
    public bool BuildRecord()
    {
        var num = 0;
        int i;

        for (i = 0; i < 8; i++)
        {
            if (Slots[i].IsLocked)
            {
                num++;
            }
        }

        if (num == 0)
        {
            return false;
        }

        RecordBytes = new byte[177];
        int j;

        // The name takes 15 bytes, padded with spaces when shorter. Each character must be below
        // 256, or the conversion throws.
        for (j = 0; j < 15; j++)
        {
            RecordBytes[j] = Convert.ToByte(j < Name.Length ? Name[j] : ' ');
        }

        RecordBytes[15] = 0;
        // Each header field must be 0..255 or Convert.ToByte throws. Year is kept as an offset
        // from 2000 for this reason.
        RecordBytes[16] = Convert.ToByte(Year);
        RecordBytes[17] = Convert.ToByte(Version);
        RecordBytes[18] = Convert.ToByte(Channel);
        RecordBytes[19] = Convert.ToByte( Day);
        RecordBytes[20] = Convert.ToByte( Hour);
        RecordBytes[21] = Convert.ToByte( Minute);
        RecordBytes[22] = Convert.ToByte( num);
        for (var k = 23; k < 32; k++)
        {
            RecordBytes[k] = 255;
        }

        int l;

        // All eight slots are written whether or not they are locked.
        for (l = 0; l < 8; l++)
        {
            WriteSlot( l, l);
        }

        // Everything from the end of the first count slots is overwritten with 255. With 3 locked
        // slots, bytes 80..176 become 255, so only the first count positions survive, locked or
        // not.
        var m = 32 + num * 16;
        for (var n = m; n < 177; n++)
        {
            RecordBytes[n] = 255;
        }

        return true;
    }
    
    /// <summary>
    /// Slot layout: bytes 0-1 north offset, 2-3 east offset, 4-7 encoded X, 8-11 encoded Y, 12-15
    /// zero. i picks the marker and j picks the position.
    /// </summary>
    private void WriteSlot(int i, int j)
    {
        var num = 32 + j * 16;
        var flag = false;
        var flag2 = false;

        if (Slots[i].Position.X < 0.0)
        {
            flag = true;
        }

        if (Slots[i].Position.Y < 0.0)
        {
            flag2 = true;
        }

        var num2 = Slots[i].NorthOffset;
        var num3 = Slots[i].EastOffset;
        var num4 = Slots[i].Position.X;
        var num5 = Slots[i].Position.Y;

        // A negative X is stored as its magnitude, and the north offset is negated with it.
        // LoadFromBytes reverses both together when the flag bit is clear.
        if (flag)
        {
            num2 *= -1;
            num4 *= -1.0;
        }

        if (flag2)
        {
            num3 *= -1;
            num5 *= -1.0;
        }

        WriteInt16( num2, num);
        num += 2;
        WriteInt16(num3, num);
        num += 2;

        var num6 = num4;
        var num7 = num5;
        var num8 = EncodeCoordinate(num6);
        var num9 = EncodeCoordinate(num7);
        // The flag bit is set for a non-negative coordinate, so a clear bit means negative.
        WriteInt32(num8, num, !flag);
        num += 4;
        WriteInt32(num9, num, !flag2);
        num += 4;

        for (var k = 0; k < 4; k++)
        {
            RecordBytes[num++] = 0;
        }
    }

    
    /// <summary>
    /// Labels follow array order: the first locked slot is "Default", later ones are "Channel 1",
    /// "Channel 2" and so on, and unlocked ones are "Empty". SlotCount changes only when at least
    /// one slot is locked.
    /// </summary>
    public void UpdateSlotLabels()
    {
        var num = -1;
        for (var i = 0; i < Slots.Length; i++)
        {
            Slots[i].Label = "Empty";
            if (Slots[i].IsLocked)
            {
                num++;
                if (num == 0)
                {
                    Slots[i].Label = "Default";
                }
                else
                {
                    Slots[i].Label = "Channel " + num;
                }
            }
        }

        if (num > -1)
        {
            SlotCount = num + 1;
        }
    }
    
    /// <summary>
    /// The copy shares the Slots array, ValidityTable and RecordBytes with this instance, so
    /// changes to a slot show in both.
    /// </summary>
    public SlotTable ShallowCopy()
    {
        return (SlotTable)MemberwiseClone();
    }
    
    /// <summary>
    /// Works by position, not by lock state. The first SlotCount positions rotate right by one, so
    /// with 3 locked slots [A,B,C] becomes [C,A,B]. Every later position becomes a fresh marker.
    /// With no locked slot nothing changes.
    /// </summary>
    public void CompactSlots()
    {
        var array = new TrackMarker[8];
        for (var i = 0; i < array.Length; i++)
        {
            array[i] = new TrackMarker();
        }
        SlotCount = 0;
        for (var j = 0; j < Slots.Length; j++)
        {
            if (Slots[j].IsLocked)
            {
                SlotCount++;
            }
        }
        if (SlotCount == 0)
        {
            return;
        }
        array[0] = Slots[SlotCount - 1];
        for (var k = 1; k < SlotCount; k++)
        {
            array[k] = (TrackMarker)Slots[k - 1].Clone();
        }
        for (var l = 0; l < array.Length; l++)
        {
            Slots[l] = (TrackMarker)array[l].Clone();
        }
    }
    
    /// <summary>
    /// Needs slot 0 locked; otherwise it sets HasNoFirstSlot and returns false. The other locked
    /// slots move to the front in order and slot 0 goes last, so [A,B,_,C] becomes [B,C,A]. All
    /// positions after them become fresh markers.
    /// </summary>
    public bool PromoteFirstSlot()
    {
        HasNoFirstSlot = false;
        if (!Slots[0].IsLocked)
        {
            HasNoFirstSlot = true;
            return false;
        }
        var array = new TrackMarker[8];
        int i;
        for (i = 0; i < array.Length; i++)
        {
            array[i] = new TrackMarker();
        }
        SlotCount = 0;
        int j;
        for (j = 0; j < Slots.Length; j++)
        {
            if (Slots[j].IsLocked)
            {
                SlotCount++;
            }
        }
        if (SlotCount == 0)
        {
            return false;
        }
        array[SlotCount - 1] = Slots[0];
        var num = 0;
        for (var k = 1; k < Slots.Length; k++)
        {
            if (Slots[k].IsLocked)
            {
                array[num++] = (TrackMarker)Slots[k].Clone();
            }
        }
        for (var l = 0; l < array.Length; l++)
        {
            Slots[l] = (TrackMarker)array[l].Clone();
        }
        return true;
    }
    
    /// <summary>
    /// ValidityTable, RecordBytes, IsDirty and HasNoFirstSlot are not copied. The copy keeps the
    /// values its constructor gives.
    /// </summary>
    public SlotTable DeepCopy()
    {
        var table = new SlotTable();
        table.Year = Year;
        table.Version = Version;
        table.Channel = Channel;
        table.Day = Day;
        table.Hour = Hour;
        table.Minute = Minute;
        table.Name = Name;
        table.SlotCount = SlotCount;
        table.IsLoaded = IsLoaded;
        table.Status = Status;

        for (var i = 0; i < Slots.Length; i++)
        {
            table.Slots[i] = new TrackMarker();
            table.Slots[i] = (TrackMarker)Slots[i].Clone();
        }

        return table;
    }
    
    /// <summary>
    /// Slots that the file does not mention keep their current contents. IsLoaded is set before
    /// parsing, so it stays true even when this returns false.
    /// </summary>
    public bool LoadFromXml(string path)
    {
        IsLoaded = true;
        var xmlReader = XmlReader.Create(path);
        var num = -1;
        var num2 = 0;

        var array = new bool[4];
        try
        {
            while (xmlReader.Read())
            {
                if (xmlReader.IsStartElement())
                {
                    var depth = xmlReader.Depth;
                    if (depth == 0)
                    {
                        if (xmlReader.Name != StringTable.wp(-23634727))
                        {
                            xmlReader.Close();
                            return false;
                        }
                    }
                    else if (depth == 1)
                    {
                        string text4;
                        if ((text4 = xmlReader.Name) != null)
                        {
                            // The name-to-case tables are built once and cached in CodeTables for
                            // later loads.
                            if (CodeTables.Commands == null)
                            {
                                var commands = new Dictionary<string, int>(9);
                                commands.Add(StringTable.wp(-23634637), 0);
                                commands.Add(StringTable.wp(-23634655), 1);
                                commands.Add(StringTable.wp(-23634641), 2);
                                commands.Add(StringTable.wp(-23634659), 3);
                                commands.Add(StringTable.wp(-23634677), 4);
                                commands.Add(StringTable.wp(-23634567), 5);
                                commands.Add(StringTable.wp(-23634585), 6);
                                commands.Add(StringTable.wp(-23634603), 7);
                                commands.Add(StringTable.wp(-23634621), 8);
                                CodeTables.Commands = commands;
                            }

                            int num4;
                            if (CodeTables.Commands.TryGetValue(text4, out num4))
                            {
                                switch (num4)
                                {
                                    // Case 0 selects the header fields. Cases 1-7 select slots 1-7
                                    // and case 8 selects slot 0. Each slot selection clears the
                                    // record of which fields have been seen.
                                    case 0:
                                        num = 8;
                                        break;
                                    case 1:
                                        num = 1;
                                        array = new bool[4];
                                        break;
                                    case 2:
                                        num = 2;
                                        array = new bool[4];
                                        break;
                                    case 3:
                                        num = 3;
                                        array = new bool[4];
                                        break;
                                    case 4:
                                        num = 4;
                                        array = new bool[4];
                                        break;
                                    case 5:
                                        num = 5;
                                        array = new bool[4];
                                        break;
                                    case 6:
                                        num = 6;
                                        array = new bool[4];
                                        break;
                                    case 7:
                                        num = 7;
                                        array = new bool[4];
                                        break;
                                    case 8:
                                        num = 0;
                                        array = new bool[4];
                                        break;
                                }
                            }
                        }
                    }
                }

                if (xmlReader.NodeType == XmlNodeType.Element)
                {
                    var depth2 = xmlReader.Depth;
                    if (depth2 == 2)
                    {
                        if (num >= 0 && num < 8)
                        {
                            string text5;
                            if ((text5 = xmlReader.Name) != null)
                            {
                                if (text5 == StringTable.wp(-23634525))
                                {
                                    // Longitude goes to Y and latitude to X. Commas become dots
                                    // and parsing uses en-Id, so "12,5" reads as 12.5.
                                    Slots[num].Position.Y = Convert.ToDouble(xmlReader.ReadString().Replace(',', '.'), culture);
                                    array[0] = true;
                                }
                                else if (text5 == StringTable.wp(-23634508))
                                {
                                    Slots[num].Position.X = Convert.ToDouble(xmlReader.ReadString().Replace(',', '.'), culture);
                                    array[1] = true;
                                }
                                else if (text5 == StringTable.wp(-23634541))
                                {
                                    var num3 = Convert.ToDouble(xmlReader.ReadString().Replace(',', '.'), culture);
                                    // Rounds to the nearest integer, with halves going to even.
                                    // Radius is 30 up to 45, 60 for 46..80 and 100 above 80.
                                    num2 = Convert.ToInt32(num3);
                                    Slots[num].Radius = 30;
                                    if (num2 > 45)
                                    {
                                        Slots[num].Radius = 60;
                                    }
                                    if (num2 > 80)
                                    {
                                        Slots[num].Radius = 100;
                                    }
                                    array[2] = true;
                                }
                                else if (text5 == StringTable.wp(-23634557))
                                {
                                    // Read as a number like the other fields, so a fractional
                                    // heading rounds to the nearest degree.
                                    num2 = Convert.ToInt32(Convert.ToDouble(xmlReader.ReadString().Replace(',', '.'), culture));
                                    Slots[num].Heading = num2;
                                    array[3] = true;
                                }
                            }
                        }

                        if (num == 8)
                        {
                            string text6;
                            if ((text6 = xmlReader.Name) != null)
                            {
                                if (CodeTables.Responses == null)
                                {
                                    var responses = new Dictionary<string, int>(7);
                                    responses.Add(StringTable.wp(-23634445), 0);
                                    responses.Add(StringTable.wp(-23634435), 1);
                                    responses.Add(StringTable.wp(-23634457), 2);
                                    responses.Add(StringTable.wp(-23634478), 3);
                                    responses.Add(StringTable.wp(-23634467), 4);
                                    responses.Add(StringTable.wp(-23634489), 5);
                                    responses.Add(StringTable.wp(-23634383), 6);
                                    CodeTables.Responses = responses;
                                }

                                int num5;
                                if (CodeTables.Responses.TryGetValue(text6, out num5))
                                {
                                    switch (num5)
                                    {
                                        case 0:
                                            Channel = Convert.ToInt32(xmlReader.ReadString());
                                            break;
                                        case 1:
                                            Version = Convert.ToInt32(xmlReader.ReadString());
                                            break;
                                        case 2:
                                            // Stored as an offset from 2000, so 2023 becomes 23
                                            // and fits the record byte.
                                            Year = Convert.ToInt32(xmlReader.ReadString()) - 2000;
                                            break;
                                        case 3:
                                            Day = Convert.ToInt32(xmlReader.ReadString());
                                            break;
                                        case 4:
                                            Hour = Convert.ToInt32(xmlReader.ReadString());
                                            break;
                                        case 5:
                                            Minute = Convert.ToInt32(xmlReader.ReadString());
                                            break;
                                        case 6:
                                            Name = xmlReader.ReadString();
                                            break;
                                    }
                                }
                            }
                        }
                    }

                    // A slot is locked only after all four fields are seen, so a slot missing any
                    // field keeps its old lock state.
                    if (array[0] & array[1] & array[2] & array[3])
                    {
                        array = new bool[4];
                        if (num >= 0 && num < 8)
                        {
                            Slots[num].IsLocked = true;
                            Slots[num].UpdateOffsetsFromHeading();
                        }
                    }
                }
            }
        }
        catch (Exception)
        {
            xmlReader.Close();
            return false;
        }
        xmlReader.Close();
        UpdateSlotLabels();
        return true;
    }
    
    /// <summary>
    /// Inverse of EncodeCoordinate. The fractional millionths are capped at 599999 and scaled by
    /// about 5/3. For example, 12299999 gives 12000000 + about 499999. Input is never negative here
    /// because the flag bit is cleared first.
    /// </summary>
    internal int NormalizeMicros(int num)
    {
        var num2 = num / 1000000;
        num2 *= 1000000;
        var num3 = num - num2;
        if (num3 > 599999)
        {
            num3 = 599999;
        }

        var num4 = 1.6666695f;
        return num2 + (int)(num3 * num4);
    }
    
    public bool LoadFromBytes( byte[] buffer)
    {
        IsLoaded = false;
        // Only a buffer of exactly 160 bytes is accepted. Bytes 23-31 are ignored.
        if (buffer.Length != 160)
        {
            return false;
        }

        bool flag;
        bool flag2;

        flag = (flag2 = true);
        Name = string.Empty;

        var flag3 = false;
        // The name ends at the first zero byte or after 15 bytes.
        for (var i = 0; i < 15 && !flag3; i++)
        {
            if (buffer[i] == 0)
            {
                flag3 = true;
                continue;
            }
            Name += Convert.ToChar(buffer[i]);
        }

        SlotCount = buffer[22];
        Year = buffer[16];
        Version = buffer[17];
        Channel = buffer[18];
        Day = buffer[19];
        Hour = buffer[20];
        Minute = buffer[21];

        ushort num = 32;
        // The header fields above are already overwritten when this rejects the buffer.
        if (SlotCount > 8)
        {
            return false;
        }

        
        for (var j = 0; j < SlotCount; j++)
        {
            flag = (flag2 = true);
            var num2 = (short)(buffer[num + 1] << 8);
            num2 += buffer[num];
            var num3 = (short)(buffer[num + 3] << 8);
            num3 += buffer[num + 2];

            var num4 = 0;
            var num5 = 0;

            // Clears the flag bit inside the caller's buffer. Reading the same buffer again would
            // find the bit clear and negate the values.
            if (buffer[num + 7] > 127)
            {
                buffer[num + 7] -= 128;
                flag = false;
            }

            if (buffer[num + 11] > 127)
            {
                buffer[num + 11] -= 128;
                flag2 = false;
            }

            for (var k = 7; k > 3; k--)
            {
                num4 <<= 8;
                num4 += buffer[num + k];
            }

            for (var l = 11; l > 7; l--)
            {
                num5 <<= 8;
                num5 += buffer[num + l];
            }

            var num6 = NormalizeMicros(num4) / 1e+06f;
            var num7 = NormalizeMicros(num5) / 1e+06f;
            if (flag)
            {
                num2 *= -1;
                num6 = -num6;
            }

            if (flag2)
            {
                num3 *= -1;
                num7 = -num7;
            }

            // Only the first SlotCount slots are replaced. The rest keep what they held before.
            Slots[j] = new TrackMarker();
            Slots[j].NorthOffset = num2;
            Slots[j].EastOffset = num3;
            Slots[j].Position = new PointD(num6, num7);
            Slots[j].IsLocked = true;
            Slots[j].Radius = (int)Slots[j].GetSnappedScale();

            num += 16;
        }
        IsLoaded = true;
        return true;
    }
}

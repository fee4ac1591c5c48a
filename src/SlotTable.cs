/*
 * Holds a table of eight track markers plus a header of name, date and time, fills it from an XML
 * file or a 160-byte buffer, and encodes it into a 177-byte record. LoadFromXml locks each marker
 * whose section supplies all four fields, then UpdateSlotLabels names the locked ones and sets
 * SlotCount. CompactSlots and PromoteFirstSlot reorder the array, and BuildRecord writes the
 * header and each slot through WriteSlot, WriteInt16, WriteInt32 and EncodeCoordinate. Coordinates
 * are stored as whole degrees times a million plus the fraction scaled by 0.599999, with the sign
 * carried in the top bit of the last byte. LoadFromBytes reverses that encoding with
 * NormalizeMicros.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;

// ReSharper disable once CheckNamespace
internal sealed class SlotTable
{
    /// <summary>
    /// LoadFromXml stores this as the year minus 2000, so a value such as 2024 becomes 24 and fits
    /// the single byte BuildRecord writes.
    /// </summary>
    public int Year;
    public int Hour;
    public int Minute;
    public int Second;
    /// <summary>
    /// Holds the count of locked markers after UpdateSlotLabels, CompactSlots or PromoteFirstSlot,
    /// and the stored count after LoadFromBytes. UpdateSlotLabels leaves it unchanged when nothing
    /// is locked.
    /// </summary>
    public int SlotCount;
    public TrackMarker[] Slots;
    public bool IsLoaded;
    public int Status;
    /// <summary>
    /// Set by PromoteFirstSlot when slot 0 is not locked.
    /// </summary>
    public bool HasNoFirstSlot;
    public bool IsDirty;
    public byte[] ValidityTable;
    /// <summary>
    /// Null until BuildRecord succeeds. WriteInt16 and WriteInt32 write into it, so it must be
    /// allocated before they run.
    /// </summary>
    public byte[] RecordBytes;
    public string Name = "Receiver";
    public int Day = 1;
    public int Month = 1;

    /// <summary>
    /// Used only for the four marker fields in LoadFromXml. The header integers are parsed without
    /// it.
    /// </summary>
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

        // No marker is locked yet, so every label becomes "Empty" and SlotCount stays 0.
        UpdateSlotLabels();

        for (var j = 0; j < Slots.Length; j++)
        {
            ValidityTable = new byte[256];
        }

        // The table ends as 256 bytes, each set to 1. DeepCopy relies on this, since the copy gets
        // a fresh table.
        for (var j = 0; j < ValidityTable.Length; j++)
        {
            ValidityTable[j] = 1;
        }
    }
    
    /// <summary>
    /// Fields are not zero-padded. Month 3, Day 7, Year 24 and a time of 9:05:00 give "3-7-24
    /// 9:5:0".
    /// </summary>
    public string FormatHeader()
    {
        return string.Format("{0}-{1}-{2} {3}:{4}:{5}", Month, Day, Year, Hour, Minute, Second);
    }
    
    /// <summary>
    /// Swaps the marker references only. Labels and SlotCount are left as they were.
    /// </summary>
    public void SwapSlots(int i, int j)
    {
        var marker = Slots[j];
        Slots[j] = Slots[i];
        Slots[i] = marker;
    }

    /// <summary>
    /// Writes the low 16 bits of value little-endian at offset. Convert.ToInt16 throws
    /// OverflowException outside -32768..32767, so values must fit that range.
    /// </summary>
    private void WriteInt16(int value, int offset)
    {
        var word = Convert.ToInt16(value);
        RecordBytes[offset] = (byte)word;
        word >>= 8;
        RecordBytes[offset + 1] = (byte)word;
    }
    
    /// <summary>
    /// Writes value little-endian at offset. When setFlag is set, the top bit of the last byte is
    /// forced on. value must stay below 2^31 so that bit is free for the flag.
    /// </summary>
    private void WriteInt32(int value, int offset, bool setFlag)
    {
        var part = value & 255;
        RecordBytes[offset] = (byte)part;
        part = value >> 8;
        RecordBytes[offset + 1] = (byte)part;
        part = value >> 16;
        RecordBytes[offset + 2] = (byte)part;
        part = value >> 24;
        RecordBytes[offset + 3] = (byte)part;
        if (setFlag)
        {
            RecordBytes[offset + 3] |= 128;
        }
    }
    
    /// <summary>
    /// Example: 12.5 splits into 12 and 0.5. 0.5 × 0.599999 = 0.2999995, and 12.2999995 × 10^6
    /// truncates to 12299999. The part below one million never exceeds 599999. WriteSlot passes
    /// only non-negative values.
    /// </summary>
    private int EncodeCoordinate(double degrees)
    {
        var minuteScale = 0.599999;
        var whole = (int)degrees;
        var fraction = degrees - whole;
        fraction *= minuteScale;
        var result = whole + fraction;
        result *= 1E+06;
        return (int)result;
    }
    
    /// <summary>
    /// Returns false, leaving RecordBytes untouched, when no marker is locked. Otherwise it
    /// rebuilds RecordBytes from scratch.
    /// </summary>
    public bool BuildRecord()
    {
        var lockedCount = 0;
        int i;

        for (i = 0; i < 8; i++)
        {
            if (Slots[i].IsLocked)
            {
                lockedCount++;
            }
        }

        if (lockedCount == 0)
        {
            return false;
        }

        // The layout is a 32-byte header, then eight 16-byte slots ending at byte 159, then
        // padding up to byte 176.
        RecordBytes = new byte[177];
        int j;

        // The name takes 15 bytes, padded with spaces when shorter. Each character must be below
        // 256, or the conversion throws.
        for (j = 0; j < 15; j++)
        {
            RecordBytes[j] = Convert.ToByte(j < Name.Length ? Name[j] : ' ');
        }

        RecordBytes[15] = 0;
        // Convert.ToByte throws OverflowException outside 0..255, so each header value must fit
        // one byte.
        RecordBytes[16] = Convert.ToByte(Year);
        RecordBytes[17] = Convert.ToByte(Month);
        RecordBytes[18] = Convert.ToByte(Day);
        RecordBytes[19] = Convert.ToByte( Hour);
        RecordBytes[20] = Convert.ToByte( Minute);
        RecordBytes[21] = Convert.ToByte( Second);
        RecordBytes[22] = Convert.ToByte( lockedCount);
        for (var k = 23; k < 32; k++)
        {
            RecordBytes[k] = 255;
        }

        int slot;

        // Every position is written from the marker at the same index, whether or not that marker
        // is locked.
        for (slot = 0; slot < 8; slot++)
        {
            WriteSlot( slot, slot);
        }

        // Positions at and after lockedCount are overwritten with 255. With 3 locked markers,
        // bytes 80..176 become 255. The record therefore holds the locked markers only when they
        // sit at the front of Slots.
        var paddingStart = 32 + lockedCount * 16;
        for (var n = paddingStart; n < 177; n++)
        {
            RecordBytes[n] = 255;
        }

        return true;
    }
    
    /// <summary>
    /// Slot layout: bytes 0-1 north offset, 2-3 east offset, 4-7 encoded X, 8-11 encoded Y, 12-15
    /// zero. markerIndex picks the marker and position the place it is written to.
    /// </summary>
    private void WriteSlot(int markerIndex, int position)
    {
        var offset = 32 + position * 16;
        var negativeX = false;
        var negativeY = false;

        // The sign of X also decides the sign applied to the north offset, and the sign of Y
        // decides it for the east offset.
        if (Slots[markerIndex].Position.X < 0.0)
        {
            negativeX = true;
        }

        if (Slots[markerIndex].Position.Y < 0.0)
        {
            negativeY = true;
        }

        var north = Slots[markerIndex].NorthOffset;
        var east = Slots[markerIndex].EastOffset;
        var x = Slots[markerIndex].Position.X;
        var y = Slots[markerIndex].Position.Y;

        if (negativeX)
        {
            north *= -1;
            x *= -1.0;
        }

        if (negativeY)
        {
            east *= -1;
            y *= -1.0;
        }

        WriteInt16( north, offset);
        offset += 2;
        WriteInt16(east, offset);
        offset += 2;

        var encodedX = EncodeCoordinate(x);
        var encodedY = EncodeCoordinate(y);
        // The top bit is set for a non-negative coordinate and left clear for a negative one.
        // LoadFromBytes reads it the same way.
        WriteInt32(encodedX, offset, !negativeX);
        offset += 4;
        WriteInt32(encodedY, offset, !negativeY);
        offset += 4;

        // Bytes 12..15 of the slot are always zero.
        for (var k = 0; k < 4; k++)
        {
            RecordBytes[offset++] = 0;
        }
    }

    
    /// <summary>
    /// Labels follow array order among locked markers only. With slots 1, 4 and 6 locked, slot 1
    /// becomes "Default", slot 4 "Channel 1", slot 6 "Channel 2", and SlotCount becomes 3.
    /// </summary>
    public void UpdateSlotLabels()
    {
        var lockedIndex = -1;
        for (var i = 0; i < Slots.Length; i++)
        {
            Slots[i].Label = "Empty";
            if (Slots[i].IsLocked)
            {
                lockedIndex++;
                if (lockedIndex == 0)
                {
                    Slots[i].Label = "Default";
                }
                else
                {
                    Slots[i].Label = "Channel " + lockedIndex;
                }
            }
        }

        if (lockedIndex > -1)
        {
            SlotCount = lockedIndex + 1;
        }
    }
    
    /// <summary>
    /// MemberwiseClone copies array references, so the copy shares Slots, ValidityTable and
    /// RecordBytes with this table.
    /// </summary>
    public SlotTable ShallowCopy()
    {
        return (SlotTable)MemberwiseClone();
    }
    
    /// <summary>
    /// Rotates the first SlotCount entries right by one, whether or not those entries are locked.
    /// With SlotCount 3 and A, B, C at the front, the result is C, A, B, followed by fresh
    /// TrackMarker instances. This undoes PromoteFirstSlot when the locked markers sit at the
    /// front.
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
        // With nothing locked, Slots is left untouched, though SlotCount is still reset to 0.
        if (SlotCount == 0)
        {
            return;
        }
        array[0] = Slots[SlotCount - 1];
        for (var k = 1; k < SlotCount; k++)
        {
            array[k] = (TrackMarker)Slots[k - 1].Clone();
        }
        // Every entry is cloned back, so no marker object is shared with the previous array.
        for (var l = 0; l < array.Length; l++)
        {
            Slots[l] = (TrackMarker)array[l].Clone();
        }
    }
    
    /// <summary>
    /// Moves slot 0 to the end of the run of locked markers and packs the other locked markers
    /// ahead of it. With slots 0, 2 and 5 locked, the result is slot 2, slot 5, slot 0, then fresh
    /// markers. It returns false and sets HasNoFirstSlot when slot 0 is not locked.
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
        // The other locked markers number SlotCount - 1, so they fill indexes 0..SlotCount-2 and
        // never overwrite this entry.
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
    /// Builds a new table through the constructor and copies the header, counts and cloned markers.
    /// IsDirty, HasNoFirstSlot and RecordBytes are not copied, and ValidityTable starts fresh with
    /// every byte 1.
    /// </summary>
    public SlotTable DeepCopy()
    {
        var table = new SlotTable();
        table.Year = Year;
        table.Month = Month;
        table.Day = Day;
        table.Hour = Hour;
        table.Minute = Minute;
        table.Second = Second;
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
    /// Markers are not reset first, so slots absent from the file keep their earlier values. On an
    /// exception it returns false with whatever was already assigned.
    /// </summary>
    public bool LoadFromXml(string path)
    {
        // Set before parsing and not cleared on failure.
        IsLoaded = true;
        // This call sits outside the try, so a missing or unreadable file throws to the caller
        // instead of returning false.
        var xmlReader = XmlReader.Create(path);
        var slot = -1;
        var value = 0;

        // Tracks which of the four marker fields have been read for the current section, in the
        // order Y, X, radius, heading.
        var seen = new bool[4];
        try
        {
            while (xmlReader.Read())
            {
                if (xmlReader.IsStartElement())
                {
                    var depth = xmlReader.Depth;
                    if (depth == 0)
                    {
                        // The root element must carry the expected name, or loading stops with
                        // false.
                        if (xmlReader.Name != StringTable.Get(-23634727))
                        {
                            xmlReader.Close();
                            return false;
                        }
                    }
                    else if (depth == 1)
                    {
                        string sectionName;
                        if ((sectionName = xmlReader.Name) != null)
                        {
                            // The name-to-index map is built once and then shared through
                            // CodeTables for later calls.
                            if (CodeTables.Sections == null)
                            {
                                var sections = new Dictionary<string, int>(9);
                                sections.Add(StringTable.Get(-23634637), 0);
                                sections.Add(StringTable.Get(-23634655), 1);
                                sections.Add(StringTable.Get(-23634641), 2);
                                sections.Add(StringTable.Get(-23634659), 3);
                                sections.Add(StringTable.Get(-23634677), 4);
                                sections.Add(StringTable.Get(-23634567), 5);
                                sections.Add(StringTable.Get(-23634585), 6);
                                sections.Add(StringTable.Get(-23634603), 7);
                                sections.Add(StringTable.Get(-23634621), 8);
                                CodeTables.Sections = sections;
                            }

                            int section;
                            if (CodeTables.Sections.TryGetValue(sectionName, out section))
                            {
                                // Section 0 selects the header, using 8 as a value outside the
                                // slot range. Sections 1..7 select the same slot, and section 8
                                // selects slot 0. Each slot section resets the seen flags, so
                                // partial fields never carry into the next marker.
                                switch (section)
                                {
                                    case 0:
                                        slot = 8;
                                        break;
                                    case 1:
                                        slot = 1;
                                        seen = new bool[4];
                                        break;
                                    case 2:
                                        slot = 2;
                                        seen = new bool[4];
                                        break;
                                    case 3:
                                        slot = 3;
                                        seen = new bool[4];
                                        break;
                                    case 4:
                                        slot = 4;
                                        seen = new bool[4];
                                        break;
                                    case 5:
                                        slot = 5;
                                        seen = new bool[4];
                                        break;
                                    case 6:
                                        slot = 6;
                                        seen = new bool[4];
                                        break;
                                    case 7:
                                        slot = 7;
                                        seen = new bool[4];
                                        break;
                                    case 8:
                                        slot = 0;
                                        seen = new bool[4];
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
                        // Depth-2 elements read before any known section leave slot at -1 and are
                        // ignored.
                        if (slot >= 0 && slot < 8)
                        {
                            string fieldName;
                            if ((fieldName = xmlReader.Name) != null)
                            {
                                if (fieldName == StringTable.Get(-23634525))
                                {
                                    // Longitude goes to Y and latitude to X. Commas become dots
                                    // and parsing uses en-US, so "12,5" reads as 12.5.
                                    Slots[slot].Position.Y = Convert.ToDouble(xmlReader.ReadString().Replace(',', '.'), culture);
                                    seen[0] = true;
                                }
                                else if (fieldName == StringTable.Get(-23634508))
                                {
                                    Slots[slot].Position.X = Convert.ToDouble(xmlReader.ReadString().Replace(',', '.'), culture);
                                    seen[1] = true;
                                }
                                else if (fieldName == StringTable.Get(-23634541))
                                {
                                    // The value is rounded, then bucketed: up to 45 gives 30,
                                    // 46..80 gives 60, and above 80 gives 100. For example, 50.4
                                    // rounds to 50 and gives 60.
                                    var radius = Convert.ToDouble(xmlReader.ReadString().Replace(',', '.'), culture);
                                    value = Convert.ToInt32(radius);
                                    Slots[slot].Radius = 30;
                                    if (value > 45)
                                    {
                                        Slots[slot].Radius = 60;
                                    }
                                    if (value > 80)
                                    {
                                        Slots[slot].Radius = 100;
                                    }
                                    seen[2] = true;
                                }
                                else if (fieldName == StringTable.Get(-23634557))
                                {
                                    // Read as a number like the other fields, so a fractional
                                    // heading rounds to the nearest degree.
                                    value = Convert.ToInt32(Convert.ToDouble(xmlReader.ReadString().Replace(',', '.'), culture));
                                    Slots[slot].Heading = value;
                                    seen[3] = true;
                                }
                            }
                        }

                        // Header fields are parsed with Convert.ToInt32 on the raw text, so a
                        // non-integer value throws and the load returns false.
                        if (slot == 8)
                        {
                            string headerName;
                            if ((headerName = xmlReader.Name) != null)
                            {
                                if (CodeTables.HeaderFields == null)
                                {
                                    var headerFields = new Dictionary<string, int>(7);
                                    headerFields.Add(StringTable.Get(-23634445), 0);
                                    headerFields.Add(StringTable.Get(-23634435), 1);
                                    headerFields.Add(StringTable.Get(-23634457), 2);
                                    headerFields.Add(StringTable.Get(-23634478), 3);
                                    headerFields.Add(StringTable.Get(-23634467), 4);
                                    headerFields.Add(StringTable.Get(-23634489), 5);
                                    headerFields.Add(StringTable.Get(-23634383), 6);
                                    CodeTables.HeaderFields = headerFields;
                                }

                                int headerField;
                                if (CodeTables.HeaderFields.TryGetValue(headerName, out headerField))
                                {
                                    switch (headerField)
                                    {
                                        case 0:
                                            Day = Convert.ToInt32(xmlReader.ReadString());
                                            break;
                                        case 1:
                                            Month = Convert.ToInt32(xmlReader.ReadString());
                                            break;
                                        case 2:
                                            // Stored as an offset from 2000, so the value stays
                                            // within the byte BuildRecord writes for it.
                                            Year = Convert.ToInt32(xmlReader.ReadString()) - 2000;
                                            break;
                                        case 3:
                                            Hour = Convert.ToInt32(xmlReader.ReadString());
                                            break;
                                        case 4:
                                            Minute = Convert.ToInt32(xmlReader.ReadString());
                                            break;
                                        case 5:
                                            Second = Convert.ToInt32(xmlReader.ReadString());
                                            break;
                                        case 6:
                                            Name = xmlReader.ReadString();
                                            break;
                                    }
                                }
                            }
                        }
                    }

                    // The check runs after each element, so a marker is locked as soon as its
                    // fourth field has been read. UpdateOffsetsFromHeading then runs on it.
                    if (seen[0] & seen[1] & seen[2] & seen[3])
                    {
                        seen = new bool[4];
                        if (slot >= 0 && slot < 8)
                        {
                            Slots[slot].IsLocked = true;
                            Slots[slot].UpdateOffsetsFromHeading();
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
        // Runs only on success and sets the labels and SlotCount from the locked markers.
        UpdateSlotLabels();
        return true;
    }
    
    /// <summary>
    /// Reverses EncodeCoordinate. For 12299999, the whole part is 12000000 and the fraction is
    /// 299999. 299999 × 1.6666695 is about 499999, giving 12499999. Fractions above 599999 are
    /// clamped first.
    /// </summary>
    internal int NormalizeMicros(int value)
    {
        var whole = value / 1000000;
        whole *= 1000000;
        var fraction = value - whole;
        if (fraction > 599999)
        {
            fraction = 599999;
        }

        var scale = 1.6666695f;
        return whole + (int)(fraction * scale);
    }
    
    /// <summary>
    /// Returns false unless the buffer is exactly 160 bytes, the first 160 bytes of the record
    /// layout BuildRecord writes. Labels are not updated here.
    /// </summary>
    public bool LoadFromBytes( byte[] buffer)
    {
        IsLoaded = false;
        if (buffer.Length != 160)
        {
            return false;
        }

        bool negativeX;
        bool negativeY;

        negativeX = (negativeY = true);
        Name = string.Empty;

        var nameEnded = false;
        // Reading stops at the first zero byte or after 15 bytes. Each byte becomes one character.
        for (var i = 0; i < 15 && !nameEnded; i++)
        {
            if (buffer[i] == 0)
            {
                nameEnded = true;
                continue;
            }
            Name += Convert.ToChar(buffer[i]);
        }

        SlotCount = buffer[22];
        Year = buffer[16];
        Month = buffer[17];
        Day = buffer[18];
        Hour = buffer[19];
        Minute = buffer[20];
        Second = buffer[21];

        ushort offset = 32;
        // This check runs after Name and the date fields have already been overwritten.
        if (SlotCount > 8)
        {
            return false;
        }

        
        for (var j = 0; j < SlotCount; j++)
        {
            negativeX = (negativeY = true);
            // Rebuilds signed little-endian 16-bit offsets. Bytes 0x10 and 0xFF give -240.
            var north = (short)(buffer[offset + 1] << 8);
            north += buffer[offset];
            var east = (short)(buffer[offset + 3] << 8);
            east += buffer[offset + 2];

            var rawX = 0;
            var rawY = 0;

            // A set top bit marks a non-negative coordinate. The bit is cleared in the caller's
            // array itself, so the buffer is modified.
            if (buffer[offset + 7] > 127)
            {
                buffer[offset + 7] -= 128;
                negativeX = false;
            }

            if (buffer[offset + 11] > 127)
            {
                buffer[offset + 11] -= 128;
                negativeY = false;
            }

            // Bytes are read from high to low, so bytes 4..7 decode little-endian, matching
            // WriteInt32.
            for (var k = 7; k > 3; k--)
            {
                rawX <<= 8;
                rawX += buffer[offset + k];
            }

            for (var l = 11; l > 7; l--)
            {
                rawY <<= 8;
                rawY += buffer[offset + l];
            }

            var x = NormalizeMicros(rawX) / 1e+06f;
            var y = NormalizeMicros(rawY) / 1e+06f;
            // Mirrors WriteSlot: a negative X also negates the north offset, and a negative Y
            // negates the east offset.
            if (negativeX)
            {
                north *= -1;
                x = -x;
            }

            if (negativeY)
            {
                east *= -1;
                y = -y;
            }

            // Only the first SlotCount slots are replaced. Later slots keep their earlier markers,
            // and a count of 0 succeeds without changing any slot.
            Slots[j] = new TrackMarker();
            Slots[j].NorthOffset = north;
            Slots[j].EastOffset = east;
            Slots[j].Position = new PointD(x, y);
            Slots[j].IsLocked = true;
            Slots[j].Radius = (int)Slots[j].GetSnappedScale();

            offset += 16;
        }
        IsLoaded = true;
        return true;
    }
}

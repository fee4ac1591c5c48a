/*
 * Decodes a binary block of track records and gate timings, plus a stream of 16-byte position
 * samples, into public parallel lists, reworks those lists in place, and writes them out as a text
 * speed file. ParseFile fills Data with one waypoint per record and with the timing zones.
 * ParseSamples appends to the sample lists, so ResetLists (also run by the constructor) must empty
 * them before a new session. SmoothSeries, SmoothTrack, CorrectAngles and ComputeSmoothedGForces
 * then rewrite the lists. AssignLapMinMax, ApplyLapStatistics and AssignLapBounds fold per-lap
 * figures back into Data.Zones. The write methods read all of this shared state, while
 * WriteSessionFile takes its data from a TrackLog; status text goes out through OnMessage.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

using System.Windows.Forms;

public sealed class TrackRecorder
{
    /// <summary>
    /// Last record decoded by ParseFile, in degrees; each later record overwrites these four
    /// values.
    /// </summary>
    public double LastLatitude;
    public double LastLongitude;
    public double LastNorthOffset;
    public double LastEastOffset;
    /// <summary>
    /// One latitude per sample, filled by ParseSamples; Ys holds the matching longitude at the same
    /// index.
    /// </summary>
    public List<double> Xs;
    public List<double> Ys;
    /// <summary>
    /// Two entries per sample (indices 2i and 2i+1), so this list and GForces are twice as long as
    /// Speeds.
    /// </summary>
    public List<int> Angles;
    public List<int> GForces;
    /// <summary>
    /// Built by ComputeSmoothedGForces with the same two-per-sample layout as GForces; the write
    /// and lap methods index it as 2i and 2i+1.
    /// </summary>
    public List<int> SmoothedGForces;
    public List<int> Speeds;
    /// <summary>
    /// One entry per sample; -255 means the sample carries no peak marker, and any other value is
    /// the raw byte minus 80.
    /// </summary>
    public List<int> PeakAngles;
    public List<int> Intensities;
    /// <summary>
    /// 1 when the sample's intensity byte was above 63, otherwise 0.
    /// </summary>
    public List<int> Flags;
    /// <summary>
    /// 0 means no gate on that sample; otherwise the stored value is the raw gate byte plus one, so
    /// it equals RecordCount at the last gate.
    /// </summary>
    public List<int> LapIndices;
    public TimeSpan ElapsedTime;
    public int Second;
    public int Minute;
    public int Hour;
    public int Month;
    public int Day;
    public int Year;
    /// <summary>
    /// Four corner values per record, indexed by record number; the length of 8 matches the record
    /// limit that ParseFile checks.
    /// </summary>
    public double[] BoundA;
    public double[] BoundB;
    public double[] BoundC;
    public double[] BoundD;
    /// <summary>
    /// Number of records taken from the first byte of the block passed to ParseFile; it also
    /// decides which lap index counts as the finish.
    /// </summary>
    public int RecordCount;
    public bool UsesMiles;
    public List<int> ScratchA;
    public List<int> ScratchB;
    public List<int> ScratchC;
    public List<int> ScratchD;
    public List<int> ScratchE;
    public List<int> ScratchF;
    public List<int> ScratchG;
    public List<int> ScratchH;
    public List<int> ScratchI;
    public List<int> ScratchJ;
    public int LapCounter;
    /// <summary>
    /// Records and timing zones from the last ParseFile call; the write methods and lap methods
    /// read Waypoints and Zones from it.
    /// </summary>
    public TrackTable Data;
    public bool HasLapData;
    /// <summary>
    /// Optional listener for status text; RaiseMessage does nothing while it is null.
    /// </summary>
    public MessageHandler OnMessage;
    public bool IsManual;
    /// <summary>
    /// Fixed culture used when formatting coordinates, so decimals are written with a point
    /// whatever the machine's culture is.
    /// </summary>
    private CultureInfo culture;
    public bool IsParsed;
    public bool IsLoaded;
    private VersionInfo versionInfo;
    public bool IsDirty;
    public string ProgramName = StringTable.Get(-23641014);
    public string Comment = string.Empty;
    public string VehicleId = string.Empty;
    public string Activity = string.Empty;
    public string FileId = string.Empty;
    public string FileVersion = string.Empty;
    public string DeviceModel = string.Empty;
    public string Category = string.Empty;
    public bool IsValid = true;
    public string LastSavedPath = StringTable.Get(-23640906);
    public string OutputFolder = string.Empty;
    public string Label = string.Empty;
    public string Tag = string.Empty;
    private GeoGridRenderer gridRenderer = new GeoGridRenderer();

    /// <summary>
    /// Primary initialisation function
    /// </summary>
    public TrackRecorder()
    {
        // DeviceModel is taken from the version data here and later written into the UpperLim
        // header line.
        versionInfo = new VersionInfo();
        DeviceModel = versionInfo.GetProductName();
        // ResetLists is needed because the list fields start as null and ParseSamples adds to them
        // straight away.
        culture = new CultureInfo("en-GB");
        Data = new TrackTable();
        ResetLists();
    }

    /// <summary>
    /// Rescales the part below one million from a 0 to 599999 range to 0 to 999999. Example:
    /// 51300000 splits into 51000000 and 300000; 300000 * 1.6666695 is about 500000, giving
    /// 51500000.
    /// </summary>
    private int ConvertCoordinate(int value)
    {
        // Integer division truncates toward zero, so for -51300000 the whole part is -51000000 and
        // the fraction -300000, which scales to -500000; the clamp below only limits positive
        // fractions.
        int whole = value / 1000000;
        whole *= 1000000;
        int fraction = value - whole;

        if (fraction > 599999)
        {
            fraction = 599999;
        }

        // The fraction uses minute values that go to 599999.
        // We want to use values between 0.00 and 1.00.
        float factor = 1.6666695f;

        // The cast truncates toward zero, so positive and negative inputs of equal size give
        // results of equal size.
        return whole + ((int)(fraction * factor));
    }

    /// <summary>
    /// Replaces every list with a new empty one and the four bound arrays with zeroed 8-slot
    /// arrays; it does not touch Data or the date fields.
    /// </summary>
    public void ResetLists()
    {
        LapCounter = 0;
        ScratchA = new List<int>(0);
        ScratchB = new List<int>(0);
        ScratchC = new List<int>(0);
        ScratchD = new List<int>(0);
        ScratchE = new List<int>(0);
        ScratchF = new List<int>(0);
        ScratchG = new List<int>(0);
        ScratchH = new List<int>(0);
        ScratchI = new List<int>(0);
        ScratchJ = new List<int>(0);
        Xs = new List<double>(0);
        Ys = new List<double>(0);
        Angles = new List<int>(0);
        GForces = new List<int>(0);
        Speeds = new List<int>(0);
        PeakAngles = new List<int>(0);
        Intensities = new List<int>(0);
        Flags = new List<int>(0);
        LapIndices = new List<int>(0);

        // Eight slots per array, one for each record that ParseFile allows.
        BoundA = new double[8];
        BoundB = new double[8];
        BoundC = new double[8];
        BoundD = new double[8];
    }

    /// <summary>
    /// The log flag is passed to the listener unchanged.
    /// </summary>
    public void RaiseMessage(string message, bool log)
    {
        if (OnMessage != null)
            OnMessage(message, log);
    }

    /// <summary>
    /// Expects byte 0 as the record count, bytes 1 to 15 as the name, then 16 bytes per record,
    /// then the zone timings. Returns false only when the count is above 8; a zone stream that
    /// fails a range check just stops early, and true is still returned.
    /// </summary>
    public bool ParseFile(byte[] data)
    {
        IsLoaded = false;
        IsParsed = false;
        // The count is one unsigned byte, so only the upper limit needs checking; a count of 0
        // gives no waypoints, and zone parsing starts at byte 16.
        RecordCount = data[0];
        if (RecordCount > 8)
            return false;

        Data = new TrackTable();
        Data.Id = RecordCount;
        Data.Waypoints = new List<TrackMarker>(RecordCount);

        string name = string.Empty;

        // Each of the 15 name bytes becomes one char, zeros included, so the name is always 15
        // characters long.
        for (int i = 1; i < 16; i++)
            name += (char)data[i];

        Data.Name = name;

        Label = name;

        // Record layout: bytes 0-1 north offset and 2-3 east offset, little-endian; 4-7 latitude
        // and 8-11 longitude, little-endian, with the top bit of bytes 7 and 11 as the sign. Bytes
        // 12-15 are not read here.
        for (int tile = 0; tile < RecordCount; tile++)
        {
            // Record 0 starts at byte 16, record 1 at 32, and so on.
            int offset = 16 + (tile * 16);
            bool negateLat = true;
            bool negateLon = true;

            // extract the corner lats and longs
            if (data[offset + 7] > 127)
            {
                // A set top bit means positive, so the bit is cleared before the bytes are joined.
                // The clearing is done in the passed array itself, so parsing the same buffer
                // twice would read those values as negative.
                data[offset + 7] -= 128;
                negateLat = false;
            }
            if (data[offset + 11] > 127)
            {
                data[offset + 11] -= 128;
                negateLon = false;
            }

            // Two bytes joined and cast to short, so raw values above 32767 wrap to negative
            // before the sign rule is applied.
            short northOffset = (short)(data[offset] + (data[offset + 1] << 8));
            short eastOffset = (short)(data[offset + 2] + (data[offset + 3] << 8));

            if (negateLat)
                northOffset = (short)(northOffset * -1);
            if (negateLon)
                eastOffset = (short)(eastOffset * -1);

            // Joins bytes 7, 6, 5, 4 from most to least significant; with the top bit cleared the
            // result fits in a positive int.
            int rawLat = data[offset + 7];
            rawLat = (rawLat << 8) + data[offset + 6];
            rawLat = (rawLat << 8) + data[offset + 5];
            rawLat = (rawLat << 8) + data[offset + 4];
            if (negateLat)
                rawLat = rawLat * -1;

            int rawLon = data[offset + 11];
            rawLon = (rawLon << 8) + data[offset + 10];
            rawLon = (rawLon << 8) + data[offset + 9];
            rawLon = (rawLon << 8) + data[offset + 8];
            if (negateLon)
                rawLon = rawLon * -1;

            // Offsets and positions go through the same rescaling, so all four are in millionths
            // of a degree after this.
            int north = ConvertCoordinate(northOffset);
            int east = ConvertCoordinate(eastOffset);
            rawLat = ConvertCoordinate(rawLat);
            rawLon = ConvertCoordinate(rawLon);

            // Example: 51500000 / 1000000 gives 51.5. The division is in float, so only about
            // seven significant digits survive.
            double northDegrees = north / 1000000f;
            double eastDegrees = east / 1000000f;
            double latitude = rawLat / 1000000f;
            double longitude = rawLon / 1000000f;

            LastLatitude = latitude;
            LastLongitude = longitude;
            LastNorthOffset = northDegrees;
            LastEastOffset = eastDegrees;

            // The east offset widens the latitude bounds and the north offset widens the longitude
            // bounds.
            BoundA[tile] = latitude - eastDegrees;
            BoundB[tile] = longitude + northDegrees;
            BoundC[tile] = latitude + eastDegrees;
            BoundD[tile] = longitude - northDegrees;

            // The offsets cancel, so centreX is the record's longitude and centreY its latitude;
            // the message reports longitude first.
            double centreX = (BoundD[tile] + BoundB[tile]) / 2;
            double centreY = (BoundC[tile] + BoundA[tile]) / 2;

            string message = string.Format(";Plate {0},{1}", centreX, centreY);
            RaiseMessage(message, true);

            // Each record becomes one locked waypoint that keeps its signed raw offsets; its
            // heading and radius come from the marker's own methods.
            TrackMarker marker = new TrackMarker();

            marker.NorthOffset = northOffset;
            marker.EastOffset = eastOffset;

            marker.Position = new PointD(latitude, longitude);
            marker.IsLocked = true;
            marker.Heading = (int)marker.GetHeadingDegrees();
            marker.Radius = (int)marker.GetScaleRange();

            Data.Waypoints.Add(marker);
        }

        // IsParsed is set once the records are read, before the zone stream; IsLoaded is set only
        // after the zone stream.
        IsParsed = true;

        LapCounter = 0;
        // Zones start right after the last record; a first byte of 0xFF means there are none.
        int position = 16 + (RecordCount * 16);
        int value = data[position];
        int state = 0;

        // State 999 ends the loop. Each other state consumes exactly one byte, read at the top of
        // the loop.
        if (value == 0xFF)
            state = 999;

        int gate = 0;
        int minutes = 0;
        int seconds = 0;
        int milliseconds = 0;
        int averageSpeed = 0;
        int maxSpeed = 0;
        int maxAngle = 0;
        int minAngle = 0;
        float maxGForce = 0f;
        float minGForce = 0f;
        Snapshot zone = new Snapshot();

        // Parsing stops at the 4096th byte or on the first value out of range, so the array must
        // be long enough to reach one of those.
        while (state != 999 && position < 4096)
        {
            value = data[position++];

            switch (state)
            {
                // A gate byte equal to or above RecordCount ends parsing, so every stored zone has
                // a gate from 0 to RecordCount - 1.
                case 0:
                    {
                        if (value >= RecordCount)
                            state = 999;
                        else
                        {
                            gate = value;
                            state = 10;
                        }

                        break;
                    }
                case 10:
                    {
                        minutes = value;
                        state++;

                        break;
                    }
                // Minutes are not range-checked, but seconds above 59 end parsing.
                case 11:
                    {
                        seconds = value;

                        if (seconds > 59)
                            state = 999;
                        else
                            state++;

                        break;
                    }
                case 12:
                    {
                        milliseconds = value;
                        state++;

                        break;
                    }
                // Milliseconds are little-endian over two bytes. Example: bytes 0xF4 and 0x01 give
                // 244 + 256 = 500; anything above 999 ends parsing.
                case 13:
                    {
                        milliseconds += (value * 256);

                        if (milliseconds > 999)
                            state = 999;
                        else
                        {
                            state++;

                            zone = new Snapshot();
                            zone.Gate = gate;
                            zone.Minutes = minutes;
                            zone.Seconds = seconds;
                            zone.Milliseconds = milliseconds;

                            // Only the zone for the last record carries the extended fields. Every
                            // other zone is stored at this point with IsFinish false.
                            if (gate != (RecordCount - 1))
                            {
                                // Zones for gates before the last one are six bytes long; the last
                                // gate's zone has eight more bytes, read in states 14 to 21.
                                zone.IsFinish = false;

                                Data.Zones.Add(zone);

                                state = 0;
                            }
                            else
                                zone.IsFinish = true;
                        }
                        break;
                    }
                // Average and maximum speed are both two little-endian bytes.
                case 14:
                    {
                        averageSpeed = value;
                        state++;

                        break;
                    }
                case 15:
                    {
                        averageSpeed += (value * 256);

                        if (averageSpeed > 410)
                            state = 999;

                        state++;

                        break;
                    }
                case 16:
                    {
                        maxSpeed = value;
                        state++;

                        break;
                    }
                case 17:
                    {
                        maxSpeed += (value * 256);

                        if (maxSpeed > 410)
                            state = 999;

                        if (maxSpeed < (averageSpeed))
                            state = 999;

                        state++;

                        break;
                    }
                // Both angle bytes must be 69 or less, or parsing ends.
                case 18:
                    {
                        maxAngle = value;
                        if (maxAngle > 69)
                            state = 999;
                        else
                            state++;

                        break;
                    }
                case 19:
                    {
                        minAngle = value;
                        if (minAngle > 69)
                            state = 999;
                        else
                            state++;

                        break;
                    }
                // The byte is stored with an offset of 80, and bytes above 160 are read as 0.
                case 20:
                    {
                        maxGForce = value - 80f;
                        if (value > 160)
                            maxGForce = 0;

                        state++;

                        break;
                    }
                case 21:
                    {
                        minGForce = value - 80f;
                        if (value > 160)
                            minGForce = 0;

                        // The same zone object created in state 13 gets the extended fields and is
                        // only added to Data.Zones here.
                        zone.AverageSpeed = averageSpeed;
                        zone.MaxSpeed = maxSpeed;
                        zone.MaxAngle = maxAngle;
                        zone.MinAngle = minAngle;
                        // Rescales the byte to a g-force. Example: byte 120 gives 40, and 40 * 1.5
                        // / 80 = 0.75; byte 0 gives -1.5.
                        zone.MaxGForce = maxGForce * 1.5f / 80f;
                        zone.MinGForce = minGForce * 1.5f / 80f;

                        Data.Zones.Add(zone);

                        state = 0;

                        break;
                    }
                default: { state = 999; break; }
            }
        }

        // Set whether the zone stream ended on a terminator, on a bad value or at the 4096th byte.
        IsLoaded = true;

        return true;
    }

    /// <summary>
    /// Reads 16-byte rows from offset 0 and appends one sample per row to the lists. An all-zero
    /// row ends the input, and there is no reset first, so a second call adds to the first call's
    /// samples.
    /// </summary>
    public bool ParseSamples(byte[] data, int length)
    {
        int offset = 0;
        int rawLat;
        int rawLon;
        int speed;
        int intensity;
        int flag;
        int angleA;
        int angleB;

        int gForceA;
        int gForceB;
        int peakAngle;
        int lapIndex;

        double latitude;
        double longitude;

        byte[] row = new byte[16];
        string message;
        bool negateLat = true;
        bool negateLon = true;

        // Each pass reads 16 bytes from the current offset, so data must reach offset + 15 for
        // every row the loop visits.
        while (offset < (length - 6))
        {
            int sum = 0;

            // copy row
            for (int i = 0; i < 16; i++)
            {
                row[i] = data[offset + i];
                sum += row[i];
            }

            // Moving offset past the end of the data ends the while loop without a break.
            if (sum == 0)
                offset = (data.Length + 100);
            else
            {
                negateLat = true;
                negateLon = true;

                // Latitude
                rawLat = 0;
                // Same sign rule as ParseFile: a set top bit means positive. Here only the local
                // row copy is changed, not the caller's array.
                if (row[3] > 127)
                {
                    row[3] -= 128;
                    negateLat = false;
                }

                // Joins bytes 3, 2, 1, 0 from most to least significant. Unlike ParseFile, the
                // sign is applied after the rescaling.
                for (int i = 3; i >= 0; i--)
                {
                    rawLat *= 256;
                    rawLat += row[i];
                }
                rawLat = ConvertCoordinate(rawLat);
                if (negateLat)
                    rawLat *= -1;

                latitude = rawLat / 1000000f;

                // Longitude
                rawLon = 0;
                if (row[7] > 127)
                {
                    row[7] -= 128;
                    negateLon = false;
                }

                for (int i = 7; i > 3; i--)
                {
                    rawLon = rawLon * 256;
                    rawLon = rawLon + row[i];
                }
                rawLon = ConvertCoordinate(rawLon);
                if (negateLon)
                    rawLon = rawLon * -1;
                longitude = rawLon / 1000000f;

                // Byte 8 is the speed as it stands; byte 9 holds the intensity in its low six bits
                // and a flag in its upper bits.
                speed = row[8];
                intensity = row[9];
                if (intensity > 63)
                    flag = 1;
                else
                    flag = 0;
                // Example: 0x45 (69) is above 63, so flag is 1 and intensity is 69 & 63 = 5.
                intensity = intensity & 63;

                // All four values are stored with an offset of 80. A raw first angle of 0 marks
                // the sample as having no angle data, and then all four are zeroed.
                angleA = row[10] - 80;
                gForceA = row[11] - 80;
                angleB = row[12] - 80;
                gForceB = row[13] - 80;
                if (angleA == -80)
                {
                    angleA = 0;
                    angleB = 0;
                    gForceA = 0;
                    gForceB = 0;
                }
                peakAngle = row[14];
                // 0xFF becomes -255, which CorrectAngles treats as no marker.
                if (peakAngle == 0xFF)
                    peakAngle = -255;
                else
                    peakAngle = peakAngle - 80;
                // 0xFF means no gate, giving 0; otherwise gate byte 0 becomes 1, so the last gate
                // equals RecordCount.
                lapIndex = row[15];
                if (lapIndex == 0xFF)
                    lapIndex = 0;
                else lapIndex++;

                // Only the first row reports its position, as a datum message.
                if (offset == 0)
                {
                    message = string.Format(";Speed Datum {0},{1}", longitude, latitude);
                    RaiseMessage(message, true);
                }

                // store some data
                Ys.Add(longitude);
                // Each list grows by one entry per row, except Angles and GForces, which grow by
                // two. Later methods rely on this to index them as 2i and 2i+1.
                Xs.Add(latitude);
                Angles.Add(angleA);
                Angles.Add(angleB);
                GForces.Add(gForceA);
                GForces.Add(gForceB);
                Speeds.Add(speed);
                Intensities.Add(intensity);
                PeakAngles.Add(peakAngle);
                Flags.Add(flag);
                LapIndices.Add(lapIndex);

                // Moves on to the next 16-byte row.
                offset = offset + 16;
            }
        }

        return true;
    }

    /// <summary>
    /// Applies a running average of the given width to the track positions.
    /// </summary>
    public void SmoothSeries(int width)
    {
        // Needs at least 2 * width + 2 samples, otherwise the positions are left unchanged. Xs and
        // Ys are assumed to be the same length.
        if (Xs.Count < width * 2 + 2)
            return;

        List<double> smoothedXs = new List<double>(Xs.Count);
        List<double> smoothedYs = new List<double>(Ys.Count);
        double sumX = 0.0;
        double sumY = 0.0;

        // The first width outputs average the prefix so far. Example with width 3 and Xs 1, 2, 3:
        // 1, 1.5, 2.
        for (int row_marker = 0; row_marker < width; row_marker++)
        {
            sumX += Xs[row_marker];
            sumY += Ys[row_marker];
            smoothedXs.Add(sumX / (row_marker + 1));
            smoothedYs.Add(sumY / (row_marker + 1));
        }

        // A trailing window of width samples ending at the current one. Continuing the example
        // with Xs[3] = 4: the sum 6 + 4 - 1 = 9 gives 3. The smoothed track therefore lags the raw
        // one.
        for (int row_marker = width; row_marker < Xs.Count; row_marker++)
        {
            sumX += Xs[row_marker];
            sumY += Ys[row_marker];
            sumX -= Xs[row_marker - width];
            sumY -= Ys[row_marker - width];
            smoothedXs.Add(sumX / width);
            smoothedYs.Add(sumY / width);
        }

        // The lists are replaced, not edited in place, so any outside reference to the old lists
        // keeps the unsmoothed values.
        Xs = smoothedXs;
        Ys = smoothedYs;
    }

    /// <summary>
    /// SmoothedGForces must be filled first, because each row reads two entries from it. Rows are
    /// counted as length / 16 minus one.
    /// </summary>
    public bool WriteTextFile(int length, string fileName)
    {
        // The trimmed id is used only in the generated file name; the header writes VehicleId
        // untrimmed.
        string title = VehicleId.Trim();

        int row_marker;
        string lapText;
        int tile_count;
        int column_count;
        FileStream file;
        StreamWriter writer;

        // If we are not told a file name, generate one
        if (fileName == null)
            fileName = string.Format(@"{0}_{1}_{2}_{3}_{4}_{5}_{6}.ptv", title, Day, Month, Year, Hour, Minute, Second);

        // Try and open the destination file
        try
        {
            // FileMode.Create overwrites an existing file. Any exception while opening is reported
            // through OnMessage and turns into a false return.
            file = new FileStream(fileName, FileMode.Create);
            writer = new StreamWriter(file);
        }
        catch
        {
            RaiseMessage("Unable to open file: " + fileName + "!\n", true);
            return false;
        }

        RaiseMessage("Opening file: " + fileName, true);

        // The header lines come in a fixed order. The date is day-month-year, and the ADVANCED
        // line holds the bool as True or False.
        writer.WriteLine("; PTV Speed File");
        writer.WriteLine("; Name of export file: " + file.Name);
        writer.WriteLine("#VEHICLEID=" + VehicleId);

        writer.WriteLine(string.Format("#DATE={0:00}-{1:00}-{2} {3:00}:{4:00}:{5:00}", Day, Month, Year, Hour, Minute, Second));
        writer.WriteLine("#ACTIVITY=" + Activity);
        writer.WriteLine("#FILEID=" + FileId + "=");
        writer.WriteLine("#FILEVERSION=" + FileVersion + "=");
        writer.WriteLine("UpperLim/" + DeviceModel + ";Upper Limit");
        writer.WriteLine("#ADVANCED=" + IsManual);

        if (Label != null)
            writer.WriteLine("#TID={0}", Label);
        else
            writer.WriteLine("#TID=None");

        // Without lap data the trackpoints and zone sections are replaced by commented-out
        // placeholder lines.
        if (!HasLapData)
        {
            writer.WriteLine(";No corner speed information");
            writer.WriteLine(";[Speed_Tiles]");
            writer.WriteLine(";");
        }
        else
        {
            // One line per record, numbered from 1, with two positions per waypoint formatted with
            // the fixed culture.
            writer.WriteLine("[trackpoints]", RecordCount);

            for (row_marker = 0; row_marker < Data.Id; row_marker++)
                writer.WriteLine(string.Format(culture, "{0},{1},{2},{3},{4}", row_marker + 1, Data.Waypoints[row_marker].GetShiftedPosition().X, Data.Waypoints[row_marker].GetShiftedPosition().Y, Data.Waypoints[row_marker].GetReversedShiftedPosition().X, Data.Waypoints[row_marker].GetReversedShiftedPosition().Y));

            writer.WriteLine("[/trackpoints]");
            
            if (UsesMiles)
                writer.WriteLine("[dataheader][dataheadermetric]");
            else
                writer.WriteLine("[dataheader]");

            // Each zone is written as two lines: the gate number from 1 with mm:ss.fff, then
            // speeds, angles and g-forces.
            for (row_marker = 0; row_marker < Data.Zones.Count; row_marker++)
            {
                writer.WriteLine(string.Format("#{0},{1:00}:{2:00}.{3:000}", Data.Zones[row_marker].Gate + 1, Data.Zones[row_marker].Minutes, Data.Zones[row_marker].Seconds, Data.Zones[row_marker].Milliseconds));
                // Dividing by 0.01875 (which is 1.5 / 80) reverses the scaling from ParseFile.
                // Example: 0.75 / 0.01875 = 40.
                writer.WriteLine(string.Format("{0},{1},{2},{3},{4},{5}", Data.Zones[row_marker].AverageSpeed, Data.Zones[row_marker].MaxSpeed, Data.Zones[row_marker].MaxAngle, Data.Zones[row_marker].MinAngle, (int)(Data.Zones[row_marker].MaxGForce / 0.01875f), (int)(Data.Zones[row_marker].MinGForce / 0.01875f)));
            }

            writer.WriteLine("[/dataheader]");
        }

        tile_count = Xs.Count - 1;

        if (tile_count < 0) tile_count = 0;
        writer.WriteLine("[data]");
        // The data row count comes from the byte length, not from Xs.Count. Example: length 160
        // gives 10 blocks, minus one gives 9 rows; every list must have at least that many
        // samples.
        column_count = length / 16;

        if (column_count > 0)
            column_count--;

        // Each row reads sample i from the single-entry lists and entries 2i and 2i+1 from Angles
        // and SmoothedGForces.
        for (row_marker = 0; row_marker < column_count; row_marker++)
        {
            int lapIndex = LapIndices[row_marker];
            lapText = lapIndex.ToString();

            // The gate field is the finish flag on rows where the lap index equals RecordCount, and
            // no gate on every row when there are no records.
            if (LapIndices[row_marker] == RecordCount)
                lapText = "f";
            if (RecordCount == 0)
                lapText = "0";

            // The columns are latitude, longitude, two angles, two smoothed g-forces, speed, peak
            // angle, intensity, flag, and gate text.
            writer.WriteLine(string.Format(culture, "{0},{1},{2},{3},{4},{5},{6},{7},{8},{9},{10}", Xs[row_marker], Ys[row_marker], Angles[row_marker * 2], Angles[(row_marker * 2) + 1], SmoothedGForces[row_marker * 2], SmoothedGForces[(row_marker * 2) + 1], Speeds[row_marker], PeakAngles[row_marker], Intensities[row_marker], Flags[row_marker], lapText));
        }

        writer.WriteLine(";");
        // The writer is closed before the stream; LastSavedPath is set only after a full write.
        writer.Close();
        file.Close();
        LastSavedPath = file.Name;

        return true;

    }

    /// <summary>
    /// Write out the speed tile format
    /// </summary>
    public bool WriteTextFileSafe(int length, string fileName)
    {
        // Same output as WriteTextFile, except that the data section writes one row for every
        // entry in Xs instead of a count taken from a byte length.
        string title = VehicleId.Trim();

        int row_marker;
        string lapText;
        int tile_count;
        FileStream file;
        StreamWriter writer;

        // If we are not told a file name, generate one
        if (fileName == null)
            fileName = string.Format(@"{0}_{1}_{2}_{3}_{4}_{5}_{6}.ptv", title, Day, Month, Year, Hour, Minute, Second);

        try
        {
            // On failure to open, the message is raised and false is returned before anything is
            // written.
            file = new FileStream(fileName, FileMode.Create);
            writer = new StreamWriter(file);
        }
        catch
        {
            RaiseMessage("Unable to open file: " + fileName + "!\n", true);
            return false;
        }

        RaiseMessage("Opening file: " + fileName, true);

        writer.WriteLine("; PTV Speed File");
        writer.WriteLine("; Name of export file: " + file.Name);
        writer.WriteLine("#VEHICLEID=" + VehicleId);

        writer.WriteLine(string.Format("#DATE={0:00}-{1:00}-{2} {3:00}:{4:00}:{5:00}", Day, Month, Year, Hour, Minute, Second));
        writer.WriteLine("#ACTIVITY=" + Activity);
        writer.WriteLine("#FILEID=" + FileId + "=");
        writer.WriteLine("#FILEVERSION=" + FileVersion + "=");
        writer.WriteLine("UpperLim/" + DeviceModel + ";Upper Limit");
        writer.WriteLine("#ADVANCED=" + IsManual);

        if (Label != null)
            writer.WriteLine("#TID={0}", Label);
        else
            writer.WriteLine("#TID=None");

        // No corner speed information
        if (!HasLapData)
        {
            writer.WriteLine(";No corner speed information");
            writer.WriteLine(";[Speed_Tiles]");
            writer.WriteLine(";");
        }
        else
        {
            writer.WriteLine("[trackpoints]", RecordCount);

            for (row_marker = 0; row_marker < Data.Id; row_marker++)
                writer.WriteLine(string.Format(culture, "{0},{1},{2},{3},{4}", row_marker + 1, Data.Waypoints[row_marker].GetShiftedPosition().X, Data.Waypoints[row_marker].GetShiftedPosition().Y, Data.Waypoints[row_marker].GetReversedShiftedPosition().X, Data.Waypoints[row_marker].GetReversedShiftedPosition().Y));

            writer.WriteLine("[/trackpoints]");
            
            if (UsesMiles)
                writer.WriteLine("[dataheader][dataheadermetric]");
            else
                writer.WriteLine("[dataheader]");

            for (row_marker = 0; row_marker < Data.Zones.Count; row_marker++)
            {
                writer.WriteLine(string.Format("#{0},{1:00}:{2:00}.{3:000}", Data.Zones[row_marker].Gate + 1, Data.Zones[row_marker].Minutes, Data.Zones[row_marker].Seconds, Data.Zones[row_marker].Milliseconds));
                writer.WriteLine(string.Format("{0},{1},{2},{3},{4},{5}", Data.Zones[row_marker].AverageSpeed, Data.Zones[row_marker].MaxSpeed, Data.Zones[row_marker].MaxAngle, Data.Zones[row_marker].MinAngle, (int)(Data.Zones[row_marker].MaxGForce / 0.01875f), (int)(Data.Zones[row_marker].MinGForce / 0.01875f)));
            }

            writer.WriteLine("[/dataheader]");
        }

        tile_count = Xs.Count - 1;

        if (tile_count < 0) tile_count = 0;
        writer.WriteLine("[data]");

        // Rows follow Xs.Count, so LapIndices, Speeds, PeakAngles, Intensities and Flags need at
        // least that many entries, and Angles and SmoothedGForces twice that many.
        for (row_marker = 0; row_marker < Xs.Count; row_marker++)
        {
            int lapIndex = LapIndices[row_marker];
            lapText = lapIndex.ToString();

            if (LapIndices[row_marker] == RecordCount)
                lapText = "f";
            if (RecordCount == 0)
                lapText = "0";

            // Same eleven columns as WriteTextFile; a lap index equal to RecordCount is written as
            // f, and everything is written as 0 when there are no records.
            writer.WriteLine(string.Format(culture, "{0},{1},{2},{3},{4},{5},{6},{7},{8},{9},{10}", Xs[row_marker], Ys[row_marker], Angles[row_marker * 2], Angles[(row_marker * 2) + 1], SmoothedGForces[row_marker * 2], SmoothedGForces[(row_marker * 2) + 1], Speeds[row_marker], PeakAngles[row_marker], Intensities[row_marker], Flags[row_marker], lapText));
        }

        writer.WriteLine(";");
        writer.Close();
        file.Close();
        LastSavedPath = file.Name;

        return true;
    }

    /// <summary>
    /// Writes the same file layout as the other writers, but takes every value from the TrackLog
    /// except DeviceModel, UsesMiles and the culture. Points are stored relative to log.Origin, and
    /// X is also multiplied by log.Scale.
    /// </summary>
    public bool WriteSessionFile(TrackLog log, string fileName)
    {
        // The generated file name and the DATE line put the month before the day, unlike the other
        // two writers.
        string title = VehicleId.Trim();

        int row_marker;
        string lapText;
        int tile_count;
        FileStream file;
        StreamWriter writer;

        // If we are not told a file name, generate one
        if (fileName == null)
            fileName = string.Format(@"{0}_{1}_{2}_{3}_{4}_{5}_{6}.ptv", title, log.Month, log.Day, log.Year, log.Hour, log.Minute, log.Second);

        // Try and open the output file
        try
        {
            file = new FileStream(fileName, FileMode.Create);
            writer = new StreamWriter(file);
        }
        catch
        {
            RaiseMessage("Unable to open file: " + fileName + "!\n", true);
            return false;
        }

        writer.WriteLine("; PTV Speed File");
        writer.WriteLine("; Name of export file: " + file.Name);
        writer.WriteLine("#VEHICLEID=" + log.VehicleId);

        // The date header is formatted month-day-year from the log.
        writer.WriteLine(string.Format("#DATE={0:00}-{1:00}-{2} {3:00}:{4:00}:{5:00}", log.Month, log.Day, log.Year, log.Hour, log.Minute, log.Second));
        writer.WriteLine("#ACTIVITY=" + log.Activity);
        writer.WriteLine("#FILEID=" + log.FileId + "=");
        writer.WriteLine("#FILEVERSION=" + log.FileVersion + "=");
        writer.WriteLine("UpperLim/" + DeviceModel + ";Upper Limit");
        // UseAltUnits fills the ADVANCED line, and a UNITS line is added that the other writers do
        // not have.
        writer.WriteLine("#ADVANCED=" + log.UseAltUnits);

        // The label is written only when ShowLabels is set; otherwise the units line reads none.
        if (log.ShowLabels)
            writer.WriteLine("#UNITS=" + log.Label);
        else
            writer.WriteLine("#UNITS=none");

        if (log.Name != null)
            writer.WriteLine("#TID=" + log.Name);
        else
            writer.WriteLine("#TID=None");

        // No corner speed information
        if (log.Markers == null)
        {
            writer.WriteLine(";No corner speed information");
            writer.WriteLine(";[Speed_Tiles]");
            writer.WriteLine(";");
        }
        else
        {
            // A null Markers list gives the placeholder lines; an empty list gives an empty
            // trackpoints section.
            writer.WriteLine("[trackpoints]", log.Markers.Count);

            for (row_marker = 0; row_marker < log.Markers.Count; row_marker++)
            {
                // Y is shifted by Origin.Y, while the position's X is divided by log.Scale before
                // the unscaled offset and Origin.X are added. Both are then in millionths.
                double e7s = log.Markers[row_marker].GetOffsetPositionRaw().Y;
                e7s += log.Origin.Y;
                e7s /= 1000000f;
                double e6s = log.Markers[row_marker].GetOffsetPositionRaw().X;
                // Only the part of X beyond the east offset is unscaled. Example: raw X 1200,
                // EastOffset 200, Scale 2: (1200 - 200) / 2 + 200 = 700, before Origin.X is added.
                e6s = (e6s - log.Markers[row_marker].EastOffset) / log.Scale + log.Markers[row_marker].EastOffset;
                e6s += log.Origin.X;
                e6s /= 1000000f;

                double e7e = log.Markers[row_marker].GetReversedOffsetPositionRaw().Y;
                e7e += log.Origin.Y;
                e7e /= 1000000f;
                double e6e = log.Markers[row_marker].GetReversedOffsetPositionRaw().X;
                // The reversed position uses the opposite sign of the offset: (X + EastOffset) /
                // Scale - EastOffset.
                e6e = (e6e + log.Markers[row_marker].EastOffset) / log.Scale - log.Markers[row_marker].EastOffset;
                e6e += log.Origin.X;
                e6e /= 1000000f;

                // The reversed position is written before the offset position, and Y before X in
                // each pair.
                writer.WriteLine(string.Format(culture, "{0},{1},{2},{3},{4}", row_marker + 1, e7e, e6e, e7s, e6s));
            }

            writer.WriteLine("[/trackpoints]");
            
            if (UsesMiles)
                writer.WriteLine("[dataheader][dataheadermetric]");
            else
                writer.WriteLine("[dataheader]");

            // Write out track corner attribute data
            if (log.Splits != null)
            {
                // Every lap except the last in Splits.Laps is written, and each lap is assumed to
                // have eight splits.
                for (row_marker = 0; row_marker < (log.Splits.Laps.Count - 1); row_marker++)
                {
                    for (int hh = 0; hh < 8; hh++)
                    {
                        // A split with a zero crossing time is skipped, so no line pair is written
                        // for that gate in that lap.
                        if (log.Splits.Laps[row_marker].Splits[hh].CrossingTime.TotalMilliseconds != 0)
                        {
                            writer.WriteLine(string.Format("#{0},{1:00}:{2:00}.{3:000}", hh + 1, log.Splits.Laps[row_marker].Splits[hh].CrossingTime.Minutes, log.Splits.Laps[row_marker].Splits[hh].CrossingTime.Seconds, log.Splits.Laps[row_marker].Splits[hh].CrossingTime.Milliseconds));
                            // The speeds are cut to int, and the g-forces are rescaled with
                            // 0.01875 as in the other writers.
                            writer.WriteLine(string.Format("{0},{1},{2},{3},{4},{5}", (int)log.Splits.Laps[row_marker].Splits[hh].AverageSpeed, (int)log.Splits.Laps[row_marker].Splits[hh].MaxSpeed, log.Splits.Laps[row_marker].Splits[hh].MaxAngle, log.Splits.Laps[row_marker].Splits[hh].MinAngle, (int)(log.Splits.Laps[row_marker].Splits[hh].MaxGForce / 0.01875f), (int)(log.Splits.Laps[row_marker].Splits[hh].MinGForce / 0.01875f)));
                        }
                    }
                }
            }

            writer.WriteLine("[/dataheader]");
        }

        tile_count = log.Points.Count - 1;
        if (tile_count < 0)
            tile_count = 0;

        writer.WriteLine("[data]");

        for (row_marker = 0; row_marker < log.Points.Count; row_marker++)
        {
            // LapMarks are stored from zero, so one is added; the result is the gate text unless
            // it reaches GateCount.
            int lapNumber = log.LapMarks[row_marker] + 1;

            lapText = lapNumber.ToString();

            // Without split data no sample is marked as the finish.
            if (log.Splits != null && log.LapMarks[row_marker]+1 == log.Splits.GateCount)
                lapText = "f";

            // Y gets only the origin added. Example with Origin.Y 51000000: stored 500000 gives
            // 51.5 degrees.
            double e7 = log.Points[row_marker].Y;
            e7 += log.Origin.Y;
            e7 /= 1000000f;
            double e6 = log.Points[row_marker].X;
            // X is divided by log.Scale before the origin is added. Example: X 200000, Scale 2,
            // Origin.X 0 gives 0.1 degrees.
            e6 /= log.Scale;
            e6 += log.Origin.X;
            e6 /= 1000000f;

            // Cadences fill the peak angle column, and intensity and flag are fixed at 4 and 1 for
            // every row.
            writer.WriteLine(string.Format(culture, "{0},{1},{2},{3},{4},{5},{6},{7},{8},{9},{10}", e7, e6, log.RawAngles[row_marker * 2], log.RawAngles[(row_marker * 2) + 1], (int)(log.GForces[(row_marker * 2)] / 0.01875f), (int)(log.GForces[(row_marker * 2) + 1] / 0.01875f), log.Speeds[row_marker], log.Cadences[row_marker], 4, 1, lapText));
        }

        writer.WriteLine(";");
        writer.Close();
        file.Close();
        LastSavedPath = file.Name;

        return true;
    }

    /// <summary>
    /// Walks the angles backwards from the end and, for each sample with a peak marker, scales the
    /// angles before it so that the largest same-signed angle matches the peak value. It always
    /// returns true.
    /// </summary>
    public bool CorrectAngles()
    {
        int maxValue;
        int maxPos = 0;
        int count = 0;
        int negPos = 0;
        // One slot per angle, two per sample, so PeakAngles must hold at least half as many
        // entries as Angles.
        int[] tileArray = new int[Angles.Count];

        // The scans read this unscaled copy while the scaling below writes into Angles, so
        // earlier scaling never changes what later scans detect.
        Angles.CopyTo(tileArray);

        // Walks the angles backwards, two per sample, so marker >> 1 is the sample index. A
        // sample whose peak angle is not -255 marks a peak to match. The inner scan moves the same
        // marker variable, so a scanned span is not visited again by this loop.
        for (int marker = tileArray.Length - 1; marker > -1; marker--)
        {
            if (PeakAngles[marker >> 1] == -255)
                continue;

            // maxValue is the target peak for this span. negPos keeps the index where the span
            // starts, so scaling covers the indices from negPos down to where the scan stops.
            maxValue = PeakAngles[marker >> 1];
            maxPos = 0;
            negPos = marker;
            count = 0;

            // The scan starts one angle below the marked one.
            if (marker > 0)
                marker--;

            // Phase 0 looks for the first same-signed angle above 10. Phase 1 tracks the largest
            // same-signed angle. Phase 1 stops at a value below 3, at a sign change, or at the
            // next marked sample.
            while (marker > -1 && count < 2)
            {
                switch (count)
                {
                    case 0:
                        // find the first non-zero distance
                        if (Math.Abs(tileArray[marker]) > 10 && (tileArray[marker] * maxValue) > 0)
                            count = 1;

                        break;
                    case 1:
                        // find the first max distance (this needs to match sign)
                        if (Math.Abs(tileArray[marker]) > Math.Abs(maxPos) && (tileArray[marker] * maxValue) > 0)
                            maxPos = tileArray[marker];

                        // find the first zero distance
                        if (Math.Abs(tileArray[marker]) < 3)
                            count = 2;

                        // sign has changed, so we have reached the end of this speed value distance
                        if ((tileArray[marker] * maxValue) < 0)
                            count = 2;

                        // don't grow on the next speed marker
                        if (PeakAngles[marker >> 1] != -255)
                        {
                            count = 2;
                            // Adding 2 before the loop's decrement leaves marker one above the
                            // index of the next marked sample. The scaling below then excludes
                            // that index, and the outer loop's decrement visits it next.
                            marker += 2;
                        }

                        break;
                    default:
                        count = 3;
                        break;
                }

                marker--;
            }

            // The scan can run off the front of the list, and this clamp keeps the scaling loop's
            // lower bound at zero.
            if (marker < 0)
                marker = 0;

            // Scaling happens only when the span closed normally and a same-signed maximum was
            // found; otherwise a status message is raised and the angles stay as they are.
            if (count == 2 && maxPos != 0)
            {
                // Example: peak 30 and span maximum 40 give 0.75; a span maximum of 20 would give
                // 1.5, capped at 1, leaving the angles unchanged.
                double factor = (double)maxValue / (double)maxPos;

                if (factor > 1)
                    factor = 1;

                factor = Math.Abs(factor);

                // The scaled values are written to Angles and truncated to int; the scans keep
                // reading the unscaled copy.
                for (int sloppy = negPos; sloppy > marker; sloppy--)
                    Angles[sloppy] = (int)(factor * Angles[sloppy]);
            }
            else
                RaiseMessage("%2%%2%%2%%2%\n", false);
        }

        return true;
    }

    /// <summary>
    /// Despite the name, the smoothed values are derived from the change in Speeds, not from
    /// GForces. Returns false only when smoothing is asked for and there are fewer than 12 speeds.
    /// </summary>
    public bool ComputeSmoothedGForces(bool smooth)
    {
        // Starts as a copy of GForces, so returning early keeps those values and keeps
        // the two values per sample layout.
        SmoothedGForces = new List<int>(GForces.Count);
        SmoothedGForces.AddRange(GForces);

        // If smoothing is off, simply copy the array
        if (!smooth)
            return true;

        // Get out if there aren't enough values to be reliable
        if (Speeds.Count < 12)
            return false;

        // One slot per sample; new float arrays start at zero, so skipped entries read as 0.
        float[] values = new float[Speeds.Count];

        // 4 start values are ignored
        for (int row_marker = 0; row_marker < 3; row_marker++)
            values[row_marker] = 0f;

        // 4 end values are ignored
        for (int row_marker = values.Length - 1; row_marker >= values.Length - 4; row_marker--)
            values[row_marker] = 0f;

        // The slope over 7 samples is scaled by 24.19. Example: speed rising from 100 to 107
        // gives 7 * 24.19 / 7 = 24.19, stored as 24. The first and last four entries stay zero.
        for (int row_marker = 4; row_marker < values.Length - 4; row_marker++)
        {
            // Example: Speeds[1] = 100 and Speeds[8] = 107 give values[4] = 7 * 24.19 / 7 = 24.19.
            values[row_marker] = Speeds[row_marker + 4] - Speeds[row_marker - 3];
            values[row_marker] = values[row_marker] * 24.19f;
            values[row_marker] = values[row_marker] / 7f;
        }

        // Entry 2i takes the value and entry 2i+1 the midpoint to the next value. This needs
        // GForces to hold two entries per sample.
        for (int row_marker = 0; row_marker < values.Length; row_marker++)
        {
            // The writes run to 2 * Speeds.Count - 1, so GForces must have at least twice as many
            // entries as Speeds. Example: values 24 and 30 give 24 and a midpoint of 27.
            SmoothedGForces[row_marker * 2] = (int)values[row_marker];

            if (row_marker != (values.Length - 1))
                SmoothedGForces[(row_marker * 2) + 1] = (int)((values[row_marker] + values[row_marker + 1]) / 2);
        }

        // The last sample has no next value for its midpoint, so its odd entry copies the even one
        // before it.
        SmoothedGForces[SmoothedGForces.Count - 1] = SmoothedGForces[SmoothedGForces.Count - 2];

        return true;
    }

    /// <summary>
    /// Writes the maximum and minimum smoothed g-forces of each lap back into the zone
    /// data, so that the viewer can display the values.
    /// </summary>
    public bool AssignLapMinMax()
    {
        // last counts every sample with a non-zero lap index, so the zone written for a finish
        // sample is the number of such samples seen so far minus one.
        int last = -1;
        float maxGForce = 0;
        float minGForce = 0;

        // Both lists must come from ParseSamples with two g-forces per sample.
        if (LapIndices.Count * 2 != GForces.Count)
            return false;

        if (Data == null)
        {
            MessageBox.Show(";Huh?? Empty corner tile data?");
            return false;
        }

        // maxGForce and minGForce are the running maximum and minimum. They start at 0, so the
        // maximum is never below zero and the minimum never above it.
        for (int row_marker = 0; row_marker < LapIndices.Count; row_marker++)
        {
            // Same scaling as ParseFile uses for zone g-forces. Example: 40 * 1.5 / 80 = 0.75.
            float val = SmoothedGForces[row_marker * 2] * 1.5f / 80f;
            if (val > maxGForce)
                maxGForce = val;
            if (val < minGForce)
                minGForce = val;
            val = SmoothedGForces[row_marker * 2 + 1] * 1.5f / 80f;
            if (val > maxGForce)
                maxGForce = val;
            if (val < minGForce)
                minGForce = val;

            // A zero lap index means no gate on this sample, so the running figures keep growing
            // into the next sample.
            if (LapIndices[row_marker] != 0)
            {
                last++;

                // Only samples whose lap index equals RecordCount write into a zone; other gate
                // samples just advance last.
                if (LapIndices[row_marker] == RecordCount)
                {
                    // An index equal to the zone count gets past this check, but the Count > last
                    // test below then skips the write.
                    if (last > Data.Zones.Count)
                    {
                        MessageBox.Show(";Hm, index error. too many corner entries for tile size!");
                        return false;
                    }

                    if (Data.Zones == null)
                        return false;

                    if (Data.Zones.Count > last)
                    {
                        // Only zones marked as finish zones by ParseFile may receive the values;
                        // any other zone stops the method with a message box.
                        if (!Data.Zones[last].IsFinish)
                        {
                            MessageBox.Show(";Badgered: corner speed tiles marked incomplete!");
                            return false;
                        }

                        // The zone is read out, changed and put back at the same index, so the
                        // list position of each zone is kept.
                        Snapshot zone = Data.Zones[last];
                        zone.MaxGForce = maxGForce;
                        zone.MinGForce = minGForce;

                        Data.Zones.RemoveAt(last);
                        Data.Zones.Insert(last, zone);

                        // The running extremes restart from zero only after a write, so each
                        // finish zone covers the samples since the previous write.
                        maxGForce = 0;
                        minGForce = 0;
                    }
                }
            }
        }

        return true;
    }

    /// <summary>
    /// Writes the per-lap maxima, minima and averages back into the zone
    /// data, so that the viewer can display the values.
    /// </summary>
    public bool ApplyLapStatistics()
    {
        // Same walk as AssignLapMinMax, but it also totals speeds, counts samples and tracks angle
        // extremes per lap.
        int last = -1;
        float maxGForce = 0;
        float minGForce = 0;
        float dist = 0;
        float samples = 0;
        float maxSample = 0;
        float maxVar = 1;
        int maxAngle = 0;
        int minAngle = 0;

        // 1.609344 is the number of kilometres in a mile, applied to the speed average and
        // maximum.
        if (UsesMiles)
            maxVar *= 1.609344f;

        if (LapIndices.Count * 2 != GForces.Count)
            return false;

        if (Data == null)
        {
            MessageBox.Show(";Huh?? Empty corner tile data?");
            return false;
        }

        // Each sample adds to the running totals before the gate check, so the finish sample
        // itself belongs to the lap it closes.
        for (int row_marker = 0; row_marker < LapIndices.Count; row_marker++)
        {
            float val = SmoothedGForces[row_marker * 2];
            if (val > maxGForce)
                maxGForce = val;
            if (val < minGForce)
                minGForce = val;
            val = SmoothedGForces[row_marker * 2 + 1];
            if (val > maxGForce)
                maxGForce = val;
            if (val < minGForce)
                minGForce = val;

            // Speeds are summed raw; the mile factor is applied only when the zone is written.
            val = Speeds[row_marker];
            dist += val;

            if (val > maxSample)
                maxSample = val;

            // Both angles of the sample count toward the extremes, and since the extremes start at
            // 0, MaxAngle is never below 0 and MinAngle never above it.
            int speed = Angles[row_marker * 2];
            if (speed > maxAngle)
                maxAngle = speed;
            if (speed < minAngle)
                minAngle = speed;
    
            speed = Angles[row_marker * 2 + 1];
            if (speed > maxAngle)
                maxAngle = speed;
            if (speed < minAngle)
                minAngle = speed;

            // The sample count is a float so that the average below is computed in floating point.
            samples++;

            if (LapIndices[row_marker] != 0)
            {
                last++;

                if (LapIndices[row_marker] == RecordCount)
                {
                    if (last > Data.Zones.Count)
                    {
                        MessageBox.Show(";Hm, index error. too many corner entries for tile size!");
                        return false;
                    }

                    if (Data.Zones == null)
                        return false;

                    if (Data.Zones.Count > last)
                    {
                        if (!Data.Zones[last].IsFinish)
                        {
                            MessageBox.Show(";Badgered: corner speed tiles marked incomplete!");
                            return false;
                        }

                        // MaxGForce and MinGForce get raw smoothed values here, without the
                        // 1.5 / 80 scaling that AssignLapMinMax uses. Example: speeds 100, 110
                        // and 120 give AverageSpeed 110, or 177 with UsesMiles.
                        Snapshot zone = Data.Zones[last];
                        zone.MaxGForce = maxGForce;
                        zone.MinGForce = minGForce;
                        zone.MinAngle = minAngle;
                        zone.MaxAngle = maxAngle;
                        // With UsesMiles, a raw maximum of 100 is stored as 160, the product being
                        // truncated to int.
                        zone.MaxSpeed = (int)(maxSample * maxVar);

                        // samples is at least 1 here, because the current sample was counted
                        // before the gate check.
                        if (samples > 0)
                            zone.AverageSpeed = (int)((dist * maxVar) / samples);

                        Data.Zones.RemoveAt(last);
                        Data.Zones.Insert(last, zone);

                        // All accumulators restart only after a write, so samples between gates
                        // with no finish index carry over into the next finish zone.
                        maxGForce = 0;
                        minGForce = 0;
                        maxAngle = 0;
                        minAngle = 0;
                        maxSample = 0;
                        dist = 0;
                        samples = 0;
                    }
                }
            }
        }

        return true;
    }

    /// <summary>
    /// write corner values into the speed tile, so that viewer can see  them
    /// </summary>
    public bool AssignLapBounds()
    {
        // Same walk and checks as AssignLapMinMax, but it stores the extremes through the zone's
        // setter methods.
        int last = -1;
        float maxGForce = 0;
        float minGForce = 0;

        if (LapIndices.Count * 2 != GForces.Count)
            return false;

        if (Data == null)
        {
            MessageBox.Show(";Huh?? Empty corner tile data?");
            return false;
        }

        for (int row_marker = 0; row_marker < LapIndices.Count; row_marker++)
        {
            // Same 1.5 / 80 scaling as AssignLapMinMax.
            float val = SmoothedGForces[row_marker * 2] * 1.5f / 80f;
            if (val > maxGForce)
                maxGForce = val;
            if (val < minGForce)
                minGForce = val;
            val = SmoothedGForces[row_marker * 2 + 1] * 1.5f / 80f;
            if (val > maxGForce)
                maxGForce = val;
            if (val < minGForce)
                minGForce = val;

            if (LapIndices[row_marker] != 0)
            {
                last++;

                if (LapIndices[row_marker] == RecordCount)
                {
                    if (last > Data.Zones.Count)
                    {
                        MessageBox.Show(";Hm, index error. too many corner entries for tile size!");
                        return false;
                    }

                    if (Data.Zones == null)
                        return false;

                    if (Data.Zones.Count > last)
                    {
                        if (!Data.Zones[last].IsFinish)
                        {
                            MessageBox.Show(";Badgered: corner speed tiles marked incomplete!");
                            return false;
                        }

                        // The running extremes are not reset after this write, so each later
                        // finish zone gets the extremes over all samples up to it.
                        Snapshot zone = Data.Zones[last];
                        zone.SetMaxGForce(maxGForce);
                        Data.Zones[last].SetMinGForce(minGForce);
                    }
                }
            }
        }

        return true;
    }


    /// <summary>
    /// Ensures that  the distance of vectors is consistent over a long forward distance.
    /// </summary>
    public bool SmoothTrack()
    {
        // Speeds, Flags and Intensities must be at least as long as Xs, because each row is
        // tested through IsGoodSample and the distance bound.
        if (Xs.Count < 10)
            return false;

        if (Ys.Count < 10)
            return false;

        if (Xs.Count != Ys.Count)
            return false;

        // state 0 means positions are following the anchor row current_row, state 10 is waiting
        // for a good sample, and state 20 is waiting for a good sample that is close enough.
        // bad_row holds IsGoodSample's result as it stands, so true means good.
        int state = 0;
        int current_row = 0;
        bool bad_row = true;
        double dist = 0.0;
        // Threshold for moving from state 0 to state 20, measured in the units that
        // ApproximateDistance returns.
        double max_distance = 10.0;
        bool fixup = false;

        // Row 0 is the first anchor and is never changed by the interpolation.
        for (int row_marker = 1; row_marker < Xs.Count; row_marker++)
        {
            // The distance is always measured from the current anchor, which only moves on good,
            // close samples or after a fixup.
            bad_row = IsGoodSample(row_marker);
            dist = gridRenderer.ApproximateDistance(new PointD(Xs[row_marker], Ys[row_marker]), new PointD(Xs[current_row], Ys[current_row]));

            switch (state)
            {
                // A bad sample leaves the anchor in place and goes to state 10; a good but distant
                // one goes to state 20; a good, close one becomes the new anchor.
                case 0:
                    {
                        if (!bad_row)
                            state = 10;
                        else if (dist > max_distance)
                            state = 20;
                        else
                            current_row = row_marker;

                        break;
                    }
                // The first good sample after a run of bad ones triggers interpolation, with no
                // distance test.
                case 10:
                    {
                        if (bad_row)
                        {
                            fixup = true;
                            state = 0;
                        }

                        break;
                    }
                // A bad sample moves back to state 10. A good one is accepted once it is within
                // the distance bound, which grows with the anchor's speed and the gap. Example:
                // speed 50 and a gap of 2 give 50 * 1.6 * 2.78 * 2 * 2 = 889.6.
                case 20:
                    {
                        if (!bad_row)
                            state = 10;
                        else if (dist <= (Speeds[current_row] * 1.6 * 2.78 * (row_marker - current_row) * 2))
                        {
                            fixup = true;
                            state = 0;
                        }

                        break;
                    }
            }

            if (fixup)
            {
                // The gap is at least 1, so the division below is safe even when the rows touch.
                double tmp1 = row_marker - current_row;

                if (tmp1 < 1)
                    tmp1 = 1;

                // Per-row steps for a straight line. Example: anchor X 10, target X 13 three rows
                // later gives a step of 1, so the rows between become 11 and 12.
                double increment1 = (Xs[row_marker] - Xs[current_row]) / tmp1;
                double increment2 = (Ys[row_marker] - Ys[current_row]) / tmp1;

                // Only the rows strictly between the anchor and the target are rewritten; the
                // target then becomes the new anchor.
                for (int sloppy = current_row + 1; sloppy < row_marker; sloppy++)
                {
                    Xs[sloppy] = Xs[current_row] + (increment1 * (sloppy - current_row));
                    Ys[sloppy] = Ys[current_row] + (increment2 * (sloppy - current_row));
                }

                current_row = row_marker;
            }

            fixup = false;
        }

        // If we left while expecting bad value, we must copy
        if (state != 0)
        {
            // When the loop ends in a waiting state, every row after the anchor takes the anchor's
            // position.
            for (int sloppy = current_row + 1; sloppy < Xs.Count; sloppy++)
            {
                Xs[sloppy] = Xs[current_row];
                Ys[sloppy] = Ys[current_row];
            }
        }

        return true;
    }

    /// <summary>
    /// Decide if a track position sample is good enough to be put out to the world
    /// </summary>
    private bool IsGoodSample(int index)
    {
        // Positions where both coordinates are within 0.2 of zero are treated as having no fix.
        if (Math.Abs(Xs[index]) < 0.2 && Math.Abs(Ys[index]) < 0.2)
            return false;

        // A sample with flag 0, meaning its intensity byte was 63 or below, is rejected.
        if (Flags[index] < 1)
            return false;

        // Masked intensities below 5 are rejected, so a good sample needs at least 5 in the low
        // six bits.
        if (Intensities[index] < 5)
            return false;
        return true;
    }

}

#region Delegates

/// <summary>
/// Signature for OnMessage; the bool is passed through from RaiseMessage and tells the listener
/// whether to log the text.
/// </summary>
public delegate void MessageHandler(string message, bool log);

#endregion

/*
 * Reads a sectioned text log of a timed track session into parallel lists with one entry per
 * sample, or two entries per sample for angles, radians and g-forces, and turns those lists into
 * lap and split statistics and a styled text report. LoadFile fills the header fields, gate
 * markers, recorded gate times (Session.Zones) and the per-sample lists. It then repairs GPS jumps
 * and derives bounds, lap assignments and headings. Recenter or ShiftOrigin move coordinates so
 * they are relative to an origin. MatchMarkersFirst produces a per-sample gate list that
 * BuildLapsFromMarks turns into laps, while BuildLaps works from Session zones instead.
 * RenderReport prints a LapTimes into a RichTextBox. Most getters add the shared Offset to their
 * index, and sample indices convert to time at 100 ms per sample.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

public sealed partial class TrackLog : ICloneable {
    public string Activity = string.Empty;
    public string FileId = string.Empty;
    public string FileVersion = string.Empty;
    public string Name = string.Empty;
    public string FilePath = string.Empty;
    public bool HasMetricHeader = true;
    public bool IsMetric = true;
    public string VehicleId = string.Empty;
    public string Caption = string.Empty;
    public string BaseName = string.Empty;
    /// <summary>
    /// Supplies meters-per-unit and distance conversions. Recenter replaces it, and LoadFile, the
    /// repair pass and ComputeMarkerFraction all call it.
    /// </summary>
    private GeoGridRenderer renderer = new GeoGridRenderer();
    /// <summary>
    /// The box RenderReport is writing into; it is set at the start of RenderReport, and the
    /// AppendStyled overloads write to it, so they are only usable during a report.
    /// </summary>
    private RichTextBox output;

    /// <summary>
    /// One position per sample, with X as longitude and Y as latitude, each multiplied by 1,000,000
    /// and truncated to an integer when loaded. After Recenter they are relative to Origin, and X
    /// is also multiplied by Scale.
    /// </summary>
    public List<PointD> Points;
    /// <summary>
    /// RawAngles, Radians and GForces get two entries per sample, so sample n lives at 2n and 2n+1.
    /// The getters only read the 2n entry.
    /// </summary>
    public List<int> RawAngles;
    public List<double> Radians;
    public List<float> GForces;
    /// <summary>
    /// Running total of DistanceMeters between consecutive samples, so entry n is the distance from
    /// sample 0 to sample n, and entry 0 is 0.
    /// </summary>
    public List<double> Distances;
    /// <summary>
    /// Stored as read from the file. GetSpeed multiplies by 1.609344 when IsMetric is set.
    /// </summary>
    public List<float> Speeds;
    public List<int> Cadences;
    /// <summary>
    /// Per-sample gate index from the data rows: 0 to 6 for gate marks '1' to '7', Markers.Count -
    /// 1 for a finish mark, and -1 for no mark.
    /// </summary>
    public List<int> LapMarks;
    public List<double> Headings;
    /// <summary>
    /// Per-sample lap or gate assignment. It is first forward-filled while parsing and then rebuilt
    /// backwards at the end of LoadFile or by BuildLapsFromMarks.
    /// </summary>
    public List<int> LapIndexes;

    public int Mode = 0;
    public bool UseAltUnits = false;
    /// <summary>
    /// Reference point subtracted by Recenter or ShiftOrigin. RenderReport and
    /// ComputeMarkerFraction add it back to recover absolute values.
    /// </summary>
    public PointD Origin;
    public Color LineColor;
    public Pen TrackPen;
    public Pen LapPen;
    public Pen MarkerPen;
    public bool HasFinish;
    /// <summary>
    /// Kept as the bounding box of Points by LoadFile, and shifted with the points by Recenter and
    /// ShiftOrigin. OffsetPoints, SmoothPoints and the trim methods do not update it.
    /// </summary>
    public PointD MaxBounds;
    public PointD MinBounds;
    /// <summary>
    /// Added to the index by every getter whose name lacks the Offset suffix. The suffixed variants
    /// take the offset as an argument instead. CloneDeep resets it to 0.
    /// </summary>
    public int Offset = 0;
    public List<TrackMarker> Markers;
    /// <summary>
    /// Holds the gate times read from the data header (Zones), the finish sample indices (Offsets),
    /// the marker count (Id) and whether the metric header was seen (IsActive).
    /// </summary>
    public TrackTable Session;
    public int FinishCount = 0;
    public int Day;
    public int Month;
    public int Year;
    public int Hour;
    public int Minute;
    public int Second;
    public LapTimes Laps;
    public LapTimes Splits;
    public Bitmap Snapshot;
    /// <summary>
    /// Sample indices of finish marks in ascending file order. FindLapIndex binary-searches it, so
    /// it must stay sorted.
    /// </summary>
    public List<int> LapEnds = new List<int>();
    public bool IsChanged = false;
    public bool IsDirty = false;
    public bool IsLocked = false;
    /// <summary>
    /// Ratio Recenter applies to X so that X and Y steps cover comparable ground distance. It stays
    /// 1.0 until Recenter runs.
    /// </summary>
    public double Scale = 1.0;
    public bool ShowLabels = false;
    public string Label = "+,-,%";
    public int FontSize = 12;
    /// <summary>
    /// Fraction of the segment length found by the last ComputeMarkerFraction call.
    /// </summary>
    public double LastFraction = 0;
    public bool ShowLapTimes = true;

    /// <summary>
    /// Paired lists get twice the initial capacity of per-sample lists because each sample adds two
    /// entries to them.
    /// </summary>
    public TrackLog() {
        Points = new List<PointD>(1024);
        RawAngles = new List<int>(2048);
        Radians = new List<double>(2048);
        GForces = new List<float>(2048);
        Distances = new List<double>(2048);
        Speeds = new List<float>(1024);
        Cadences = new List<int>(1024);
        LapMarks = new List<int>(1024);
        Headings = new List<double>(1024);
        LapIndexes = new List<int>(1024);
        Mode = 0;

        TrackPen = new Pen(Color.Black, 2);
        LapPen = new Pen(Color.Black, 2);
        MarkerPen = new Pen(Color.Black, 2);

        MaxBounds = new PointD(0, 0);
        MinBounds = new PointD(0, 0);
    }

    /// <summary>
    /// Makes coordinates relative to origin and stretches X by the ratio of the two MetersPerUnit
    /// components at that origin. Points are replaced by a new list. Markers are changed in place,
    /// so Markers must be non-null and any other holder of these marker objects sees the change.
    /// Bounds get the same shift and scale rather than being recomputed.
    /// </summary>
    public void Recenter(PointD origin) {
        Origin = origin;
        renderer = new GeoGridRenderer();
        PointD degree = renderer.MetersPerUnit(Origin);
        Scale = 1;
        if (degree.Y != 0) {
            // When the Y component is zero, Scale stays 1 so the division never runs with a zero
            // divisor.
            Scale = degree.X / degree.Y;
        }
        List<PointD> shifted = new List<PointD>(Points.Count);
        for (int i = 0; i < Points.Count; i++) {
            // The origin is subtracted before scaling, so X becomes (X - origin.X) * Scale. For
            // example, with X 1,000,500, origin 1,000,000 and Scale 0.8, the result is 400.
            PointD point = new PointD(Points[i].X - origin.X, Points[i].Y - origin.Y);
            point.X = point.X * Scale;
            shifted.Add(point);
        }
        for (int m = 0; m < Markers.Count; m++) {
            // Marker positions go through the same subtract-then-scale steps, so gates stay
            // aligned with the track.
            Markers[m].Position.Y -= origin.Y;
            Markers[m].Position.X -= origin.X;
            Markers[m].Position.X = Markers[m].Position.X * Scale;
        }
        Points = shifted;
        MaxBounds.X -= origin.X;
        MaxBounds.X = MaxBounds.X * Scale;
        MinBounds.X -= origin.X;
        MinBounds.X = MinBounds.X * Scale;
        MaxBounds.Y -= origin.Y;
        MinBounds.Y -= origin.Y;
    }

    /// <summary>
    /// Same translation as Recenter but without touching Scale, so X is only shifted. Markers are
    /// again changed in place and must be non-null.
    /// </summary>
    public void ShiftOrigin(PointD origin) {
        Origin = origin;
        List<PointD> shifted = new List<PointD>(Points.Count);
        for (int i = 0; i < Points.Count; i++) {
            PointD point = new PointD(Points[i].X - origin.X, Points[i].Y - origin.Y);
            shifted.Add(point);
        }
        for (int m = 0; m < Markers.Count; m++) {
            Markers[m].Position.X -= origin.X;
            Markers[m].Position.Y -= origin.Y;
        }

        Points = shifted;
        MaxBounds.X -= origin.X;
        MinBounds.X -= origin.X;
        MaxBounds.Y -= origin.Y;
        MinBounds.Y -= origin.Y;
    }

    /// <summary>
    /// Returns false if the file cannot be opened or holds no data rows, and true otherwise. Lines
    /// are handled by a small state machine kept in section: 0 between sections, 10 inside
    /// [trackpoints], 20 inside [dataheader], 21 right after a finish-gate time in the data header,
    /// and 30 after [data]. Fields not reset here, such as Name and the date parts, keep earlier
    /// values when the file lacks them.
    /// </summary>
    public bool LoadFile(string path) {
        System.IO.FileStream stream;
        System.IO.StreamReader reader;
        string[] pathParts;
        int
            currentLap = -1;
        char[] separator;
        double
            longitude = 0,
            latitude = 0;
        int[] fields;
        int sampleIndex,
            section,
            pointIndex,
            minutes,
            seconds,
            milliseconds,
            maxSpeed,
            averageSpeed,
            maxAngle,
            minAngle,
            maxGForce,
            minGForce;
        Snapshot snapshot;
        string[] tokens;
        PointD point;
        CultureInfo
            culture;
        double parsed;
        string line;
        string[] keyValue;
        double
            lat1,
            lon1,
            lat2,
            lon2;

        TrackMarker marker;
        bool parseFailed;
        PointD previousPoint,
            speedLimit;
        int lastGood,
            state;
        double
            stepX,
            stepY;

        try {
            // FileShare.ReadWrite lets the file be opened while another writer still holds it. Any
            // exception while opening turns into a false result before any state is changed.
            stream = new System.IO.FileStream(path, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite);
            reader = new System.IO.StreamReader(stream);
        } catch (Exception) {
            return false;
        }
        // Splits on both '\' and the platform separator and keeps the text before the first '.',
        // so "C:\logs\run.a.txt" gives BaseName "run".
        pathParts = path.Split(new char[] { '\\', System.IO.Path.DirectorySeparatorChar });
        if (pathParts.Length > 0) {
            BaseName = pathParts[pathParts.Length - 1];
            if (BaseName.Contains(".")) {
                this.BaseName = BaseName.Split(new char[] { '.' })[0];
            }
        }
        FilePath = path;
        // Every per-sample list is replaced so a second load does not append to the first.
        // Headings is rebuilt by ComputeHeadings at the end instead.
        Points = new List<PointD>(1024);
        RawAngles = new List<int>(2048);
        Radians = new List<double>(2048);
        GForces = new List<float>(2048);
        Distances = new List<double>(2048);
        Speeds = new List<float>(1024);
        Cadences = new List<int>(1024);
        LapMarks = new List<int>(1024);
        LapIndexes = new List<int>(1024);
        Mode = 0;
        currentLap = -1;
        Laps = new LapTimes();
        separator = new char[] { ',' };
        longitude = 0;
        latitude = 0;
        // Slots 0 to 7 receive the eight integer columns of a data row, and slot 8 the decoded
        // gate mark.
        fields = new int[9];
        sampleIndex = 0;
        section = 0;
        pointIndex = 0;
        minutes = 0;
        seconds = 0;
        milliseconds = 0;
        maxSpeed = 0;
        averageSpeed = 0;
        maxAngle = 0;
        minAngle = 0;
        maxGForce = 0;
        minGForce = 0;

        tokens = new string[] { string.Empty };

        Session = new TrackTable();
        LapEnds = new List<int>(1);

        point = new PointD(0, 0);
        // A fixed en-US culture makes '.' the decimal separator for coordinates, whatever the
        // user's locale is.
        culture = new CultureInfo("en-US");
        parsed = 0;

        while (!reader.EndOfStream) {
            line = reader.ReadLine();
            if (section == 0) {
                // Outside any section, a blank line or one starting with ';' is skipped.
                if (line.Length == 0 || line[0] == ';') {
                    continue;
                }
                // Header keys are matched case-insensitively, and each header line ends with
                // continue, so it never reaches the section tags.
                if (line[0] == '#') {
                    keyValue = line.Split(new char[] { '=' });
                    if (keyValue.Length < 1) {
                        continue;
                    }
                    switch (keyValue[0].ToUpper()) {
                        case "#TID":
                            tokens = line.Split(new char[] { '=' });
                            if (tokens.Length < 2) {
                                continue;
                            }
                            this.Name = tokens[1];
                            // Name is cut to 15 characters and VehicleId to 22, so longer values
                            // in the file are truncated.
                            if (Name.Length > 15) {
                                Name = Name.Substring(0, 15);
                            }
                            break;
                        case "#VEHICLEID":
                            tokens = line.Split(new char[] { '=' });
                            if (tokens.Length < 2) {
                                continue;
                            }
                            VehicleId = tokens[1];
                            if (VehicleId.Length > 22) {
                                VehicleId = VehicleId.Substring(0, 22);
                            }
                            break;
                        case "#ACTIVITY":
                            tokens = line.Split(new char[] { '=' });
                            if (tokens.Length < 2) {
                                continue;
                            }
                            this.Activity = tokens[1];
                            break;
                        case "#DATE":
                            tokens = line.Split(new char[] { '=' });
                            // A #DATE line with exactly two '=' signs and an 8-character value is
                            // stored into Activity, and the date fields are left untouched.
                            if ((tokens.Length == 3) && (tokens[1].Length == 8)) {
                                this.Activity = tokens[1];
                                continue;
                            }

                            if (tokens.Length < 2) {
                                continue;
                            }
                            // Otherwise the value must split into exactly six pieces on '-', ' '
                            // and ':', read in the order month, day, year, hour, minute, second. A
                            // piece that does not parse becomes 0 and is then raised by Clamp; for
                            // example, a bad month becomes 1.
                            tokens = tokens[1].Split(new char[] { '-', ' ', ':' });
                            if (tokens.Length != 6) {
                                continue;
                            }
                            int.TryParse(tokens[0], out Month);
                            int.TryParse(tokens[1], out Day);
                            int.TryParse(tokens[2], out Year);
                            int.TryParse(tokens[3], out Hour);
                            int.TryParse(tokens[4], out Minute);
                            int.TryParse(tokens[5], out Second);

                            Clamp(ref this.Month, 1, 12);
                            Clamp(ref this.Day, 1, 31);
                            Clamp(ref this.Year, 2000, 2100);
                            Clamp(ref this.Hour, 0, 24);
                            Clamp(ref this.Minute, 0, 60);
                            Clamp(ref this.Second, 0, 60);
                            break;
                        case "#FILEID":
                            tokens = line.Split(new char[] { '=' });
                            // FILEID and FILEVERSION are only accepted when the line has exactly
                            // two '=' signs, and the text between them is kept.
                            if (tokens.Length != 3) {
                                continue;
                            }
                            this.FileId = tokens[1];
                            break;
                        case "#FILEVERSION":
                            tokens = line.Split(new char[] { '=' });
                            if (tokens.Length != 3) {
                                continue;
                            }
                            this.FileVersion = tokens[1];
                            break;
                        case "#ADVANCED":
                            // The line is lowercased first, so "#Advanced=TRUE" also sets
                            // UseAltUnits.
                            line = line.ToLower();
                            tokens = line.Split(new char[] { '=' });
                            if ((tokens[0] != "#advanced") || (tokens[1] != "true")) {
                                continue;
                            }
                            this.UseAltUnits = true;
                            break;
                        case "#UNITS":
                            tokens = line.Split(new char[] { '=' });
                            if (tokens.Length <= 1) {
                                continue;
                            } else {
                                // "none" in any case hides labels; any other value replaces the
                                // label text, which defaults to "+,-,%".
                                if (tokens[1].ToLower() == "none") {
                                    this.ShowLabels = false;
                                } else {
                                    this.Label = tokens[1];
                                }

                            }
                            break;
                    }
                    continue;
                }
            }
            // Section tags are found with Contains on the trimmed, lowercased line. The tag line
            // itself still falls into the switch below, where it fails the field-count or '#'
            // checks and adds nothing.
            line = line.Trim();
            line = line.ToLower();
            if (line.Contains("[trackpoints]")) {
                section = 10;
                // Markers is created only here, so any code that reads Markers needs a
                // [trackpoints] section to have been loaded.
                Markers = new List<TrackMarker>(8);
            }
            if (line.Contains("[dataheader]")) {
                // HasMetricHeader ends true only when this same line also holds the metric tag. It
                // later sets IsMetric and Session.IsActive.
                HasMetricHeader = false;
                if (line.Contains("[dataheadermetric]")) {
                    this.HasMetricHeader = true;
                }
                section = 20;
            }
            if (line.Contains("[data]")) {
                section = 30;
            }
            // Inside a switch case, break and continue both move on to the next line.
            switch (section) {
                case 10:
                    if (line.Contains("[/trackpoints]")) {
                        section = 0;
                        // Closing the section records the number of gates that were kept.
                        Laps.GateCount = Markers.Count;
                        break;
                    }
                    tokens = line.Split(separator);
                    // A nine-field line is regrouped by joining neighbouring fields with ';',
                    // leaving five comma-separated fields.
                    if (tokens.Length == 9) {
                        line = tokens[0] + "," + tokens[1] + ";" + tokens[2] + "," + tokens[3] + ";" + tokens[4] + "," + tokens[5] + ";" + tokens[6] + "," + tokens[7] + ";" + tokens[8];
                        tokens = line.Split(separator);
                    }
                    // Expected fields are a label followed by lat1, lon1, lat2 and lon2, the two
                    // ends of a gate line.
                    if (tokens.Length != 5) {
                        break;
                    }
                    lat2 = 0;
                    lon2 = 0;
                    lat1 = 0;
                    lon1 = 0;
                    // A value that fails to parse is set to 0 by TryParse.
                    double.TryParse(tokens[1], NumberStyles.Float, culture, out lat1);
                    double.TryParse(tokens[2], NumberStyles.Float, culture, out lon1);
                    double.TryParse(tokens[3], NumberStyles.Float, culture, out lat2);
                    double.TryParse(tokens[4], NumberStyles.Float, culture, out lon2);
                    marker = new TrackMarker();
                    lat2 *= 1000000;
                    lon2 *= 1000000;
                    lat1 *= 1000000;
                    lon1 *= 1000000;
                    // The marker sits at the midpoint of the two ends, in the same units as
                    // Points. Its offsets are half the gate span; for example, latitudes 1,000,000
                    // and 1,000,010 give Y 1,000,005 and NorthOffset -5.
                    marker.Position.X = (lon2 + lon1) / 2;
                    marker.Position.Y = (lat2 + lat1) / 2;
                    marker.EastOffset = (int)(lon2 - marker.Position.X);
                    marker.NorthOffset = -(int)(lat2 - marker.Position.Y);
                    marker.Heading = (int)marker.GetHeadingDegrees();
                    marker.IsLocked = true;
                    // At most eight gates are kept, and later lines are ignored. BuildLaps relies
                    // on this when it rejects slots above 7.
                    if (Markers.Count < 8) {
                        Markers.Add((TrackMarker)marker.Clone());
                    }
                    break;
                case 20:
                    if (line.Contains("[/dataheader]")) {
                        section = 0;
                        break;
                    }
                    line = line.Trim();
                    // Inside the data header only lines starting with '#' count. Each has the form
                    // "#gate,minutes:seconds.milliseconds" with a 1-based gate.
                    if (line.Length == 0 || line[0] != '#') {
                        break;
                    }
                    line = line.Substring(1);
                    tokens = line.Split(new char[] { ',' });
                    // The gate number must be between 1 and Markers.Count, so reading this section
                    // needs Markers from an earlier [trackpoints] section.
                    if ((tokens.Length < 2) || !int.TryParse(tokens[0], out pointIndex) || (pointIndex < 1) || (pointIndex > Markers.Count)) {
                        continue;
                    }
                    pointIndex--;
                    line = tokens[1];
                    // For example, "#2,1:23.456" gives gate index 1 and an elapsed time of 1 min
                    // 23 s 456 ms.
                    tokens = line.Split(new char[] { ':', '.' });
                    if (tokens.Length < 3 || !int.TryParse(tokens[0], out minutes) || !int.TryParse(tokens[1], out seconds) || !int.TryParse(tokens[2], out milliseconds)) {
                        continue;
                    }

                    // A time for an intermediate gate becomes a zone straight away. A time for the
                    // last gate (the finish) is held until the statistics line that follows it has
                    // been read in state 21.
                    if (pointIndex + 1 != Markers.Count) {
                        snapshot = default(Snapshot);
                        snapshot.Gate = pointIndex;
                        snapshot.IsFinish = false;
                        snapshot.Minutes = minutes;
                        snapshot.Seconds = seconds;
                        snapshot.Milliseconds = milliseconds;
                        snapshot.Elapsed = new TimeSpan(0, 0, minutes, seconds, milliseconds);
                        Session.Zones.Add(snapshot);
                        section = 20;
                    } else {
                        section = 21;
                    }
                    break;
                case 21:
                    if (line.Contains("[/dataheader]")) {
                        section = 0;
                        break;
                    }

                    // The line after a finish time must hold six integers: average speed, max
                    // speed, max angle, min angle, max g and min g. If any is missing or does not
                    // parse, the state returns to 20 and that finish time is dropped.
                    tokens = line.Split(separator);
                    if (tokens.Length < 6) {
                        section = 20;
                        continue;
                    }
                    if (!int.TryParse(tokens[0], out averageSpeed)) {
                        section = 20;
                        continue;
                    }
                    if (!int.TryParse(tokens[1], out maxSpeed)) {
                        section = 20;
                        continue;
                    }
                    if (!int.TryParse(tokens[2], out maxAngle)) {
                        section = 20;
                        continue;
                    }
                    if (!int.TryParse(tokens[3], out minAngle)) {
                        section = 20;
                        continue;
                    }
                    if (!int.TryParse(tokens[4], out maxGForce)) {
                        section = 20;
                        continue;
                    }
                    if (!int.TryParse(tokens[5], out minGForce)) {
                        section = 20;
                        continue;
                    }

                    snapshot = default(Snapshot);
                    snapshot.Gate = pointIndex;
                    // pointIndex still holds the finish gate from the previous line, so this is
                    // always true when reached from state 20.
                    if (pointIndex + 1 == Markers.Count) {
                        snapshot.IsFinish = true;
                    }

                    snapshot.Minutes = minutes;
                    snapshot.Seconds = seconds;
                    snapshot.Milliseconds = milliseconds;
                    snapshot.MaxSpeed = maxSpeed;
                    snapshot.AverageSpeed = averageSpeed;
                    snapshot.MinAngle = minAngle;
                    snapshot.MaxAngle = maxAngle;
                    // Both g-forces use the same 0.01875 factor as the g-force readings.
                    snapshot.MaxGForce = maxGForce * 0.01875f;
                    snapshot.MinGForce = minGForce * 0.01875f;
                    snapshot.Elapsed = new TimeSpan(0, 0, minutes, seconds, milliseconds);
                    Session.Zones.Add(snapshot);
                    section = 20;
                    break;
                case 30:
                    tokens = line.Split(separator);
                    // A 13-field row is regrouped by joining fields 0 and 1 and fields 2 and 3
                    // with ';', giving the 11 fields checked next.
                    if (tokens.Length == 13) {
                        line = tokens[0] + ";" + tokens[1] + "," + tokens[2] + ";" + tokens[3];
                        for (int k = 4; k < 13; k++) {
                            line += "," + tokens[k];
                        }
                        tokens = line.Split(separator);
                    }
                    // An 11-field row holds latitude, longitude, eight integers and a gate mark.
                    if (tokens.Length != 11) {
                        continue;
                    }
                    // If a coordinate fails to parse, the previous row's value is kept rather than
                    // set to 0.
                    if (double.TryParse(tokens[0], NumberStyles.Float, culture, out parsed)) {
                        latitude = parsed;
                    }

                    if (double.TryParse(tokens[1], NumberStyles.Float, culture, out parsed)) {
                        longitude = parsed;
                    }

                    parseFailed = false;
                    for (int f = 0; f < 8; f++) {
                        if (!int.TryParse(tokens[2 + f], out fields[f])) {
                            parseFailed = true;
                        }
                    }
                    // The mark is only its first character. The gate mark, the finish count and
                    // LapEnds are updated before the integer check below, so a finish on a
                    // rejected row still counts.
                    switch (tokens[10][0]) {
                        case '1':
                        case '2':
                        case '3':
                        case '4':
                        case '5':
                        case '6':
                        case '7':
                            // The character code minus 48 gives the digit, and one more is taken
                            // off to make it 0-based; for example, '3' (51) becomes gate 2.
                            fields[8] = System.Convert.ToInt16(tokens[10][0]) - 48 - 1;
                            break;
                        case 'f':
                            // A finish mark stores the index of the last gate, which is the finish
                            // marker.
                            fields[8] = Markers.Count - 1;
                            this.FinishCount++;
                            LapEnds.Add(sampleIndex);
                            break;
                        default:
                            fields[8] = -1;
                            break;
                    }
                    if (parseFailed == true) {
                        break;
                    }
                    // A first column of exactly -80 makes both angle values 0.
                    if (fields[0] == -80) {
                        fields[0] = fields[1] = 0;
                    }
                    // Columns 0 and 1 fill the angle pair and columns 2 and 3 fill the g-force
                    // pair, so the paired lists grow by two each row.
                    RawAngles.Add(fields[0]);
                    RawAngles.Add(fields[1]);
                    Radians.Add((fields[0]) * Math.PI / 180);
                    Radians.Add((fields[1]) * Math.PI / 180);
                    // G-force columns are multiplied by 0.01875, so a stored 40 becomes 0.75.
                    GForces.Add((float)fields[2] * 0.01875f);
                    GForces.Add((float)fields[3] * 0.01875f);
                    Speeds.Add(fields[4]);
                    Cadences.Add(fields[5]);
                    previousPoint = point;
                    // Coordinates go through the same multiply-and-truncate as the markers, so
                    // both share one unit system.
                    point = new PointD((int)(longitude * 1000000), (int)(latitude * 1000000));
                    Points.Add(point);

                    // The first row starts the distance total at 0, and later rows add the
                    // distance from the previous point.
                    if (Distances.Count == 0) {
                        Distances.Add(0);
                    } else {
                        Distances.Add(renderer.DistanceMeters(previousPoint, point) + Distances[Distances.Count - 1]);
                    }

                    LapMarks.Add(fields[8]);
                    // Finish-gate rows also record their sample index in Session.Offsets.
                    if ((Markers != null) && (fields[8] == Markers.Count - 1)) {
                        if (Session != null) {
                            Session.Offsets.Add(sampleIndex);
                        }
                    }
                    sampleIndex++;
                    // Unmarked rows inherit the most recent gate mark, so LapIndexes is
                    // forward-filled while reading. The backward pass after the loop overwrites
                    // it.
                    if (fields[8] != -1) {
                        currentLap = fields[8];
                    }
                    LapIndexes.Add(currentLap);
                    break;
                default:
                    break;
            }
        }
        // With no data rows the load is abandoned and false is returned, although the header
        // fields and markers have already been changed.
        if (Points.Count == 0) {//no track data in file
            reader.Close();
            stream.Close();
            return false;
        }

        // Glitch repair starts from the first point that is not (0, 0). A jump larger than the
        // per-sample limit, or a (0, 0) point, opens a bad run. The run closes at the first later
        // point within the limit times the number of steps from the last good point. Points in
        // between are replaced on a straight line, and their speeds are copied from the last good
        // sample. Only Points and Speeds change.
        lastGood = 0;
        for (int i = 0; i < Points.Count; i++) {
            if (Points[i].X != 0 || Points[i].Y != 0) {
                // The limit per axis is 11 meters expressed in coordinate units. It is worked out
                // once, at the first non-zero point, and reused for the whole track.
                speedLimit = renderer.MetersPerUnit(Points[i]);
                speedLimit.X = 11 / Math.Abs(speedLimit.X);
                speedLimit.Y = 11 / Math.Abs(speedLimit.Y);

                state = 0;
                for (int j = (i + 1); j < Points.Count; j++) {
                    if (state == 0) {
                        if (Math.Abs(Points[j].X - Points[j - 1].X) > speedLimit.X || Math.Abs(Points[j].Y - Points[j - 1].Y) > speedLimit.Y || (Points[j].X == 0 && Points[j].Y == 0)) {
                            state = 1;
                            continue;
                        }

                        lastGood = j;
                        continue;
                    }

                    // For example, with lastGood 10 and j 13, the limit is three times the
                    // per-sample limit. Samples 11 and 12 are rewritten using a step of one third
                    // of the gap from 10 to 13.
                    if ((Math.Abs(Points[j].X - Points[lastGood].X) <= speedLimit.X * (j - lastGood)) && (Math.Abs(Points[j].Y - Points[lastGood].Y) <= speedLimit.Y * (j - lastGood))) {
                        stepX = (Points[j].X - Points[lastGood].X) / (j - lastGood);
                        stepY = (Points[j].Y - Points[lastGood].Y) / (j - lastGood);
                        for (int k = 1; k < (j - lastGood); k++) {
                            Points.RemoveAt(lastGood + k);
                            // Each rewritten point builds on the one just written, so the steps
                            // add up along the gap.
                            Points.Insert(lastGood + k, new PointD(Points[lastGood + k - 1].X + stepX, Points[lastGood + k - 1].Y + stepY));
                            Speeds.RemoveAt(lastGood + k);
                            Speeds.Insert(lastGood + k, Speeds[lastGood]);
                        }

                        state = 0;
                        lastGood = j;
                    }
                }
                // Setting i past the end stops the outer loop after the first non-zero point, so
                // the repair runs only once.
                i = Points.Count + 1;
            }
        }

        // Bounds are taken after repair, so removed jumps do not stretch the box.
        if (Points.Count != 0) {
            MaxBounds.X = MinBounds.X = Points[0].X;
            MaxBounds.Y = MinBounds.Y = Points[0].Y;
            for (int b = 0; b < Points.Count; b++) {
                if (Points[b].X < MinBounds.X) {
                    MinBounds.X = Points[b].X;
                }

                if (Points[b].X > MaxBounds.X) {
                    MaxBounds.X = Points[b].X;
                }

                if (Points[b].Y < MinBounds.Y) {
                    MinBounds.Y = Points[b].Y;
                }

                if (Points[b].Y > MaxBounds.Y) {
                    MaxBounds.Y = Points[b].Y;
                }
            }
        }

        reader.Close();
        stream.Close();
        // Walks backwards so that each sample from 1 to Count - 2 gets the gate of the nearest
        // marked sample after it, and -1 once no later mark exists. Sample 0 gets the first mark.
        // For example, marks [-1, -1, 2, -1, -1] give [2, 2, -1, -1, -1].
        if (LapMarks.Count > 1) {
            int lap = -1; //fill in last marked lap to end
            LapIndexes[LapIndexes.Count - 1] = lap;
            for (int n = LapIndexes.Count - 2; n > 0; n--) {
                LapIndexes[n] = lap;
                if (LapMarks[n] != -1) {
                    lap = LapMarks[n];
                }
            }
            LapIndexes[0] = lap;
        }

        // Headings use a span of five samples on each side.
        ComputeHeadings(5);
        if (Session != null) {
            if (Markers == null) {
                Session.Id = 0;
            } else {
                Session.Id = Markers.Count;
            }
        }

        // Records whether the file had the metric header. BuildLaps later copies this into
        // LapTimes.IsComputed and sets IsMetric from HasMetricHeader.
        Session.IsActive = HasMetricHeader;

        // The caption is built from a format string looked up in StringTable, filled with the path
        // and the current time of day.
        Caption = string.Format(StringTable.Get(-23638088), path, DateTime.Now.Hour, DateTime.Now.Minute, DateTime.Now.Second, DateTime.Now.Millisecond);
        return true;
    }

    /// <summary>
    /// Only Points move; markers, bounds, Origin and headings are left as they are.
    /// </summary>
    public void OffsetPoints(PointD offset) {
        for (int i = 0; i < Points.Count; i++) {
            Points[i] = new PointD(Points[i].X + offset.X, Points[i].Y + offset.Y);
        }
    }

    /// <summary>
    /// Both limits are inclusive, so Clamp(ref v, 1, 12) turns 0 into 1 and 13 into 12.
    /// </summary>
    private void Clamp(ref int value, int min, int max //Limit range
        ) {
        if (value < min) {
            value = min;
        }
        if (value > max) {
            value = max;
        }
    }

    /// <summary>
    /// Replaces Points with a moving average of the last window points and then recomputes headings
    /// with that window as span. The length of Points stays the same. Nothing happens when window
    /// is negative or when there are fewer than 2 * window + 2 points.
    /// </summary>
    public void SmoothPoints(int window) {
        if (window < 0) {
            return;
        }
        if (Points.Count < ((window * 2) + 2)) {
            return;
        }
        List<PointD> smoothed = new List<PointD>(Points.Count);
        double sumX = 0,
            sumY = 0;
        // The first window outputs are averages of all points so far. These keep fractions, while
        // later outputs are truncated to integers.
        for (int i = 0; i < window; i++) {
            sumX += Points[i].X;
            sumY += Points[i].Y;
            smoothed.Add(new PointD(sumX / (i + 1), sumY / (i + 1)));
        }

        // Adding point i and dropping point i - window keeps the sum over exactly window points.
        // For example, with window 3 the output at i = 3 is the mean of points 1 to 3.
        for (int i = window; i < Points.Count; i++) {
            sumX += Points[i].X;
            sumY += Points[i].Y;
            sumX -= Points[i - window].X;
            sumY -= Points[i - window].Y;
            smoothed.Add(new PointD((int)(sumX / window), (int)(sumY / window)));
        }
        Points = smoothed;
        ComputeHeadings(window);
    }

    /// <summary>
    /// Explicit interface version of Clone, which forwards to CloneTrack.
    /// </summary>
    object ICloneable.Clone() {
        return CloneTrack();
    }

    /// <summary>
    /// MemberwiseClone copies field values only, so both objects share the same lists, markers,
    /// pens and session. CloneDeep gives independent lists.
    /// </summary>
    public TrackLog CloneTrack() {
        return (TrackLog)this.MemberwiseClone();
    }

    /// <summary>
    /// For example, index 2 with Offset 3 reads RawAngles[10], the first angle of sample 5. Indices
    /// outside the list give 0.
    /// </summary>
    public float GetRawAngle(int index) {
        index += Offset;
        index *= 2;
        if (index >= RawAngles.Count) {
            return 0;
        }
        if (index < 0) {
            return 0;
        } else {
            return RawAngles[index];
        }
    }

    /// <summary>
    /// Same lookup as GetRawAngle, with the caller's offset in place of Offset.
    /// </summary>
    public float GetRawAngleOffset(int index, int offset) {
        index += offset;
        index *= 2;
        if (index >= RawAngles.Count) {
            return 0;
        }
        if (index < 0) {
            return 0;
        } else {
            return RawAngles[index];
        }
    }

    /// <summary>
    /// The detailed form puts one of two sign markers in front of the absolute value and adds '%'.
    /// Zero gets no marker. The plain form is just the integer.
    /// </summary>
    public string FormatAngle(int index, bool detailed) {
        int value = (int)this.GetRawAngle(index);
        string text = string.Empty;
        if (detailed) {
            if (value > 0) {
                text = "ý";
            }
            if (value < 0) {
                text = "þ";
            }
            value = Math.Abs(value);

            text += value + "%";
            return text;
        }
        return value.ToString();
    }

    /// <summary>
    /// The bound is checked against RawAngles, which always has the same length as Radians because
    /// both grow in pairs.
    /// </summary>
    public double GetRadians(int index) {
        index += Offset;
        index *= 2;
        if (index >= RawAngles.Count) {
            return 0;
        }
        if (index < 0) {
            return 0;
        } else {
            return Radians[index];
        }
    }

    /// <summary>
    /// Reads the first g-force of the pair for the sample, or 0 when the index is out of range.
    /// </summary>
    public float GetGForce(int index) {
        index += Offset;
        index *= 2;
        if (index >= GForces.Count) {
            return 0;
        }
        if (index < 0) {
            return 0;
        } else {
            return GForces[index];
        }
    }

    public float GetGForceOffset(int index, int offset) {
        index += offset;
        index *= 2;
        if (index >= GForces.Count) {
            return 0;
        }
        if (index < 0) {
            return 0;
        } else {
            return GForces[index];
        }
    }

    /// <summary>
    /// One decimal place, with '%' added in the detailed form; for example, 0.75 becomes "0.8" or
    /// "0.8%".
    /// </summary>
    public string FormatGForce(int index, bool detailed) {
        float value = GetGForce(index);
        if (detailed) {
            return string.Format("{0:0.0}%", value);
        }
        return string.Format("{0:0.0}", value);
    }

    /// <summary>
    /// With IsMetric set, the stored value is multiplied by 1.609344, so 50 becomes about 80.47.
    /// Out-of-range indices give 0 instead of being clamped.
    /// </summary>
    public float GetSpeed(int index //Return Speed
        ) {
        index += Offset;
        if (index >= Speeds.Count) {
            return 0;
        }
        if (index < 0) {
            return 0;
        }

        if (IsMetric) {
            return Speeds[index] * 1.609344f;
        } else {
            return Speeds[index];
        }
    }

    public float GetSpeedOffset(int index, int offset //Return Speed
        ) {
        index += offset;
        if (index >= Speeds.Count) {
            return 0;
        }
        if (index < 0) {
            return 0;
        }

        if (IsMetric) {
            return Speeds[index] * 1.609344f;
        } else {
            return Speeds[index];
        }
    }

    /// <summary>
    /// The value is truncated to an integer before printing, and the unit follows IsMetric.
    /// </summary>
    public string FormatSpeed(int index, bool withUnit) {
        float speed = GetSpeed(index);

        if (!withUnit) {
            return string.Format("{0}", (int)speed);
        }

        if (IsMetric) {
            return string.Format("{0} kph", (int)speed);
        } else {
            return string.Format("{0} mph", (int)speed);
        }

    }

    /// <summary>
    /// Unlike the value getters, the index is clamped to the first or last point, so Points must
    /// not be empty.
    /// </summary>
    public PointD GetPoint(int index //Return position
        ) {
        int i = index + Offset;
        if (i >= Points.Count) {
            i = Points.Count - 1;
        }
        if (i < 0) {
            i = 0;
        }
        return Points[i];
    }

    public PointD GetPointOffset(int index, int offset //Return position at index & offset
        ) {
        int i = index + offset;
        if (i >= Points.Count) {
            i = Points.Count - 1;
        }
        if (i < 0) {
            i = 0;
        }
        return Points[i];
    }

    /// <summary>
    /// Clamped like GetPoint. When metric is false, the total is divided by 1.609344.
    /// </summary>
    public double GetDistance(int index, bool metric //Return distance to point
        ) {
        int i = index + Offset;
        if (i >= Distances.Count) {
            i = Distances.Count - 1;
        }
        if (i < 0) {
            i = 0;
        }
        double distance = Distances[i];
        if (!metric) {
            distance /= 1.6093440055847168;
        }
        return distance;
    }

    public double GetDistanceOffset(int index, int offset, bool metric) {
        int i = index + offset;
        if (i >= Distances.Count) {
            i = Distances.Count - 1;
        }
        if (i < 0) {
            i = 0;
        }
        double distance = Distances[i];
        if (!metric) {
            distance /= 1.6093440055847168;
        }
        return distance;
    }

    /// <summary>
    /// Gives the step from the previous sample rather than the running total. With IsMetric off it
    /// is multiplied by 3.2808 and printed with "ft"; for example, a 10 m step prints as "33ft".
    /// </summary>
    public string FormatSegmentDistance(int index //Return distance to point
        ) {

        int i = index + Offset;
        if (i < 0) {
            i = 0;
        }
        if (i >= Distances.Count) {
            i = Distances.Count - 1;
        }
        double distance = Distances[i];
        if (i > 0) {
            distance -= Distances[i - 1];
        }
        if (!IsMetric) {
            distance *= 3.2808;
            return string.Format("{0:0}ft", distance);
        } else {
            return string.Format("{0:0}m", distance);
        }
    }

    /// <summary>
    /// Each heading is the Atan2 angle of the vector from the point span samples back to the point
    /// span samples ahead. It is in radians, measured counter-clockwise from +X, with both ends
    /// clamped by GetPoint. Like the getters it uses, it applies Offset.
    /// </summary>
    public void ComputeHeadings(int span) {
        Headings = new List<double>(Points.Count);
        double heading = 0,
            angle = 0;
        for (int i = 0; i < Points.Count; i++) {
            PointD before = GetPoint(i - span),
                after = GetPoint(i + span);
            angle = Math.Atan2(after.Y - before.Y, after.X - before.X);
            // When the speed span samples ahead is below 6, the previous heading is reused, so
            // headings do not swing while stationary. At the first sample the list is still empty,
            // so 0 is used.
            if (GetSpeed(i + span) < 6) {// not moving
                angle = GetHeading(i - 1);
            }
            heading = angle;
            Headings.Add(heading);
        }
    }

    /// <summary>
    /// The index is clamped into the list, and 0 is returned while no headings exist.
    /// </summary>
    public double GetHeading(int index //Return radian angle
        ) {
        int i = index + Offset;
        if (i >= Headings.Count) {
            i = Headings.Count - 1;
        }
        if (i < 0) {
            i = 0;
        }
        if (Headings.Count == 0) {
            return 0;
        } else {
            return Headings[i];
        }
    }

    /// <summary>
    /// Always starts with lap 1 at zero. Finish zones add "L&lt;n&gt;" and other zones add
    /// "P&lt;gate&gt;". Times print as Minutes:Seconds:Milliseconds, followed by a literal
    /// ".000".
    /// </summary>
    public string BuildSplitSummary() {
        // Every entry, the last one included, ends with a comma.
        string summary = string.Empty;
        if (Session == null) {
            summary = "L1 (0:00:00.000),";
            return summary;
        }
        int lap = 1;
        summary = "L1 (0:00:00.000),";
        for (int z = 0; z < Session.Zones.Count; z++) {
            if (Session.Zones[z].IsFinish) {
                summary += "L" + (++lap).ToString() + string.Format(" ({0}:{1}:{2}.000),", Session.Zones[z].Minutes, Session.Zones[z].Seconds, Session.Zones[z].Milliseconds);
            } else {
                summary += "P" + Session.Zones[z].Gate + string.Format(" ({0}:{1}:{2}.000),", Session.Zones[z].Minutes, Session.Zones[z].Seconds, Session.Zones[z].Milliseconds);
            }
        }

        return summary;
    }

    /// <summary>
    /// Returns how many lap ends lie before the sample, which is the lap number. A sample that
    /// lands exactly on a lap end counts toward the next lap. For example, with LapEnds [100, 250],
    /// samples 50, 100, 180 and 300 give 0, 1, 1 and 2.
    /// </summary>
    public int FindLapIndex(int index) {
        if (this.LapEnds.Count == 0) {
            return 0;
        }
        int sample = index + this.Offset;
        int found = this.LapEnds.BinarySearch(sample);
        if (found < 0) {
            return -found - 1;
        }
        return (found + 1);
    }

    /// <summary>
    /// Same as FindLapIndex with an explicit offset.
    /// </summary>
    public int FindLapIndexOffset(int index, int offset) {
        if (this.LapEnds.Count == 0) {
            return 0;
        }
        int sample = index + offset;
        int found = this.LapEnds.BinarySearch(sample);
        if (found < 0) {
            return -found - 1;
        }
        return (found + 1);
    }

    /// <summary>
    /// Indices at or below 0 return the first entry and indices past the end return the last, so
    /// LapIndexes must not be empty.
    /// </summary>
    public int GetLapIndex(int index //Return LAP
        ) {
        int i = index + Offset;
        if (i <= 0) {
            return LapIndexes[0];
        }
        if (i >= LapIndexes.Count) {
            return LapIndexes[LapIndexes.Count - 1];
        }
        return LapIndexes[i];
    }

    /// <summary>
    /// The lap comes from LapEnds and the split slot from LapIndexes. Any null or out-of-range
    /// value gives an empty string. The split time is shown in tenths; for example, 83.45 s becomes
    /// 834 tenths.
    /// </summary>
    public string GetLapTime(int index //Return LAP Time
        ) {
        int i = index + Offset;
        if (i < 0) {
            i = 0;
        }
        if (i >= LapIndexes.Count) {
            i = LapIndexes.Count - 1;
        }
        int slot = LapIndexes[i];
        // The unshifted index is passed because FindLapIndex adds Offset on its own.
        int lap = FindLapIndex(index);
        if (Splits == null) {
            return string.Empty;
        }
        if (lap < 0) {
            return string.Empty;
        }
        if (lap >= Splits.Laps.Count) {
            return string.Empty;
        }
        if (slot >= Splits.Laps[lap].Splits.Length) {
            return string.Empty;
        }
        if (slot < 0) {
            return string.Empty;
        }
        return FormatTenths((int)(Splits.Laps[lap].Splits[slot].SplitTime.TotalMilliseconds / 100));
    }

    /// <summary>
    /// Gate indices are shown 1-based. A sample with no following gate shows "P.Start", and one
    /// heading to the finish or beyond shows "P.Last". Markers must be non-null.
    /// </summary>
    public string GetNextLapLabel(int index //Return next Trip Point
        ) {
        int lap = GetLapIndex(index);
        if (lap < 0) {
            return "P.Start";
        }
        if (lap >= (Markers.Count - 1)) {
            return "P.Last";
        }
        return (lap + 1).ToString();
    }

    /// <summary>
    /// Builds laps from the zones in table, and changes that table: it appends any gate marks found
    /// after its last zone, then a finish zone at finish tenths. Each zone becomes a split in the
    /// slot of its gate, and each finish zone closes a lap. Returns null as soon as a zone's gate
    /// falls outside 0 to 7. A zone time in tenths is also used as the sample index, at 100 ms per
    /// sample.
    /// </summary>
    public LapTimes BuildLaps(TrackTable table, int finish) {
        LapTimes result = new LapTimes();
        result.GateCount = table.Id;
        result.Name = table.Name;
        RecordingSession session = new RecordingSession();
        TimeSpan previous = TimeSpan.Zero,
            current;
        int slot = 0,
            end = 0,
            start = 0;
        ScheduleSlot slotStats = new ScheduleSlot(),
            lapStats = new ScheduleSlot();
        double speedSum = 0;
        int
            speedCount = 0,
            sample = 0;
        // The scan for extra gate marks starts at the last lap end. If the table already has
        // zones, it starts half a second past the last zone instead; for example, a last zone at
        // 83.4 s starts the scan at sample 839.
        if (LapEnds.Count > 0) {
            sample = LapEnds[LapEnds.Count - 1];
        }

        if (table.Zones.Count > 0) {
            TimeSpan last = table.Zones[table.Zones.Count - 1].Elapsed;
            sample = (int)(last.TotalMilliseconds / 100);
            sample += 5;
        }

        while (sample < LapMarks.Count) {
            // Only intermediate gates are added here; finish marks are skipped because the finish
            // zone is added separately below.
            if ((LapMarks[sample] != -1) && (LapMarks[sample] < (Markers.Count - 1))) {
                Snapshot mark = default(Snapshot);
                mark.IsFinish = false;
                mark.Elapsed = new TimeSpan(0, 0, 0, 0, sample * 100);
                mark.Gate = LapMarks[sample];
                table.Zones.Add(mark);
            }
            sample++;
        }
        Snapshot finishMark = default(Snapshot);
        finishMark.Elapsed = new TimeSpan(0, 0, 0, 0, finish * 100); // finish time
        finishMark.IsFinish = true; // last split
        // With no markers, the finish zone keeps the default gate value.
        if (table.Id > 0) {
            finishMark.Gate = table.Id - 1;
        }
        table.Zones.Add(finishMark);
        if (finish > 1) {
            table.Offsets.Add(finish - 1);
        }
        float
            maxSpeed = 0,
            totalSpeed = 0;
        int totalCount = 0;
        // From here on GetSpeed converts according to the header that was loaded.
        IsMetric = HasMetricHeader;
        for (int z = 0; z < table.Zones.Count; z++) {
            Snapshot zone = table.Zones[z];
            slot = zone.Gate;
            if (slot < 0) {
                return null;
            }
            if (slot > 7) {
                return null;
            }
            // Samples from start to end inclusive are counted, so the boundary sample belongs to
            // both neighbouring splits. For example, zones at 10.0 s and 25.0 s cover samples 0 to
            // 100 and then 100 to 250.
            end = (int)(zone.Elapsed.TotalMilliseconds / 100);

            for (int s = start; s <= end; s++) {
                float speed = GetSpeed(s);

                // AverageSpeed collects the speed sum and then the average, MaxAngle is the
                // largest positive angle, MinAngle the largest negative angle as a positive
                // number, MaxGForce the highest g, MinGForce the lowest g.
                slotStats.AverageSpeed += speed;
                speedSum += speed;
                speedCount++;

                if (slotStats.MaxSpeed < speed) {
                    slotStats.MaxSpeed = speed;
                }

                if (lapStats.MaxSpeed < speed) {
                    lapStats.MaxSpeed = speed;
                }

                if (maxSpeed < speed) {
                    maxSpeed = speed;
                }

                totalSpeed += speed;
                totalCount++;
                int angle = (int)GetRawAngle(s);
                if (angle > 0) {
                    if (slotStats.MaxAngle < angle) {
                        slotStats.MaxAngle = angle;
                    }
                    if (lapStats.MaxAngle < angle) {
                        lapStats.MaxAngle = angle;
                    }
                } else {
                    if (slotStats.MinAngle < -angle) {
                        slotStats.MinAngle = -angle;
                    }
                    if (lapStats.MinAngle < -angle) {
                        lapStats.MinAngle = -angle;
                    }
                }
                float g = GetGForce(s);
                // Only positive g updates the maxima and only zero or negative g updates the
                // minima.
                if (g > 0) {
                    if (slotStats.MaxGForce < g) {
                        slotStats.MaxGForce = g;
                    }
                    if (lapStats.MaxGForce < g) {
                        lapStats.MaxGForce = g;
                    }
                } else {
                    if (slotStats.MinGForce > g) {
                        slotStats.MinGForce = g;
                    }
                    if (lapStats.MinGForce > g) {
                        lapStats.MinGForce = g;
                    }
                }
            }

            session.Splits[slot].MaxSpeed = slotStats.MaxSpeed;
            // The speed sum is divided by the zone span in samples; a zone at the same sample as
            // the previous one gets an average of 0.
            if (end != start) {
                session.Splits[slot].AverageSpeed = slotStats.AverageSpeed / (end - start);
            } else {
                session.Splits[slot].AverageSpeed = 0;
            }
            start = end;
            session.Splits[slot].MaxAngle = slotStats.MaxAngle;
            session.Splits[slot].MinAngle = slotStats.MinAngle;
            session.Splits[slot].MaxGForce = slotStats.MaxGForce;
            session.Splits[slot].MinGForce = slotStats.MinGForce;

            current = zone.Elapsed;
            session.Splits[slot].CrossingTime = zone.Elapsed;
            // Zones must be in time order: SplitTime is this split's duration since the previous
            // zone, and CrossingTime is the absolute time.
            session.Splits[slot].SplitTime = current.Subtract(previous);

            previous = current;
            session.Splits[slot].IsFinish = zone.IsFinish;
            slotStats = new ScheduleSlot();

            // A finish zone that is not the last zone ends a lap at its own time. The final zone
            // ends the lap at the finish argument. Lap time is the gap to the previous lap's
            // finish, or the zone time for the first lap.
            if (session.Splits[slot].IsFinish) {
                if (z != table.Zones.Count - 1) {
                    session.FinishTime = zone.Elapsed;
                    session.Number = result.Laps.Count + 1;
                    if (session.Number > 1) {
                        session.LapTime = session.FinishTime.Subtract(result.Laps[session.Number - 2].FinishTime);
                    } else {
                        session.LapTime = current;
                    }

                    // The lap average uses the speed sum and count since the last finish, across
                    // all its splits.
                    session.AverageSpeed = (float)(speedSum / speedCount);
                    session.MaxSpeed = lapStats.MaxSpeed;
                    session.MaxAngle = lapStats.MaxAngle;
                    session.MinAngle = lapStats.MinAngle;
                    session.MaxGForce = lapStats.MaxGForce;
                    session.MinGForce = lapStats.MinGForce;
                    speedSum = 0;

                } else {
                    session.FinishTime = new TimeSpan(0, 0, 0, 0, finish * 100);
                    session.Number = result.Laps.Count + 1;
                    if (session.Number > 1) {
                        session.LapTime = session.FinishTime.Subtract(result.Laps[session.Number - 2].FinishTime);
                    } else {
                        session.LapTime = current;
                    }

                    session.AverageSpeed = (float)(speedSum / speedCount);
                    session.MaxSpeed = lapStats.MaxSpeed;
                    session.MaxAngle = lapStats.MaxAngle;
                    session.MinAngle = lapStats.MinAngle;
                    session.MaxGForce = lapStats.MaxGForce;
                    session.MinGForce = lapStats.MinGForce;
                }
                // Status holds the lap time in tenths; for example, a 1:23.4 lap gives 834.
                session.Status = (int)(session.LapTime.TotalMilliseconds / 100);
                // A clone is added so that creating a new session for the next lap does not change
                // the stored lap.
                result.Laps.Add((RecordingSession)session.Clone());
                lapStats = new ScheduleSlot();
                speedSum = 0;
                speedCount = 0;
                session = new RecordingSession();
            }
        }
        // Whole-session maximum and average cover every sample visited by every zone, boundary
        // samples counted twice.
        result.MaxSpeed = maxSpeed;
        if (totalCount == 0) {
            result.AverageSpeed = 0;
        } else {
            result.AverageSpeed = totalSpeed / totalCount;
        }
        result.ComputeLapDeltas();
        // Takes the flag LoadFile set from the metric header.
        result.IsComputed = table.IsActive;
        return result;
    }

    /// <summary>
    /// Works from marks, a per-sample gate list with -1 where no gate is crossed, shaped like
    /// MatchMarkersFirst output. It first rebuilds LapIndexes from marks in the same way LoadFile
    /// does. Then each crossing of a gate up to finishGate closes a split, and each crossing of
    /// finishGate or the last sample closes a lap. finishGate is clamped to 0 to 7.
    /// </summary>
    public LapTimes BuildLapsFromMarks(List<int> marks, int finishGate) {
        if (finishGate < 0) {
            finishGate = 0;
        }

        if (finishGate > 7) {
            finishGate = 7;
        }

        LapTimes result = new LapTimes();
        result.IsComputed = IsMetric;
        result.GateCount = finishGate + 1;

        if (marks.Count > 1) {
            int lap = -1;
            this.LapIndexes[this.LapIndexes.Count - 1] = lap;
            for (int n = LapIndexes.Count - 2; n > 0; n--) {
                this.LapIndexes[n] = lap;
                if (marks[n] != -1) {
                    lap = marks[n];
                }
            }
            this.LapIndexes[0] = lap;
        }

        RecordingSession session = new RecordingSession();
        int lapNumber = 1;
        int
            sinceSplit = 0,
            sinceLap = 0,
            totalSamples = 0;
        float
            splitSpeedSum = 0,
            lapSpeedSum = 0,
            totalSpeed = 0,
            splitMaxSpeed = 0,
            lapMaxSpeed = 0,
            maxSpeed = 0;
        int
            splitMaxAngle = 0,
            lapMaxAngle = 0,
            maxAngle = 0,
            splitMinAngle = 0,
            lapMinAngle = 0,
            minAngle = 0;
        float
            splitMaxG = 0,
            lapMaxG = 0,
            maxG = 0,
            splitMinG = 0,
            lapMinG = 0,
            minG = 0;
        TimeSpan
            splitTime = TimeSpan.Zero,
            lapTime = TimeSpan.Zero,
            time;
        int gate;
        int gatePercent = 0;

        // Sample 0 is skipped because marks[0] describes no crossing. Statistics come from the
        // getters, so they follow Offset and IsMetric.
        for (int i = 1; i < marks.Count; i++) {
            sinceSplit++;
            sinceLap++;
            float speed = GetSpeed(i);

            splitSpeedSum += speed;
            lapSpeedSum += speed;
            if (speed > splitMaxSpeed) {
                splitMaxSpeed = speed;
            }
            if (speed > lapMaxSpeed) {
                lapMaxSpeed = speed;
            }

            int angle = (int)this.GetRawAngle(i);
            if (angle > 0) {
                if (angle > splitMaxAngle) {
                    splitMaxAngle = angle;
                }
                if (angle > lapMaxAngle) {
                    lapMaxAngle = angle;
                }
            } else {
                if (-angle > splitMinAngle) {
                    splitMinAngle = -angle;
                }
                if (-angle > lapMinAngle) {
                    lapMinAngle = -angle;
                }
            }
            float g = this.GetGForce(i);
            if (g > splitMaxG) {
                splitMaxG = g;
            }
            if (g < splitMinG) {
                splitMinG = g;
            }
            if (g > lapMaxG) {
                lapMaxG = g;
            }
            if (g < lapMinG) {
                lapMinG = g;
            }

            gate = marks[i];
            bool isLast = i == marks.Count - 1;
            if (!isLast) {
                // Gates outside 0 to finishGate are ignored and their samples stay in the current
                // split.
                if (gate < 0 || gate > finishGate) {
                    continue;
                }

                session.Splits[gate].AverageSpeed = splitSpeedSum / sinceSplit;
                session.Splits[gate].MaxSpeed = splitMaxSpeed;
                session.Splits[gate].MaxAngle = splitMaxAngle;
                session.Splits[gate].MinAngle = splitMinAngle;
                session.Splits[gate].MaxGForce = splitMaxG;
                session.Splits[gate].MinGForce = splitMinG;

                splitSpeedSum = 0;
                splitMaxSpeed = 0;
                splitMaxAngle = 0;
                splitMinAngle = 0;
                splitMaxG = 0;
                splitMinG = 0;

                // The crossing is placed inside the 100 ms before sample i. The clamped percent is
                // used directly as milliseconds, and Markers[gate] must exist.
                gatePercent = (int)this.ClampedGatePercent(i, Markers[gate]);

                // For example, i = 250 with a percent of 40 gives 25,000 - 60 = 24,940 ms.
                time = new TimeSpan(0, 0, 0, 0, (i * 100) - (100 - gatePercent));

                session.Splits[gate].CrossingTime = time;
                session.Splits[gate].SplitTime = time.Subtract(splitTime);
                splitTime = time;
                sinceSplit = 0;
            }

            // The finish gate was also handled as a split above, so splitTime already holds its
            // crossing time. The last sample instead ends the lap at i * 100 ms.
            if (isLast || gate == finishGate) {

                time = splitTime;
                if (isLast) {
                    time = new TimeSpan(0, 0, 0, 0, i * 100);
                }
                session.FinishTime = time;
                session.LapTime = time - lapTime;

                lapTime = time;
                session.Number = lapNumber++;
                session.AverageSpeed = lapSpeedSum / sinceLap;
                session.MaxSpeed = lapMaxSpeed;
                session.MaxAngle = lapMaxAngle;
                session.MinAngle = lapMinAngle;
                session.MaxGForce = lapMaxG;
                session.MinGForce = lapMinG;

                // On the last sample no split is flagged as a finish, and FinishTime is set again
                // to the sample time.
                if (!isLast) {//if not last point
                    session.Splits[gate].IsFinish = true;
                } else {
                    time = new TimeSpan(0, 0, 0, 0, i * 100);
                    session.FinishTime = time;
                }

                // Whole-session totals only take laps from the third one on, because at least two
                // laps must already be stored, and never the lap that ends at the last sample.
                if ((result.Laps.Count > 1) && (!isLast)) {
                    totalSamples += sinceLap;
                    totalSpeed += lapSpeedSum;
                    if (lapMaxSpeed > maxSpeed) {
                        maxSpeed = lapMaxSpeed;
                    }
                    if (lapMaxAngle > maxAngle) {
                        maxAngle = lapMaxAngle;
                    }
                    if (lapMinAngle > minAngle) {
                        minAngle = lapMinAngle;
                    }
                    if (lapMaxG > maxG) {
                        maxG = lapMaxG;
                    }
                    if (lapMinG > minG) {
                        minG = lapMinG;
                    }
                }
                lapSpeedSum = 0;
                lapMaxSpeed = 0;
                lapMaxG = 0;
                lapMinG = 0;
                lapMinAngle = 0;
                lapMaxAngle = 0;
                // Status holds the number of samples in the lap.
                session.Status = sinceLap;
                sinceLap = 0;
                result.Laps.Add((RecordingSession)session.Clone());
                session = new RecordingSession();
            }
        }

        result.MaxSpeed = maxSpeed;
        // With no laps counted in the totals, totalSamples is 0 and the float division gives NaN
        // instead of throwing.
        result.AverageSpeed = totalSpeed / totalSamples;
        result.MaxAngle = maxAngle;
        result.MinAngle = minAngle;
        result.MaxGForce = maxG;
        result.MinGForce = minG;

        result.ComputeLapDeltas();

        return result;
    }

    /// <summary>
    /// The absolute value of the cross product is the parallelogram area, which is the distance
    /// from b to the line along a, multiplied by the length of a.
    /// </summary>
    private double CrossLength(PointD a, PointD b) // 2D cross product length
        {
        double length = 0;
        length = Math.Abs(a.X * b.Y - a.Y * b.X);
        return length;
    }

    /// <summary>
    /// The sign shows the side: positive when b lies counter-clockwise of a, negative when
    /// clockwise, and zero when they are collinear.
    /// </summary>
    private double Cross(PointD a, PointD b) // 2D cross product
        {
        double cross = 0;
        cross = a.X * b.Y - a.Y * b.X;
        return cross;
    }

    /// <summary>
    /// Compares how far the previous and current samples are from the gate line, using
    /// cross-product areas against the gate vector. The result is the current point's share of the
    /// two distances, times 100. For example, a previous point 3 units from the line and a current
    /// point 1 unit away give 25.
    /// </summary>
    private double GatePercent(int index, TrackMarker marker) {
        double percent = 0,
            before,
            after;
        PointD previous = GetPoint(index - 1),
            current = GetPoint(index);
        PointD reversed = marker.GetReversedOffsetPositionRaw(),
            forward = marker.GetOffsetPositionRaw();
        PointD gateVector = new PointD(reversed.X - forward.X, reversed.Y - forward.Y),
            toPrevious = new PointD(previous.X - forward.X, previous.Y - forward.Y),
            toCurrent = new PointD(current.X - forward.X, current.Y - forward.Y);

        before = CrossLength(gateVector, toPrevious);
        after = CrossLength(gateVector, toCurrent);
        percent = (after / (after + before)) * 100;
        return percent;
    }

    /// <summary>
    /// Limits the result to 0 to 100 so the millisecond offset in BuildLapsFromMarks stays inside
    /// one sample interval.
    /// </summary>
    private double ClampedGatePercent(int index, TrackMarker marker) {
        double percent = GatePercent(index, marker);
        if (percent < 0) {
            percent = 0;
        }
        if (percent > 100) {
            percent = 100;
        }
        return percent;
    }

    /// <summary>
    /// Prints the laps LoadFile left in Laps.
    /// </summary>
    public void RenderTo(RichTextBox box) {
        this.RenderReport(box, this.Laps);
    }

    /// <summary>
    /// Clears box and writes a header, then, if Session has zones, a lap table, a splits table when
    /// there is more than one gate, a best-split table, and the gate coordinates. Only the laps
    /// between the first and last are used to choose best and worst and to build averages. The
    /// first and last are treated as partial laps, although every row is still printed.
    /// </summary>
    public void RenderReport(RichTextBox box, LapTimes laps // Main Split Output (Emphasizes Best and Worst)
        ) {
        output = box;
        output.Clear();
        this.AppendLine("TrackZoom File Data");
        this.AppendStyled("\t\t\t\t\t\t\t\t\t", true, false);
        string path = this.FilePath;
        string line;
        string[] pathParts;
        pathParts = path.Split(new char[] { '\\' });
        if (pathParts.Length > 0) {
            this.AppendStyled(pathParts[pathParts.Length - 1], false, true);
        }
        this.AppendStyled("\t\t\t\t\t\t", true, false);
        this.AppendStyled(this.Name, false, true);
        this.AppendStyled("\t\t\t\t\t\t\t", true, false);
        this.AppendStyled(this.VehicleId, false, true);
        this.AppendStyled("\t\t\t\t\t\t\t", true, false);
        this.AppendStyled(string.Format("{0:00}-{1:00}-{2:000} {3:00}:{4:00}:{5:00}", Month, Day, Year, Hour, Minute, Second), false, true);
        this.AppendStyled("\t\t\t\t\t\t\t\t", true, false);
        this.AppendStyled(laps.Laps.Count.ToString(), false, false);
        this.AppendStyled("\t\t\t\t\t\t\t\t\t\t\t\t\t", true, false);
        if (laps.GateCount == 0) {
            this.AppendStyled("None", false, true);
        } else {
            this.AppendStyled((laps.GateCount - 1).ToString(), false, true);
        }
        // Duration assumes 10 samples per second; for example, 7,234 points give 723 s, which
        // prints as "12:3" because seconds are not padded.
        int seconds = this.Points.Count / 10;
        int minutes = seconds / 60;
        seconds = seconds - (minutes * 60);
        this.AppendStyled("\t\t\t\t\t\t\t\t", true, false);
        this.AppendStyled(minutes.ToString() + ":" + seconds.ToString(), false, true);
        this.AppendStyled("\t\t\t\t\t\t\t\t", true, false);
        // The unit label follows ShowLapTimes, not IsMetric.
        if (this.ShowLapTimes) {
            this.AppendStyled("km/h", false, true);
        } else {
            this.AppendStyled("mph", false, true);
        }
        this.AppendStyled("\n", false, true);
        // The snapshot image is pasted through the system clipboard, which is cleared afterwards,
        // so any earlier clipboard content is lost.
        if (!(this.Snapshot == null)) {
            Clipboard.SetImage(this.Snapshot);
            this.output.Paste();
            this.output.AppendText("\n");
            Clipboard.Clear();
        }
        // With no session zones, only three fixed labels are printed and the report stops there.
        if ((this.Session == null) || (this.Session.Zones.Count < 1)) {
            this.AppendStyled("\t-Betterer-", Color.Black, Color.Black, true, true, true);
            this.AppendStyled("\t\t-Betterest-", Color.Red, Color.Black, true, false, true);
            this.AppendStyled("\t\t-Better-", Color.Red, Color.Black, true, false, true);
            return;
        }
        this.AppendStyled("Total", Color.Gold, Color.Black, true, false, false);
        this.AppendStyled("\t\t\t\t\tDist        Max   Max  Max  Min  Tilt  Tilt   Max     Min\n", Color.White, Color.Black, true, false, true);
        int best = -1,
            worst = -1,
            counted = 0;
        TimeSpan
            total = TimeSpan.Zero;
        double averageSpeed = 0;
        // Best and worst start at lap 1, and only laps over 20 s can replace them. The average
        // speed is weighted by lap time; for example, 60 s at 100 and 40 s at 50 give 80.
        if (laps.Laps.Count > 2) {
            best = 1;
            worst = 1;
            for (int l = 1; l < laps.Laps.Count - 1; l++) {
                total += laps.Laps[l].LapTime;
                averageSpeed += laps.Laps[l].AverageSpeed * laps.Laps[l].LapTime.TotalMilliseconds;
                if (laps.Laps[l].LapTime.TotalMilliseconds > 20000) {
                    counted++;
                    if (laps.Laps[l].LapTime > laps.Laps[worst].LapTime) {
                        worst = l;
                    }
                    if (laps.Laps[l].LapTime < laps.Laps[best].LapTime) {
                        best = l;
                    }
                }
            }
            if (total.TotalMilliseconds == 0) {
                averageSpeed = 0;
            } else {
                averageSpeed /= total.TotalMilliseconds;
            }
            // The total covers every middle lap but is divided only by the number over 20 s.
            double averageMilliseconds = total.TotalMilliseconds / counted;
            total = new TimeSpan(0, 0, 0, 0, (int)averageMilliseconds);
        }
        for (int l = 0; l < laps.Laps.Count; l++) {
            if (l == best) {
                this.AppendStyled(this.FormatLapRow(laps.Laps[l]), Color.White, Color.FromArgb(255, 130, 130, 130), false, false, true);
            } else if (l == worst) {
                this.AppendStyled(this.FormatLapRow(laps.Laps[l]), Color.White, Color.FromArgb(255, 190, 190, 190), false, false, true);
            } else {
                this.AppendStyled(this.FormatLapRow(laps.Laps[l]), Color.Black, Color.White, false, false, true);
            }
        }
        line = string.Empty;
        // The summary row shows the average lap time and the time-weighted average speed.
        this.PadAppend(ref line, this.FormatDuration(total), 29);
        this.PadAppend(ref line, ((int)averageSpeed).ToString(), 9);
        this.AppendStyled(line, false, true);
        // Splits are only listed when there is more than one gate. Each gate picks its own best
        // and worst among middle laps with a non-zero split time.
        if (laps.GateCount > 1) {
            this.output.AppendText("\n\n");
            this.AppendStyled("Splits", Color.Gold, Color.Black, true, false, false);
            this.AppendStyled("\t\tLap\t\t\t\tDist        Max   Max  Max  Min  Tilt  Tilt   Max     Min\n", Color.White, Color.Black, true, false, true);
            for (int split = 0; split < laps.GateCount; split++) {
                best = 1;
                worst = 1;
                TimeSpan splitTotal = new TimeSpan();
                double splitSpeed = 0;
                int splitCount = 0;
                for (int l = 1; l < laps.Laps.Count - 1; l++) {
                    if (laps.Laps[l].Splits[split].SplitTime.TotalMilliseconds != 0) {
                        splitCount++;
                        if (laps.Laps[l].Splits[split].SplitTime < laps.Laps[best].Splits[split].SplitTime) {
                            best = l;
                        }
                        if (laps.Laps[l].Splits[split].SplitTime > laps.Laps[worst].Splits[split].SplitTime) {
                            worst = l;
                        }
                        splitTotal = splitTotal.Add(laps.Laps[l].Splits[split].SplitTime);
                        splitSpeed += laps.Laps[l].Splits[split].AverageSpeed * laps.Laps[l].Splits[split].SplitTime.TotalMilliseconds;
                    }
                }
                if (splitCount == 0) {
                    splitSpeed = 0;
                    splitTotal = new TimeSpan(0L);
                } else {
                    // Split speed is weighted by split time and the shown total is the mean split
                    // time, in the same way as the lap summary.
                    splitSpeed /= splitTotal.TotalMilliseconds;
                    splitTotal = new TimeSpan(0, 0, 0, 0, (int)splitTotal.TotalMilliseconds / splitCount);
                }
                // The first row of each gate carries the gate label, "Finish" for the last gate
                // and "Split #n" for the others, and later rows are indented. Every lap, the first
                // and last included, gets a row.
                for (int row = 0; row < laps.Laps.Count; row++) {
                    if (row == 0) {
                        if (laps.GateCount == (split + 1)) {
                            line = " Finish  ";
                        } else {
                            line = "Split #" + (split + 1) + ": ";
                        }
                    } else {
                        line = "\t\t";
                    }


                    this.AppendStyled(line, false, false);
                    line = "\t\t\t\t\t";
                    this.PadAppend(ref line, (row + 1).ToString(), 3);
                    this.PadAppend(ref line, this.FormatDuration(laps.Laps[row].Splits[split].SplitTime), 13);
                    this.PadAppend(ref line, ((int)laps.Laps[row].Splits[split].AverageSpeed).ToString(), 9);
                    this.PadAppend(ref line, ((int)laps.Laps[row].Splits[split].MaxSpeed).ToString(), 10);
                    this.PadAppend(ref line, laps.Laps[row].Splits[split].MaxAngle.ToString(), 8);
                    this.PadAppend(ref line, laps.Laps[row].Splits[split].MinAngle.ToString(), 8);
                    this.PadAppend(ref line, string.Format("{0:0.0}", laps.Laps[row].Splits[split].MaxGForce), 11);
                    this.PadAppend(ref line, string.Format("{0:0.0}", laps.Laps[row].Splits[split].MinGForce), 11);
                    if (row == best) {
                        this.AppendStyled(line, Color.White, Color.FromArgb(255, 130, 130, 130), false, false, true);
                    } else if (row == worst) {
                        this.AppendStyled(line, Color.White, Color.FromArgb(255, 190, 190, 190), false, false, true);
                    } else {
                        this.AppendStyled(line, Color.Black, Color.White, false, false, true);
                    }
                }
                line = "\t\tTotal:\t\t\t\t";
                this.PadAppend(ref line, this.FormatDuration(splitTotal), 12);
                this.PadAppend(ref line, ((int)splitSpeed).ToString(), 9);
                this.AppendLine(line);
                if (split != (laps.GateCount - 1)) {
                    this.AppendLine("\t\t\t\t\t\tHOVELLS\t\t\t\t");
                }
            }
        }
        RecordingSession bestLap = new RecordingSession();
        double bestSpeed = 0;
        if ((laps.Laps.Count > 2) && (laps.GateCount > 1)) {
            this.output.AppendText("\n\n");
            this.AppendStyled("Best Split", Color.Gold, Color.Black, true, false, false);
            this.AppendStyled("\t\tLap\t\t\t\tDist        Max   Max  Max  Min  Tilt  Tilt   Max     Min\n", Color.White, Color.Black, true, false, true);
            for (int split = 0; split < laps.GateCount; split++) {
                best = 1;
                // The best lap per gate starts at lap 1 and is compared against laps 2 to Count -
                // 2 with positive split times. The chosen splits together form a combined best
                // lap.
                for (int l = 2; l < laps.Laps.Count - 1; l++) {
                    if (laps.Laps[l].Splits[split].SplitTime.TotalMilliseconds > 0) {
                        if (laps.Laps[l].Splits[split].SplitTime < laps.Laps[best].Splits[split].SplitTime) {
                            best = l;
                        }
                    }
                }
                // FinishTime is used as the running sum: best splits of 30.1, 28.4 and 25.0 s give
                // 01:23.500. Maxima are the highest over the chosen splits, and MinGForce the
                // lowest.
                bestLap.FinishTime = bestLap.FinishTime.Add(laps.Laps[best].Splits[split].SplitTime);
                bestSpeed += laps.Laps[best].Splits[split].AverageSpeed * laps.Laps[best].Splits[split].SplitTime.TotalMilliseconds;
                if (bestLap.MaxSpeed < laps.Laps[best].Splits[split].MaxSpeed) {
                    bestLap.MaxSpeed = laps.Laps[best].Splits[split].MaxSpeed;
                }
                if (bestLap.MaxAngle < laps.Laps[best].Splits[split].MaxAngle) {
                    bestLap.MaxAngle = laps.Laps[best].Splits[split].MaxAngle;
                }
                if (bestLap.MinAngle < laps.Laps[best].Splits[split].MinAngle) {
                    bestLap.MinAngle = laps.Laps[best].Splits[split].MinAngle;
                }
                if (bestLap.MaxGForce < laps.Laps[best].Splits[split].MaxGForce) {
                    bestLap.MaxGForce = laps.Laps[best].Splits[split].MaxGForce;
                }
                if (bestLap.MinGForce > laps.Laps[best].Splits[split].MinGForce) {
                    bestLap.MinGForce = laps.Laps[best].Splits[split].MinGForce;
                }
                // The label uses the finish flag of the chosen split rather than the gate's
                // position.
                if (laps.Laps[best].Splits[split].IsFinish) {
                    line = "\t\tFinish\t\t\t\t";
                } else {
                    line = "\t\t" + (split + 1).ToString() + "\t\t\t";
                }
                this.PadAppend(ref line, (best + 1).ToString(), 3);
                this.PadAppend(ref line, this.FormatDuration(laps.Laps[best].Splits[split].SplitTime), 13);
                this.PadAppend(ref line, ((int)laps.Laps[best].Splits[split].AverageSpeed).ToString(), 9);
                this.PadAppend(ref line, ((int)laps.Laps[best].Splits[split].MaxSpeed).ToString(), 10);
                this.PadAppend(ref line, laps.Laps[best].Splits[split].MaxAngle.ToString(), 8);
                this.PadAppend(ref line, laps.Laps[best].Splits[split].MinAngle.ToString(), 8);
                this.PadAppend(ref line, string.Format("{0:0.0}", laps.Laps[best].Splits[split].MaxGForce), 11);
                this.PadAppend(ref line, string.Format("{0:0.0}", laps.Laps[best].Splits[split].MinGForce), 11);
                this.AppendStyled(line, false, true);
            }
            this.AppendLine("\t\t\t\t\t\tHOVELLS\t\t\t\t");
            // Speed is weighted by split time over the combined time. A combined time of zero
            // gives a non-finite result rather than an exception.
            bestSpeed /= bestLap.FinishTime.TotalMilliseconds;
            line = string.Empty;
            this.PadAppend(ref line, this.FormatDuration(bestLap.FinishTime), 36);
            this.PadAppend(ref line, ((int)bestSpeed).ToString(), 9);
            this.PadAppend(ref line, ((int)bestLap.MaxSpeed).ToString(), 10);
            this.PadAppend(ref line, bestLap.MaxAngle.ToString(), 8);
            this.PadAppend(ref line, bestLap.MinAngle.ToString(), 8);
            this.PadAppend(ref line, string.Format("{0:0.0}", bestLap.MaxGForce), 11);
            this.PadAppend(ref line, string.Format("{0:0.0}", bestLap.MinGForce), 11);
            this.AppendLine(line);
        }

        this.AppendLine("\n\n");
        line = "Gates";
        this.AppendStyled(line, Color.Gold, Color.Black, true, false, false);
        this.AppendStyled("\t\tGate        LAP\t\t      LAP      Dist        Max   Max  Max  Min  Tilt  Tilt   Max     Min\n", Color.White, Color.Black, true, false, true);
        // Each gate prints its two end points. Markers must be non-null here.
        for (int gate = 0; gate < this.Markers.Count; gate++) {
            if (this.Markers.Count == gate + 1) {
                line = "\t\tFinish\t\t\t\t";
            } else {
                line = "\t\t" + (gate + 1).ToString() + "\t\t\t";
            }

            PointD from = this.Markers[gate].GetReversedOffsetPositionRaw();
            PointD to = this.Markers[gate].GetOffsetPositionRaw();
            // Recenter's Scale is undone on X, Origin is added back and the result divided by
            // 1,000,000 to print degrees, as (lat, lon) pairs.
            from.X /= this.Scale;
            to.X /= this.Scale;
            from.X += this.Origin.X;
            from.Y += this.Origin.Y;
            to.X += this.Origin.X;
            to.Y += this.Origin.Y;
            from.X /= 1000000;
            from.Y /= 1000000;
            to.X /= 1000000;
            to.Y /= 1000000;

            this.PadAppend(ref line, string.Format("({0:0.0000}, {1:0.0000})-({2:0.0000},{3:0.0000})", from.Y, from.X, to.Y, to.X), 49);
            this.AppendLine(line);
        }
        this.AppendLine("\n");
    }

    /// <summary>
    /// Columns are lap number, lap time, average speed, max speed, max angle, min angle, max g and
    /// min g, each right-aligned with PadAppend.
    /// </summary>
    private string FormatLapRow(RecordingSession lap) {
        string row = "\t\t\t\t\t";
        this.PadAppend(ref row, lap.Number.ToString(), 3);
        this.PadAppend(ref row, this.FormatDuration(lap.LapTime), 30);
        this.PadAppend(ref row, ((int)lap.AverageSpeed).ToString(), 9);
        this.PadAppend(ref row, ((int)lap.MaxSpeed).ToString(), 10);
        this.PadAppend(ref row, lap.MaxAngle.ToString(), 8);
        this.PadAppend(ref row, lap.MinAngle.ToString(), 8);
        this.PadAppend(ref row, string.Format("{0:0.0}", lap.MaxGForce), 11);
        this.PadAppend(ref row, string.Format("{0:0.0}", lap.MinGForce), 11);
        return row;
    }

    /// <summary>
    /// Adds one tab for each character value is short of width, then the value. Values of width or
    /// longer get no tabs; for example, width 9 and "123" give six tabs and "123". Both the ref
    /// argument and the return value hold the result.
    /// </summary>
    private string PadAppend(ref string text, string value, int width) {
        for (int padding = width - value.Length, n = 0; n < padding; n++) {
            text += "\t";
        }
        text += value;
        return text;
    }

    /// <summary>
    /// Black on white, not bold, followed by a newline.
    /// </summary>
    private void AppendLine(string text) {
        this.AppendStyled(text, Color.Black, Color.White, false, false, true);
    }

    private void AppendStyled(string text, bool bold, bool newLine) {
        this.AppendStyled(text, Color.Black, Color.White, bold, false, newLine);
    }

    /// <summary>
    /// Appends text, selects exactly the characters just added and applies colours and a Lucida
    /// Console font at FontSize. Empty text is skipped entirely, including its newline. The newline
    /// is appended after styling.
    /// </summary>
    private void AppendStyled(string text, Color foreColor, Color backColor, bool bold, bool underline, bool newLine) {

        if (text.Length == 0) {
            return;
        }
        output.AppendText(text);
        int length = text.Length;
        // The new text is the tail of the box, so its start is the total length minus its own
        // length.
        int start = output.Text.Length - text.Length;
        output.Select(start, length);
        output.SelectionColor = foreColor;
        output.SelectionBackColor = backColor;
        FontStyle style = FontStyle.Regular;
        if (bold) {
            style |= FontStyle.Bold;
        }
        if (underline) {
            style |= FontStyle.Underline;
        }
        Font font = new Font("Lucida Console", this.FontSize, style);
        output.SelectionFont = font;
        if (newLine) {
            output.AppendText("\n");
        }
    }

    /// <summary>
    /// Minutes are capped at 99 and zero-padded to two digits; for example, 5, 7, 30 gives
    /// "05:07.030".
    /// </summary>
    private string FormatTime(int minutes, int seconds, int milliseconds) // format time spans 
        {
        string text = string.Empty;
        if (minutes > 99) {
            minutes = 99;
        }
        if (minutes > 9) {
            text = string.Format("{0:00}:{1:00}.{2:000}", minutes, seconds, milliseconds);
        } else {
            text = string.Format("0{0}:{1:00}.{2:000}", minutes, seconds, milliseconds);
        }

        return text;
    }

    /// <summary>
    /// Uses the Minutes component, so hours are dropped; for example, 83.5 s gives "01:23.500", and
    /// 1 h 2 min gives "02:00.000".
    /// </summary>
    public string FormatDuration(TimeSpan span) {
        return string.Format("{0:00}:{1:00}.{2:000}", span.Minutes, span.Seconds, span.Milliseconds);
    }

    /// <summary>
    /// Converts tenths of a second into a time string with minutes from TotalMinutes. Negative
    /// input gives a fixed zero string.
    /// </summary>
    public string FormatTenths(int tenths //Return formatted time of data point
        ) {
        if (tenths < 0) {
            return "00:00.000";
        }
        TimeSpan span = new TimeSpan(0, 0, 0, 0, 100 * tenths);
        string prefix = string.Empty;

        int tenth = span.Milliseconds / 100;
        int seconds = span.Seconds;
        int minutes = (int)span.TotalMinutes;

        // The prefix depends on the number of minute digits; for example, 834 tenths (1 min 23.4
        // s) gives "00:01:23.400", and 7,230 tenths gives "012:03.000".
        if (minutes > 99) {
            prefix = string.Empty;
        } else if (minutes > 9) {
            prefix = "0";
        } else {
            prefix = "00:0";
        }


        return string.Format("{0}{1}:{2:00}.{3}00", prefix, minutes, seconds, tenth);
    }

    /// <summary>
    /// Returns the sample indices where the track crosses the last marker in its forward direction.
    /// Points must not be empty, or null is returned. An empty marker list gives an empty list, and
    /// points are read through GetPoint, so Offset applies.
    /// </summary>
    public List<int> MatchMarkersStrict(List<TrackMarker> markers) {
        List<int> found = new List<int>(0);

        if (markers.Count > 0) {
            TrackMarker finish = markers[markers.Count - 1];
            if (Points.Count < 1) {
                return null;
            }
            PointD gateStart = finish.GetReversedOffsetPositionRaw(), gateEnd = finish.GetOffsetPositionRaw();
            PointD previous = GetPoint(0), current = previous;
            for (int i = 1; i < Points.Count; i++) {
                current = GetPoint(i);
                // The first test needs previous strictly on the positive side of the gate line and
                // current on or past it. The second needs the two gate ends on opposite sides of
                // the movement. Together they mean the segments intersect in the forward
                // direction.
                if (CrossesForward(gateStart, gateEnd, current, previous, true) && CrossesSegment(current, previous, gateStart, gateEnd)) {
                    found.Add(i);
                }
                previous = current;
            }
        }
        return found;
    }

    /// <summary>
    /// Returns one entry per point: -1 for point 0, then for each later point the lowest-numbered
    /// marker crossed forward since the previous point, or -1. This is the shape BuildLapsFromMarks
    /// expects. Null is returned when there are no points.
    /// </summary>
    public List<int> MatchMarkersFirst(List<TrackMarker> markers) {
        List<int> found = new List<int>(0);
        if (Points.Count < 1) {
            return null;
        }
        PointD gateStart, gateEnd;
        PointD previous = GetPoint(0), current = previous;
        int gate = -1;
        found.Add(-1);
        for (int i = 1; i < Points.Count; i++) {
            gate = -1;
            current = GetPoint(i);
            for (int m = 0; m < markers.Count; m++) {
                gateStart = markers[m].GetReversedOffsetPositionRaw();
                gateEnd = markers[m].GetOffsetPositionRaw();
                if (CrossesForward(gateStart, gateEnd, current, previous, false) && CrossesSegment(current, previous, gateStart, gateEnd)) {
                    gate = m;
                    // Setting m past any marker count ends the inner loop at the first gate found.
                    m = 999;
                }
            }
            previous = current;
            found.Add(gate);
        }
        return found;
    }

    /// <summary>
    /// Like MatchMarkersFirst but in either direction, and with no entry for point 0, so entry k
    /// describes the move from point k to point k + 1.
    /// </summary>
    public List<int> MatchMarkersAny(List<TrackMarker> markers) {
        List<int> found = new List<int>(0);
        if (Points.Count < 1) {
            return null;
        }
        PointD gateStart, gateEnd;
        PointD previous = GetPoint(0), current = previous;
        int gate = -1;
        for (int i = 1; i < Points.Count; i++) {
            gate = -1;
            current = GetPoint(i);
            for (int m = 0; m < markers.Count; m++) {
                gateStart = markers[m].GetReversedOffsetPositionRaw();
                gateEnd = markers[m].GetOffsetPositionRaw();
                if (CrossesSegment(gateStart, gateEnd, current, previous) && CrossesSegment(current, previous, gateStart, gateEnd)) {
                    gate = m;
                    m = 999;
                }
            }
            previous = current;
            found.Add(gate);
        }
        return found;
    }

    /// <summary>
    /// True only when first and second lie strictly on opposite sides of the line through origin
    /// and direction. A point exactly on the line makes the product 0 and gives false.
    /// </summary>
    public bool CrossesSegment(PointD origin, PointD direction, PointD first, PointD second //is true if the two passed 2D Vectors Cross
        ) {
        direction = this.Subtract(direction, origin);
        first = this.Subtract(first, origin);
        second = this.Subtract(second, origin);
        double crossFirst = this.Cross(direction, first), crossSecond = this.Cross(direction, second);
        if ((crossFirst * crossSecond) < 0) {
            return true;
        } else {
            return false;
        }
    }

    /// <summary>
    /// True when first is on or clockwise of the line from origin toward direction and second is
    /// strictly counter-clockwise of it, so only one direction of travel counts.
    /// </summary>
    private bool CrossesForward(PointD origin, PointD direction, PointD first, PointD second, bool strict //is true if the two passed 2D Vectors Cross
        ) {
        direction = this.Subtract(direction, origin);
        first = this.Subtract(first, origin);
        second = this.Subtract(second, origin);
        double crossFirst = this.Cross(direction, first), crossSecond = this.Cross(direction, second);
        if ((crossFirst <= 0) && (crossSecond > 0)) {
            return true;
        } else {
            return false;
        }
    }

    private PointD Subtract(PointD a, PointD b) {
        return new PointD(a.X - b.X, a.Y - b.Y);
    }

    /// <summary>
    /// Keeps samples start to end inclusive in every per-sample list and the matching pairs in the
    /// paired lists. Returns false without changes for a negative start, start not below end, or
    /// end past the last sample. LapEnds, markers, bounds and Session are not adjusted. Headings
    /// must already match Points in length.
    /// </summary>
    public bool TrimRange(int start, int end) {
        if (start < 0) {
            return false;
        }
        if (start >= end) {
            return false;
        }
        if (end >= this.Points.Count) {
            return false;
        }
        int last = end,
            tail = this.Points.Count - last - 1;
        // Trailing samples are removed first so that start still refers to the original indices.
        // For example, with 100 samples, start 10 and end 89, 10 are removed from index 90 and
        // then 10 from the front, leaving 80.
        if (end < (this.Points.Count - 1)) {
            this.LapIndexes.RemoveRange(last + 1, tail);
            this.Points.RemoveRange(last + 1, tail);
            this.Distances.RemoveRange(last + 1, tail);
            this.Speeds.RemoveRange(last + 1, tail);
            this.Cadences.RemoveRange(last + 1, tail);
            this.LapMarks.RemoveRange(last + 1, tail);
            this.Headings.RemoveRange(last + 1, tail);
            // Paired lists use twice the sample index; in the same example, 20 entries are removed
            // from index 180.
            this.RawAngles.RemoveRange((last * 2) + 2, tail * 2);
            this.Radians.RemoveRange((last * 2) + 2, tail * 2);
            this.GForces.RemoveRange((last * 2) + 2, tail * 2);
        }
        this.LapIndexes.RemoveRange(0, start);
        this.Points.RemoveRange(0, start);
        this.Distances.RemoveRange(0, start);
        this.Speeds.RemoveRange(0, start);
        this.Cadences.RemoveRange(0, start);
        this.LapMarks.RemoveRange(0, start);
        this.Headings.RemoveRange(0, start);
        this.RawAngles.RemoveRange(0, start * 2);
        this.Radians.RemoveRange(0, start * 2);
        this.GForces.RemoveRange(0, start * 2);
        return true;
    }

    /// <summary>
    /// Uses the same checks as TrimRange, but samples from end onward are removed, so end itself is
    /// not kept. Distances and LapIndexes are not changed.
    /// </summary>
    public bool TrimStart(int start, int end) {
        if (start < 0) {
            return false;
        }
        if (start >= end) {
            return false;
        }
        if (end >= this.Points.Count) {
            return false;
        }
        if (end < (this.Points.Count - 1)) {
            int count = this.Points.Count, pairCount = this.RawAngles.Count;
            this.Points.RemoveRange(end, count - end);
            this.Speeds.RemoveRange(end, count - end);
            this.Cadences.RemoveRange(end, count - end);
            this.LapMarks.RemoveRange(end, count - end);
            this.Headings.RemoveRange(end, count - end);
            this.RawAngles.RemoveRange((end * 2) + 1, pairCount - (end * 2) - 2);
            this.Radians.RemoveRange((end * 2) + 1, pairCount - (end * 2) - 2);
            this.GForces.RemoveRange((end * 2) + 1, pairCount - (end * 2) - 2);
        }
        this.Points.RemoveRange(0, start);
        this.Speeds.RemoveRange(0, start);
        this.Cadences.RemoveRange(0, start);
        this.LapMarks.RemoveRange(0, start);
        this.Headings.RemoveRange(0, start);
        this.RawAngles.RemoveRange(0, start * 2);
        this.Radians.RemoveRange(0, start * 2);
        this.GForces.RemoveRange(0, start * 2);
        return true;
    }

    /// <summary>
    /// Trims the log down to the samples of the chosen lap, using the neighbouring lap ends as
    /// bounds. It then clears LapEnds and FinishCount and marks the log dirty. Lap numbers above
    /// LapEnds.Count give false.
    /// </summary>
    public bool RemoveLap(int lap) {
        if (lap > this.LapEnds.Count) {
            return false;
        }
        int start = 0;
        int end = 0;
        if (lap > 0) {
            start = this.LapEnds[lap - 1];
        }
        // For example, with LapEnds [100, 250], lap 1 keeps samples 100 to 249, and lap 2 keeps
        // 250 to the last sample.
        if (lap == this.LapEnds.Count) {
            end = this.Points.Count - 1;
        } else {
            end = this.LapEnds[lap] - 1;
            // If the lap would hold no samples after start, end is moved one forward so that
            // TrimRange gets start below end.
            if (end <= start) {
                end++;
            }
        }
        TrimRange(start, end);
        this.IsDirty = true;
        this.LapEnds = new List<int>(0);
        this.FinishCount = 0;
        return true;
    }

    /// <summary>
    /// Copies every list into new lists, clones the pens, Session, Laps and Splits, and copies the
    /// header fields. Markers, Session, Laps and Splits must be non-null. Offset is reset to 0 and
    /// both change flags are cleared.
    /// </summary>
    public TrackLog CloneDeep() {
        TrackLog copy = new TrackLog();
        copy.Points.AddRange(this.Points);
        copy.RawAngles.AddRange(this.RawAngles);
        copy.Radians.AddRange(this.Radians);
        copy.GForces.AddRange(this.GForces);
        copy.Speeds.AddRange(this.Speeds);
        copy.Cadences.AddRange(this.Cadences);
        copy.Distances.AddRange(this.Distances);
        copy.LapMarks.AddRange(this.LapMarks);
        copy.Headings.AddRange(this.Headings);
        copy.LapIndexes.AddRange(this.LapIndexes);
        copy.Mode = this.Mode;
        copy.UseAltUnits = this.UseAltUnits;
        copy.Origin = new PointD(this.Origin.X, this.Origin.Y);
        copy.TrackPen = (Pen)this.TrackPen.Clone();
        copy.MarkerPen = (Pen)this.MarkerPen.Clone();
        copy.LapPen = (Pen)this.LapPen.Clone();
        copy.MaxBounds = new PointD(this.MaxBounds.X, this.MaxBounds.Y);
        copy.MinBounds = new PointD(this.MinBounds.X, this.MinBounds.Y);
        copy.Offset = 0;
        copy.Markers = new List<TrackMarker>(8);
        // Only the list is new; the copy holds the same marker objects, so Recenter or ShiftOrigin
        // on either log also moves the other's gates.
        copy.Markers.AddRange(this.Markers);
        copy.Session = (TrackTable)this.Session.Clone();
        copy.Name = this.Name ?? string.Empty;
        copy.FilePath = this.FilePath ?? string.Empty;
        copy.HasMetricHeader = this.HasMetricHeader;
        copy.IsMetric = this.IsMetric;
        copy.ShowLapTimes = this.ShowLapTimes;
        copy.VehicleId = this.VehicleId ?? string.Empty;
        copy.FinishCount = this.FinishCount;
        copy.Laps = (LapTimes)this.Laps.Clone();
        copy.Splits = (LapTimes)this.Splits.Clone();
        copy.LapEnds.AddRange(this.LapEnds);
        copy.IsChanged = false;
        copy.IsDirty = false;
        copy.Caption = this.Caption ?? string.Empty;
        copy.BaseName = this.BaseName ?? string.Empty;
        copy.Year = this.Year;
        copy.Month = this.Month;
        copy.Day = this.Day;
        copy.Hour = this.Hour;
        copy.Minute = this.Minute;
        copy.Second = this.Second;
        copy.FileVersion = this.FileVersion;
        copy.Activity = this.Activity;
        copy.FileId = this.FileId;
        copy.ShowLabels = this.ShowLabels;
        copy.Label = this.Label;
        copy.Scale = this.Scale;
        copy.IsLocked = this.IsLocked;
        return copy;
    }

    /// <summary>
    /// Tests the segment from "from" to "to" against the south, west, north and east edges in that
    /// order. It returns the fraction for the first edge that is crossed or touched, otherwise the
    /// result for the east edge.
    /// </summary>
    public double IntersectFraction(GeoBounds bounds, PointD from, PointD to) {
        PointD cornerA, cornerB;
        double fraction = 0;
        cornerA = bounds.GetSouthWestCorner();
        cornerB = bounds.GetSouthEastCorner();
        CrossKind kind = CrossKind.None;
        fraction = this.ComputeIntersection(cornerA, cornerB, from, to, out kind);
        if ((kind == CrossKind.Crossed) || (kind == CrossKind.Touching)) {
            return fraction;
        }
        cornerB = bounds.GetNorthWestCorner();
        fraction = this.ComputeIntersection(cornerA, cornerB, from, to, out kind);
        if ((kind == CrossKind.Crossed) || (kind == CrossKind.Touching)) {
            return fraction;
        }
        cornerA = bounds.GetNorthEastCorner();
        fraction = this.ComputeIntersection(cornerA, cornerB, from, to, out kind);
        if ((kind == CrossKind.Crossed) || (kind == CrossKind.Touching)) {
            return fraction;
        }
        cornerB = bounds.GetSouthEastCorner();
        fraction = this.ComputeIntersection(cornerA, cornerB, from, to, out kind);
        return fraction;
    }

    /// <summary>
    /// Tests the segment against the infinite line through the two edge corners, not the edge
    /// between them. "to" lying on the line gives Touching and 1, "from" on the line gives None and
    /// 0, and both on one side gives Missed and 1.
    /// </summary>
    public double ComputeIntersection(PointD origin, PointD direction, PointD first, PointD second, out CrossKind kind) {
        direction = this.Subtract(direction, origin);
        first = this.Subtract(first, origin);
        second = this.Subtract(second, origin);
        double crossFirst = this.Cross(direction, first), crossSecond = this.Cross(direction, second);
        if (crossSecond == 0) {
            kind = CrossKind.Touching;
            return 1;
        }
        if (crossFirst == 0) {
            kind = CrossKind.None;
            return 0;
        }
        if ((crossFirst * crossSecond) > 0) {
            kind = CrossKind.Missed;
            return 1;
        }
        // The fraction is how far along the segment the line is crossed; for example, cross values
        // 3 and -1 give 0.75.
        crossFirst = Math.Abs(crossFirst);
        crossSecond = Math.Abs(crossSecond);
        kind = CrossKind.Crossed;
        return crossFirst / (crossFirst + crossSecond);
    }

    /// <summary>
    /// Finds the share of the segment between the two samples, ignoring Offset, that lies before
    /// the first boundary edge it meets. That share of the haversine length of the segment is
    /// returned, after converting the segment back toward absolute coordinates.
    /// </summary>
    public double ComputeMarkerFraction(GeoBounds bounds, int fromIndex, int toIndex) {
        PointD from = this.GetPointOffset(fromIndex, 0), to = this.GetPointOffset(toIndex, 0);
        // Y is negated before the test, so bounds are compared in a frame with Y flipped.
        from.Y *= -1;
        to.Y *= -1;
        double fraction = this.IntersectFraction(bounds, from, to);
        // Origin.Y is added to the negated Y, and X is divided by Scale before Origin.X is added,
        // undoing Recenter's X steps before the distance is measured.
        from.Y += this.Origin.Y;
        to.Y += this.Origin.Y;
        from.X /= this.Scale;
        from.X += this.Origin.X;
        to.X /= this.Scale;
        to.X += this.Origin.X;
        double distance = this.renderer.HaversineDistance(from, to) * fraction;
        this.LastFraction = fraction;
        return distance;
    }
}

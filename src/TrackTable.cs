/*
 * Holds a named, numbered track with lists of waypoints, zones and offsets; FindIndex places a
 * value among the sorted Offsets.
 */
using System;
using System.Collections.Generic;

public sealed class TrackTable : ICloneable
{
    public int Id;

    public bool IsActive;

    public string Name;

    public List<TrackMarker> Waypoints;

    public List<Snapshot> Zones;

    public List<int> Offsets;

    public TrackTable()
    {
        Id = 0;
        Name = string.Empty;
        Waypoints = new List<TrackMarker>(8);
        Zones = new List<Snapshot>();
        Offsets = new List<int>(1);
        IsActive = true;
    }

    /// <summary>
    /// Offsets must be sorted. A match gives its index plus one, and a miss gives its insertion
    /// point plus one; with Offsets {10, 20, 30}, 20 gives 2 and 25 gives 3.
    /// </summary>
    public int FindIndex(int value)
    {
        int position = Offsets.BinarySearch(value);
        if (position < 0)
        {
            return -position;
        }
        return position + 1;
    }

    public object Clone()
    {
        return MemberwiseClone();
    }
}

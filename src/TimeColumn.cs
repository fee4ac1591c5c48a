using System;
using System.Collections.Generic;

/// <summary>
/// Copies of this struct share one Entries list.
/// </summary>
public struct TimeColumn: IComparable
{
    public int Rank;
    public List<Priority> Entries;

    public TimeColumn(int index)
    {
        Rank = index;
        Entries = new List<Priority>(1);
    }

    /// <summary>
    /// Orders by Rank, ascending. Any argument that is not a TimeColumn throws.
    /// </summary>
    public int CompareTo(Object obj)
    {
        TimeColumn temp = (TimeColumn)obj;
        if (temp.Rank < Rank)
            return 1;
        else if (temp.Rank > Rank)
            return -1;
        else
            return 0;
    }
}

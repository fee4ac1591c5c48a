/*
 * Pairs a rank with a list of rows, ordering instances by Rank ascending so sorting puts lower
 * ranks first.
 */
using System;
using System.Collections.Generic;

/// <summary>
/// Copies of this struct share one Rows list.
/// </summary>
public struct TimeColumn: IComparable
{
    public int Rank;
    public List<Priority> Rows;

    public TimeColumn(int index)
    {
        Rank = index;
        Rows = new List<Priority>(1);
    }

    public int CompareTo(Object obj)
    {
        // The cast throws if obj is null or not a TimeColumn.
        TimeColumn other = (TimeColumn)obj;
        if (other.Rank < Rank)
            return 1;
        else if (other.Rank > Rank)
            return -1;
        else
            return 0;
    }
}

using System;

/// <summary>
/// Every field is a value type, so MemberwiseClone gives an independent copy.
/// </summary>
public sealed class ScheduleSlot : ICloneable
{
    public TimeSpan StartTime;
    public TimeSpan EndTime;
    public int Index;

    public float MinValue;
    public float MaxValue;

    public int Count;
    public int Hits;

    public float AverageValue;
    public float TotalValue;

    public bool IsValid = false;
    public bool IsFlagged;

    public object Clone()
    {
        return this.MemberwiseClone();
    }
}

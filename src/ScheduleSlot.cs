/*
 * Holds data for one split. Every field is a value type, so Clone through MemberwiseClone gives an
 * independent copy.
 */
using System;

public sealed class ScheduleSlot : ICloneable
{
    public TimeSpan CrossingTime;
    public TimeSpan SplitTime;
    public int Index;

    public float AverageSpeed;
    public float MaxSpeed;

    public int MaxAngle;
    public int MinAngle;

    public float MaxGForce;
    public float MinGForce;

    public bool IsFinish = false;
    public bool IsFlagged;

    public object Clone()
    {
        return this.MemberwiseClone();
    }
}

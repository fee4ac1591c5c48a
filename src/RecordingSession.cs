/*
 * Holds one recording's figures plus eight split slots, which the constructor numbers 0 to 7.
 */
using System;

public sealed class RecordingSession : ICloneable
{
    public int Number = 0;
    public float AverageSpeed;
    public float MaxSpeed;
    public int MaxAngle;
    public int MinAngle;

    public float MaxGForce;
    public float MinGForce;
    public TimeSpan FinishTime;

    public ScheduleSlot[] Splits = {
        new ScheduleSlot(), //0
        new ScheduleSlot(), //1
        new ScheduleSlot(), //2
        new ScheduleSlot(), //3
        new ScheduleSlot(), //4
        new ScheduleSlot(), //5
        new ScheduleSlot(), //6
        new ScheduleSlot(), //7
    };

    public TimeSpan LapTime;
    public int Status;
    public float BestValue;
    public float Distance;
    public TimeSpan Delta;

    /// <summary>
    /// Replaces each slot from the initializer with a new one whose Index is its position.
    /// BestValue starts at 9999 and Delta at zero.
    /// </summary>
    public RecordingSession()
    {
        for (int index = 0; index < this.Splits.Length; index++)
        {
            this.Splits[index] = new ScheduleSlot();
            this.Splits[index].Index = index;
        }
        this.Status = 0;
        this.BestValue = 9999;
        this.Delta = new TimeSpan(0);
    }

    /// <summary>
    /// MemberwiseClone is shallow, so the clone shares the same Splits array and slot objects with
    /// the original.
    /// </summary>
    public object Clone()
    {
        return this.MemberwiseClone();
    }
}

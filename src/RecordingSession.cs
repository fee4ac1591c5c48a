using System;

public sealed class RecordingSession : ICloneable
{
    public int Count = 0;
    public float Minimum;
    public float Maximum;
    public int Flags;
    public int Version;

    public float AverageValue;
    public float TotalValue;
    public TimeSpan StartTime;

    public ScheduleSlot[] Slots = {
        new ScheduleSlot(), //0
        new ScheduleSlot(), //1
        new ScheduleSlot(), //2
        new ScheduleSlot(), //3
        new ScheduleSlot(), //4
        new ScheduleSlot(), //5
        new ScheduleSlot(), //6
        new ScheduleSlot(), //7
    };

    public TimeSpan EndTime;
    public int Status;
    public float BestValue;
    public float WorstValue;
    public TimeSpan Elapsed;

    /// <summary>
    /// Replaces the initializer slots with fresh ones and sets Index to 0–7.
    /// </summary>
    public RecordingSession()
    {
        for (int index = 0; index < this.Slots.Length; index++)
        {
            this.Slots[index] = new ScheduleSlot();
            this.Slots[index].Index = index;
        }
        this.Status = 0;
        this.BestValue = 9999;
        this.Elapsed = new TimeSpan(0);
    }

    /// <summary>
    /// Shallow copy: the clone shares the Slots array and its ScheduleSlot objects with the
    /// original. Clone those separately for an independent copy.
    /// </summary>
    public object Clone()
    {
        return this.MemberwiseClone();
    }
}

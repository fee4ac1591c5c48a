/*
 * Priority sorts by Rank alone and carries eight lap-point lanes; Snapshot records a gate's time,
 * speeds, angle and g-force extremes and can be cloned.
 */
using System;
using System.Collections.Generic;

public struct Priority : IComparable
{
    public int Rank;
    public List<LapPoints> Lanes;

    public Priority(int seed)
    {
        this.Rank = seed;
        this.Lanes = new List<LapPoints>(8);
        // Copies of this struct share the same Lanes list, since List is a reference type.
        for (int i = 0; i < 8; i++)
        {
            this.Lanes.Add(new LapPoints(1));
        }
    }

    #region IComparable Members

    public int CompareTo(object obj)
    {
        // Unboxing here means a null or non-Priority argument throws instead of comparing.
        Priority other = (Priority)obj;
        if (other.Rank < this.Rank)
        {
            return 1;
        }
        if (other.Rank > this.Rank)
        {
            return -1;
        }
        return 0;
    }

    #endregion
}

public struct Snapshot : ICloneable
{
    public bool IsFinish;
    public int Gate;
    public int Minutes;
    public int Seconds;
    public int Milliseconds;
    public int AverageSpeed;
    public int MaxSpeed;
    public int MaxAngle;
    public int MinAngle;
    public float MaxGForce;
    public float MinGForce;
    public TimeSpan Elapsed;
    public TimeSpan Offset;

    public void SetMaxGForce(float value)
    {
        this.MaxGForce = value;
    }

    public void SetMinGForce(float value)
    {
        this.MinGForce = value;
    }

    public object Clone()
    {
        // All fields are value types, so the boxed copy is fully independent of the original.
        return base.MemberwiseClone();
    }
}

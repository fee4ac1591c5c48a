using System;
using System.Collections.Generic;

//-------------------------------------------------
public sealed class LapTimes : ICloneable
{
  public int GateCount;

  public string Name;

  public string Note;

  public List<RecordingSession> Laps;

  public float MaxSpeed;

  public float AverageSpeed;

  public int MaxAngle;

  public int MinAngle;

  public float MaxGForce;

  public float MinGForce;

  public int FastestLapIndex;

  public int SlowestLapIndex;

  public bool IsComputed;

  //--------------------------------------------------
  public LapTimes()
  {
    GateCount = 0;
    Name = String.Empty;
    Laps = new List<RecordingSession>(1);
    FastestLapIndex = -1;
    SlowestLapIndex = -1;
  }

  //--------------------------------------------------
  public bool ComputeLapDeltas()
  {
    if (Laps == null)
      return false;
    // The first and last laps are excluded, so at least three laps are needed. When the method
    // returns false, both indexes keep their previous values.
    if (Laps.Count < 3)
      return false;

    // Lap 1 seeds both searches; an unrecorded lap 1 gives way to the first recorded lap.
    FastestLapIndex = 1;
    SlowestLapIndex = 1;

    // First and last laps are left out of the comparison
    for (int index = 1; index < Laps.Count - 1; index++)
    {
      // Laps with a zero or negative LapTime are treated as unrecorded and skipped.
      if (Laps[index].LapTime.TotalMilliseconds > 0)
      {
        if (Laps[index].LapTime > Laps[SlowestLapIndex].LapTime)
          SlowestLapIndex = index;
        if (Laps[index].LapTime < Laps[FastestLapIndex].LapTime || Laps[FastestLapIndex].LapTime.TotalMilliseconds <= 0)
          FastestLapIndex = index;
      }
    }

    // Each lap is compared with the fastest. For a fastest lap of 60 s, a 62.5 s lap gets 2.5 s.
    // The first and last laps can come out negative.
    for (int index = 0; index < Laps.Count; index++)
      Laps[index].Delta = Laps[index].LapTime.Subtract(Laps[FastestLapIndex].LapTime);

    return true;
  }

  //--------------------------------------------------
  public object Clone()
  {
    // This is a shallow copy: the clone shares the same Laps list.
    return MemberwiseClone();
  }
}

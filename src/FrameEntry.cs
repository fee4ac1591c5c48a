using System;
using System.Drawing;

public struct FrameEntry : ICloneable
{
  public PointD Frame;
  public Size FrameSize;
  public double Duration;

  public object Clone()
  {
    // Returns a boxed copy of this struct's fields.
    return this.MemberwiseClone();
  }
}

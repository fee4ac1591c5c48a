/*
 * A value type holding a centre point, a frame size and a scale, cloned as a boxed copy.
 */
using System;
using System.Drawing;

public struct FrameEntry : ICloneable
{
  public PointD Center;
  public Size FrameSize;
  public double Scale;

  public object Clone()
  {
    return this.MemberwiseClone();
  }
}

/*
 * Pairs a version number with a list of points; Clone copies the struct but shares the same list
 * object.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

public struct LapPoints : ICloneable
{
  public int Version;
  public List<Point> Points;

  public LapPoints(int capacity)
  {
    Version = 0;
    Points = new List<Point>(capacity);
  }

  public object Clone()
  {
    return this.MemberwiseClone();
  }
}

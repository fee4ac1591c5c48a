/// <summary>
/// Holds a rectangle where X of a PointD is latitude and Y is longitude, as both the corner methods
/// and Contains treat it. Each corner method builds a new point from the fields. Contains includes
/// every edge: with latitudes 35 to 36 and longitudes 139 to 140, (36, 139.5) is inside and (36.01,
/// 139.5) is not.
/// </summary>
public sealed class GeoBounds
{
    public double MaxLatitude;
    public double MinLatitude;
    public double MaxLongitude;
    public double MinLongitude;

    public GeoBounds(double maxLatitude, double minLatitude, double maxLongitude, double minLongitude)
    {
        MaxLatitude=maxLatitude;
        MinLatitude=minLatitude;
        MaxLongitude=maxLongitude;
        MinLongitude=minLongitude;
    }

    public PointD GetSouthEastCorner()
    {
        return new PointD(MinLatitude, MaxLongitude);
    }

    public PointD GetNorthEastCorner()
    {
        return new PointD(MaxLatitude, MaxLongitude);
    }

    public PointD GetSouthWestCorner()
    {
        return new PointD(MinLatitude, MinLongitude);
    }

    public PointD GetNorthWestCorner()
    {
        return new PointD(MaxLatitude, MinLongitude);
    }

    public bool Contains(PointD point)
    {
        if (point.X < this.MinLatitude)
        {
            return false;
        }
        if (point.X > this.MaxLatitude)
        {
            return false;
        }
        if (point.Y < this.MinLongitude)
        {
            return false;
        }
        if (point.Y > this.MaxLongitude)
        {
            return false;
        }
        return true;
    }
}

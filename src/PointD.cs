using System.Drawing;

/// <summary>
/// A pair of doubles. Track points keep longitude in X and latitude in Y; slot markers keep
/// latitude in X and longitude in Y, which Latitude and Longitude name.
/// </summary>
public struct PointD
{
    public double X;

    public double Y;

    public PointD(double x, double y)
    {
        X = x;
        Y = y;
    }

    public PointD(Point point)
    {
        X = point.X;
        Y = point.Y;
    }

    public double Latitude
    {
        get { return X; }
        set { X = value; }
    }

    public double Longitude
    {
        get { return Y; }
        set { Y = value; }
    }

    public PointF ToPointF()
    {
        return new PointF((float)X, (float)Y);
    }
}

/*
 * Measures great-circle distances between points whose X and Y hold longitude and latitude in
 * millionths of a degree, and draws a translucent metric grid on a bitmap the size of the frame.
 * MetersPerUnit finds, through DistanceMeters, how far one unit step east and one step north reach
 * at a point. Both render methods divide the grid's size in metres by those figures to get the
 * line spacing in units. The two render methods share one bitmap and one Graphics, which each call
 * frees and replaces, so a returned bitmap stays usable only until the next render call.
 */
using System.Drawing;

internal sealed class GeoGridRenderer
{
    /// <summary>
    /// The last bitmap handed out; the next RenderGrid or RenderSquareGrid call frees it.
    /// </summary>
    private Bitmap bitmap;

    private Graphics graphics;

    private double ToRadians(double degrees)
    {
        return degrees * System.Math.PI / 180.0;
    }

    /// <summary>
    /// Steps one unit east and one unit north from the point. At the equator each step is about
    /// 0.111 m; the east figure shrinks with the cosine of latitude, to about 0.056 m at 60°.
    /// </summary>
    public PointD MetersPerUnit(PointD point)
    {
        PointD east = new PointD(point.X, point.Y);
        PointD north = new PointD(point.X, point.Y);
        PointD origin = new PointD(point.X, point.Y);
        east.X += 1.0;
        north.Y += 1.0;
        double metersX = DistanceMeters(origin, east);
        double metersY = DistanceMeters(origin, north);
        return new PointD(metersX, metersY);
    }

    /// <summary>
    /// Haversine on a sphere of radius 6378137 m; the result matches HaversineDistance but is
    /// narrowed to float.
    /// </summary>
    public float DistanceMeters(PointD from, PointD to)
    {
        double earthRadius = 6378137.0;
        double deltaLat = ToRadians((from.Y - to.Y) * 1E-06);
        double deltaLon = ToRadians((from.X - to.X) * 1E-06);
        double fromLat = ToRadians(from.Y / 1000000.0);
        double toLat = ToRadians(to.Y / 1000000.0);
        double haversine = System.Math.Sin(deltaLat / 2.0) * System.Math.Sin(deltaLat / 2.0) + System.Math.Sin(deltaLon / 2.0) * System.Math.Sin(deltaLon / 2.0) * System.Math.Cos(fromLat) * System.Math.Cos(toLat);
        double angle = 2.0 * System.Math.Atan2(System.Math.Sqrt(haversine), System.Math.Sqrt(1.0 - haversine));
        double distance = earthRadius * angle;
        return (float)distance;
    }

    public double HaversineDistance(PointD from, PointD to)
    {
        double earthRadius = 6378137.0;
        double deltaLat = ToRadians((from.Y - to.Y) * 1E-06);
        double deltaLon = ToRadians((from.X - to.X) * 1E-06);
        double fromLat = ToRadians(from.Y / 1000000.0);
        double toLat = ToRadians(to.Y / 1000000.0);
        double haversine = System.Math.Sin(deltaLat / 2.0) * System.Math.Sin(deltaLat / 2.0) + System.Math.Sin(deltaLon / 2.0) * System.Math.Sin(deltaLon / 2.0) * System.Math.Cos(fromLat) * System.Math.Cos(toLat);
        double angle = 2.0 * System.Math.Atan2(System.Math.Sqrt(haversine), System.Math.Sqrt(1.0 - haversine));
        double distance = earthRadius * angle;
        return distance;
    }

    /// <summary>
    /// Divides both longitudes by scale before measuring, so a scale of 2 halves the east-west
    /// difference; a zero or negative scale counts as 1.
    /// </summary>
    public double ScaledAngularDistance(PointD from, PointD to, double scale)
    {
        if (scale <= 0.0)
        {
            scale = 1.0;
        }
        from.X /= scale;
        to.X /= scale;
        double earthRadius = 6378137.0;
        double deltaLat = ToRadians((from.Y - to.Y) * 1E-06);
        double deltaLon = ToRadians((from.X - to.X) * 1E-06);
        double fromLat = ToRadians(from.Y / 1000000.0);
        double toLat = ToRadians(to.Y / 1000000.0);
        double haversine = System.Math.Sin(deltaLat / 2.0) * System.Math.Sin(deltaLat / 2.0) + System.Math.Sin(deltaLon / 2.0) * System.Math.Sin(deltaLon / 2.0) * System.Math.Cos(fromLat) * System.Math.Cos(toLat);
        double angle = 2.0 * System.Math.Atan2(System.Math.Sqrt(haversine), System.Math.Sqrt(1.0 - haversine));
        double distance = earthRadius * angle;
        return distance;
    }

    /// <summary>
    /// Here the two differences go to radians without the million divisor, while the latitudes in
    /// the cosines still use it.
    /// </summary>
    public double ApproximateDistance(PointD from, PointD to)
    {
        double earthRadius = 6378137.0;
        double deltaLat = ToRadians(from.Y - to.Y);
        double deltaLon = ToRadians(from.X - to.X);
        double fromLat = ToRadians(from.Y / 1000000.0);
        double toLat = ToRadians(to.Y / 1000000.0);
        double haversine = System.Math.Sin(deltaLat / 2.0) * System.Math.Sin(deltaLat / 2.0) + System.Math.Sin(deltaLon / 2.0) * System.Math.Sin(deltaLon / 2.0) * System.Math.Cos(fromLat) * System.Math.Cos(toLat);
        double angle = 2.0 * System.Math.Atan2(System.Math.Sqrt(haversine), System.Math.Sqrt(1.0 - haversine));
        double distance = earthRadius * angle;
        return distance;
    }

    public Bitmap RenderGrid(FrameEntry frame, PointD center)
    {
        // Each call creates a new bitmap and Graphics and overwrites both fields, freeing the ones
        // of the call before, which its caller has drawn by now.
        if (bitmap != null)
        {
            graphics.Dispose();
            bitmap.Dispose();
        }
        bitmap = new Bitmap(frame.FrameSize.Width, frame.FrameSize.Height);
        graphics = Graphics.FromImage(bitmap);
        // The unit sizes are taken at the centre point and used for the whole bitmap.
        PointD metersPerUnit = MetersPerUnit(center);
        // A zero size would make the step infinite, so the blank bitmap is returned with no label
        // and no lines.
        if (metersPerUnit.X == 0.0 || metersPerUnit.Y == 0.0)
        {
            return bitmap;
        }
        // The label shows Scale × 10 metres. After the later division by Scale, the step
        // reduces to 10 / metersPerUnit, which is about 89.8 units at the equator.
        double gridMeters = frame.Scale * 10.0;
        PointD step = new PointD(gridMeters / metersPerUnit.X, gridMeters / metersPerUnit.Y);
        // If Scale is zero, the step becomes NaN, so each loop draws one line at 0 and then
        // exits.
        step.X /= frame.Scale;
        step.Y /= frame.Scale;
        // Grey at alpha 50 of 255, so the lines stay faint.
        Pen pen = new Pen(Color.FromArgb(50, 50, 50, 50));
        Font font = new Font(StringTable.Get(-23639718), 13f);
        SolidBrush brush = new SolidBrush(Color.Black);
        // The label drops the fraction, so a Scale of 2.55 shows 25.
        graphics.DrawString(((int)gridMeters).ToString() + StringTable.Get(-23638883), font, brush, new PointF(0f, 0f));
        double x = 0.0;
        // Vertical lines start at the left edge and repeat every step.X units until the width is
        // reached; the horizontal lines below do the same from the top.
        while (x < (double)bitmap.Width)
        {
            graphics.DrawLine(pen, (float)x, 0f, (float)x, bitmap.Height);
            x += step.X;
        }
        double y = 0.0;
        while (y < (double)bitmap.Height)
        {
            graphics.DrawLine(pen, 0f, (float)y, bitmap.Width, (float)y);
            y += step.Y;
        }
        pen.Dispose();
        font.Dispose();
        brush.Dispose();
        return bitmap;
    }

    public Bitmap RenderSquareGrid(FrameEntry frame, PointD center)
    {
        // Shares these fields with RenderGrid, so a call to either method frees the bitmap the
        // other returned.
        if (bitmap != null)
        {
            graphics.Dispose();
            bitmap.Dispose();
        }
        bitmap = new Bitmap(frame.FrameSize.Width, frame.FrameSize.Height);
        graphics = Graphics.FromImage(bitmap);
        PointD metersPerUnit = MetersPerUnit(center);
        if (metersPerUnit.X == 0.0 || metersPerUnit.Y == 0.0)
        {
            return bitmap;
        }
        double gridMeters = frame.Scale * 10.0;
        // Both steps come from the north-south size, so the cells are square in units. At 60°
        // latitude RenderGrid would space its vertical lines about 179.7 units apart, while this
        // method spaces them about 89.8.
        double cell = gridMeters / metersPerUnit.Y;
        PointD step = new PointD(cell, cell);
        step.X /= frame.Scale;
        step.Y /= frame.Scale;
        Pen pen = new Pen(Color.FromArgb(50, 50, 50, 50));
        Font font = new Font(StringTable.Get(-23639718), 13f);
        SolidBrush brush = new SolidBrush(Color.Black);
        graphics.DrawString(((int)gridMeters).ToString() + StringTable.Get(-23638883), font, brush, new PointF(0f, 0f));
        double x = 0.0;
        while (x < (double)bitmap.Width)
        {
            graphics.DrawLine(pen, (float)x, 0f, (float)x, bitmap.Height);
            x += step.X;
        }
        double y = 0.0;
        while (y < (double)bitmap.Height)
        {
            graphics.DrawLine(pen, 0f, (float)y, bitmap.Width, (float)y);
            y += step.Y;
        }
        pen.Dispose();
        font.Dispose();
        brush.Dispose();
        return bitmap;
    }
}

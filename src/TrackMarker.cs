/*
 * Keeps a marker position plus north and east offsets. The offsets can shift the position, give a
 * heading, pick a scale range, or be drawn as an arrow. UpdateOffsetsFromHeading writes the
 * offsets from Heading and Radius, and the other methods read the offsets.
 */
using System;
using System.Drawing;

public sealed class TrackMarker : ICloneable
{
    public PointD Position    = new PointD(0.0, 0.0);
    /// <summary>
    /// The defaults of 150 north and 0 east match Heading 0 with Radius 60 in
    /// UpdateOffsetsFromHeading.
    /// </summary>
    public int NorthOffset   = 150;
    public int EastOffset   = 0;
    public bool IsLocked  = false;
    public double Magnitude = 0.0;
    public int Elevation = 0;
    public string Label = string.Empty;
    public int Heading;
    public int Radius = 60;

    public TrackMarker()
    {
        IsLocked = false;
        Position = new PointD(0, 0);
        NorthOffset = 150;
        EastOffset = 0;
        Label = string.Empty;
    }

    /// <summary>
    /// Applies the offsets in millionths: east is added to X and north is subtracted from Y. The
    /// defaults lower Y by 0.00015. The Reversed method uses the opposite signs.
    /// </summary>
    public PointD GetShiftedPosition()
    {
        PointD shifted = new PointD(Position.X, Position.Y);
        shifted.X = shifted.X + (EastOffset / 1000000.0);
        shifted.Y = shifted.Y - (NorthOffset / 1000000.0);
        return shifted;
    }

    public PointD GetReversedShiftedPosition()
    {
        PointD shifted = new PointD(Position.X, Position.Y);
        shifted.X = shifted.X - (EastOffset / 1000000.0);
        shifted.Y = shifted.Y + (NorthOffset / 1000000.0);
        return shifted;
    }

    /// <summary>
    /// Adds the offsets as whole units, without the 1000000 divisor.
    /// </summary>
    public PointD GetOffsetPositionRaw()
    {
        PointD shifted = new PointD(Position.X, Position.Y);
        shifted.X = shifted.X + EastOffset;
        shifted.Y = shifted.Y - NorthOffset;
        return shifted;
    }

    public PointD GetReversedOffsetPositionRaw()
    {
        PointD shifted = new PointD(Position.X, Position.Y);
        shifted.X = shifted.X - EastOffset;
        shifted.Y = shifted.Y + NorthOffset;
        return shifted;
    }

	/// <summary>
	/// Scales both offsets by the constant and shrinks the north part by the cosine of Position.Y
	/// in degrees. The length is doubled and then bucketed: above 80 gives 100, above 45 gives 60,
	/// and anything else gives 30. The defaults at Y 0 give about 55.6, which yields 60.
	/// </summary>
	public double GetScaleRange()
	{
		double dx = (EastOffset * 0.18522166666666666666666666666667);
		double dy = (NorthOffset * 0.18522166666666666666666666666667) * Math.Cos(Math.PI * Position.Y / 180.0);
		double length = Math.Sqrt(dx * dx + dy * dy);
		length *= 2;
		double range = 30.0;
        if (length > 45.0)
        {
            range = 60.0;
        }
        if (length > 80.0)
        {
            range = 100.0;
        }
        return range;
	}

	/// <summary>
	/// GetScaleRange returns only 30, 60 or 100, so each result matches its own step and comes back
	/// unchanged.
	/// </summary>
	public double GetSnappedScale()	{
		double range = (int)GetScaleRange();
		double[] steps = {30.0, 60.0, 100.0};
		for(int index = 0; index < steps.Length; index++)
		{
			if(Math.Abs(range - steps[index]) < 1.5)
			{
                return steps[index];
			}
		}
		return range;
    }

    /// <summary>
    /// Converts Atan2(north, east) to degrees, rounds it and subtracts 90. An offset pair of (150,
    /// 0) gives 0, and (0, 150) gives −90. The result is then wrapped into the range −180 to 180.
    /// </summary>
    public double GetHeadingDegrees()
    {
        double degrees = Math.Round(Math.Atan2(NorthOffset, EastOffset) * 57.295779513082320876798154814105);
        degrees -= 90.0;
        if (degrees < -180.0)
        {
            degrees += 360.0;
        }
        if (degrees > 180.0)
        {
            degrees -= 360;
        }
        return degrees;
    }

    /// <summary>
    /// Reverses GetHeadingDegrees. The offsets get a length of Radius / 0.4, with the sine going to
    /// NorthOffset and the cosine to EastOffset. Heading 0 with Radius 60 gives 150 and 0, since
    /// the int cast truncates toward zero.
    /// </summary>
    public void UpdateOffsetsFromHeading()
    {
        double angle = Heading + 90;
        for (; angle < -180.0; )
        {
            angle += 360.0;
        }
        for (; angle > 180.0; )
        {
            angle -= 360.0;
        }
        double dx = Radius / 0.4 * Math.Sin(3.1415926535897932384626433832795 * angle / 180.0);
        double dy = Radius / 0.4 * Math.Cos(3.1415926535897932384626433832795 * angle / 180.0);
        NorthOffset = (int)dx;
        EastOffset = (int)dy;
    }

    /// <summary>
    /// Returns a new white bitmap that the caller owns. The angle is measured clockwise from
    /// straight up, because X adds the sine and Y subtracts the cosine. The default offsets
    /// therefore point the arrow right.
    /// </summary>
    public System.Drawing.Bitmap CreateArrowImage(int size, bool showInfo)
    {
        Bitmap image = new Bitmap(size, size);

        Graphics graphics = Graphics.FromImage(image);
        graphics.FillRectangle(new SolidBrush(System.Drawing.Color.White), 0, 0, size, size);

        double angle = Math.Atan2(NorthOffset, EastOffset);
        double angleA = (angle - (1.5707963267948966192313216916398));
        double angleB = (angle + (1.5707963267948966192313216916398));
        double length = size * 0.4;

        PointF center = new PointF();
        center.X = (float)(size / 2);
        center.Y = (float)(size / 2);

        PointF sideA = center;
        sideA.X += (float)(length *  Math.Sin(angleA));
        sideA.Y -= (float)(length *  Math.Cos(angleA));

        PointF sideB = center;
        sideB.X += (float)(length *  Math.Sin(angleB));
        sideB.Y -= (float)(length *  Math.Cos(angleB));

        PointF tip = center;
        tip.X += (float)(length *  Math.Sin(angle));
        tip.Y -= (float)(length *  Math.Cos(angle));

        PointF barbA = center;
        barbA.X += (float)(length * 0.8 * Math.Sin(angle + 0.1));
        barbA.Y -= (float)(length * 0.8 * Math.Cos(angle + 0.1));

        PointF barbB = center;
        barbB.X += (float)(length * 0.8 * Math.Sin(angle - 0.1));
        barbB.Y -= (float)(length * 0.8 * Math.Cos(angle - 0.1));

        Pen pen = new System.Drawing.Pen(System.Drawing.Color.Black, 2.0F);
        graphics.DrawLine(pen,
            sideB, sideA);
        graphics.DrawLine(pen,
            center, tip);
        graphics.DrawLine(pen,
            tip, barbA);
        graphics.DrawLine(pen,
            tip, barbB);

		// Prints the heading, both offsets and the scale range on rows 20 pixels apart.
		if (showInfo)
		{
			graphics.DrawString(GetHeadingDegrees().ToString(), new Font("Arial", 10), new SolidBrush(Color.Black), 0, 0);
			graphics.DrawString(string.Format("ZS:{0:00000} / ZT:{1:00000}", NorthOffset, EastOffset), new Font("Arial", 10), new SolidBrush(Color.Black), 0, 20);
			graphics.DrawString(string.Format("Speed:{0}", (int)GetScaleRange()), new Font("Arial", 10), new SolidBrush(Color.Black), 0, 40);
		}

        pen.Dispose();
        graphics.Dispose();
        return image;
    }

    public object Clone()
    {
        return this.MemberwiseClone();
    }
}

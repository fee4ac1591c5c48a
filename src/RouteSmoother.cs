/*
 * Marks outlying samples in a position track and then repairs them. ValidateRoute works on
 * separate X and Y lists, and ValidateAndExportTrack works on a list of points. Either one fills
 * validFlags with one flag per sample. FillGapsFromFlags or InterpolateGaps then reads those
 * flags, so a validate call must run first on the same track, or the repair returns false.
 * Thresholds and distances come from gridRenderer.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.IO;


/// <summary>
/// GPSのログを補正・処理する
/// </summary>
internal sealed class RouteSmoother
{
    private GeoGridRenderer gridRenderer = new GeoGridRenderer();
    /// <summary>
    /// Holds one flag per sample from the latest validation and is replaced on each call. It stays
    /// empty for tracks with fewer than two samples, which makes both repair methods return false.
    /// </summary>
    private List<bool> validFlags;
    private List<float> values;
    private int invalidCount;
    private int validCount;
    public RouteSource Source;
    /// <summary>
    /// Selects how InterpolateGaps fills a gap.
    /// </summary>
    public RouteSmoother.InterpolationKind interpolationMode = InterpolationKind.ConstantAcceleration;

    public RouteSmoother()
	{
	}

    /// <summary>
    /// Mode 0 marks a sample invalid and enters mode 10 when its step from the previous sample
    /// exceeds the limit on either axis. In mode 10, a sample recovers only if it is not the last,
    /// not exactly (0, 0), within 128 limits of the anchor and within one limit of the next sample.
    /// A recovered sample becomes the new anchor and the walk returns to mode 0. Returns true only
    /// when no sample was marked invalid, and also for null, empty and one-sample routes.
    /// </summary>
    public bool ValidateRoute(ref TrackRecorder route)
    {
        if (route.Xs == null)
		{
			return true;
		}
		if (route.Xs.Count == 0)
		{
			return true;
		}
        PointD degree = gridRenderer.MetersPerUnit(new PointD(route.Xs[0], route.Ys[0]));
        
        // Every sample is judged with limits of 9.7 times the MetersPerUnit result at the first
        // sample.
        double limitX = (degree.X * 9.7);
        double limitY = (degree.Y * 9.7);

		this.validFlags = new List<bool>(route.Xs.Count);
		if (route.Xs.Count < 2)
		{
			return true;
		}
		int mode = 0;
		this.validFlags.Add(true);
		this.invalidCount = 0;
		this.validCount = 0;
		// The anchor moves only on recovery. With limits of 1, X values 0, 0.5, 5, 5.2, 5.4 and
		// all Y equal to 1, the flags are true, true, false, true, true. Sample 5 jumps by 4.5.
		// Sample 5.2 lies within 128 of sample 0 and within 0.2 of the next sample, so it
		// recovers.
		int anchor = 0;
		for (int index = 1; index < route.Xs.Count; index++)
		{
			switch (mode)
			{
			case 0:
				if (System.Math.Abs(route.Xs[index] - route.Xs[index - 1]) > limitX || System.Math.Abs(route.Ys[index] - route.Ys[index - 1]) > limitY)
				{
					mode = 10;
					this.validFlags.Add(false);
					this.invalidCount++;
				}
				else
				{
					this.validFlags.Add(true);
					this.validCount++;
				}
				break;
			case 10:
				// Tests the last sample first, because the recovery test below reads index + 1.
				if (index == route.Xs.Count - 1)
				{
					this.validFlags.Add(false);
					this.invalidCount++;
				}
				else if (route.Xs[index] == 0.0 && route.Ys[index] == 0.0)
				{
					this.validFlags.Add(false);
					this.invalidCount++;
				}
				else if (System.Math.Abs(route.Xs[index] - route.Xs[anchor]) < limitX * 128.0 && System.Math.Abs(route.Ys[index] - route.Ys[anchor]) < limitY  * 128.0 && System.Math.Abs(route.Xs[index] - route.Xs[index + 1]) < limitX && System.Math.Abs(route.Ys[index] - route.Ys[index + 1]) < limitY)
				{
					this.validFlags.Add(true);
					this.validCount++;
					anchor = index;
					mode = 0;
				}
				else
				{
					this.invalidCount++;
					this.validFlags.Add(false);
				}
				break;
			}
		}
        if (this.invalidCount == 0)
		{
			return true;
		}
		return false;
	}

    /// <summary>
    /// Runs the same two-mode walk over PointD samples, with three differences. The limits are 9.7
    /// divided by the MetersPerUnit values, recovery needs the sample within 100 limits of the
    /// anchor, and every valid sample in mode 0 also becomes the anchor. It then writes error.log
    /// in the working directory, replacing any earlier file.
    /// </summary>
    public bool ValidateAndExportTrack(ref TrackLog track)
    {
        if (track.Points == null)
		{
			return true;
		}
        if (track.Points.Count == 0)
		{
			return true;
		}
        PointD degree = this.gridRenderer.MetersPerUnit(track.Points[0]);
		double limitX = 9.7 / degree.X;
		double limitY = 9.7 / degree.Y;
        this.validFlags = new List<bool>(track.Points.Count);
        if (track.Points.Count < 2)
		{
			return true;
		}
		int mode = 0;
		this.validFlags.Add(true);
		this.invalidCount = 0;
		this.validCount = 0;
		int anchor = 0;
        for (int index = 1; index < track.Points.Count; index++)
        {
            switch (mode)
            {
			case 0:
                if (System.Math.Abs(track.Points[index].X - track.Points[index - 1].X) > limitX || System.Math.Abs(track.Points[index].Y - track.Points[index - 1].Y) > limitY)
                {
                    mode = 10;
                    this.validFlags.Add(false);
                    this.invalidCount++;
                }
                else
                {
                    this.validFlags.Add(true);
                    this.validCount++;
                    anchor = index;
                }
                break;
            case 10:
                if (index == track.Points.Count - 1)
                {
                    this.validFlags.Add(false);
                    this.invalidCount++;
                }
                else if (track.Points[index].X == 0.0 && track.Points[index].Y == 0.0)
                {
                    this.validFlags.Add(false);
                    this.invalidCount++;
                }
                else if (System.Math.Abs(track.Points[index].X - track.Points[anchor].X) < limitX * 100.0 && System.Math.Abs(track.Points[index].Y - track.Points[anchor].Y) < limitY * 100.0 && System.Math.Abs(track.Points[index].Y - track.Points[index + 1].Y) < limitY && System.Math.Abs(track.Points[index].X - track.Points[index + 1].X) < limitX)
                {
                    this.validFlags.Add(true);
                    this.validCount++;
                    anchor = index;
                    mode = 0;
                }
				else
				{
					this.invalidCount++;
					this.validFlags.Add(false);
				}
                break;
            }
        }
		// Tracks with fewer than two samples return earlier and never reach this file. Each line
		// gives the index, X, Y and flag.
		FileStream fileStream = new FileStream("error.log", FileMode.Create);
		StreamWriter streamWriter = new StreamWriter(fileStream);
		for (int line = 0; line < this.validFlags.Count; line++)
		{
			streamWriter.WriteLine("blk:{0} {1},{2} {3}", new object[]
			{
				line,
				track.Points[line].X,
				track.Points[line].Y,
				this.validFlags[line]
			});
		}
		streamWriter.Close();
		fileStream.Close();
		if (this.invalidCount == 0)
		{
			return true;
		}
		return false;
	}

    /// <summary>
    /// Overwrites each invalid sample with the latest valid sample before it. With flags true,
    /// false, false, true, samples 1 and 2 become copies of sample 0. lastValid starts at 0, so
    /// leading invalid samples also take sample 0. Needs flags and at least five samples. Each
    /// replacement is logged to a file named from StringTable, and the track gets ShowLabels set
    /// and an empty label.
    /// </summary>
    public bool FillGapsFromFlags(ref TrackLog track)
    {
        if (this.validFlags == null)
        {
            return false;
        }
        if (this.validFlags.Count == 0)
        {
            return false;
        }
        if (track.Points.Count < 5)
        {
            return false;
        }


        {
            FileStream fileStream = new FileStream(StringTable.Get(-23639464),
                FileMode.Create);
            StreamWriter streamWriter = new StreamWriter(fileStream);
            int lastValid = 0;
            for (int index = 0; index < track.Points.Count; index++)
            {
                if (validFlags[index] == true)
                {
                    lastValid = index;
                }
                else
                {
                    streamWriter.WriteLine("blk:{0} ref:{1} pos:{2},{3}", index, lastValid, track.Points[lastValid].X, track.Points[lastValid].Y);

                    track.Points[index] = new PointD(track.Points[lastValid].X, track.Points[lastValid].Y);
                }
            }
            track.ShowLabels = true;
            track.Label = string.Empty;
            streamWriter.Close();
            fileStream.Close();
        }

        return true;
    }

	/// <summary>
	/// Repairs each run of invalid samples that has a valid sample on both sides. Mode -1 skips a
	/// leading invalid run. A trailing run with no later valid sample is left as it is. Mode 0
	/// records the last valid sample before a run as start, and mode 1 rewrites the gap once the
	/// next valid sample arrives. Returns true whenever the precondition checks pass.
	/// </summary>
	public bool InterpolateGaps(ref TrackRecorder route)
	{
        if (validFlags == null)
        {
            return false;
        }
        if (validFlags.Count == 0)
        {
            return false;
        }
        if (route.Xs.Count < 5)
        {
            return false;
        }


		int mode = 0;
		if (!validFlags[0])
		{
			mode = -1;
		}
		int start = 0;
		double stepX = 0.0;
		double stepY = 0.0;
		double speed = 0.0;
		for (int index = 1; index < validFlags.Count; index++)
		{
			switch (mode)
			{
			case -1:
				if (validFlags[index])
				{
					mode = 0;
				}
				break;
			case 0:
				if (!validFlags[index])
				{
					start = index - 1;
					mode = 1;
				}
				break;
			case 1:
				if (validFlags[index])
				{
					// Widens the span by one more sample, down to sample 0. With valid 3, invalid
					// 4–5 and valid 6, start becomes 2, span is 4, and points 3 to 5 are rewritten.
					if (start > 0)
						start--;
					int span = index - start;
					if (span != 0)
					{
						switch (this.interpolationMode)
						{
                        case InterpolationKind.Linear:
                            stepX = (route.Xs[index] - route.Xs[start]) / (double)span;
							stepY = (route.Ys[index] - route.Ys[start]) / (double)span;
							// Distance divided by 0.0447 and then by span gives one speed value
							// per step.
							speed = (double)this.gridRenderer.ApproximateDistance(new PointD(route.Xs[start], route.Ys[start]), new PointD(route.Xs[index], route.Ys[index])) / 0.0447;
							speed /= (double)span;
							// Each point adds one step to the point before it. With X going from 0
							// to 8 over a span of 4, the step is 2 and the points become 2, 4 and
							// 6.
							for (int k = start + 1; k < index; k++)
							{
								route.Xs[k] = route.Xs[k - 1] + stepX;
								route.Ys[k] = route.Ys[k - 1] + stepY;

								route.Speeds[k] = (int)speed;
							}
                            // Edge speeds come from their neighbours, the start itself at sample
                            // 0. SpeedBetween takes the absolute value, so argument order does not
                            // matter.
                            route.Speeds[start] = (int)this.SpeedBetween(route, System.Math.Max(start - 1, 0), start + 1);
                            route.Speeds[index] = (int)this.SpeedBetween(route, index + 1, index - 1);
							break;
                        case InterpolationKind.ConstantAcceleration:
                            {
                                int steps = span;
                                // Speed ramps linearly, and distance is the trapezoid area. With
                                // speeds 10 and 20 and a span of 4, acceleration is 2.5 and
                                // distance is 60. At t=2 the point is 25/60 of the way along.
                                double acceleration = (route.Speeds[index] - route.Speeds[start]) / (double)steps;
                                double distance = (double)route.Speeds[start] * (double)steps + 0.5 * (double)(route.Speeds[index] - route.Speeds[start]) * (double)steps;
                                double ratioX = 0.0;
                                // When the start and end speeds sum to 0, for example both 0, the
                                // distance is 0 and the gap samples keep their old positions and
                                // speeds.
                                if (distance != 0.0)
                                {
                                    ratioX = (route.Xs[index] - route.Xs[start]) / distance;
                                    double ratioY = (route.Ys[index] - route.Ys[start]) / distance;
                                    double t = 0.0;
                                    for (int k = start + 1; k < index; k++)
                                    {
                                        t = (double)(k - start);
                                        route.Xs[k] = route.Xs[start] + ((double)route.Speeds[start] * t + 0.5 * acceleration * t * t) * ratioX;
                                        route.Ys[k] = route.Ys[start] + ((double)route.Speeds[start] * t + 0.5 * acceleration * t * t) * ratioY;
                                        route.Speeds[k] = (int)((double)route.Speeds[start] + acceleration * t);
                                    }
                                }
							}
							break;
						}
						// Returns to searching for the next run. Rewritten samples still read as
						// invalid in validFlags.
						mode = 0;
					}
				}
				break;
			}
		}
		return true;
	}

    /// <summary>
    /// Returns 0 for equal indices instead of dividing by zero. Otherwise it divides the
    /// ApproximateDistance result by 0.0447 and by the index gap.
    /// </summary>
    private double SpeedBetween(TrackRecorder route, int from, int to)
	{
		if (to == from)
		{
			return 0.0;
		}
		PointD fromPoint = new PointD(route.Xs[from], route.Ys[from]);
		PointD toPoint = new PointD(route.Xs[to], route.Ys[to]);
		double distance = (double)this.gridRenderer.ApproximateDistance(fromPoint, toPoint);
		double speed = System.Math.Abs(distance / 0.0447 / (double)(to - from));
		return speed;
	}

    public void ResetState(ref TrackRecorder route)
    {
    }

    public enum RouteSource
    {
        Device,
        Native
    }
    public enum InterpolationKind
    {
        Linear,
        ConstantAcceleration
    }
}

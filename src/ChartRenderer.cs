/*
 * Renders a time window of up to eight tracks into a cached base image and hands back a new
 * overlay copy on each call that renders. Callers set the view with SetViewSize and SetZoom, then
 * call RenderChart with the centre sample. RenderChart moves the window inside 0 and MaxTime where
 * it can and compares it with CachedStart and CachedEnd. When the cache can be reused, the base
 * image is scrolled by whole columns and only the exposed strip is drawn; otherwise ComputeLayout
 * runs and everything is redrawn. HitTest uses the band layout that ComputeLayout stored to map a
 * click to a band, then to the first track whose line lies within four pixels.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

#region Public Classes

#region Chart Renderer Class

  /// <summary>
  /// Draws each track as up to three stacked bands (speed, angle, g-force) into a cached base
  /// bitmap, then builds a fresh overlay with time grid, cursor and value labels.
  /// </summary>
  internal sealed class ChartRenderer
  {
    /// <summary>
    /// Position in this list is the series index used by SeriesVisible, SelectedSeries and HitTest.
    /// </summary>
    private List<TrackLog> tracks;
    /// <summary>
    /// Kept apart from tracks.Count; the add and remove methods keep the two equal, and the label
    /// and hit-test loops read this one.
    /// </summary>
    private int trackCount;
    /// <summary>
    /// One flag per series index, in eight slots; AddSeries sets the new track's slot and the
    /// remove methods shift later slots down.
    /// </summary>
    public bool[] SeriesVisible;
    public int SampleWindow;
    /// <summary>
    /// Holds only the plotted lines, axes and zero lines; RenderChart scrolls and patches it
    /// between full redraws.
    /// </summary>
    private Bitmap baseBitmap;
    private Pen axisPen;
    /// <summary>
    /// CachedStart and CachedEnd give the sample range that baseBitmap currently shows, which
    /// decides whether it can be scrolled instead of redrawn.
    /// </summary>
    public int CachedStart;
    public int ZoomOffset;
    public int CachedEnd;
    private Pen gridPen;
    private SolidBrush labelBrush;
    private Font labelFont;
    private Font selectedFont;
    public int SelectedSeries;
    private Graphics overlayGraphics;
    /// <summary>
    /// The image returned by the last RenderChart; each call builds a new one rather than drawing
    /// into this one again.
    /// </summary>
    private Bitmap overlayBitmap;
    /// <summary>
    /// Height of each band in pixels; the three base Y values below are the bottom edges of the
    /// speed, angle and g-force bands, all set by ComputeLayout.
    /// </summary>
    private int bandHeight;
    private int speedBaseY;
    private int angleBaseY;
    private int gForceBaseY;
    public RecordBounds Cursor;
    public RecordBounds PreviousCursor;
    private float speedScale;
    private float angleScale;
    private float gForceScale;
    public bool ShowGForce = true;
    public bool ShowSpeed = true;
    public bool ShowAngle = true;
    public Color BackgroundColor = Color.White;
    public bool NeedsRedraw = true;
    /// <summary>
    /// Speed units that span one full band, so the speed axis, drawn up to 300, fills six sevenths
    /// of it.
    /// </summary>
    public int ValueRange = 350;
    public int ViewWidth = 1;
    public int ViewHeight = 1;
    /// <summary>
    /// Samples that fall in one pixel column; PlotWidth times this gives VisibleSamples.
    /// </summary>
    public int SamplesPerPixel = 1;
    public int PlotWidth = 1;
    public int VisibleSamples = 1;
    public int MaxTime = 1;
    public bool IsLive = true;
    public bool UseAlternateUnits = true;
    public int LeftMargin = 17;
    public int RightMargin = 5;
    public int EdgeMargin = 5;

    public ChartRenderer()
    {
      // Eight slots, all visible, before any track is added.
      SeriesVisible = new bool[8];
      for (int i = 0; i < SeriesVisible.Length; i++)
        SeriesVisible[i] = true;
      tracks = new List<TrackLog>(8);
      axisPen = new Pen(Color.Black);
      Cursor = default(RecordBounds);
      PreviousCursor = default(RecordBounds);
      gridPen = new Pen(Color.FromArgb(50, 50, 50, 50));
      labelBrush = new SolidBrush(Color.Black);
      labelFont = new Font(StringTable.Get(-23639718), 10f, FontStyle.Bold);
      selectedFont = new Font(StringTable.Get(-23639718), 10f, FontStyle.Bold | FontStyle.Italic);
    }

    public void SelectSeries(int index)
    {
      SelectedSeries = index;
    }

    public void AddSeries(TrackLog track)
    {
      tracks.Add(track);
      // The slot is the new track's position, so a ninth track throws because SeriesVisible has
      // only eight entries.
      SeriesVisible[tracks.Count - 1] = true;
      trackCount++;
    }

    /// <summary>
    /// An out-of-range index makes RemoveAt throw, which is caught and reported as false before any
    /// flag or count changes; on success later flags move down one slot and the last slot keeps its
    /// value.
    /// </summary>
    public bool TryRemoveSeries(int index)
    {
      try
      {
        tracks.RemoveAt(index);
      }
      catch
      {
        return false;
      }
      for (int i = index; i < SeriesVisible.Length - 1; i++)
        SeriesVisible[i] = SeriesVisible[i + 1];
      trackCount--;
      return true;
    }

    public void SetViewSize(int width, int height)
    {
      // A new size makes the cached image unusable, so the next render is a full redraw.
      if (width != ViewWidth || height != ViewHeight)
        NeedsRedraw = true;
      ViewWidth = width;
      ViewHeight = height;
      // Example: width 800 with margins 17 and 5 gives PlotWidth 778, so at 4 samples per pixel
      // VisibleSamples is 3112.
      PlotWidth = ViewWidth - LeftMargin - RightMargin;
      VisibleSamples = PlotWidth * SamplesPerPixel;
    }

    /// <summary>
    /// Changing the column scale makes every cached column wrong, so the next render is a full
    /// redraw. The value is not checked here; RenderChart raises values below 1 to 1.
    /// </summary>
    public void SetZoom(int samplesPerPixel)
    {
      SamplesPerPixel = samplesPerPixel;
      VisibleSamples = PlotWidth * SamplesPerPixel;
      NeedsRedraw = true;
    }

    /// <summary>
    /// Returns the sample at the plot's left edge when position sits in the middle, for the given
    /// zoom and width rather than the current ones. Example: width 800 and zoom 2 give a span of
    /// 1556, so position 5000 returns 4222.
    /// </summary>
    public int ComputeCenterX(int position, int zoom, int width)
    {
      int span = (width - LeftMargin - RightMargin) * zoom;
      return position - span / 2;
    }

    /// <summary>
    /// Works out the window around center, then redraws baseBitmap in full or scrolls it, adds zero
    /// lines, and builds a new overlay with grid, axes, cursor and value labels. Returns null when
    /// a full redraw meets a width or height of zero or less.
    /// </summary>
    public Bitmap RenderChart(int center)
    {
      Graphics g = null;
      if (SamplesPerPixel < 1)
        SamplesPerPixel = 1;

      int shiftPixels = 0;
      int shiftSamples = 0;
      // The window starts half a view before center and is pushed back inside MaxTime, then inside
      // zero. Example: 1000 visible samples, MaxTime 1200 and center 1000 give 500..1500, moved to
      // 200..1200. When MaxTime is shorter than the window, the zero check runs last, so end goes
      // past MaxTime.
      int start = center - VisibleSamples / 2;
      int end = start + VisibleSamples;
      if (end > MaxTime)
      {
        start -= end - MaxTime;
        end = MaxTime;
      }
      if (start < 0)
      {
        end -= start;
        start = 0;
      }
      // A window that no longer overlaps the cached range, or the lack of an overlay, forces a
      // full redraw.
      if (start > CachedEnd)
        NeedsRedraw = true;
      if (end < CachedStart)
        NeedsRedraw = true;
      if (overlayBitmap == null)
        NeedsRedraw = true;

      // Whole columns only: the cached range moves by the columns the image moves, so a shift
      // smaller than SamplesPerPixel samples keeps it, and the rest of a larger one waits for the
      // next call.
      shiftSamples = CachedStart - start;
      // Example: 4 samples per pixel, CachedStart 1000 and start 990 give shiftSamples 10 and
      // shiftPixels 2; without a redraw the window then starts at 992. Integer division also
      // rounds negative shifts toward zero.
      shiftPixels = shiftSamples / SamplesPerPixel;
      if (!NeedsRedraw)
      {
        shiftSamples = shiftPixels * SamplesPerPixel;
        start = CachedStart - shiftSamples;
        end = CachedEnd - shiftSamples;
      }

      if (NeedsRedraw)
      {
        // Layout is recomputed only on a full redraw, so band positions stay fixed while
        // scrolling.
        ComputeLayout();
        // Returns before baseBitmap is touched, so the old image stays and NeedsRedraw stays set.
        if (ViewWidth <= 0 || ViewHeight <= 0)
          return null;
        if (baseBitmap != null)
          baseBitmap.Dispose();
        baseBitmap = new Bitmap(ViewWidth, ViewHeight);
        g = Graphics.FromImage(baseBitmap);
        g.FillRectangle(new SolidBrush(BackgroundColor), new Rectangle(0, 0, baseBitmap.Width, baseBitmap.Height));
        DrawAxes(g);
        for (int i = 0; i < tracks.Count; i++)
        {
          // Tracks whose HasFinish is true are drawn nowhere: not here, not in the scroll paths,
          // not in the labels.
          if (!tracks[i].HasFinish)
          {
            if (ShowSpeed)
              DrawSpeedSeries(g, LeftMargin, start, PlotWidth, i, true);
            if (ShowAngle)
              DrawAngleSeries(g, LeftMargin, start, PlotWidth, i, true);
            if (ShowGForce)
              DrawGForceSeries(g, LeftMargin, start, PlotWidth, i);
          }
        }
        CachedStart = start;
        CachedEnd = end;
      }
      else
      {
        g = Graphics.FromImage(baseBitmap);
        Rectangle rect;
        Bitmap part;
        // A positive shift means the window moved back in time: the kept part moves right, the
        // left strip is cleared and drawn from start, and two extra columns are drawn so the new
        // lines join the kept ones.
        if (shiftPixels > 0)
        {
          rect = new Rectangle(LeftMargin, 0, PlotWidth - shiftPixels, ViewHeight);
          part = baseBitmap.Clone(rect, baseBitmap.PixelFormat);
          g.FillRectangle(new SolidBrush(Color.White), new Rectangle(LeftMargin, 0, shiftPixels, ViewHeight));
          g.DrawImage(part, new Point(LeftMargin + shiftPixels, 0));
          part.Dispose();
          for (int i = 0; i < tracks.Count; i++)
          {
            if (!tracks[i].HasFinish)
            {
              if (ShowSpeed)
                DrawSpeedSeries(g, LeftMargin, start, shiftPixels + 2, i, true);
              if (ShowAngle)
                DrawAngleSeries(g, LeftMargin, start, shiftPixels + 2, i, true);
              if (ShowGForce)
                DrawGForceSeries(g, LeftMargin, start, shiftPixels + 2, i);
            }
          }
        }
        // A negative shift means the window moved forward: the kept part moves left and the right
        // strip is cleared. Drawing starts one column before the old end, at the old end sample
        // less one column, so new lines join kept ones; shiftPixels -3 redraws 4 columns.
        if (shiftSamples < 0)
        {
          rect = new Rectangle(LeftMargin - shiftPixels, 0, PlotWidth + shiftPixels, ViewHeight);
          part = baseBitmap.Clone(rect, baseBitmap.PixelFormat);
          g.FillRectangle(new SolidBrush(Color.White), new Rectangle(LeftMargin + PlotWidth + shiftPixels, 0, -shiftPixels, ViewHeight));
          g.DrawImage(part, new Point(LeftMargin, 0));
          part.Dispose();
          for (int i = 0; i < tracks.Count; i++)
          {
            if (!tracks[i].HasFinish)
            {
              if (ShowSpeed)
                DrawSpeedSeries(g, LeftMargin + PlotWidth + shiftPixels - 1, end + shiftSamples - SamplesPerPixel, -shiftPixels + 1, i, true);
              if (ShowAngle)
                DrawAngleSeries(g, LeftMargin + PlotWidth + shiftPixels - 1, end + shiftSamples - SamplesPerPixel, -shiftPixels + 1, i, true);
              if (ShowGForce)
                DrawGForceSeries(g, LeftMargin + PlotWidth + shiftPixels - 1, end + shiftSamples - SamplesPerPixel, -shiftPixels + 1, i);
            }
          }
        }
      }

      CachedStart = start;
      CachedEnd = end;
      // Zero lines go on the base after any scroll so they span the full width again.
      DrawZeroLines(g);
      g.Dispose();

      // Grid, cursor and labels go only on this copy, so they never build up in the cached base.
      // The copy before stays with whoever shows it; only its Graphics is freed.
      if (overlayGraphics != null)
        overlayGraphics.Dispose();
      overlayBitmap = new Bitmap(baseBitmap.Width, baseBitmap.Height);
      overlayGraphics = Graphics.FromImage(overlayBitmap);
      overlayGraphics.DrawImage(baseBitmap, new Point(0, 0));

      // Grid spacing grows in 5-second steps until lines are at least 50 pixels apart, counting 10
      // samples to a second. Integer division runs before the float conversion: at 4 samples per
      // pixel the steps give 12, 25, 37, then 50 pixels at 20 seconds.
      int secondsStep = 5;
      float gridStep = secondsStep * 10 / SamplesPerPixel;
      while (gridStep < 50f)
      {
        secondsStep += 5;
        gridStep = secondsStep * 10 / SamplesPerPixel;
      }

      // First grid line in plot columns after CachedStart; when CachedStart falls on a grid line
      // this gives gridStep, not zero. Example: CachedStart 1000, 4 samples per pixel, step 50:
      // 250 % 50 is 0, so gridX is 50 and seconds is (200 + 1000) / 10 = 120, minute 2, second 0.
      float gridX = gridStep - CachedStart / SamplesPerPixel % gridStep;
      int seconds = (int)((gridX * SamplesPerPixel + CachedStart) / 10f);
      // A seconds value ending in 9 is raised by one, so a time that float truncation put just
      // under a whole ten shows as that ten.
      if (seconds % 10 == 9)
        seconds++;
      int minutes = seconds / 60;
      int secs = seconds - minutes * 60;
      string label;
      while (gridX < ViewWidth)
      {
        // Lines are offset by LeftMargin but labels are drawn at gridX itself, so each label sits
        // LeftMargin pixels left of its line.
        overlayGraphics.DrawLine(gridPen, new Point((int)gridX + LeftMargin, EdgeMargin), new Point((int)gridX + LeftMargin, overlayBitmap.Height - EdgeMargin));
        label = string.Format(StringTable.Get(-23639732), minutes, secs);
        overlayGraphics.DrawString(label, labelFont, new SolidBrush(Color.Black), new PointF((int)gridX, 2f));
        seconds += secondsStep;
        minutes = seconds / 60;
        secs = seconds - minutes * 60;
        gridX += gridStep;
      }

      DrawAxes(overlayGraphics);

      // Cursor column for center, measured from the cached range that the image shows.
      int cursorX = LeftMargin + (center - CachedStart) / SamplesPerPixel;
      overlayGraphics.DrawLine(new Pen(Color.FromArgb(100, 100, 100, 100), 3f), cursorX, 0, cursorX, baseBitmap.Height);

      // At most three label rows are drawn, one per drawn track, each 10 pixels below the one
      // before it, starting 10 pixels under the top of its band; the selected series gets the
      // italic font.
      int row = 0;
      Font font;
      for (int i = 0; i < trackCount; i++)
      {
        if (!tracks[i].HasFinish)
        {
          if (i == SelectedSeries)
            font = selectedFont;
          else
            font = labelFont;
          labelBrush.Color = tracks[i].LapPen.Color;
          PointF position;
          if (ShowSpeed)
          {
            // The Map call gives the cursor column as X; only Y is replaced with the row position.
            position = MapSpeed(tracks[i].GetSpeed(center), center, LeftMargin, CachedStart);
            position.Y = speedBaseY - bandHeight + 10 + row * 10;
            overlayGraphics.DrawString(tracks[i].FormatSpeed(center, false), font, labelBrush, position);
          }
          if (ShowAngle)
          {
            position = MapAngle(tracks[i].GetRawAngle(center), center, LeftMargin, CachedStart);
            position.Y = angleBaseY - bandHeight + row * 10 + 10;
            overlayGraphics.DrawString(tracks[i].FormatAngle(center, true), font, labelBrush, position);
          }
          if (ShowGForce)
          {
            position = MapGForce(tracks[i].GetGForce(center), center, LeftMargin, CachedStart);
            position.Y = gForceBaseY - bandHeight + row * 10 + 10;
            overlayGraphics.DrawString(tracks[i].FormatGForce(center, false), font, labelBrush, position);
          }
          row++;
          if (row >= 3)
            break;
        }
      }

      PreviousCursor = Cursor;
      // Cleared only at the end, so the null return above leaves a full redraw pending.
      NeedsRedraw = false;
      return overlayBitmap;
    }

    /// <summary>
    /// Draws width columns from start, putting sample start at x; last begins at the first point,
    /// so the first line has zero length. With coarse set, one sample per column is plotted;
    /// otherwise every sample is, several to a column.
    /// </summary>
    private void DrawSpeedSeries(Graphics g, float x, int start, int width, int index, bool coarse)
    {
      Pen pen = new Pen(tracks[index].LapPen.Color);
      PointF point;
      PointF last = MapSpeed(tracks[index].GetSpeed(start), start, x, start);
      int step = 1;
      if (coarse)
        step = SamplesPerPixel;
      int samples = width * SamplesPerPixel;
      for (int t = start; t < start + samples; t += step)
      {
        point = MapSpeed(tracks[index].GetSpeed(t), t, x, start);
        g.DrawLine(pen, point, last);
        last = point;
      }
      pen.Dispose();
    }

    /// <summary>
    /// Same walk as DrawSpeedSeries, using the raw angle and MapAngle.
    /// </summary>
    private void DrawAngleSeries(Graphics g, float x, int start, int width, int index, bool coarse)
    {
      Pen pen = new Pen(tracks[index].LapPen.Color);
      PointF point;
      PointF last = MapAngle(tracks[index].GetRawAngle(start), start, x, start);
      int step = 1;
      if (coarse)
        step = SamplesPerPixel;
      int samples = width * SamplesPerPixel;
      for (int t = start; t < start + samples; t += step)
      {
        point = MapAngle(tracks[index].GetRawAngle(t), t, x, start);
        g.DrawLine(pen, point, last);
        last = point;
      }
      pen.Dispose();
    }

    /// <summary>
    /// Same walk again, always one sample per column.
    /// </summary>
    private void DrawGForceSeries(Graphics g, float x, int start, int width, int index)
    {
      Pen pen = new Pen(tracks[index].LapPen.Color);
      PointF point, last;
      int step = SamplesPerPixel;
      int samples = width * SamplesPerPixel;
      last = MapGForce(tracks[index].GetGForce(start), start, x, start);
      for (int t = start; t < start + samples; t += step)
      {
        point = MapGForce(tracks[index].GetGForce(t), t, x, start);
        g.DrawLine(pen, point, last);
        last = point;
      }
      pen.Dispose();
    }

    /// <summary>
    /// Each axis runs one pixel left of LeftMargin over the range its scale was built for: 0 to 300
    /// for speed, -69 to 69 for angle, -1.5 to 1.5 for g-force. It is drawn on the base and again
    /// on the overlay so axes sit above the grid.
    /// </summary>
    private void DrawAxes(Graphics g)
    {
      PointF top, bottom;
      if (ShowSpeed)
      {
        top = MapSpeed(300f, 0, LeftMargin, 0);
        bottom = MapSpeed(0f, 0, LeftMargin, 0);
        top.X -= 1f;
        bottom.X -= 1f;
        g.DrawLine(axisPen, bottom, top);
        // Clears the area behind the vertical unit label before writing it.
        g.FillRectangle(new SolidBrush(Color.White), 0f, top.Y, 14f, 30f);
        string unit = StringTable.Get(-23639619);
        if (UseAlternateUnits)
          unit = StringTable.Get(-23639641);
        DrawVerticalLabel(new PointF(0f, top.Y), unit, g);
      }
      if (ShowAngle)
      {
        // MapAngle adds value times scale, so -69 is the top of the band.
        top = MapAngle(-69f, 0, LeftMargin, 0);
        bottom = MapAngle(69f, 0, LeftMargin, 0);
        top.X -= 1f;
        bottom.X -= 1f;
        g.DrawLine(axisPen, top, bottom);
        DrawVerticalLabel(new PointF(0f, top.Y), StringTable.Get(-23639663), g);
      }
      if (ShowGForce)
      {
        top = MapGForce(1.5f, 0, LeftMargin, 0);
        bottom = MapGForce(-1.5f, 0, LeftMargin, 0);
        top.X -= 1f;
        bottom.X -= 1f;
        g.DrawLine(axisPen, top, bottom);
        DrawVerticalLabel(new PointF(0f, top.Y), StringTable.Get(-23639651), g);
      }
    }

    /// <summary>
    /// Speed zero lies on its band's bottom edge; angle and g-force zero lie in the middle of their
    /// bands.
    /// </summary>
    private void DrawZeroLines(Graphics g)
    {
      PointF origin;
      float right = ViewWidth - RightMargin;
      if (ShowSpeed)
      {
        origin = MapSpeed(0f, 0, LeftMargin, 0);
        g.DrawLine(axisPen, origin, new PointF(right, origin.Y));
      }
      if (ShowAngle)
      {
        origin = MapAngle(0f, 0, LeftMargin, 0);
        g.DrawLine(axisPen, origin, new PointF(right, origin.Y));
      }
      if (ShowGForce)
      {
        origin = MapGForce(0f, 0, LeftMargin, 0);
        g.DrawLine(axisPen, origin, new PointF(right, origin.Y));
      }
    }

    /// <summary>
    /// Text runs top to bottom from position.
    /// </summary>
    private void DrawVerticalLabel(PointF position, string text, Graphics g)
    {
      Font font = new Font(StringTable.Get(-23639675), 10f);
      SolidBrush brush = new SolidBrush(Color.Black);
      StringFormat format = new StringFormat(StringFormatFlags.DirectionVertical);
      g.DrawString(text, font, brush, position.X, position.Y, format);
    }

    private int CountVisibleTracks()
    {
      int count = 0;
      if (ShowGForce)
        count++;
      if (ShowAngle)
        count++;
      if (ShowSpeed)
        count++;
      return count;
    }

    /// <summary>
    /// Splits the height among the visible bands, stacked speed, angle, g-force, with EdgeMargin
    /// above, between and below them. Example: height 400 with all three shown gives bandHeight
    /// (400 - 20) / 3 = 126, base Ys 131, 262 and 393, and scales 126/350, 126/138 and 42 pixels
    /// per g.
    /// </summary>
    private void ComputeLayout()
    {
      int count = CountVisibleTracks();
      bandHeight = (ViewHeight - EdgeMargin * (count + 1)) / count;
      int top = EdgeMargin + bandHeight;
      speedBaseY = angleBaseY = gForceBaseY = top;
      if (ShowSpeed)
      {
        angleBaseY += bandHeight + EdgeMargin;
        gForceBaseY += bandHeight + EdgeMargin;
      }
      if (ShowAngle)
        gForceBaseY += bandHeight + EdgeMargin;
      speedScale = (float)bandHeight / (float)ValueRange;
      angleScale = bandHeight / 138f;
      gForceScale = bandHeight / 3f;
    }

    /// <summary>
    /// X counts whole columns from start, and both coordinates are cut to whole pixels. Example:
    /// base 131, scale 0.36 and value 300 give Y 23.
    /// </summary>
    private PointF MapSpeed(float value, int sample, float x, int start)
    {
      float px = x + (sample - start) / SamplesPerPixel;
      float py = speedBaseY - speedScale * value;
      return new PointF((int)px, (int)py);
    }

    private PointF MapAngle(float value, int sample, float x, int start)
    {
      float px = x + (sample - start) / SamplesPerPixel;
      // Y is measured from the band's middle: 69 times 126/138 is 63, the whole half band.
      float py = angleBaseY - bandHeight / 2 + value * angleScale;
      return new PointF((int)px, (int)py);
    }

    private PointF MapGForce(float value, int sample, float x, int start)
    {
      float px = x + (sample - start) / SamplesPerPixel;
      // Positive values go up from the middle, the opposite of MapAngle.
      float py = gForceBaseY - bandHeight / 2 - value * gForceScale;
      return new PointF((int)px, (int)py);
    }

    /// <summary>
    /// Unlike TryRemoveSeries, a negative index returns false, an index past the end throws from
    /// RemoveAt, and the last visibility slot is cleared after the shift.
    /// </summary>
    public bool RemoveSeries(int index)
    {
      if (index < 0)
        return false;
      tracks.RemoveAt(index);
      for (int i = index; i < SeriesVisible.Length - 1; i++)
        SeriesVisible[i] = SeriesVisible[i + 1];
      SeriesVisible[SeriesVisible.Length - 1] = false;
      trackCount--;
      return true;
    }

    /// <summary>
    /// Returns 0, 1 or 2 for a point strictly inside the speed, angle or g-force band and between
    /// the side margins, else -1, including before the first render; bands are tested in that
    /// order.
    /// </summary>
    private int HitTestBand(Point point)
    {
      if (overlayBitmap == null)
        return -1;
      if (point.X <= LeftMargin)
        return -1;
      if (point.X >= overlayBitmap.Width - RightMargin)
        return -1;
      if (ShowSpeed && point.Y < speedBaseY && point.Y > speedBaseY - bandHeight)
        return 0;
      if (ShowAngle && point.Y < angleBaseY && point.Y > angleBaseY - bandHeight)
        return 1;
      if (ShowGForce && point.Y < gForceBaseY && point.Y > gForceBaseY - bandHeight)
        return 2;
      return -1;
    }

    /// <summary>
    /// Turns the click column into a sample in the cached range and uses only the Y of each Map
    /// result, so x and start are passed as zero. Returns the first drawn track, in index order,
    /// whose line is closer than tolerance pixels.
    /// </summary>
    private int FindSeriesNear(Point point, int band, float tolerance)
    {
      int sample = (point.X - LeftMargin) * SamplesPerPixel + CachedStart;
      float distance = 0f;
      for (int i = 0; i < trackCount; i++)
      {
        if (!tracks[i].HasFinish)
        {
          switch (band)
          {
            case 0:
              distance = Math.Abs(MapSpeed(tracks[i].GetSpeed(sample), sample, 0f, 0).Y - point.Y);
              break;
            case 1:
              distance = Math.Abs(MapAngle(tracks[i].GetRawAngle(sample), sample, 0f, 0).Y - point.Y);
              break;
            case 2:
              distance = Math.Abs(MapGForce(tracks[i].GetGForce(sample), sample, 0f, 0).Y - point.Y);
              break;
          }
          if (distance < tolerance)
            return i;
        }
      }
      return -1;
    }

    /// <summary>
    /// Returns -2 outside every band, -1 inside a band with no track line within 4 pixels, else the
    /// track index.
    /// </summary>
    public int HitTest(Point point)
    {
      int band = HitTestBand(point);
      if (band < 0)
        return -2;
      int series = FindSeriesNear(point, band, 4f);
      if (series > -1)
        return series;
      return -1;
    }
  }
#endregion

#endregion

internal sealed partial class RaceChartView {
	/// <summary>
	/// Holds every trace and the views this class draws with (fullView, previewView, lastView),
	/// plus the per-trace histograms that WriteReport reads.
	/// </summary>
	public WaveformPlot Plot;

	/// <summary>
	/// Draws the grid layer that RenderLoop puts over the plot image, under the car markers.
	/// </summary>
	public GeoGridRenderer Background;

	/// <summary>
	/// Gets one series for each trace that TryAddSelection adds, and loses it again by the same
	/// index in ApplyLap, so its series indices track Plot.traces. Only ChartLoop renders with it.
	/// </summary>
	private ChartRenderer chartRenderer;

	public ConfigFile Config;

	public EventDispatcher Notifier;

	/// <summary>
	/// Point count of the longest trace. It is recomputed after each add or remove and copied into
	/// chartRenderer.MaxTime. It is 0 when there are no traces.
	/// </summary>
	public int MaxLapCount;

	/// <summary>
	/// Set under the lock by RequestRender or RequestRenderAtTime and cleared by RenderLoop, which
	/// checks it every 15 ms.
	/// </summary>
	private bool renderRequested;

	/// <summary>
	/// Holds only the latest request. A request that RenderLoop has not yet served is overwritten,
	/// so bursts of requests collapse into one render of the newest frame.
	/// </summary>
	private FrameEntry pendingFrame;

	/// <summary>
	/// The finished composite. RenderLoop swaps in a whole new bitmap only after every layer is
	/// drawn.
	/// </summary>
	private System.Drawing.Bitmap frameImage;

	public bool FrameTaken;

	/// <summary>
	/// Both worker loops test this at the top of each pass. A render already in progress finishes
	/// before its thread exits.
	/// </summary>
	public bool ShutdownRequested;

	private System.Threading.Thread renderThread;

	private System.Threading.Thread chartThread;

	private bool chartRequested;

	private RecordBounds chartBounds;

	/// <summary>
	/// Replaced by ChartLoop after each chart render and returned as is by GetTimingImage.
	/// </summary>
	private System.Drawing.Bitmap chartImage;

	/// <summary>
	/// Index into Plot.traces of the selected car. A negative value means no car is selected, as
	/// SetActiveCar and RenderViewOverlay treat it.
	/// </summary>
	private int currentLap;

	public ChartMode Mode;

	/// <summary>
	/// Markers list of the most recently selected trace. It is kept when the selection is cleared
	/// with a negative index.
	/// </summary>
	public System.Collections.Generic.List<TrackMarker> LeaderSeries;

	public bool ExportEnabled = true;

	public bool ShowGrid = true;

	/// <summary>
	/// Radius in pixels of each car disc. It also sets the width of the heading triangle in
	/// DrawCarMarker and the label offset.
	/// </summary>
	public int MarkerRadius = 11;

	public bool ShowLabels = true;

	private System.Drawing.Font labelFont;

	private System.Drawing.Pen markerPen;

	private System.Drawing.Pen highlightPen;

	private System.Drawing.SolidBrush labelBrush;

	public bool ShowHighlights = false;

	public bool ShowArrows = true;

	/// <summary>
	/// Drag corners in frame pixels, stored as given. DrawSelection, BuildSelectionView and
	/// DrawSelectionBox each handle an end point that lies above or left of the start.
	/// </summary>
	private System.Drawing.Point selectionStart = new System.Drawing.Point(0, 0);

	private System.Drawing.Point selectionEnd = new System.Drawing.Point(0, 0);

	private System.Drawing.Rectangle startBounds;

	private System.Drawing.Rectangle endBounds;

	private System.Drawing.SolidBrush selectionBrush;

	public TrackMarker FocusedMarker;

	public bool ShowSelection;

	public System.Collections.Generic.List<TrackMarker> EditedMarkers;

	/// <summary>
	/// Hit boxes around each marker origin, one slot per position in EditedMarkers. DrawSeriesLabel
	/// writes them when asked to store bounds, and HitTestMarker reads them. They start as empty
	/// rectangles, which Contains never matches.
	/// </summary>
	public System.Drawing.Rectangle[] PointBounds;

	/// <summary>
	/// Same slots as PointBounds, but around each marker's target point.
	/// </summary>
	public System.Drawing.Rectangle[] TargetBounds;

	public TrackMarker HitMarker;

	/// <summary>
	/// Text panel that RenderLoop draws over the map when IsVisible is set.
	/// </summary>
	public PanelState Overlay;

	/// <summary>
	/// A value of -1 leaves TimeIndex alone. A value of 0 or more is copied into TimeIndex by
	/// RenderLoop before it draws. Only RequestRenderAtTime sets it, and RequestRender resets it.
	/// </summary>
	public int ForcedLapIndex = -1;

	/// <summary>
	/// The latest chart request. QueueRender writes these values and ChartLoop copies them under
	/// the same lock.
	/// </summary>
	private int chartTime;

	private int chartWidth = 1;

	private int chartHeight = 1;

	private int chartScale = 1;

	/// <summary>
	/// Set from pendingRedraw by QueueRender and cleared by ChartLoop once served, so one full
	/// redraw is done per MarkPending.
	/// </summary>
	private bool chartRedraw;

	private bool pendingRedraw;

	public StrokeStyle ReferenceLine = default(StrokeStyle);

	/// <summary>
	/// Sample index used to place cars and format their labels. RenderExport also passes it to the
	/// plot.
	/// </summary>
	public int TimeIndex;

	public LabelStyle Placement;

	/// <summary>
	/// Assigned by WriteReport. The AppendReport overloads write into it, so they work only after
	/// that assignment.
	/// </summary>
	private System.Windows.Forms.RichTextBox reportBox;

	private int reportFontSize = 12;

	/// <summary>
	/// When set, WriteReport pastes this image under the report heading.
	/// </summary>
	public System.Drawing.Bitmap Snapshot;

	public ChartLegend Legend;

	public RaceChartView() {
		// The plot is built first, because the event subscription below needs it.
		this.Plot = new WaveformPlot();
		// Config is not assigned yet; TryAddSelection copies it again before each trace is added.
		this.Plot.options = this.Config;
		this.Notifier = new EventDispatcher();
		this.Plot.events.EventSink += new SessionHandler(this.OnSessionEvent);
		// Both worker threads are foreground threads by default, so they keep the process alive
		// until ShutdownRequested is set.
		renderThread = new System.Threading.Thread(new System.Threading.ThreadStart(this.RenderLoop));
		this.renderThread.Start();
		// Created before chartThread starts, because ChartLoop calls it as soon as a chart request
		// arrives.
		chartRenderer = new ChartRenderer();
		this.Background = new GeoGridRenderer();
		chartThread = new System.Threading.Thread(new System.Threading.ThreadStart(this.ChartLoop));
		this.chartThread.Start();
		this.labelFont = new System.Drawing.Font(StringTable.Get(-23639718), 10);
		this.markerPen = new System.Drawing.Pen(System.Drawing.Color.Black, 2);
		this.highlightPen = new System.Drawing.Pen(System.Drawing.Color.FromArgb(100, 30, 30, 30), 2);
		this.labelBrush = new System.Drawing.SolidBrush(System.Drawing.Color.Black);
		this.startBounds = new System.Drawing.Rectangle(-1, -1, 0, 0);
		this.endBounds = new System.Drawing.Rectangle(-1, -1, 0, 0);
		this.selectionBrush = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(50, 33, 55, 25));
		this.selectionStart = new System.Drawing.Point(0, 0);
		this.selectionEnd = new System.Drawing.Point(0, 0);
		// Eight slots, indexed by a marker's position in EditedMarkers.
		this.PointBounds = new System.Drawing.Rectangle[8];
		this.TargetBounds = new System.Drawing.Rectangle[8];
		for (int i = 0; i < 8; i++) {
			this.PointBounds[i] = new System.Drawing.Rectangle(-1, -1, 0, 0);
			this.TargetBounds[i] = new System.Drawing.Rectangle(-1, -1, 0, 0);
		}
		this.HitMarker = new TrackMarker();
		// Three table strings drawn semi-transparent red, starting at (0, 20) and 50 pixels apart.
		this.Overlay.IsVisible = true;
		this.Overlay.Location = new System.Drawing.Point(0, 20);
		this.Overlay.LineStep = 50;
		this.Overlay.Font = new System.Drawing.Font(StringTable.Get(-23638907), 20);
		this.Overlay.Items = new System.Collections.Generic.List<string>(4);
		this.Overlay.Items.Add(StringTable.Get(-23638799));
		this.Overlay.Items.Add(StringTable.Get(-23638830));
		this.Overlay.Items.Add(StringTable.Get(-23638822));
		this.Overlay.Brush = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(128, 255, 100, 100));
	}

	public void SetCurrentLap(int lap) {
		this.currentLap = lap;
		// The plot's active trace follows the selected car whenever a plot exists.
		if (this.Plot != null) {
			this.Plot.activeTrace = this.currentLap;
		}
	}

	public int GetCurrentLap() {
		return this.currentLap;
	}

	/// <summary>
	/// Config is copied first so the new trace uses the current options. The chart series is taken
	/// from the last trace, which relies on AddTrace appending. MaxLapCount is recomputed so the
	/// chart covers the longest trace.
	/// </summary>
	public bool TryAddSelection(TrackLog track, System.Drawing.Pen trackPen, System.Drawing.Pen lapPen, System.Drawing.Pen markerPen, int index) {
		this.Plot.options = this.Config;
		bool added = this.Plot.AddTrace(track, trackPen, lapPen, markerPen, index);
		if (added) {
			this.chartRenderer.AddSeries(this.Plot.traces[this.Plot.traceCount - 1]);
			this.MaxLapCount = this.GetMaxPointCount();
			this.chartRenderer.MaxTime = this.MaxLapCount;
		}
		return added;
	}

	public int GetCarCount() {
		return this.Plot.traceCount;
	}

	public int GetPointCount(int index) {
		if (index < 0) {
			return 0;
		}
		// Out-of-range indices return 0 instead of throwing.
		if (index >= this.Plot.traces.Count) {
			return 0;
		}
		return this.Plot.traces[index].Points.Count;
	}

	public PointD GetPointAt(int index, int sample) {
		if (index >= this.Plot.traces.Count || index < 0) {
			// Out-of-range indices give (0, 0), which looks the same as a real sample at the
			// origin.
			return new PointD(0.0, 0.0);
		}
		return this.Plot.traces[index].GetPoint(sample);
	}

	/// <summary>
	/// Removes the trace at the index from both the plot and the chart, then refits the chart's
	/// time range.
	/// </summary>
	public bool ApplyLap(int index) {
		bool removed = this.Plot.RemoveTrace(index);
		// The &= operator does not short-circuit, so RemoveSeries runs even if RemoveTrace failed.
		// The result is true only if both removals succeeded.
		removed &= this.chartRenderer.RemoveSeries(index);
		// Recomputed so that the chart shrinks when the longest trace is removed. It becomes 0
		// once no traces are left.
		this.MaxLapCount = this.GetMaxPointCount();
		this.chartRenderer.MaxTime = this.MaxLapCount;
		return removed;
	}

	public bool SetCarVisible(int index, bool hidden) {
		return this.Plot.SetTraceHidden(index, hidden);
	}

	public int GetSampleCount() {
		return this.chartRenderer.VisibleSamples;
	}

	public void MarkDirty() {
		this.Plot.imageDirty = true;
	}

	/// <summary>
	/// The request is stored under the render loop's lock, its flag last, so the loop never takes
	/// the flag with the frame before.
	/// </summary>
	public bool RequestRender(FrameEntry frame) {
		lock (this) {
			this.pendingFrame = frame;
			this.ForcedLapIndex = -1;
			this.renderRequested = true;
		}
		return true;
	}

	/// <summary>
	/// Same as RequestRender, except that RenderLoop first moves TimeIndex to this time.
	/// </summary>
	public bool RequestRenderAtTime(FrameEntry frame, int time) {
		lock (this) {
			this.ForcedLapIndex = time;
			this.pendingFrame = frame;
			this.renderRequested = true;
		}
		return true;
	}

	/// <summary>
	/// Returns the shared bitmap reference, which is null before the first render. It stays the
	/// same object until RenderLoop publishes the next one.
	/// </summary>
	public System.Drawing.Bitmap TakeFrame() {
		this.FrameTaken = true;
		return this.frameImage;
	}

	private void RenderLoop() {
		while (!this.ShutdownRequested) {
			if (!this.renderRequested) {
				System.Threading.Thread.Sleep(15);
			} else {
				FrameEntry frame;
				// Takes the frame and the forced time together, so a request arriving during the
				// render is kept for the next pass.
				lock (this) {
					if (this.ForcedLapIndex >= 0) {
						this.TimeIndex = this.ForcedLapIndex;
					}
					this.renderRequested = false;
					frame = this.pendingFrame;
				}
				// Draws on a copy, so the layers never land in the plot's own image. Layers go on
				// in this order: plot, grid, cars and markers, overlay text, reference line. Each
				// later layer covers the earlier ones.
				System.Drawing.Bitmap image = ((System.Drawing.Bitmap) this.Plot.RenderPanned(frame).Clone());
				System.Drawing.Graphics graphics = System.Drawing.Graphics.FromImage(image);
				graphics.DrawImage(this.Background.RenderSquareGrid(frame, this.Plot.firstPoint), new System.Drawing.Point(0, 0));
				// The car layer is a transparent bitmap, so only what it draws covers the map. It
				// is disposed once merged.
				using (System.Drawing.Bitmap cars = this.RenderViewOverlay(frame)) {
					graphics.DrawImage(cars, new System.Drawing.Point(0, 0));
				}
				// Overlay lines start at Location and step down by Overlay.LineStep pixels.
				if (this.Overlay.IsVisible) {
					int x = this.Overlay.Location.X;
					int y = this.Overlay.Location.Y;
					for (int line = 0; line < this.Overlay.Items.Count; line++) {
						graphics.DrawString(this.Overlay.Items[line], this.Overlay.Font, this.Overlay.Brush, new System.Drawing.PointF(x, y));
						y += this.Overlay.LineStep;
					}
				}
				if (this.ReferenceLine.Visible) {
					using (System.Drawing.Bitmap reference = this.RenderReferenceLine(frame)) {
						graphics.DrawImage(reference, new System.Drawing.Point(0, 0));
					}
				}
				// The Graphics is released before the image is published, so no drawing is still
				// pending on it.
				graphics.Dispose();
				// The frame is taken, and raised, only after every layer is drawn.
				this.frameImage = image;
				this.Notifier.RaiseEvent(CommandKind.FrameRendered, null);
			}
		}
	}

	private void OnSessionEvent(CommandKind kind, object data) {
	}

	/// <summary>
	/// Draws the plot at the given size for the current TimeIndex and numbers the edited markers on
	/// it. It returns null while export is off.
	/// </summary>
	public System.Drawing.Bitmap RenderExport(System.Drawing.Size size) {
		if (!this.ExportEnabled) {
			return null;
		}
		System.Drawing.Bitmap bitmap = this.Plot.RenderOverlayView(size, true, true, this.TimeIndex);
		System.Drawing.Graphics graphics = System.Drawing.Graphics.FromImage(bitmap);
		if (this.EditedMarkers == null) {
			return bitmap;
		}
		// Labels are drawn only while the current car index is inside the trace list; a null
		// EditedMarkers returns the plain image.
		if (this.Plot.traces.Count > 0 && this.Plot.traces.Count > this.GetCurrentLap()) {
			int marker;
			// Example: three markers draw "1" and "2", then the table label on the third. Bounds
			// are not stored and no arrows or highlights are drawn. An empty list draws nothing,
			// because the loop and the last-marker test both fail.
			for (marker = 0; marker < this.EditedMarkers.Count - 1; marker++) {
				this.DrawSeriesLabel(this.EditedMarkers[marker], this.Plot.fullView, graphics, false, (marker + 1).ToString(), false, marker);
			}
			if (marker == this.EditedMarkers.Count - 1) {
				this.DrawSeriesLabel(this.EditedMarkers[marker], this.Plot.fullView, graphics, false, StringTable.Get(-23638740), false, marker);
			}
		}
		return bitmap;
	}

	public PointD GetSample(int index, int sample) {
		return this.Plot.GetTracePoint(index, sample);
	}

	/// <summary>
	/// Unlike ToWorld, this does not flip Y, so the result is in the same space as fullView.Center.
	/// Example: width 800, Center.X 1000, Scale 2 and click X 500 give 1000 - (400 - 500) * 2 =
	/// 1200. Only Center is replaced; the rest of lastView is returned as is.
	/// </summary>
	public FrameEntry ToWorldPoint(System.Drawing.Point point) {
		FrameEntry view = this.Plot.lastView;
		double x = this.Plot.fullView.Center.X - (this.Plot.fullView.FrameSize.Width / 2 - point.X) * this.Plot.fullView.Scale;
		double y = this.Plot.fullView.Center.Y - (this.Plot.fullView.FrameSize.Height / 2 - point.Y) * this.Plot.fullView.Scale;
		view.Center = new PointD(x, y);
		return view;
	}

	/// <summary>
	/// Returns 0 when there are no traces.
	/// </summary>
	public int GetMaxPointCount() {
		int max = 0;
		for (int index = 0; index < this.Plot.traceCount; index++) {
			if (max < this.Plot.traces[index].Points.Count) {
				max = this.Plot.traces[index].Points.Count;
			}
		}
		return max;
	}

	/// <summary>
	/// This setter and the two after it only change a chartRenderer flag. None of them queues a
	/// chart render.
	/// </summary>
	public void SetAutoScale(bool enabled) {
		this.chartRenderer.ShowSpeed = enabled;
	}

	public void SetSmoothing(bool enabled) {
		this.chartRenderer.ShowAngle = enabled;
	}

	public void SetHighContrast(bool enabled) {
		this.chartRenderer.ShowGForce = enabled;
	}

	/// <summary>
	/// Only the newest size, scale and time are kept if ChartLoop has not served the previous
	/// request yet.
	/// </summary>
	public void QueueRender(int time, int width, int height, int scale) {
		lock (this) {
			this.chartTime = time;
			this.chartHeight = height;
			this.chartWidth = width;
			this.chartScale = scale;
			// A full redraw asked for and not yet served is kept.
			this.chartRedraw |= this.pendingRedraw;
			this.pendingRedraw = false;
			this.chartRequested = true;
		}
	}

	/// <summary>
	/// Works the same way as RenderLoop. It polls every 15 ms, copies the request under the lock
	/// and then renders outside it.
	/// </summary>
	private void ChartLoop() {
		int time = 0;
		int width = 1;
		int height = 1;
		bool redraw = false;
		int scale = 1;
		while (!this.ShutdownRequested) {
			if (!this.chartRequested) {
				System.Threading.Thread.Sleep(15);
			} else {
				// chartRedraw is cleared in the same lock as the read, so a redraw that
				// MarkPending adds later is not lost.
				lock (this) {
					this.chartRequested = false;
					time = this.chartTime;
					width = this.chartWidth;
					height = this.chartHeight;
					redraw = this.chartRedraw;
					this.chartRedraw = false;
					scale = this.chartScale;
				}
				// Flags and size must be set before RenderChart, because they apply to this
				// render.
				this.chartRenderer.NeedsRedraw = redraw;
				this.chartRenderer.SamplesPerPixel = scale;
				this.chartRenderer.SetViewSize(width, height);
				this.chartImage = this.chartRenderer.RenderChart(time);
				this.Notifier.RaiseEvent(CommandKind.ChartRendered, null);
			}
		}
	}

	/// <summary>
	/// Returns null until ChartLoop has rendered once.
	/// </summary>
	public System.Drawing.Bitmap GetTimingImage() {
		return this.chartImage;
	}

	/// <summary>
	/// Written without the lock. It has no effect until the next QueueRender moves it into
	/// chartRedraw.
	/// </summary>
	public void MarkPending() {
		this.pendingRedraw = true;
	}

	public RecordBounds GetChartData() {
		return this.chartRenderer.Cursor;
	}

	/// <summary>
	/// A transparent bitmap of the frame's size gets every unfinished car, the selected car's
	/// markers and the drag rectangle.
	/// </summary>
	public System.Drawing.Bitmap RenderViewOverlay(FrameEntry frame) {
		System.Drawing.Bitmap bitmap = new System.Drawing.Bitmap(frame.FrameSize.Width, frame.FrameSize.Height);
		System.Drawing.Graphics graphics = System.Drawing.Graphics.FromImage(bitmap);
		// Traces are walked backwards so that trace 0 is drawn last and sits on top. Traces with
		// HasFinish set are skipped.
		for (int index = this.Plot.traceCount - 1; index >= 0; index--) {
			if (!this.Plot.traces[index].HasFinish) {
				PointD position = this.Plot.traces[index].GetPoint(this.TimeIndex);
				// Flips Y and makes the position relative to the view center. DrawCarMarker then
				// scales and centers it.
				position.Y *= -1.0;
				PointD offset = new PointD(position.X - frame.Center.X, position.Y - frame.Center.Y);
				this.DrawCarMarker(offset, frame, graphics, index);
			}
		}
		// Every locked marker but the last gets its number; the last always gets the table label,
		// locked or not. An empty list draws nothing. These calls store hit-test bounds, so the
		// slot index must stay below 8. The list is read once: this runs on the render thread while
		// SetActiveCar sets the current car before its list.
		System.Collections.Generic.List<TrackMarker> series = this.EditedMarkers;
		// The selected car index must lie inside the trace list.
		if (series != null && this.Plot.traces.Count > this.GetCurrentLap() && this.GetCurrentLap() > -1) {
			int marker;
			for (marker = 0; marker < series.Count - 1; marker++) {
				if (series[marker].IsLocked) {
					this.DrawSeriesLabel(series[marker], frame, graphics, true, (marker + 1).ToString(), true, marker);
				}
			}
			if (marker < series.Count) {
				this.DrawSeriesLabel(series[marker], frame, graphics, true, StringTable.Get(-23638740), true, marker);
			}
		}
		// The drag rectangle is drawn last, over cars and markers.
		if (this.ShowSelection) {
			this.DrawSelection(graphics);
		}
		return bitmap;
	}

	/// <summary>
	/// Returns a transparent frame-sized layer with the reference line drawn from world to screen
	/// coordinates.
	/// </summary>
	public System.Drawing.Bitmap RenderReferenceLine(FrameEntry frame) {
		System.Drawing.Bitmap bitmap = new System.Drawing.Bitmap(frame.FrameSize.Width, frame.FrameSize.Height);
		System.Drawing.Graphics graphics = System.Drawing.Graphics.FromImage(bitmap);
		if (this.ReferenceLine.Visible) {
			PointD screen = this.ToScreen(this.ReferenceLine.Start, frame);
			// Screen coordinates are truncated to whole pixels.
			System.Drawing.Point start = new System.Drawing.Point((int) screen.X, (int) screen.Y);
			screen = this.ToScreen(this.ReferenceLine.End, frame);
			System.Drawing.Point end = new System.Drawing.Point((int) screen.X, (int) screen.Y);
			// A 4 px black stroke under a 2 px colored one gives the line a dark outline.
			graphics.DrawLine(new System.Drawing.Pen(System.Drawing.Color.Black, 4f), start, end);
			graphics.DrawLine(new System.Drawing.Pen(this.ReferenceLine.Color, 2f), start, end);
		}
		return bitmap;
	}

	/// <summary>
	/// Takes a position relative to the view center with Y already flipped, divides it by Scale and
	/// shifts it by half the frame, which is the last part of ToScreen.
	/// </summary>
	private void DrawCarMarker(PointD position, FrameEntry frame, System.Drawing.Graphics graphics, int index) {
		position.X /= frame.Scale;
		position.Y /= frame.Scale;
		position.X = frame.FrameSize.Width / 2 + position.X;
		position.Y = frame.FrameSize.Height / 2 + position.Y;
		double heading = this.Plot.traces[index].GetHeading(this.TimeIndex);
		double angle = this.Plot.traces[index].GetRadians(this.TimeIndex);
		System.Drawing.PointF left = position.ToPointF();
		double arrowLength = 30.0;
		// The triangle's length scales with the sine of the trace's angle. Example: angle π/2 and
		// radius 11 give arrowSize 30, spread atan(11/30) ≈ 0.35 rad and side √(30² + 11²) ≈
		// 31.95. At angle 0, 11/0 is infinity, spread is π/2 and side is 0, so the triangle
		// collapses to the center.
		double arrowSize = arrowLength * System.Math.Sin(angle);
		double spread = System.Math.Atan(this.MarkerRadius / arrowSize);
		double side = arrowSize / System.Math.Cos(spread);
		// Each corner sits side pixels from the center, at heading + π/2 ± spread. X is subtracted
		// and Y added because screen Y grows downward.
		left.X -= (float) (side * System.Math.Cos(heading + 1.5707963267948966 + spread));
		left.Y += (float) (side * System.Math.Sin(heading + 1.5707963267948966 + spread));
		System.Drawing.PointF right = position.ToPointF();
		right.X -= (float) (side * System.Math.Cos(heading + 1.5707963267948966 - spread));
		right.Y += (float) (side * System.Math.Sin(heading + 1.5707963267948966 - spread));
		// The disc is filled with the trace color at alpha 170. The triangle and label box then
		// use LapPen's color, because markerColor is reassigned.
		System.Drawing.Color markerColor = this.Plot.traces[index].TrackPen.Color;
		System.Drawing.Color fillColor = System.Drawing.Color.FromArgb(170, markerColor.R, markerColor.G, markerColor.B);
		markerColor = this.Plot.traces[index].LapPen.Color;
		graphics.FillEllipse(new System.Drawing.SolidBrush(fillColor), new System.Drawing.RectangleF((float) position.X - this.MarkerRadius, (float) position.Y - this.MarkerRadius, this.MarkerRadius * 2, this.MarkerRadius * 2));
		graphics.DrawEllipse(new System.Drawing.Pen(System.Drawing.Color.Black), new System.Drawing.RectangleF((float) position.X - this.MarkerRadius, (float) position.Y - this.MarkerRadius, this.MarkerRadius * 2, this.MarkerRadius * 2));
		graphics.FillPolygon(new System.Drawing.SolidBrush(markerColor), new System.Drawing.PointF[] {position.ToPointF(), left, right, position.ToPointF()});
		graphics.DrawLines(new System.Drawing.Pen(System.Drawing.Color.Black), new System.Drawing.PointF[] {position.ToPointF(), left, right, position.ToPointF()});
		if (!this.ShowLabels) {
			return;
		}
		// Labels start 3 px past the disc edge, and the box and text shift a further 5 px.
		position.X += this.MarkerRadius + 3;
		string label;
		// Compact draws a 140 px box. Extended adds the segment distance in a 190 px box. Any
		// other Placement draws no label.
		switch (this.Placement) {
		case LabelStyle.Compact:
			label = this.Plot.traces[index].FormatSpeed(this.TimeIndex, false) + StringTable.Get(-23638830) + this.Plot.traces[index].FormatGForce(this.TimeIndex, true) + StringTable.Get(-23638830) + this.Plot.traces[index].FormatAngle(this.TimeIndex, true);
			graphics.FillRectangle(new System.Drawing.SolidBrush(markerColor), new System.Drawing.Rectangle((int) position.X + 5, (int) position.Y - 2, 140, 19));
			graphics.DrawString(label, this.labelFont, new System.Drawing.SolidBrush(System.Drawing.Color.White), new System.Drawing.Point((int) position.X + 5, (int) position.Y));
			break;
		case LabelStyle.Extended:
			label = this.Plot.traces[index].FormatSpeed(this.TimeIndex, false) + StringTable.Get(-23638830) + this.Plot.traces[index].FormatGForce(this.TimeIndex, true) + StringTable.Get(-23638830) + this.Plot.traces[index].FormatAngle(this.TimeIndex, true) + this.Plot.traces[index].FormatSegmentDistance(this.TimeIndex);
			graphics.FillRectangle(new System.Drawing.SolidBrush(markerColor), new System.Drawing.Rectangle((int) position.X + 5, (int) position.Y - 2, 190, 19));
			graphics.DrawString(label, this.labelFont, new System.Drawing.SolidBrush(System.Drawing.Color.White), new System.Drawing.Point((int) position.X + 5, (int) position.Y));
			break;
		}
	}

	/// <summary>
	/// Any value other than true selects Compact.
	/// </summary>
	public void SetLabelStyle(bool extended) {
		if (extended) {
			this.Placement = LabelStyle.Extended;
			return;
		}
		this.Placement = LabelStyle.Compact;
	}

	/// <summary>
	/// A negative index clears EditedMarkers but leaves LeaderSeries as it was. EditedMarkers is the
	/// trace's own Markers list, so changes made through it change the trace.
	/// </summary>
	public void SetActiveCar(int index) {
		this.SetCurrentLap(index);
		this.chartRenderer.SelectedSeries = this.GetCurrentLap();
		if (this.GetCurrentLap() >= 0) {
			// A negative index skips this, so LeaderSeries keeps the last selected list.
			this.LeaderSeries = this.Plot.traces[index].Markers;
		}
		this.EditedMarkers = new System.Collections.Generic.List<TrackMarker>(8);
		if (this.GetCurrentLap() < 0) {
			this.EditedMarkers = null;
			return;
		}
		this.EditedMarkers = this.Plot.traces[this.GetCurrentLap()].Markers;
	}

	public int HitTestSample(System.Drawing.Point point) {
		return this.chartRenderer.HitTest(point);
	}

	public void NotifyLabel(int car, int lap, string text) {
	}

	/// <summary>
	/// Maps a world point to pixels: flip Y, subtract the view center, divide by Scale (world
	/// units per pixel), then shift by half the frame. Example: point (1200, -300), center (1000,
	/// 100), Scale 2 and frame 800x600 give (500, 400). Half sizes use integer division, so an
	/// odd width loses half a pixel.
	/// </summary>
	public PointD ToScreen(PointD point, FrameEntry frame) {
		PointD screen = point;
		screen.Y *= -1.0;
		screen.X -= frame.Center.X;
		screen.Y -= frame.Center.Y;
		screen.X /= frame.Scale;
		screen.Y /= frame.Scale;
		screen.X = frame.FrameSize.Width / 2 + screen.X;
		screen.Y = frame.FrameSize.Height / 2 + screen.Y;
		return screen;
	}

	/// <summary>
	/// Reverses ToScreen: subtract half the frame, multiply by Scale, add the center, then flip Y.
	/// Example: pixel (500, 400) with frame 800x600, center (1000, 100) and Scale 2 gives x = 100 ×
	/// 2 + 1000 = 1200 and y = -(100 × 2 + 100) = -300, the ToScreen example in reverse.
	/// </summary>
	public PointD ToWorld(PointD point, FrameEntry frame) {
		PointD world = point;
		world.X -= frame.FrameSize.Width / 2;
		world.X *= frame.Scale;
		world.X += frame.Center.X;
		world.Y -= frame.FrameSize.Height / 2;
		world.Y *= frame.Scale;
		world.Y += frame.Center.Y;
		world.Y *= -1.0;
		return world;
	}

	/// <summary>
	/// Labels the selected car's markers on previewView with arrows, without storing hit bounds.
	/// EditedMarkers must be non-null. The numbering matches RenderExport.
	/// </summary>
	public void DrawLapLabels(int lap, System.Drawing.Graphics graphics) {
		int marker;
		for (marker = 0; marker < this.EditedMarkers.Count - 1; marker++) {
			this.DrawSeriesLabel(this.EditedMarkers[marker], this.Plot.previewView, graphics, false, (marker + 1).ToString(), true, marker);
		}
		if (marker == this.EditedMarkers.Count - 1) {
			this.DrawSeriesLabel(this.EditedMarkers[marker], this.Plot.previewView, graphics, false, StringTable.Get(-23638740), true, marker);
		}
	}

	/// <summary>
	/// Draws one marker: an arrow at its target, a line between its two offset points and a text
	/// label. With storeBounds set, it records 6x6 hit boxes in the given slot.
	/// </summary>
	public void DrawSeriesLabel(TrackMarker marker, FrameEntry frame, System.Drawing.Graphics graphics, bool storeBounds, string label, bool decorate, int slot) {
		if (marker == null) {
			return;
		}
		// Offsets are refreshed from the heading before any offset position is read.
		marker.UpdateOffsetsFromHeading();
		PointD origin = this.ToScreen(marker.Position, frame);
		double heading = marker.GetHeadingDegrees() * 3.141592653589793 / 180.0;
		PointD target = this.ToScreen(marker.GetReversedOffsetPositionRaw(), frame);
		PointD arrowTip = target;
		double arrowLength = 15.0;
		PointD arrowHead;
		if (this.ShowArrows && decorate) {
			// The shaft runs 15 px back from the target against the heading. Two lines join its
			// far end to points 6 px from the target at ±0.4 rad.
			arrowTip.X = target.X - arrowLength * System.Math.Cos(heading);
			arrowTip.Y = target.Y - arrowLength * System.Math.Sin(heading);
			graphics.DrawLine(this.markerPen, target.ToPointF(), arrowTip.ToPointF());
			arrowHead = target;
			arrowHead.X = target.X - 6.0 * System.Math.Cos(heading + 0.4);
			arrowHead.Y = target.Y - 6.0 * System.Math.Sin(heading + 0.4);
			graphics.DrawLine(this.markerPen, arrowTip.ToPointF(), arrowHead.ToPointF());
			arrowHead.X = target.X - 6.0 * System.Math.Cos(heading - 0.4);
			arrowHead.Y = target.Y - 6.0 * System.Math.Sin(heading - 0.4);
			graphics.DrawLine(this.markerPen, arrowTip.ToPointF(), arrowHead.ToPointF());
		}
		PointD lineStart = this.ToScreen(marker.GetReversedOffsetPositionRaw(), frame);
		PointD lineEnd = this.ToScreen(marker.GetOffsetPositionRaw(), frame);
		int halfSize = 3;
		if (storeBounds) {
			// Boxes are centered on the point and truncated. Example: origin (100.7, 50.2) gives
			// Rectangle(97, 47, 6, 6).
			this.PointBounds[slot] = new System.Drawing.Rectangle((int) (origin.X - halfSize), (int) (origin.Y - halfSize), halfSize * 2, halfSize * 2);
			this.TargetBounds[slot] = new System.Drawing.Rectangle((int) (target.X - halfSize), (int) (target.Y - halfSize), halfSize * 2, halfSize * 2);
		}
		graphics.DrawLine(this.markerPen, lineStart.ToPointF(), lineEnd.ToPointF());
		PointD labelPoint = lineStart;
		if (label != null) {
			// The label goes at the right-hand end of the line, plus 5 px. Example: ends at X 40
			// and 90 put the text at X 95.
			if (lineEnd.X > lineStart.X) {
				labelPoint = lineEnd;
			}
			labelPoint.X = labelPoint.X + 5;
			graphics.DrawString(label, this.labelFont, this.labelBrush, labelPoint.ToPointF());
		}
		// Reads the stored boxes even when storeBounds is false, so boxes from the last storing
		// call are outlined.
		if (this.ShowHighlights && decorate) {
			graphics.DrawRectangle(this.highlightPen, this.PointBounds[slot]);
			graphics.DrawRectangle(this.highlightPen, this.TargetBounds[slot]);
		}
	}

	/// <summary>
	/// Normalizes the drag so that width and height are positive. Example: start (50, 80) and end
	/// (20, 100) give left 20, width 30, top 80, height 20.
	/// </summary>
	private void DrawSelection(System.Drawing.Graphics graphics) {
		int left = this.selectionStart.X;
		int width = this.selectionEnd.X - left;
		if (this.selectionEnd.X < left) {
			left = this.selectionEnd.X;
			width = -width;
		}
		int top = this.selectionStart.Y;
		int height = this.selectionEnd.Y - this.selectionStart.Y;
		if (this.selectionEnd.Y < top) {
			top = this.selectionEnd.Y;
			height = -height;
		}
		graphics.FillRectangle(this.selectionBrush, left, top, width, height);
	}

	/// <summary>
	/// Returns 0 for a hit on the origin square, 1 for the target square and -1 otherwise. Only
	/// locked markers count, the first match in list order wins and sets HitMarker. Always -1 while
	/// highlights are off.
	/// </summary>
	public int HitTestMarker(System.Drawing.Point point) {
		if (!this.ShowHighlights) {
			return -1;
		}
		if (this.EditedMarkers == null) {
			return -1;
		}
		for (int marker = 0; marker < this.EditedMarkers.Count; marker++) {
			if (this.EditedMarkers[marker].IsLocked) {
				// The slot is the list position, matching the slot that RenderViewOverlay passes
				// when it stores bounds.
				if (this.PointBounds[marker].Contains(point)) {
					this.HitMarker = this.EditedMarkers[marker];
					return 0;
				}
				if (this.TargetBounds[marker].Contains(point)) {
					this.HitMarker = this.EditedMarkers[marker];
					return 1;
				}
			}
		}
		return -1;
	}

	public void SetMultiSelect(bool enabled) {
		this.chartRenderer.UseAlternateUnits = enabled;
	}

	/// <summary>
	/// Stores both corners as given. Callers then render or build a view from them.
	/// </summary>
	public void SetSelection(System.Drawing.Point start, System.Drawing.Point end) {
		this.selectionStart = start;
		this.selectionEnd = end;
	}

	/// <summary>
	/// Builds a view centered on the selection's world midpoint, at the same Scale, sized to the
	/// drag in pixels. Example: a drag from (100, 100) to (300, 250) gives a 200x150 frame.
	/// </summary>
	public FrameEntry BuildSelectionView(FrameEntry frame) {
		FrameEntry view = new FrameEntry();
		PointD start = this.ToWorld(new PointD(this.selectionStart), frame);
		PointD end = this.ToWorld(new PointD(this.selectionEnd), frame);
		view.Center.X = start.X / 2.0 + end.X / 2.0;
		view.Center.Y = start.Y / 2.0 + end.Y / 2.0;
		view.Scale = frame.Scale;
		int width = this.selectionEnd.X - this.selectionStart.X;
		int height = this.selectionEnd.Y - this.selectionStart.Y;
		view.FrameSize = new System.Drawing.Size(System.Math.Abs(width), System.Math.Abs(height));
		return view;
	}

	public bool CanRenderView(FrameEntry frame) {
		return this.Plot.ComputeHistograms(frame);
	}

	/// <summary>
	/// Maps the selection from frame pixels to world and back into previewView pixels, so the box
	/// covers the same ground in the preview. It returns true in every case, and the bitmap passed
	/// by ref is drawn on, not replaced.
	/// </summary>
	public bool DrawSelectionBox(ref System.Drawing.Bitmap bitmap, System.Drawing.Color color, FrameEntry frame) {
		System.Drawing.Graphics graphics = System.Drawing.Graphics.FromImage(bitmap);
		// EditedMarkers must be non-null here; only the last marker is labelled.
		if (this.EditedMarkers.Count > 0) {
			this.DrawSeriesLabel(this.EditedMarkers[this.EditedMarkers.Count - 1], this.Plot.previewView, graphics, false, StringTable.Get(-23638740), true, this.EditedMarkers.Count - 1);
		}
		PointD worldStart = this.ToWorld(new PointD(this.selectionStart), frame);
		PointD worldEnd = this.ToWorld(new PointD(this.selectionEnd), frame);
		PointD screenStart = this.ToScreen(worldStart, this.Plot.previewView);
		PointD screenEnd = this.ToScreen(worldEnd, this.Plot.previewView);
		// The top-left corner takes the smaller X and Y separately, so a drag in any direction
		// gives a positive size.
		PointD corner = screenStart;
		if (screenEnd.X < screenStart.X) {
			corner.X = screenEnd.X;
		}
		if (screenEnd.Y < screenStart.Y) {
			corner.Y = screenEnd.Y;
		}
		System.Drawing.Pen pen = new System.Drawing.Pen(color, 2);
		pen.DashStyle = System.Drawing.Drawing2D.DashStyle.Dot;
		// The dotted outline is drawn first, then a translucent blue fill over the same rectangle.
		graphics.DrawRectangle(pen, (float) corner.X, (float) corner.Y, (float) System.Math.Abs(screenEnd.X - screenStart.X), (float) System.Math.Abs(screenEnd.Y - screenStart.Y));
		graphics.FillRectangle(new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(100, 0, 20, 200)), (float) corner.X, (float) corner.Y, (float) System.Math.Abs(screenEnd.X - screenStart.X), (float) System.Math.Abs(screenEnd.Y - screenStart.Y));
		return true;
	}

	private void AppendReport(string text) {
		this.AppendReport(text, System.Drawing.Color.Black, System.Drawing.Color.White, false, false, true);
	}

	private void AppendReport(string text, bool bold, bool newLine) {
		this.AppendReport(text, System.Drawing.Color.Black, System.Drawing.Color.White, bold, false, newLine);
	}

	/// <summary>
	/// Appends text to the report box and styles only that new run. Empty text returns at once, so
	/// no line break is appended either.
	/// </summary>
	private void AppendReport(string text, System.Drawing.Color foreColor, System.Drawing.Color backColor, bool bold, bool underline, bool newLine) {
		if (text.Length == 0) {
			return;
		}
		this.reportBox.AppendText(text);
		int length = text.Length;
		// The run's start is worked out from the text length after appending, so the selection
		// covers exactly the appended characters.
		int start = this.reportBox.Text.Length - text.Length;
		this.reportBox.Select(start, length);
		this.reportBox.SelectionColor = foreColor;
		this.reportBox.SelectionBackColor = backColor;
		System.Drawing.FontStyle style = System.Drawing.FontStyle.Regular;
		if (bold) {
			style |= System.Drawing.FontStyle.Bold;
		}
		if (underline) {
			style |= System.Drawing.FontStyle.Underline;
		}
		// A new font at reportFontSize is built for each run, using the same table family as the
		// map labels.
		System.Drawing.Font font = new System.Drawing.Font(StringTable.Get(-23639718), this.reportFontSize, style);
		this.reportBox.SelectionFont = font;
		if (newLine) {
			this.reportBox.AppendText(StringTable.Get(-23638763));
		}
	}

	/// <summary>
	/// Right-aligns value by adding one separator string for each character it falls short of
	/// width. Example: value "7" at width 3 adds two separators. A value longer than width gets no
	/// padding. The result is both assigned through ref and returned.
	/// </summary>
	private string PadColumn(ref string line, string value, int width) {
		for (int padding = width - value.Length, i = 0; i < padding; i++) {
			line = line + StringTable.Get(-23638830);
		}
		line = line + value;
		return line;
	}

	/// <summary>
	/// Rebuilds the whole report in the given box: a heading, the snapshot, a lap table for each
	/// unfinished car, then a list of every car.
	/// </summary>
	public void WriteReport(System.Windows.Forms.RichTextBox box) {
		this.reportBox = box;
		LapTimes[] laps = this.Plot.histograms;
		this.reportBox.Clear();
		this.AppendReport(StringTable.Get(-23638674), true, true);
		if (this.Snapshot != null) {
			// The image goes through the clipboard, replacing and then clearing what it held.
			// Clipboard calls need an STA thread such as the UI thread.
			System.Windows.Forms.Clipboard.SetImage(this.Snapshot);
			this.reportBox.Paste();
			this.reportBox.AppendText(StringTable.Get(-23638763));
			System.Windows.Forms.Clipboard.Clear();
		}
		int fastest = -1;
		int slowest = -1;
		this.AppendReport(StringTable.Get(-23638631), true, false);
		if (this.Plot.traceCount > 0) {
			// The units line follows the first trace's IsMetric only.
			if (this.Plot.traces[0].IsMetric) {
				this.AppendReport(StringTable.Get(-23639641), false, true);
			} else {
				this.AppendReport(StringTable.Get(-23639619), false, true);
			}
		}
		for (int trace = 0; trace < this.Plot.traceCount; trace++) {
			if (!this.Plot.traces[trace].HasFinish) {
				this.AppendReport(StringTable.Get(-23638643) + (trace + 1).ToString() + StringTable.Get(-23638536), this.Plot.traces[trace].TrackPen.Color, System.Drawing.Color.Black, true, false, false);
				this.AppendReport(StringTable.Get(-23638556), this.Plot.traces[trace].TrackPen.Color, System.Drawing.Color.Black, true, false, true);
				fastest = -1;
				slowest = -1;
				float totalTime = 0.0f;
				float totalDistance = 0.0f;
				// Only with more than two laps, the first and last are left out. Fastest and
				// slowest are chosen by Status among the inner laps. Averages divide by Count - 2,
				// so 5 laps divide by 3.
				if (laps[trace].Laps.Count > 2) {
					fastest = 1;
					slowest = 1;
					for (int lap = 1; lap < laps[trace].Laps.Count - 1; lap++) {
						if (laps[trace].Laps[lap].Status != 0.0f) {
							if (laps[trace].Laps[lap].Status > laps[trace].Laps[slowest].Status) {
								slowest = lap;
							}
							if (laps[trace].Laps[lap].Status < laps[trace].Laps[fastest].Status) {
								fastest = lap;
							}
							totalTime += laps[trace].Laps[lap].Status;
							totalDistance += laps[trace].Laps[lap].Distance;
						}
					}
					totalTime /= laps[trace].Laps.Count - 2;
					totalDistance /= laps[trace].Laps.Count - 2;
				}
				// Every lap gets a row, including the first and last.
				for (int lap = 0; lap < laps[trace].Laps.Count; lap++) {
					// Writes into the lap entry held in Plot.histograms, not a local copy.
					if (laps[trace].Laps[lap].Status == 0.0f) {
						laps[trace].Laps[lap].AverageSpeed = 0.0f;
					}
					string line = StringTable.Get(-23638528);
					this.PadColumn(ref line, (lap + 1).ToString(), 3);
					this.PadColumn(ref line, string.Format(StringTable.Get(-23638517), (float) laps[trace].Laps[lap].LapTime.TotalSeconds), 11);
					this.PadColumn(ref line, ((int) laps[trace].Laps[lap].Distance).ToString() + StringTable.Get(-23638883), 11);
					this.PadColumn(ref line, ((int) laps[trace].Laps[lap].MaxSpeed).ToString(), 10);
					this.PadColumn(ref line, ((int) laps[trace].Laps[lap].BestValue).ToString(), 10);
					this.PadColumn(ref line, ((int) laps[trace].Laps[lap].AverageSpeed).ToString(), 10);
					this.PadColumn(ref line, laps[trace].Laps[lap].MaxAngle.ToString(), 8);
					this.PadColumn(ref line, laps[trace].Laps[lap].MinAngle.ToString(), 8);
					this.PadColumn(ref line, string.Format(StringTable.Get(-23638407), laps[trace].Laps[lap].MaxGForce), 10);
					this.PadColumn(ref line, string.Format(StringTable.Get(-23638407), laps[trace].Laps[lap].MinGForce), 10);
					// Slowest is tested first, so with Count 3, where lap 1 is both, the row gets
					// the slowest shading.
					if (lap == slowest) {
						this.AppendReport(line, System.Drawing.Color.White, System.Drawing.Color.FromArgb(255, 190, 190, 190), false, false, true);
					} else if (lap == fastest) {
						this.AppendReport(line, System.Drawing.Color.White, System.Drawing.Color.FromArgb(255, 130, 130, 130), false, false, true);
					} else {
						this.AppendReport(line);
					}
				}
				// The summary row uses the averages from above. The time is scaled by 0.1 before
				// formatting.
				if (laps[trace].Laps.Count > 2) {
					string line = StringTable.Get(-23638426);
					this.PadColumn(ref line, string.Format(StringTable.Get(-23638517), totalTime * 0.1), 11);
					this.PadColumn(ref line, ((int) totalDistance).ToString() + StringTable.Get(-23638883), 11);
					this.AppendReport(line);
				}
				this.AppendReport(StringTable.Get(-23638763));
			}
		}
		this.AppendReport(StringTable.Get(-23638763));
		// Lists every trace, finished or not, in its LapPen color. A finished trace's name gets an
		// extra table suffix.
		for (int trace = 0; trace < this.Plot.traceCount; trace++) {
			this.AppendReport(StringTable.Get(-23638643) + (trace + 1).ToString(), this.Plot.traces[trace].LapPen.Color, System.Drawing.Color.White, true, false, false);
			if (this.Plot.traces[trace].HasFinish) {
				this.AppendReport(StringTable.Get(-23638444) + this.Plot.traces[trace].BaseName + StringTable.Get(-23638434));
			} else {
				this.AppendReport(StringTable.Get(-23638444) + this.Plot.traces[trace].BaseName);
			}
		}
	}
}

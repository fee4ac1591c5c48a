/*
 * Keeps a set of point traces in a sparse grid of model-space cells, and draws, pans and measures
 * them. AddTrace walks each trace's points with Y negated and, for every run of consecutive points
 * that stays in one cell, stores the index range in that cell's lane for the trace, creating
 * columns and rows in sorted order as it goes. Rendering and statistics find the cells that
 * overlap a view's model rectangle through CellOf, TryClampRange and TryFindCellAt, then visit
 * only the stored runs. RenderPanned reuses the previous bitmap and redraws only the exposed
 * strips. The dirty flags, lastView and statsState carry state between calls. Lane positions
 * follow trace indices, so every cell's lanes must stay in step with the traces list.
 */
using System;
using System.Drawing;
using System.Collections.Generic;

internal sealed partial class WaveformPlot
{
	public EventDispatcher		events;
	/// <summary>
	/// Sorted by column index so BinarySearch can find a column; AddCell inserts at the complement
	/// of a failed search to keep that order, and rows inside each column are kept sorted the same
	/// way.
	/// </summary>
	private List<TimeColumn>	columns;				// The grid cells holding the point ranges of each trace
	public  int		traceCount = 0;				// The number of loaded traces
	/// <summary>
	/// Timestamps are milliseconds within the current minute, so AddTrace corrects a negative
	/// difference by adding a minute.
	/// </summary>
	private int		buildStart = 0;				// The time before the grid update <Seconds.x>
	private int		buildEnd = 0;				// The time after the grid update
	private int		buildTime = 0;				// The time taken by the grid update
	/// <summary>
	/// Set only by the first AddTrace: centered on that trace's first point with Y negated, at
	/// Scale 10, or with a zero frame size when the trace is empty.
	/// </summary>
	public	FrameEntry		baseView;
	public	FrameEntry		lastView;				// The view of the last draw
	public List<TrackLog>	traces;					// The buffer of data sources
	/// <summary>
	/// Taken from the first trace and passed to Recenter for every trace added with smoothing, so
	/// all smoothed traces share one origin.
	/// </summary>
	public PointD		firstPoint;
	private Bitmap	viewBitmap;					// The current draw
	/// <summary>
	/// When true, RenderView skips points according to the scale; RenderFitBitmap forces it on
	/// while it draws.
	/// </summary>
	public bool	scaleByZoom = true;
	private Bitmap	overviewBitmap;
	/// <summary>
	/// Written through the ref parameter of RenderFitBitmap whenever the overview is redrawn, and
	/// then used to map lastView into overview pixels.
	/// </summary>
	public FrameEntry		fullView;
	public FrameEntry		previewView;
	private Color	markerColor;
	private Pen		framePen;
	private GeoGridRenderer		gridRenderer;
	/// <summary>
	/// Cell size in model units: CellOf divides coordinates by these to pick a grid cell.
	/// </summary>
	public int		imageWidth = 256;				// The grid size per block
	public int		imageHeight = 256;				// The grid size per block
	public  ConfigFile		options = new ConfigFile();	// The application info class object
	/// <summary>
	/// Set by any change to the traces; RenderPanned clears imageDirty and RenderOverlayView clears
	/// overviewDirty once they have redrawn.
	/// </summary>
	public 	bool	imageDirty = true;
	public 	bool	overviewDirty = true;
	public 	bool	colorsEnabled = true;
	private Pen		lightPen;					// The pens for drawing color segments
	private Pen		mediumPen;
	private Pen		darkPen;
	/// <summary>
	/// RenderView draws this trace last, on top of the others.
	/// </summary>
	public int		activeTrace = 0;
	/// <summary>
	/// One slot per possible trace index, matching the eight lanes each cell holds.
	/// </summary>
	public ScheduleSlot[]		channelStats;
	public int[]	hitCounts;
	/// <summary>
	/// 0 idle or refused, 1 while ComputeStats or ComputeHistograms runs, 2 after a finished run;
	/// both methods refuse to start while it is 1.
	/// </summary>
	public int		statsState = 0;				// The calculation state	
	private bool	useMarkerColors = false;
	public LapTimes[]		histograms;
	/// <summary>
	/// Checked from first to last by GetSegmentColor, so the first threshold a G value exceeds
	/// picks the color.
	/// </summary>
	private float[]	thresholds = new float[]{ 1.0f * .5f, -1.0f * .1f, -1.0f * .5f, -1.0f};	// The thresholds of the color segments
	/// <summary>
	/// A trace index drawn in black; -1 matches no trace.
	/// </summary>
	public int		highlightTrace = -1;

	public WaveformPlot()
	{
		events = new EventDispatcher();
		columns = new List<TimeColumn>(128);
		traces			= new List<TrackLog>(8);
		lastView.Scale		= -999;

		markerColor			= Color.FromArgb(100, 100, 100, 100);
		framePen			= new System.Drawing.Pen(Color.Black, 2);
		lightPen			= new System.Drawing.Pen(Color.FromArgb(200, 153, 153, 153), 2);
		mediumPen			= new System.Drawing.Pen(Color.FromArgb(200, 102, 102, 102), 2);
		darkPen			= new System.Drawing.Pen(Color.FromArgb(200, 0, 0, 0), 2);

		// Eight slots, one per lane index, so ComputeStats can index them by trace.
		channelStats			= new ScheduleSlot[8];
		for(int id	= 0; id < channelStats.Length; id++)
		{
			channelStats[id] = new ScheduleSlot();
		}
		gridRenderer			= new GeoGridRenderer();
	}


	/// <summary>
	/// HasFinish is stored as the negation of hidden; the dirty flags are set only when that stored
	/// value actually changes, since HasFinish equal to hidden means the new value differs.
	/// </summary>
	public bool SetTraceHidden(int traceIndex, bool hidden)
	{
		if (traceIndex < 0) return false;
		if (traceIndex >= traceCount) return false;
		if (traces[traceIndex].HasFinish == hidden) {
			imageDirty = true;
			overviewDirty = true;
		}
		traces[traceIndex].HasFinish = !hidden;
		return true;
	}

	/// <summary>
	/// Makes a tile-sized bitmap, optionally filled black and optionally outlined in light gray
	/// with a 10-pixel pen.
	/// </summary>
	private Bitmap CreateTile(bool mark, bool clear)
	{
		Bitmap bmp		= new Bitmap(this.imageWidth, this.imageHeight);
		Graphics grf	= Graphics.FromImage(bmp);
		if(clear == true) {
			grf.FillRectangle(new System.Drawing.SolidBrush(Color.Black), new Rectangle(0, 0, imageWidth, imageWidth));
		}
		if (mark == true) {
			grf.DrawRectangle(new System.Drawing.Pen(Color.LightGray, 10), new Rectangle(0, 0, imageWidth, imageWidth));
		}
		return bmp;
	}


	/// <summary>
	/// Takes the cell coordinates and the out value of a failed TryFindCellAt. A negative X means
	/// the column is missing, so a new column is inserted at its complement with the new row as its
	/// only row; a negative Y means only the row is missing. Returns the column and row indices of
	/// the new cell. Each new row gets eight empty lanes, one per trace index.
	/// </summary>
	private Point AddCell(Point a, Point v)
	{
		Point p		= new Point(0, 0);
		Priority g		= new Priority(a.Y);
		g.Lanes		= new List<LapPoints>(8);
		for(int id	= 0; id < 8; id++)
		{
			LapPoints u	= new LapPoints(1);
			g.Lanes.Add(u);
		}
		if(v.X < 0) {
			TimeColumn h = new TimeColumn(a.X);
			columns.Insert(~v.X, h);
			columns[~v.X].Rows.Add(g);
			p.X		= ~v.X;
			return p;
		}
		if(v.Y < 0) {
			columns[v.X].Rows.Insert(~v.Y, g);
			p			= new Point(v.X, ~v.Y);
			return p;
		}
		return p;
	}


	private Point CellOf(PointD pt)
	{
		int x			= (int)(pt.X / imageWidth);
		int y			= (int)(pt.Y / imageHeight);

		// Negative coordinates round down rather than toward zero: with width 256, -1 gives cell
		// -1 and -257 gives cell -2, while a plain cast would put both in cell 0.
		if (pt.X < 0) {
			x			= (int)(-1 - (-pt.X - 1) / imageWidth);
		}
		if (pt.Y < 0) {
			y			= (int)(-1 - (-pt.Y - 1) / imageHeight);
		}
		return new Point(x, y);
	}


	/// <summary>
	/// Returns the model coordinate of a cell's first unit; BottomRight moves to its last unit,
	/// e.g. cell (1,2) with both sizes 256 gives (256,512), or (511,767) for BottomRight.
	/// </summary>
	private Point CellCorner(Point pt, Anchor loc)
	{
		int x			= pt.X * imageWidth;
		int y			= pt.Y * imageHeight;
		switch(loc)
		{
			case Anchor.BottomRight:
				x	= x + imageHeight - 1;
				y	= y + imageHeight - 1;
			break;

			default:
			break;
		}
		return new Point(x, y);
	}


	public bool TryFindCell(PointD v, out Point p)
	{
		Point pt	= CellOf(v);
		return TryFindCellAt(pt, out p);
	}


	/// <summary>
	/// On failure p holds the complement of the insertion index from BinarySearch: in p.X when the
	/// column is missing (p.Y is then 0), else in p.Y for the missing row. AddCell depends on this
	/// encoding.
	/// </summary>
	public bool TryFindCellAt(Point v, out Point p)
	{
		int x		= v.X;
		int y		= v.Y;
		TimeColumn zi		= new TimeColumn(x);
		int xi		= columns.BinarySearch(zi);
		p			= new Point(0, 0);
		p.X			= xi;
		if (xi	 	< 0) {
			return false;
		}
		Priority ei		= new Priority(y);
		int yi		= columns[xi].Rows.BinarySearch(ei);
		p.Y			= yi;
		if (yi	 	< 0) {
			return false;
		}
		return true;
	}


	/// <summary>
	/// Callers pass the upper row bound first and the lower second. The first is lowered to the
	/// column's largest row rank and the second raised to its smallest, giving the overlap to loop
	/// over; false means no overlap or no column. Example: ranks 2..9 and view rows 5..20 give 9
	/// and 5 and true, while rows 12..20 give 9 and 12 and false.
	/// </summary>
	public bool TryClampRange(int x, ref int min, ref int max)
	{
		TimeColumn zc		= new TimeColumn(x);
		int xi		= columns.BinarySearch(zc);
		if (xi	 	< 0) {
			return false;
		}
		int mn		= min;
		int mx		= max;
		int bx		= columns[xi].Rows[columns[xi].Rows.Count - 1].Rank;
		int nx		= columns[xi].Rows[0].Rank;
		if (mn		> bx) { mn = bx; };
		if (mx		< nx) { mx = nx; };
		min			= mn;
		max			= mx;
		if (mn	 	< nx) {
			return false;
		}
		if (mx	 	> bx) {
			return false;
		}
		return true;
	}


	/// <summary>
	/// Indexes the trace into the grid under lane traceCount, so it must be called with traces
	/// added in order and at most eight of them.
	/// </summary>
	public bool AddTrace(TrackLog s, Pen p1, Pen p2, Pen p3, int smoothing)
	{
		if(traceCount == 0) {
			if(s.Points.Count == 0) {
				firstPoint			= new PointD(0, 0);
			}
			else {
				firstPoint			= s.Points[0];
			}
		}
		// UseAltUnits is set after smoothing, so the same TrackLog is not smoothed twice when
		// added again.
		if(smoothing > 0) {
			s.Recenter(firstPoint);
			if(s.UseAltUnits == false) {
				if(options.Settings.Smoothing.Enabled == true) {
					s.SmoothPoints(smoothing);
					s.UseAltUnits	= true;
				}
			}
		}
		s.TrackPen		= p1;
		s.LapPen		= p2;
		s.MarkerPen		= p3;
		Point pt	= new Point(0, 0); 
		// Starts at a cell no real point is expected to hit, so the first point counts as a cell
		// change.
		Point ptm	= new Point(99999, 99999); 
		Point p0	= new Point(0, 0); 
		if(columns == null) {
			columns		= new List<TimeColumn>(0);
		}

		buildStart			= System.DateTime.Now.Millisecond + (System.DateTime.Now.Second * 1000);

		int min		= 0;
		int nx		= 0;
		for(int i = 0; i < s.Points.Count; i++) {
			// Grid coordinates use the negated Y, as do all views and the drawing code.
			PointD v	= new PointD(s.Points[i].X, -s.Points[i].Y);
			p0		= ptm; 
			ptm		= CellOf(v);
			// Work is done only when the point enters a different cell; the run of points since
			// min belongs to the previous cell pt.
			if(ptm != p0) {
				Point ps;
				// The run for the previous cell is stored before AddCell inserts anything, because
				// an insertion shifts column or row indices and would make pt point at the wrong
				// cell.
				if(TryFindCell(v, out ps) == false) {
					nx	= i - 1;
					if(i	 != 0) {
						columns[pt.X].Rows[pt.Y].Lanes[traceCount].Points.Add(new Point(min, nx));
						if(min	> nx ) {
							break;
						}
					}
			  		// pt becomes the freshly inserted cell's indices, which stay valid until the
			  		// next insertion, which only happens after this run is stored.
			  		pt	= AddCell(ptm, ps); 
					min	= i; 
				}
				else {
					if(i	 != 0) {
						nx	= i - 1;
						columns[pt.X].Rows[pt.Y].Lanes[traceCount].Points.Add(new Point(min, nx));
					}
					if(min	> nx ) {
						break;
					}
					// The found cell already exists, so its indices are used directly; a trace can
					// revisit a cell and leave several runs in the same lane.
					pt		= ps;
					min		= i; 
				}
			}
		}
		// The last run has no following cell change, so it is stored here, up to the last point.
		// A trace without points has no run.
		if(s.Points.Count > 0) {
			columns[pt.X].Rows[pt.Y].Lanes[traceCount].Points.Add(new Point(min, s.Points.Count - 1));
		}
		buildEnd			= System.DateTime.Now.Millisecond + (System.DateTime.Now.Second * 1000);

		buildTime			= buildEnd - buildStart;
		// Example: a start at second 59 and 900 ms (59900) and an end at second 0 and 200 ms (200)
		// give -59700, corrected to 300.
		if(buildTime	 	< 0) {
			buildTime		+= 60000;
		}
		if(traceCount == 0) {
			if(s.Points.Count == 0) {
				baseView.FrameSize			= new Size(0, 0);
			}
			else {
				baseView.Center			= new PointD(s.Points[0].X, -s.Points[0].Y);
			}
			baseView.Scale				= 10;
		}
		traceCount++;
		traces.Add(s);
		imageDirty		= true;
		overviewDirty		= true;
		return true;
	}


	public bool RemoveTrace(int a)
	{
		if (a		< 0) {
			return false;
		}
		if (a	 	>= traceCount) {
			return false;
		}
		traces.RemoveAt(a);
		traceCount--;
		// The active trace stays in the list, or at 0 once the list is empty, so the drawing loop
		// that wraps round to it ends.
		if(activeTrace >= traceCount) {
			activeTrace = traceCount > 0 ? traceCount - 1 : 0;
		}
		// Removes lane a in every cell and appends an empty one, so each cell keeps eight lanes
		// and the lanes of later traces shift down with the traces list.
		for(int x = 0; x < columns.Count; x++) {
			for(int y = 0; y < columns[x].Rows.Count; y++) {
				columns[x].Rows[y].Lanes.RemoveAt(a);
				columns[x].Rows[y].Lanes.Add(new LapPoints(1));
			}
		}
		imageDirty		= true;
		overviewDirty		= true;
		return true;
	}


	/// <summary>
	/// A source at or above traceCount falls back to trace 0; the parameter is shifted by the
	/// trace's Offset and clamped to the point range, e.g. 100 points, Offset 5 and parameter 97
	/// give index 99.
	/// </summary>
	public PointD GetTracePoint(int source, int paramater)
	{
		int src	= source;
		if(src >= traceCount) {
			src	= 0;
		}
		int prm	= paramater;
		prm		+= traces[src].Offset;
		if(prm >= traces[src].Points.Count) {
			prm	= traces[src].Points.Count - 1;
		}
		if(prm < 0) {
			prm	= 0;
		}
		return traces[src].Points[prm];
	}


	/// <summary>
	/// Converts a trace point into pixels relative to org, the view's top-left in model units,
	/// dividing by the model units per pixel; Y is negated into model space first.
	/// </summary>
	private PointF ToScreen(int src, int prm, PointF org, float uni)
	{
		PointF pt; 
		float x			= (float)traces[src].Points[prm].X - org.X;
		float y			= (float)-traces[src].Points[prm].Y - org.Y;

		pt			= new PointF(x / uni, y / uni);
		return pt;
	}


	/// <summary>
	/// Draws the view on white; x0 below zero draws every trace whose HasFinish is false, while x0
	/// at or above zero draws only that trace whatever its flag. Returns null for an empty frame.
	/// </summary>
	public Bitmap RenderView(FrameEntry aoi, int x0)
	{
		if(aoi.FrameSize.Width <= 0 || aoi.FrameSize.Height <= 0) {
			return null;
		}
		Bitmap bmp		= new Bitmap(aoi.FrameSize.Width, aoi.FrameSize.Height);
		Graphics g		= Graphics.FromImage(bmp);
		g.FillRectangle		(new System.Drawing.SolidBrush(Color.White), new Rectangle(0, 0, bmp.Width, bmp.Height));

		// Center is in model units and Scale is the model units per pixel. An
		// 800-pixel-wide view at 10 spans 4000 units on either side.
		double x		= (double)(aoi.FrameSize.Width * aoi.Scale) / 2;
		double y		= (double)(aoi.FrameSize.Height * aoi.Scale) / 2;
		PointD p0			= new PointD(aoi.Center.X - x, aoi.Center.Y - y);
		PointD p1			= new PointD(aoi.Center.X + x, aoi.Center.Y + y);
		Point b0		= CellOf(p0);
		Point b1		= CellOf(p1);

		Point xyp;
		int mxx			= 0;
		int mxn			= 0;
		int st			= 1;	// Steps
		if(scaleByZoom == true) {
			// With a Scale of 3.7, every 3rd point is drawn; below 1, every point is drawn.
			st			*= (int)(aoi.Scale);
			if(st < 1) {
				st		= 1;
			}
		}
		for(int fx = b0.X; fx <= b1.X; fx++) {
			mxn			= b0.Y;
			mxx			= b1.Y;
			if(TryClampRange(fx, ref mxx, ref mxn) == true) {
				for(int fy = mxn; fy <= mxx; fy++) {
					Point xyc	= new Point(fx, fy);
					if(TryFindCellAt(xyc, out xyp) == true) {
						// Starts after activeTrace and wraps round, so activeTrace is drawn last,
						// on top; the guard on traces.Count stops the loop on an empty list.
						int i	= activeTrace;
						bool br	= false;
						while(br == false && traces.Count != 0) {
							i++;
							if(i >= traces.Count) {
								i	= 0;
							}
							if(i == activeTrace) {
								br	= true;
							}
							if(traces[i].HasFinish == false || x0 >= 0) {
								if(x0 < 0 || i == x0) {
									PointF ut		= new PointF(0, 0);
									PointF pp		= new PointF(0, 0);
									for(int xyi = 0; xyi < columns[xyp.X].Rows[xyp.Y].Lanes[i].Points.Count; xyi++) {
										Point rp	= columns[xyp.X].Rows[xyp.Y].Lanes[i].Points[xyi];
										int q0		= rp.X;
										int q1		= columns[xyp.X].Rows[xyp.Y].Lanes[i].Points[xyi].Y;
										// Each run starts from the point before it, outside the
										// cell, so the segment entering the cell is drawn too;
										// index 0 has no predecessor and starts from itself.
										if(q0 == 0) {
											ut	= ToScreen(i, q0, p0.ToPointF(), (float)(aoi.Scale));
										}
										else {
											ut	= ToScreen(i, q0 - 1, p0.ToPointF(), (float)(aoi.Scale));
										}
										// Extends the run by one point to draw the segment leaving
										// the cell, clamped to the last point.
										q1++;
										if(q1	 >= traces[i].Points.Count) {
											q1		= q1 	- 1;
										}
										bool qx	= true;
										int qi	= q0;
										// Steps by st but clamps to q1 so the run's end is always
										// reached; with st 3, q0 10 and q1 17 it draws 9 to 10, 10
										// to 13, 13 to 16 and 16 to 17.
										while(qx == true) {
											pp	= ToScreen(i, qi, p0.ToPointF(), (float)(aoi.Scale));
											// Exceptions from DrawLine are caught and ignored, so
											// a failing segment leaves out only that segment.
											try{
												g.DrawLine(new Pen(GetSegmentColor(i, qi), traces[i].TrackPen.Width), pp, ut);
											}
											catch{
											}
											if(qi == q1) {
												qx	= false;
											}
											ut	= pp;
											qi	+= st;
											if(qi	>= q1) {
												qi	= q1;
											}
										}
									}
								}
							}
						}
					}
				}
			}
		}
		return bmp;
	}


	/// <summary>
	/// Returns the cached view bitmap, shifted and patched for a pan, or a full RenderView when
	/// anything else changed; lastView always ends as aoi.
	/// </summary>
	public Bitmap RenderPanned(FrameEntry aoi)
	{

		bool ichanged	= imageDirty;
		imageDirty				= false;
		// lastView.Scale starts at -999, so the first call always renders fully.
		if(lastView.Scale	<= 0) {
			ichanged	= true;
		}
		if(viewBitmap == null) {
			ichanged	= true;
		}
		if(lastView.Scale != aoi.Scale) {
			ichanged	= true;
		}
		if(lastView.FrameSize != aoi.FrameSize) {
			ichanged	= true;
		}
		// Differences are old center minus new, so moving the view right or down gives negative
		// values and shifts the image left or up.
		double mdl_x			= lastView.Center.X - aoi.Center.X;
		double mdl_y			= lastView.Center.Y - aoi.Center.Y;
		double pxl_x			= mdl_x / aoi.Scale;
		double pxl_y			= mdl_y / aoi.Scale;
		// A full render also happens when the model-unit shift reaches the frame's pixel width or
		// height.
		if(Math.Abs(mdl_x) >= aoi.FrameSize.Width) {
			ichanged	= true;
		}
		if(Math.Abs(mdl_y) >= aoi.FrameSize.Height) {
			ichanged	= true;
		}

		if(ichanged == true) {
			lastView						= aoi;
			viewBitmap						= RenderView(aoi, -1);
			return viewBitmap;
		}
		Graphics g				= Graphics.FromImage(viewBitmap);
		// Draws a copy of the bitmap onto it, shifted by the pan in pixels: drawn onto itself, Mono
		// leaves nothing where the image moves right or down.
		using(Bitmap copy = new Bitmap(viewBitmap))
			g.DrawImage(copy, new RectangleF((float)pxl_x, (float)pxl_y, viewBitmap.Width, viewBitmap.Height));
		FrameEntry xaoi			= default(FrameEntry);
		xaoi.Scale			= aoi.Scale;
		// One extra pixel on each side of every strip overlaps the shifted image.
		int hp					= 1;
		switch(Math.Sign(mdl_x))
		{
			case -1:
				// This is the center of the exposed right-hand strip. With width 800, Scale 10
				// and mdl_x -400, it lies 3800 units right of the frame center, covering 3600 to
				// 4000 and 40 pixels wide.
				double mdl0_x	= aoi.Center.X + ((double)(aoi.FrameSize.Width) * aoi.Scale + mdl_x) / 2f;
				double mdl0_y	= aoi.Center.Y;
				xaoi.Center		= new PointD(mdl0_x, mdl0_y);
				xaoi.FrameSize	= new Size((int)(-pxl_x)+hp*2, aoi.FrameSize.Height+hp*2);
				xaoi.Scale		= aoi.Scale;
				Bitmap bmax		= RenderView(xaoi, -1);
				if(bmax != null) {
					Rectangle rcx	= new Rectangle(aoi.FrameSize.Width + (int)pxl_x - hp, -hp, xaoi.FrameSize.Width + hp*2, xaoi.FrameSize.Height + hp*2);
					g.DrawImageUnscaled(bmax, rcx);
				}
			break;
			case 1:
				// Left strip for a pan to the left: centered half a frame minus half the shift
				// left of center, pxl_x pixels wide, drawn at the left edge.
				double ldl0_x	= aoi.Center.X - ((double)(aoi.FrameSize.Width) * aoi.Scale - mdl_x) / 2f;
				double ldl0_y	= aoi.Center.Y;
				xaoi.Center		= new PointD(ldl0_x, ldl0_y);
				xaoi.FrameSize	= new Size((int)(pxl_x) + hp*2, aoi.FrameSize.Height + hp*2);
				xaoi.Scale		= aoi.Scale;
				Bitmap smax		= RenderView(xaoi, -1);
				if(smax != null) {
					Rectangle rxy	= new Rectangle(-hp, -hp, xaoi.FrameSize.Width + hp*2, xaoi.FrameSize.Height+ hp*2);
					g.DrawImageUnscaled(smax, rxy);
				}
			break;
		}
		// Horizontal strips: their center X is moved by half the sideways shift, with the width
		// adjusted by pxl_x.
		switch(Math.Sign(mdl_y))
		{
			case -1:
				// Example with no sideways pan, height 600, Scale 10 and mdl_y -300: pxl_y is -30,
				// the strip center lies 2850 units below center, it is 32 pixels high and drawn
				// from y 569.
				double mdl0_x	= aoi.Center.X + mdl_x / 2f;
				double mdl0_y	= aoi.Center.Y + ((double)(aoi.FrameSize.Height) * aoi.Scale + mdl_y) / 2f;
				xaoi.Center		= new PointD(mdl0_x, mdl0_y);
				xaoi.FrameSize	= new Size((int)(aoi.FrameSize.Width + pxl_x) + hp * 2, (int)(-pxl_y) + hp * 2);
				xaoi.Scale		= aoi.Scale;
				Bitmap bmax		= RenderView(xaoi, -1);
				Rectangle rcx	= new Rectangle(-hp, aoi.FrameSize.Height + (int)pxl_y - hp, xaoi.FrameSize.Width + hp*2, xaoi.FrameSize.Height + hp*2);
				if(bmax != null) {
				  g.DrawImageUnscaled(bmax, rcx);
				}
			break;
			// Top strip for a pan upward, drawn from the top edge and shifted right by pxl_x.
			case 1:
				double ldl0_x	= aoi.Center.X + mdl_x / 2f;
				double ldl0_y	= aoi.Center.Y - ((double)(aoi.FrameSize.Height) * aoi.Scale - mdl_y) / 2f;
				xaoi.Center		= new PointD(ldl0_x, ldl0_y);
				xaoi.FrameSize	= new Size((int)(aoi.FrameSize.Width - pxl_x) + hp * 2, (int)(pxl_y) + hp * 2);
				xaoi.Scale		= aoi.Scale;
				Bitmap smax		= RenderView(xaoi, -1);
				Rectangle rxy	= new Rectangle((int)pxl_x-hp, -hp, xaoi.FrameSize.Width, xaoi.FrameSize.Height);
				if(smax != null) {
					g.DrawImageUnscaled(smax, rxy);
				}
			break;
		}
		lastView	= aoi;
		return viewBitmap;
	}


	/// <summary>
	/// Fits every trace, or only trace x0 when it is zero or more, into a bitmap of size rpt and
	/// writes the view used into aoi; with no traces it returns a gray bitmap.
	/// </summary>
	public Bitmap RenderFitBitmap(Size rpt, ref FrameEntry aoi, bool src, int x0)
	{

		Bitmap bmp	= new Bitmap(rpt.Width, rpt.Height);
		Graphics g;
		if(traceCount == 0) {
			g		= Graphics.FromImage(bmp);
			g.FillRectangle		(new System.Drawing.SolidBrush(Color.Gray), new Rectangle(0, 0, bmp.Width, bmp.Height));
			return bmp;
		}
		int x00	= x0;
		if(x00 <  0) {
			x00 = 0;
		}
		double dx		= (double)(traces[x00].MinBounds.X);
		double dy		= (double)(traces[x00].MinBounds.Y);
		double ax		= (double)(traces[x00].MaxBounds.X);
		double ay		= (double)(traces[x00].MaxBounds.Y);
		if(x0 < 0) {
			for(int x = 1; x < traceCount; x++) {
				if(dx > traces[x].MinBounds.X) {
					dx		= (double)(traces[x].MinBounds.X);
				}
				if(ax < traces[x].MaxBounds.X) {
					ax		= (double)(traces[x].MaxBounds.X);
				}
				if(dy > traces[x].MinBounds.Y) {
					dy		= (double)(traces[x].MinBounds.Y);
				}
				if(ay < traces[x].MaxBounds.Y) {
					ay		= (double)(traces[x].MaxBounds.Y);
				}
			}
		}
		// With src false the bitmap shrinks to the bounds' aspect ratio: rpt 400x400 and bounds
		// 4000 by 2000 give 0.1 pixels per unit and a height of 200. Either side is kept at least
		// 1.
		if(src == false) {
			double ww	= ax - dx;
			double hh	= ay - dy;
			double ux	= 0;
			if(ww > hh) {
				ux		= rpt.Width / ww;
				rpt.Height	= (int)(hh * ux);
			}
			else {
				ux		= rpt.Height / hh;
				rpt.Width	= (int)(ww * ux);
			}
			if(rpt.Width <= 0) {
				rpt.Width	= 1;
			}
			if(rpt.Height <= 0) {
				rpt.Height	= 1;
			}
		}
		// scaleByZoom is forced on for this draw and restored afterwards, so large fits skip
		// points.
		bool osx		= scaleByZoom;
		scaleByZoom				= true;
		aoi			= default(FrameEntry);
		aoi.FrameSize		= rpt;
		aoi.Center		= new PointD((dx + ax)/2, (dy + ay)/-2);
		double u0			= (double)(ax - dx) / rpt.Width;
		double u1			= (double)(ay - dy) / rpt.Height;


		if(u1 < u0) {
			u1			= u0;
		}
		// Takes the larger units per pixel so both axes fit, at least 0.5, and adds a 20% margin.
		// The 4000 by 2000 example gives 20 and a Scale of 24.
		if(u1 < 0.5) {
			u1			= 0.5;
		}
		aoi.Scale			= u1 * 1.2f;
		bmp				= RenderView(aoi, x0);
		scaleByZoom				= osx;
		return bmp;
	}


	/// <summary>
	/// Redraws the fitted overview only when overviewDirty, with segment colors off so each trace
	/// uses its TrackPen color, then marks the area of lastView and each trace's point at x0 on a
	/// copy.
	/// </summary>
	public Bitmap RenderOverlayView(Size rpt, bool aoi, bool focus, int x0)
	{
		colorsEnabled			= false;
		if(overviewDirty	== true) {
			overviewBitmap			= RenderFitBitmap(rpt, ref fullView, aoi, -1);
		}
		colorsEnabled			= true;
		overviewDirty			= false;
		if(traceCount	<= 0) {
			return overviewBitmap;
		}
		if(overviewBitmap		== null) {
			return null;
		}
		Bitmap img	= (Bitmap)overviewBitmap.Clone();
		// Top-left of the last view in model units, then mapped into overview pixels through
		// fullView.
		double dx	= lastView.Center.X - (double)(lastView.FrameSize.Width/2*lastView.Scale);
		double dy	= lastView.Center.Y - (double)(lastView.FrameSize.Height/2*lastView.Scale);
		double x	= (double)(fullView.FrameSize.Width/2) + ((dx - fullView.Center.X) / fullView.Scale);
		double y	= (double)(fullView.FrameSize.Height/2) + ((dy - fullView.Center.Y) / fullView.Scale);
		int w		= (int)((lastView.FrameSize.Width*lastView.Scale)/(fullView.Scale));
		int h		= (int)((lastView.FrameSize.Height*lastView.Scale)/(fullView.Scale));

		Bitmap xy		= (Bitmap)overviewBitmap.Clone();
		Graphics g		= Graphics.FromImage(xy);
		// A view less than 4 pixels wide or high in the overview is shown as a crosshair through
		// its center instead of a rectangle.
		if(w	< 4 || h < 4) {
			g.DrawLine(new System.Drawing.Pen(markerColor), 0, (float)y+h/2, img.Width, (float)y+h/2);
			g.DrawLine(new System.Drawing.Pen(markerColor), (float)x+w/2, 0, (float)x+w/2, img.Height);
		}
		else {
			g.DrawRectangle(new System.Drawing.Pen(Color.FromArgb(100, 100, 100, 100), 3), (int)x, (int)y, w, h);
		}
		// Goes from the last trace to the first so trace 0's 7x7 marker ends on top.
		for(int p = traceCount - 1; p >= 0 ; p--) {
			PointF ut	= traces[p].GetPoint(x0).ToPointF();
			ut.Y		= ut.Y * -1;
			Point pt = new Point(0, 0);
			pt.X		= (int)((ut.X-fullView.Center.X) / fullView.Scale + fullView.FrameSize.Width/2);
			pt.Y		= (int)((ut.Y-fullView.Center.Y) / fullView.Scale + fullView.FrameSize.Height/2);
			g.FillRectangle(new System.Drawing.SolidBrush(traces[p].TrackPen.Color), new Rectangle(pt.X-3, pt.Y-3, 7, 7));
		}
		return xy;
	}


	public void SetOverlayEnabled(bool s)
	{
		// Passing false switches segment colors to each trace's MarkerPen color.
		useMarkerColors		= !s;
	}


	/// <summary>
	/// Returns the first trace whose MarkerPen color equals s, or -1; Color equality also compares
	/// whether a color is named, so a named color does not match the same ARGB made with FromArgb.
	/// </summary>
	public int FindTraceByColor(Color s)
	{
		int rs	= -1;
		for(int t = 0; t < traces.Count; t++) {
			if(s == traces[t].MarkerPen.Color) {
				return t;
			}
		}
		return rs;
	}


	/// <summary>
	/// The highlight, disabled colors and marker mode are checked in that order before the G-force
	/// bands.
	/// </summary>
	private Color GetSegmentColor(int p, int x)
	{
		if(p == highlightTrace) {
			return Color.Black;
		}
		if(colorsEnabled == false) {
			return traces[p].TrackPen.Color;
		}
		if(useMarkerColors == true) {
			return traces[p].MarkerPen.Color;
		}
		// Example: G 0.7 picks LapPen, 0.2 TrackPen, -0.3 the light pen, -0.8 the medium pen and
		// -1.2 the dark pen.
		int	 pr			= x - traces[p].Offset;
		float val		= traces[p].GetGForce(pr);

		if(val			> thresholds[0]) {
			return traces[p].LapPen.Color;
		}
		if(val			> thresholds[1]) {
			return traces[p].TrackPen.Color;
		}
		if(val			> thresholds[2]) {
			return lightPen.Color;
		}
		if(val			> thresholds[3]) {
			return mediumPen.Color;
		}
		return darkPen.Color;
	}


	/// <summary>
	/// Gathers per-trace speed, angle and G-force figures over the points inside the view
	/// rectangle, for traces whose HasFinish is false, into channelStats, and counts them in
	/// hitCounts.
	/// </summary>
	public bool ComputeStats(FrameEntry aoi)
	{
		if(statsState == 1) {
			return false;
		}
		statsState				= 1;
		if(aoi.FrameSize.Width <= 0 || aoi.FrameSize.Height <= 0) {
			statsState		= 0;
			return false;
		}
		int ix;
		for(ix = 0; ix < traces.Count; ix++) {
			channelStats[ix]		= new ScheduleSlot();
		}

		double hw		= ((double)(aoi.FrameSize.Width) * aoi.Scale / 2f);
		double hh		= ((double)(aoi.FrameSize.Height) * aoi.Scale / 2f);
		PointD p0			= new PointD(aoi.Center.X - hw, aoi.Center.Y - hh);
		PointD p1			= new PointD(aoi.Center.X + hw, aoi.Center.Y + hh);
		Point b0		= CellOf(p0);
		Point b1		= CellOf(p1);
		Point pr;
		int mxx			= 0;
		int mxn			= 0;
		// Cells overlapping the view's edge also hold points outside it, so each point is tested
		// against this rectangle.
		RectangleF rc	= new RectangleF((float)(p0.X), (float)(p0.Y), (float)(hw)*2, (float)(hh)*2);
		hitCounts				= new int[8];
		for(int fx = b0.X; fx <= b1.X; fx++) {
			mxn			= b0.Y;
			mxx			= b1.Y;
			if(TryClampRange(fx, ref mxx, ref mxn) == true) {
				for(int fy = mxn; fy <= mxx; fy++) {
					Point xyc	= new Point(fx, fy);
					if(TryFindCellAt(xyc, out pr) == true) {
						for(int x = 0; x < traces.Count; x++) {
							if(traces[x].HasFinish == false) {
								for(int xyi = 0; xyi < columns[pr.X].Rows[pr.Y].Lanes[x].Points.Count; xyi++) {
									Point rp	= columns[pr.X].Rows[pr.Y].Lanes[x].Points[xyi];
									int q0		= rp.X;
									int q1		= columns[pr.X].Rows[pr.Y].Lanes[x].Points[xyi].Y;
									for(int qi = q0; qi <= q1; qi++) {
										PointF pp	= traces[x].Points[qi].ToPointF();
										pp.Y		= pp.Y * -1;
										if(rc.Contains(pp) == true) {
											hitCounts[x]++;
											float rr	= traces[x].GetSpeed(qi);
											if(rr	> channelStats[x].MaxSpeed) {
												channelStats[x].MaxSpeed	= rr;
											}
											// AverageSpeed holds the speed sum here and becomes
											// the average below. MaxAngle keeps the largest
											// positive angle, MinAngle the magnitude of the largest
											// negative one, MaxGForce the highest G and MinGForce
											// the lowest.
											channelStats[x].AverageSpeed			+= rr;
											int rg	= (int)traces[x].GetRawAngle(qi);
											if(rg	> 0) {
												if(rg > channelStats[x].MaxAngle) {
													channelStats[x].MaxAngle	= rg;
												}
											}
											else {
												rg	*= -1;
												if(rg > channelStats[x].MinAngle) {
													channelStats[x].MinAngle	= rg;
												}
											}
											float ra	= traces[x].GetGForce(qi);
											if(ra > channelStats[x].MaxGForce) {
												channelStats[x].MaxGForce	= ra;
											}
											if(ra < channelStats[x].MinGForce) {
												channelStats[x].MinGForce	= ra;
											}
										}
									}
								}
							}
						}
					}
				}
			}
		}
		// Traces with no point in view keep the plain sum, which is zero.
		for(ix = 0; ix < traces.Count; ix++) {
			if(hitCounts[ix] != 0) {
				channelStats[ix].AverageSpeed		/= hitCounts[ix];
			}
		}
		statsState						= 2;
		return true;
	}


	/// <summary>
	/// Like ComputeStats, but splits the figures by lap: each trace gets FinishCount plus one laps,
	/// and points are assigned with FindLapIndexOffset.
	/// </summary>
	public bool ComputeHistograms(FrameEntry aoi)
	{
		if(statsState == 1) {
			return false;
		}
		statsState				= 1;
		if(aoi.FrameSize.Width <= 0 || aoi.FrameSize.Height <= 0) {
			statsState		= 0;
			return false;
		}
		histograms				= new LapTimes[traceCount];

		for(int x = 0; x < traces.Count; x++) {
			histograms[x]	= new LapTimes();
			for(int xx = 0; xx < traces[x].FinishCount + 1; xx++) {
				histograms[x].Laps.Add(new RecordingSession());
			}
		}
		
		double hw		= ((double)(aoi.FrameSize.Width) * aoi.Scale / 2f);
		double hh		= ((double)(aoi.FrameSize.Height) * aoi.Scale / 2f);
		PointD p0			= new PointD(aoi.Center.X - hw, aoi.Center.Y - hh);
		PointD p1			= new PointD(aoi.Center.X + hw, aoi.Center.Y + hh);
		Point b0		= CellOf(p0);
		Point b1		= CellOf(p1);
		Point pr;
		int mxx			= 0;
		int mxn			= 0;
		// Classify tests X against MinLatitude and MaxLatitude, and Y with MinLongitude as the
		// upper limit and MaxLongitude as the lower one.
		GeoBounds box			= new GeoBounds(p1.X, p0.X, p0.Y, p1.Y);
		hitCounts				= new int[8];
		// Holds, per trace and lap, the indices of the points found inside the box, for the
		// distance pass below.
		List<List<List<int>>> bxy	= new List<List<List<int>>>(8);
		for (int g0 = 0; g0 < traces.Count; g0++) {
			bxy.Add(new List<List<int>>(0));
			for (int g2 = 0; g2 < traces[g0].FinishCount + 1; g2++) {
				bxy[g0].Add(new List<int>(0));
			}
		}
		for(int fx = b0.X; fx <= b1.X; fx++) {
			mxn			= b0.Y;
			mxx			= b1.Y;
			if(TryClampRange(fx, ref mxx, ref mxn) == true) {
				for(int fy = mxn; fy <= mxx; fy++) {
					Point xyc	= new Point(fx, fy);
					if(TryFindCellAt(xyc, out pr) == true) {
						for(int x = 0; x < traces.Count; x++) {
							if(traces[x].HasFinish == false) {
								for(int xyi = 0; xyi < columns[pr.X].Rows[pr.Y].Lanes[x].Points.Count; xyi++) {
									Point rp	= columns[pr.X].Rows[pr.Y].Lanes[x].Points[xyi];
									int q0		= rp.X;
									int q1		= columns[pr.X].Rows[pr.Y].Lanes[x].Points[xyi].Y;
									
									PointD pos		= traces[x].GetPointOffset(q0-1, 0);
									pos.Y		= pos.Y * -1;
									Classify(box, pos);
									int st		= 0;
									for(int qi = q0; qi <= q1; qi++) {
										pos		= traces[x].GetPointOffset(qi, 0);
										pos.Y	= pos.Y * -1;
										Location loc	= Classify(box, pos);
										pos		= traces[x].GetPointOffset(qi-1, 0);
										pos.Y	= pos.Y * -1;
										// Only Inside counts; points exactly on the box border are
										// Edge and left out.
										if(loc == Location.Inside) {
											st			= traces[x].FindLapIndexOffset(qi, 0);
											// Points whose lap index lies beyond the lap list are
											// skipped.
											if(st >= histograms[x].Laps.Count) {
												continue;
											}
											bxy[x][st].Add(qi);

											histograms[x].Laps[st].Status++;
											float rr	= traces[x].GetSpeedOffset(qi, 0);
											if(rr	> histograms[x].Laps[st].MaxSpeed) {
												histograms[x].Laps[st].MaxSpeed	= rr;
											}
											if(rr	< histograms[x].Laps[st].BestValue) {
												histograms[x].Laps[st].BestValue	= rr;
											}
											histograms[x].Laps[st].AverageSpeed	+= rr;
											int rg	= (int)traces[x].GetRawAngleOffset(qi, 0);
											if(rg	> 0) {
												if(rg > histograms[x].Laps[st].MaxAngle) {
													histograms[x].Laps[st].MaxAngle	= rg;
												}
											}
											else {
												rg	*= -1;
												if(rg > histograms[x].Laps[st].MinAngle) {
													histograms[x].Laps[st].MinAngle	= rg;
												}
											}
											float ra	= traces[x].GetGForceOffset(qi, 0);
											if(ra > histograms[x].Laps[st].MaxGForce) {
												histograms[x].Laps[st].MaxGForce	= ra;
											}
											if(ra < histograms[x].Laps[st].MinGForce) {
												histograms[x].Laps[st].MinGForce	= ra;
											}
										}
									}
								}
							}
						}
					}
				}
			}
		}
		double dst;
		int ms			= -1;
		// Indices are sorted first because runs from different cells arrive out of order.
		for (int i0 = 0; i0 < bxy.Count; i0++) {
			for (int i1 = 0; i1 < bxy[i0].Count; i1++) {
				dst				= 0;
				bxy[i0][i1].Sort();
				ms				= -1;
				int is0			= 0;
				int is1			= 0;
				if(bxy[i0][i1].Count > 0) {
					is0					= bxy[i0][i1][0]-1;
					is1					= bxy[i0][i1][bxy[i0][i1].Count - 1]+1;
				}
				PointD ef0				= traces[i0].GetPointOffset(is0, 0);
				ef0.Y				= ef0.Y * -1;
				PointD ef1				= traces[i0].GetPointOffset(is1, 0);
				ef1.Y				= ef1.Y * -1;
				// Adds the segment to the previous point for each index, and to the next point
				// only where a run of consecutive indices ends: indices 5, 6, 7 take 4 to 5, 5 to
				// 6, 6 to 7 and 7 to 8, each once.
				for (int i3 = 0; i3 < bxy[i0][i1].Count; i3++) {
					ms	= bxy[i0][i1][i3];
					dst		+= traces[i0].ComputeMarkerFraction(box, ms, ms - 1);
					PointD		fs	= traces[i0].GetPointOffset(ms, 0);
					fs.Y		= fs.Y * -1;
					if(i3	== bxy[i0][i1].Count-1) {
						dst	+= traces[i0].ComputeMarkerFraction(box, ms, ms + 1);
					}
					else {
						if(bxy[i0][i1][i3+1] != ms + 1) {
							dst	+= traces[i0].ComputeMarkerFraction(box, ms, ms + 1);
						}
					}
				}
				histograms[i0].Laps[i1].Distance	= (float)dst;
			}
		}
		for(int i4 = 0; i4 < traces.Count; i4++) {
			for(int i5 = 0; i5 < histograms[i4].Laps.Count; i5++) {
				if(histograms[i4].Laps[i5].Status != 0) {
					// Each counted point adds 100 ms, so 25 points give 2.5 seconds; laps with no
					// points keep their defaults.
					histograms[i4].Laps[i5].LapTime	= System.TimeSpan.FromMilliseconds(histograms[i4].Laps[i5].Status * 100);
					if(traces[i4].IsMetric == false) {
						histograms[i4].Laps[i5].Distance			*= 1.6093f;
					}
					// AverageSpeed holds the speed sum until here and becomes the average.
					histograms[i4].Laps[i5].AverageSpeed	/= histograms[i4].Laps[i5].Status;
				}
			}
		}
		statsState						= 2;
		return true;
	}


	/// <summary>
	/// Fits the traces into previewView at their aspect ratio; the result is returned whether null
	/// or not.
	/// </summary>
	public Bitmap RenderSnapshot(Size rpt, int x0)
	{
		Bitmap img	= RenderFitBitmap(rpt, ref previewView, false, x0);
		if(traceCount == 0) {
			return img;
		}
		if(img == null) {
			return null;
		}
		return img;
	}


	private PointD Subtract(PointD a, PointD b) // Vector Subtraction
	{
		return new PointD(a.X - b.X, a.Y - b.Y);
	}

	private double Cross(PointD a, PointD b) // Vector Cross Product | a*cross*b
	{
		double cross = 0;
		cross = a.X * b.Y - a.Y * b.X;
		return cross;
	}


	/// <summary>
	/// Sign of the cross product of a minus b and c minus b: a (1,0), b (0,0) and c (0,1) give 1,
	/// the reverse order -1, and collinear points 0.
	/// </summary>
	public int Orientation(PointD a, PointD b, PointD c) // Left/Right by the cross product
	{
		PointD p1	= Subtract(a, b);
		PointD p2	= Subtract(c, b);
		double ox= Cross(p1, p2);
		if (ox > 0) {
			return 1;
		}
		else
			if (ox == 0) {
			return 0;
		}
		return -1;
	}

	/// <summary>
	/// Outside is tested before Edge, so a point on the border is Edge only when it passes all four
	/// range checks.
	/// </summary>
	private Location Classify(GeoBounds bx, PointD pt)
	{
		if (pt.X	< bx.MinLatitude) {
			return Location.Outside;
		}
		if (pt.X	> bx.MaxLatitude) {
			return Location.Outside;
		}
		if (pt.Y	> bx.MinLongitude) {
			return Location.Outside;
		}
		if (pt.Y	< bx.MaxLongitude) {
			return Location.Outside;
		}
		if (pt.X	== bx.MinLatitude) {
			return Location.Edge;
		}
		if (pt.X	== bx.MaxLatitude) {
			return Location.Edge;
		}
		if (pt.Y	== bx.MinLongitude) {
			return Location.Edge;
		}
		if (pt.Y	== bx.MaxLongitude) {
			return Location.Edge;
		}
		return Location.Inside;
	}
}

/*
 * Hosts the Gantt control. It builds and docks the grid, splitter, date scaler, time item area and
 * row scroll bar, which all call back into it. RefreshAll invalidates every part only once until
 * Painted resets it. LayoutRows gives each visible row its top and height, and Turn swaps axes so
 * every part draws in one orientation in both modes. Row layout runs collision detection lazily,
 * placing overlapping bars in tracks that can make their row taller. Public events are raised
 * here, and a time item's start is moved out of blocked calendar time.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;
using MelriLia.GTP.NonLinearTime;

namespace MelriLia.GTP
{
	public enum MouseMoveKind
	{
		None,
		MovingTI,
		LeftResizeTI,
		RightResizeTI
	}

	public delegate void TimeItemEvent(Gantt aGantt, TimeItemEventArgs e);
	public delegate void CollisionDetectEvent(Gantt aGantt, CollisionDetectEventArgs e);

	public class TimeItemEventArgs : EventArgs
	{
		private TimeItem timeItem;
		/// <summary>
		/// Diff starts at zero and Allow at true, so a handler that does nothing lets the action go
		/// ahead unchanged.
		/// </summary>
		private TimeSpan diff = TimeSpan.Zero;
		private bool allow = true;
		private Rectangle rect;
		private Graphics g;
		private Region boundingRegion;
		private int _x;

		internal TimeItemEventArgs(TimeItem aItem)
		{
			timeItem = aItem;
		}
		public TimeItem TimeItem
		{
			get { return timeItem; }
		}
		/// <summary>
		/// The time offset of a move or resize.
		/// </summary>
		public TimeSpan Diff
		{
			get { return diff; }
			set { diff = value; }
		}
		public bool Allow
		{
			get { return allow; }
			set { allow = value; }
		}
		public Rectangle Rect
		{
			get { return rect; }
			set { rect = value; }
		}
		public Graphics G
		{
			get { return g; }
			set { g = value; }
		}
		/// <summary>
		/// The hit area of the item; null: its rectangle.
		/// </summary>
		public Region BoundingRegion
		{
			get { return boundingRegion; }
			set { boundingRegion = value; }
		}
		/// <summary>
		/// The pointer position along the time axis that the chart will use.
		/// </summary>
		public int x
		{
			get { return _x; }
			set { _x = value; }
		}
	}

	public class CollisionDetectEventArgs : EventArgs
	{
		private GanttRow ganttRow;

		internal CollisionDetectEventArgs(GanttRow aRow)
		{
			ganttRow = aRow;
		}
		public GanttRow GanttRow
		{
			get { return ganttRow; }
		}
	}

	/// <summary>
	/// The Gantt chart: a grid on the left, a divider, and on the right the date scaler over the
	/// time item area, with the row scroll bar that grid and chart both follow.
	/// </summary>
	[LicenseProvider(typeof(LicenseProvider))]
	public partial class Gantt : Control
	{
		internal enum CustomCellKind
		{
			Height,
			Draw,
			EditStartByMouse,
			EditStartByKey,
			EndEdit
		}

		private License license;
		private Grid grid;
		private Splitter splitter = new Splitter();
		private DateScaler dateScaler;
		private TimeItemArea timeItemArea;
		private Calendars calendars;
		private TimeItemLayouts timeItemLayouts = new TimeItemLayouts();
		private TimeItemTextLayouts timeItemTextLayouts = new TimeItemTextLayouts();
		private TimeItemLinks timeItemLinks = new TimeItemLinks();
		private bool autoScrollGridEnable;
		private bool autoScrollTimeEnable;
		private bool collisionDetectionSyncron;
		private bool turnOffAllCollisionDetect;
		private bool drawPyjamas;
		private Color pyjamasColor = SystemColors.ControlLightLight;
		private Color pyjamasGradientColor = SystemColors.ControlLight;
		private TimeItem focusedTimeItem;
		private ImageList imageList;
		private int resizeAreaSize = 3;
		private bool scheduleMode;
		private bool timeMoveMarkerDate = true;
		private bool timeMoveMarkerRow = true;
		private bool todayLine = true;
		private Color todayLineColor = Color.Black;
		private bool verticalDayStripes;
		/// <summary>
		/// Seven flags indexed by DayOfWeek, Sunday first; Sunday and Saturday are shaded by
		/// default.
		/// </summary>
		private bool[] verticalDayStripes_Days = new bool[] { true, false, false, false, false, false, true };
		private Color verticalDayStripesColor = Color.LightGray;
		private TimeResolution verticalDayStripesHighestResolution = TimeResolution.Days;
		private TimeResolution verticalDayStripesLowestResolution = TimeResolution.Days;
		private bool verticalLines = true;
		private Color verticalLinesColor = Color.Black;
		/// <summary>
		/// Set by RefreshAll and cleared by Painted, so repeated changes invalidate only once per
		/// paint.
		/// </summary>
		private bool refreshPending;

		public event CustomCellEventHandler OnGridCustomCellHeight;
		public event CustomCellEventHandler OnGridCustomCellDraw;
		public event CustomCellEventHandler OnGridCustomCellEditStartByMouse;
		public event CustomCellEventHandler OnGridCustomCellEditStartByKey;
		public event CustomCellEventHandler OnGridCustomCellEndEdit;
		public event MouseEventHandler OnGridMouseDown;
		public event TimeItemEvent OnTimeItem_Hoover;
		public event TimeItemEvent OnTimeItem_BeforeMove;
		public event TimeItemEvent OnTimeItem_Move;
		public event TimeItemEvent OnTimeItem_ChangeRow;
		public event TimeItemEvent OnTimeItem_SelectionChanged;
		public event TimeItemEvent OnTimeItem_UserDraw;
		public event TimeItemEvent OnTimeItem_UserDrawBounds;
		public event TimeItemEvent OnTimeItem_StartMovedIntoBlockedTime;
		public event EventHandler OnTimeItemAreaDoubleClick;
		public event CollisionDetectEvent OnCollisionDetect;

		public Gantt()
		{
			// The licence is checked before any part is built, and is released in Dispose.
			license = LicenseManager.Validate(typeof(Gantt), this);
			// Calendars, grid, scaler and area are each built with this Gantt, which they call
			// back into.
			calendars = new Calendars(this);
			grid = new Grid(this);
			dateScaler = new DateScaler(this);
			timeItemArea = new TimeItemArea(this);

			// Two layouts are always present: Default, and WorkTimeAware in green-yellow.
			TimeItemLayout l = new TimeItemLayout();
			l.Name = "Default";
			l.gantt = this;
			timeItemLayouts.Add(l);
			l = new TimeItemLayout();
			l.Name = "WorkTimeAware";
			l.Color = Color.GreenYellow;
			l.gantt = this;
			timeItemLayouts.Add(l);

			SuspendLayout();
			grid.Dock = DockStyle.Left;
			grid.Width = 100;
			splitter.Dock = DockStyle.Left;
			splitter.Width = 3;
			timeItemArea.Dock = DockStyle.Fill;
			dateScaler.Dock = DockStyle.Top;
			dateScaler.Height = 40;
			grid.ScrollbarNodes.Dock = DockStyle.Right;
			// Docking lays out controls from the last added to the first. The grid takes the left
			// edge, the splitter sits beside it, the scroll bar takes the right edge, the scaler
			// takes the top of what is left, and the Fill area gets the rest. The area must
			// therefore be added first.
			Controls.Add(timeItemArea);
			Controls.Add(dateScaler);
			Controls.Add(grid.ScrollbarNodes);
			Controls.Add(splitter);
			Controls.Add(grid);
			ResumeLayout(false);
			// Resizing the area changes how many rows fit, so the scroll bar's page is recomputed.
			timeItemArea.Resize += new EventHandler(Area_Resize);
		}
		public Gantt(IContainer container) : this()
		{
			container.Add(this);
		}
		protected override void Dispose(bool disposing)
		{
			if (disposing && license != null)
			{
				license.Dispose();
				license = null;
			}
			base.Dispose(disposing);
		}

		#region Properties
		[Browsable(false)]
		public Grid Grid
		{
			get { return grid; }
		}
		[Browsable(false)]
		public DateScaler DateScaler
		{
			get { return dateScaler; }
		}
		[Browsable(false)]
		public TimeItemArea TimeItemArea
		{
			get { return timeItemArea; }
		}
		/// <summary>
		/// The Grid itself, for the designer.
		/// </summary>
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		public Grid GridProperties
		{
			get { return grid; }
		}
		/// <summary>
		/// The DateScaler itself, for the designer.
		/// </summary>
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		public DateScaler DateScalerProperties
		{
			get { return dateScaler; }
		}
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		public Calendars Calendars
		{
			get { return calendars; }
		}
		[Browsable(false)]
		public TimeItemLayouts TimeItemLayouts
		{
			get { return timeItemLayouts; }
		}
		[Browsable(false)]
		public TimeItemTextLayouts TimeItemTextLayouts
		{
			get { return timeItemTextLayouts; }
		}
		[Browsable(false)]
		public TimeItemLinks TimeItemLinks
		{
			get { return timeItemLinks; }
		}
		[Browsable(false)]
		public MouseMoveKind MouseMoveKind
		{
			get { return timeItemArea.mouseMoveKind; }
		}
		public bool AutoScrollGridEnable
		{
			get { return autoScrollGridEnable; }
			set { autoScrollGridEnable = value; }
		}
		public bool AutoScrollTimeEnable
		{
			get { return autoScrollTimeEnable; }
			set { autoScrollTimeEnable = value; }
		}
		public bool CollisionDetectionSyncron
		{
			get { return collisionDetectionSyncron; }
			set { collisionDetectionSyncron = value; }
		}
		public bool TurnOffAllCollisionDetect
		{
			get { return turnOffAllCollisionDetect; }
			set { turnOffAllCollisionDetect = value; RefreshAll(); }
		}
		public ContextMenuStrip ContextMenuStripTimeItemArea
		{
			get { return timeItemArea.ContextMenuStrip; }
			set { timeItemArea.ContextMenuStrip = value; }
		}
		public int DateScalerHeight
		{
			// The scaler's thickness across the time axis, which is its width when it is docked
			// left in schedule mode.
			get { return scheduleMode ? dateScaler.Width : dateScaler.Height; }
			set
			{
				if (scheduleMode)
					dateScaler.Width = value;
				else
					dateScaler.Height = value;
				RefreshAll();
			}
		}
		public bool DrawPyjamas
		{
			get { return drawPyjamas; }
			set { drawPyjamas = value; RefreshAll(); }
		}
		public Color PyjamasColor
		{
			get { return pyjamasColor; }
			set { pyjamasColor = value; RefreshAll(); }
		}
		public Color PyjamasGradientColor
		{
			get { return pyjamasGradientColor; }
			set { pyjamasGradientColor = value; RefreshAll(); }
		}
		[Browsable(false)]
		public TimeItem FocusedTimeItem
		{
			get { return focusedTimeItem; }
			set { focusedTimeItem = value; RefreshAll(); }
		}
		public int GridWidth
		{
			get { return grid.Width; }
			set { grid.Width = value; }
		}
		public ImageList ImageList
		{
			get { return imageList; }
			set { imageList = value; }
		}
		/// <summary>
		/// Pixels at a bar's ends that resize it.
		/// </summary>
		public int ResizeAreaSize
		{
			get { return resizeAreaSize; }
			set { resizeAreaSize = value; }
		}
		/// <summary>
		/// The same data turned: time runs down the left, each row becomes a column.
		/// </summary>
		public bool ScheduleMode
		{
			get { return scheduleMode; }
			set
			{
				// Read before the mode flips, since the getter depends on the mode, then written
				// back to the scaler's other dimension.
				int h = DateScalerHeight;
				scheduleMode = value;
				grid.Visible = !value;
				splitter.Visible = !value;
				dateScaler.Dock = value ? DockStyle.Left : DockStyle.Top;
				DateScalerHeight = h;
				PerformLayout();
				StructureChanged();
			}
		}
		public bool TimeMoveMarkerDate
		{
			get { return timeMoveMarkerDate; }
			set { timeMoveMarkerDate = value; }
		}
		public bool TimeMoveMarkerRow
		{
			get { return timeMoveMarkerRow; }
			set { timeMoveMarkerRow = value; }
		}
		public bool TodayLine
		{
			get { return todayLine; }
			set { todayLine = value; RefreshAll(); }
		}
		public Color TodayLineColor
		{
			get { return todayLineColor; }
			set { todayLineColor = value; RefreshAll(); }
		}
		public bool VerticalDayStripes
		{
			get { return verticalDayStripes; }
			set { verticalDayStripes = value; RefreshAll(); }
		}
		/// <summary>
		/// The days shaded by VerticalDayStripes, Sunday first.
		/// </summary>
		public bool[] VerticalDayStripes_Days
		{
			get { return verticalDayStripes_Days; }
			set { verticalDayStripes_Days = value; RefreshAll(); }
		}
		public Color VerticalDayStripesColor
		{
			get { return verticalDayStripesColor; }
			set { verticalDayStripesColor = value; RefreshAll(); }
		}
		public TimeResolution VerticalDayStripesHighestResolution
		{
			get { return verticalDayStripesHighestResolution; }
			set { verticalDayStripesHighestResolution = value; RefreshAll(); }
		}
		public TimeResolution VerticalDayStripesLowestResolution
		{
			get { return verticalDayStripesLowestResolution; }
			set { verticalDayStripesLowestResolution = value; RefreshAll(); }
		}
		public bool VerticalLines
		{
			get { return verticalLines; }
			set { verticalLines = value; RefreshAll(); }
		}
		public Color VerticalLinesColor
		{
			get { return verticalLinesColor; }
			set { verticalLinesColor = value; RefreshAll(); }
		}
		#endregion

		/// <summary>
		/// Redraws grid, scaler and chart (once per paint, however many changes come before it).
		/// </summary>
		internal void RefreshAll()
		{
			// Returns early while an earlier call is waiting for its paint. Painted must be called
			// after drawing, or later calls do nothing.
			if (refreshPending)
				return;
			refreshPending = true;
			grid.Invalidate();
			dateScaler.Invalidate();
			timeItemArea.Invalidate();
			// In schedule mode the row headers are drawn on the Gantt itself, in the band that
			// DisplayRectangle keeps free.
			if (scheduleMode)
				Invalidate(new Rectangle(0, 0, Width, grid.PlainRowHeight));
		}
		internal void Painted()
		{
			refreshPending = false;
		}
		/// <summary>
		/// Nodes were added or removed, or the rows scrolled: the row scroll bar follows; a page is
		/// the rows shown whole, by their real heights.
		/// </summary>
		internal void StructureChanged()
		{
			int count = grid.GridStructure.Rows.Count;
			VScrollBar sb = grid.ScrollbarNodes;
			// A page is the number of whole rows that fit from the current scroll position, at
			// least one.
			int page = Math.Max(1, LayoutRows(sb.Value, RowsArea, true).Count);
			// widened first, so that changing LargeChange does not clamp the Value
			sb.Maximum = Math.Max(0, count - 1 + Math.Max(page, sb.LargeChange) - 1);
			sb.LargeChange = page;
			// A scroll bar's Value can reach only Maximum − LargeChange + 1, so this setting lets
			// the last row reach the top. Example: 10 rows and a page of 4 give Maximum 12 and a
			// last Value of 9.
			sb.Maximum = Math.Max(0, count - 1 + page - 1);
			// Removed rows can leave the Value past the last row, so it is pulled back.
			if (sb.Value > Math.Max(0, count - 1))
				sb.Value = Math.Max(0, count - 1);
			RefreshAll();
		}
		private void Area_Resize(object sender, EventArgs e)
		{
			StructureChanged();
		}
		internal void ScrollRows(int delta)
		{
			VScrollBar sb = grid.ScrollbarNodes;
			int count = grid.GridStructure.Rows.Count;
			// Clamped to the range from 0 to the last row index.
			sb.Value = Math.Max(0, Math.Min(Math.Max(0, count - 1), sb.Value + delta));
		}
		/// <summary>
		/// Scrolls to the node's row and, unless aTime is MinValue, pans the span to that time.
		/// </summary>
		internal void MakeSureVisible(GridNode aNode, DateTime aTime)
		{
			int row = grid.GridStructure.Rows.IndexOf(aNode);
			VScrollBar sb = grid.ScrollbarNodes;
			bool shown = false;
			// Only rows shown whole count as visible, so a row cut off at the bottom is scrolled
			// to the top.
			foreach (GanttRow r in LayoutRows(sb.Value, RowsArea, true))
			{
				if (r.GridNode == aNode)
					shown = true;
			}
			// IndexOf gives -1 for a node that is not a row, and then nothing scrolls.
			if (!shown && row >= 0)
				sb.Value = row;
			if (aTime != DateTime.MinValue && (aTime < dateScaler.StartTime || aTime >= dateScaler.StopTime))
			{
				// The variable holds a tenth of the span. The span keeps its length and aTime
				// lands one tenth in from the start; for example, a 30-day span puts the start 3
				// days before aTime. TimeSpanSet bypasses the bounds and
				// OnBeforeScaleOrSpanChange.
				TimeSpan half = new TimeSpan((dateScaler.StopTime - dateScaler.StartTime).Ticks / 10);
				dateScaler.TimeSpanSet(aTime - half, aTime - half + (dateScaler.StopTime - dateScaler.StartTime));
			}
		}

		/// <summary>
		/// Height of the rows area across the time axis.
		/// </summary>
		internal int RowsArea
		{
			get { return scheduleMode ? timeItemArea.Width : timeItemArea.Height; }
		}
		/// <summary>
		/// The rows shown from the scroll position, with their tops and heights set.
		/// </summary>
		internal ArrayList LayoutRows()
		{
			return LayoutRows(grid.ScrollbarNodes.Value, RowsArea, false);
		}
		internal ArrayList LayoutRows(int first, int avail, bool wholeOnly)
		{
			ArrayList ret = new ArrayList();
			ArrayList rows = grid.GridStructure.Rows;
			int top = 0;
			// Rows are added while their top is still inside the area, so the last one may be cut
			// off.
			for (int i = Math.Max(0, first); i < rows.Count && top < avail; i++)
			{
				// Each row's top and height are written into the GanttRow returned for its node,
				// for callers to read.
				GanttRow r = GanttRow.FromGridNode((GridNode)rows[i]);
				r.top = top;
				r.height = RowHeight(r);
				top += r.height;
				// With wholeOnly, a row that runs past the area is left out, but the first row
				// stays even when it is too tall. Example: an area of 50 and rows of 20 give tops
				// 0, 20 and 40. The third row ends at 60, so it is kept only without wholeOnly.
				if (wholeOnly && top > avail && ret.Count > 0)
					break;
				ret.Add(r);
			}
			return ret;
		}
		private int RowHeight(GanttRow r)
		{
			// Collisions are detected lazily, the first time a row is laid out after being marked
			// pending.
			if (r.collisionPending)
				DetectCollisions(r);
			int h = grid.RowHeight(r.GridNode);
			// With several tracks and IncreaseRowHeightOnCollision, the row is that many grid rows
			// tall.
			if (r.IncreaseRowHeightOnCollision && r.tracks > 1)
				h *= r.tracks;
			return h;
		}

		/// <summary>
		/// In schedule mode the rows' headers have a band of their own: scaler and chart start below it.
		/// </summary>
		public override Rectangle DisplayRectangle
		{
			get
			{
				Rectangle r = base.DisplayRectangle;
				if (scheduleMode)
				{
					// Docked parts are laid out inside this rectangle, so they start below the
					// header band.
					r.Y += grid.PlainRowHeight;
					r.Height -= grid.PlainRowHeight;
				}
				return r;
			}
		}
		/// <summary>
		/// In schedule mode time runs down and rows across: a rectangle of the Gantt view turned.
		/// </summary>
		internal Rectangle Turn(Rectangle r)
		{
			if (!scheduleMode)
				return r;
			// X and Y swap, and so do width and height; applying Turn twice gives the input back.
			// Example: (100, 5, 30, 10) becomes (5, 100, 10, 30).
			return new Rectangle(r.Y, r.X, r.Height, r.Width);
		}
		internal Point Turn(Point p)
		{
			if (!scheduleMode)
				return p;
			return new Point(p.Y, p.X);
		}

		/// <summary>
		/// Shades the calendar entries flagged for the scaler or the chart.
		/// </summary>
		internal void PaintCalendars(Graphics g, int length, int top, int height, bool inScaler)
		{
			for (int c = 0; c < calendars.Count; c++)
			{
				CalendarEntries entries = calendars[c].CalendarEntries;
				for (int i = 0; i < entries.Count; i++)
				{
					CalendarEntry ce = entries[i];
					// Each entry is drawn only where its flag for this place is set; top and
					// height lie across the axis.
					if (inScaler ? !ce.DrawInDateScaler : !ce.DrawInTimeItemArea)
						continue;
					ArrayList occ = ce.Occurrences(dateScaler.StartTime, dateScaler.StopTime);
					Brush b = ce.CreateBrush();
					for (int j = 0; j < occ.Count; j += 2)
					{
						// Occurrences are clipped to the drawn length. Each entry gets a fresh
						// brush, which is disposed after its occurrences are drawn.
						int x1 = Math.Max(0, dateScaler.TimeToPixel((DateTime)occ[j]));
						int x2 = Math.Min(length, dateScaler.TimeToPixel((DateTime)occ[j + 1]));
						if (x2 > x1)
							g.FillRectangle(b, Turn(new Rectangle(x1, top, x2 - x1, height)));
					}
					b.Dispose();
				}
			}
		}

		internal void RaiseGridCustomCell(CustomCellKind aKind, Grid aGrid, CustomCellEventArgs e)
		{
			CustomCellEventHandler h = null;
			// Any kind other than the first four raises OnGridCustomCellEndEdit. The sender is the
			// grid, not the Gantt.
			if (aKind == CustomCellKind.Height)
				h = OnGridCustomCellHeight;
			else if (aKind == CustomCellKind.Draw)
				h = OnGridCustomCellDraw;
			else if (aKind == CustomCellKind.EditStartByMouse)
				h = OnGridCustomCellEditStartByMouse;
			else if (aKind == CustomCellKind.EditStartByKey)
				h = OnGridCustomCellEditStartByKey;
			else
				h = OnGridCustomCellEndEdit;
			if (h != null)
				h(aGrid, e);
		}
		internal void RaiseGridMouseDown(Grid aGrid, MouseEventArgs e)
		{
			if (OnGridMouseDown != null)
				OnGridMouseDown(aGrid, e);
		}
		internal void RaiseTimeItemEvent(TimeItemEvent aEvent, TimeItemEventArgs e)
		{
			if (aEvent != null)
				aEvent(this, e);
		}
		/// <summary>
		/// Events can be read as delegates only inside their declaring class, so these getters hand
		/// them to other parts to pass to RaiseTimeItemEvent.
		/// </summary>
		internal TimeItemEvent Hoover
		{
			get { return OnTimeItem_Hoover; }
		}
		internal TimeItemEvent BeforeMove
		{
			get { return OnTimeItem_BeforeMove; }
		}
		internal TimeItemEvent Moved
		{
			get { return OnTimeItem_Move; }
		}
		internal TimeItemEvent ChangeRow
		{
			get { return OnTimeItem_ChangeRow; }
		}
		internal TimeItemEvent SelectionChanged
		{
			get { return OnTimeItem_SelectionChanged; }
		}
		internal TimeItemEvent UserDraw
		{
			get { return OnTimeItem_UserDraw; }
		}
		internal TimeItemEvent UserDrawBounds
		{
			get { return OnTimeItem_UserDrawBounds; }
		}
		internal void RaiseAreaDoubleClick(EventArgs e)
		{
			if (OnTimeItemAreaDoubleClick != null)
				OnTimeItemAreaDoubleClick(timeItemArea, e);
		}

		/// <summary>
		/// The topmost time item at a point of the TimeItemArea, or null.
		/// </summary>
		public TimeItem TimeItemFromPoint(int x, int y)
		{
			// In schedule mode the point's axes are swapped to match the area's layout.
			return timeItemArea.ItemAt(Turn(new Point(x, y)));
		}
		public void EnterLinkCreateMode(bool aOn)
		{
			timeItemArea.linkMode = aOn;
		}
		/// <summary>
		/// While on, a drag across a row makes a time item with aLayout in layer aLayer.
		/// </summary>
		public void EnterTimeItemCreateMode(bool aOn, TimeItemLayout aLayout, int aLayer)
		{
			// Layout and layer are stored even when the mode is turned off.
			timeItemArea.createMode = aOn;
			timeItemArea.createLayout = aLayout;
			timeItemArea.createLayer = aLayer;
		}

		private class StartComparer : IComparer
		{
			public int Compare(object a, object b)
			{
				return ((TimeItem)a).Start.CompareTo(((TimeItem)b).Start);
			}
		}
		/// <summary>
		/// Overlapping bars of one layer collide: they are put in tracks, and OnCollisionDetect
		/// is raised for a row that has any.
		/// </summary>
		internal void DetectCollisions(GanttRow r)
		{
			// When detection is off, the row stays pending and keeps its last track count.
			if (!r.CollisionDetect || turnOffAllCollisionDetect)
				return;
			r.collisionPending = false;
			int tracks = 1;
			for (int l = 0; l < r.Layers.Count; l++)
			{
				Layer layer = r.Layers[l];
				TimeItem[] items = new TimeItem[layer.Count];
				for (int i = 0; i < items.Length; i++)
					items[i] = layer[i];
				// After sorting by start, each item takes the first track whose last stop is not
				// after its start, or opens a new track. Items that merely touch share a track.
				// Example: A 1–5, B 3–7, C 5–9. A takes track 0, B overlaps it and opens track 1,
				// and C fits after A on track 0, giving two tracks.
				Array.Sort(items, new StartComparer());
				ArrayList ends = new ArrayList();
				foreach (TimeItem ti in items)
				{
					int t = 0;
					while (t < ends.Count && (DateTime)ends[t] > ti.Start)
						t++;
					if (t == ends.Count)
						ends.Add(ti.Stop);
					else
						ends[t] = ti.Stop;
					ti.track = t;
				}
				// Layers are tracked separately, and the row needs as many tracks as its busiest
				// layer.
				tracks = Math.Max(tracks, ends.Count);
			}
			r.tracks = tracks;
			// Raised only for rows with overlaps, after every item's track has been set.
			if (tracks > 1 && OnCollisionDetect != null)
				OnCollisionDetect(this, new CollisionDetectEventArgs(r));
		}

		/// <summary>
		/// A start inside its layout's blocked time raises OnTimeItem_StartMovedIntoBlockedTime;
		/// refused, the start moves to the end of the blocked period.
		/// </summary>
		public void CheckIfStartInBlockedTime(TimeItem aItem)
		{
			TimeItemLayout l = aItem.TimeItemLayout;
			if (l == null || l.BlockedTimeCalendar == null)
				return;
			Calendar cal = l.BlockedTimeCalendar;
			DateTime until = cal.BlockedUntil(aItem.Start);
			if (until == DateTime.MinValue)
				return;
			TimeItemEventArgs e = new TimeItemEventArgs(aItem);
			// Allow starts true, so unless a handler sets it false the item is left as it is.
			if (OnTimeItem_StartMovedIntoBlockedTime != null)
				OnTimeItem_StartMovedIntoBlockedTime(this, e);
			if (e.Allow)
				return;
			// With BlockedTimeCalculatedStop the item keeps its unblocked working time; otherwise
			// it keeps its plain length.
			TimeSpan length = l.BlockedTimeCalculatedStop ? Unblocked(cal, aItem.Start, aItem.Stop) : aItem.Length;
			// The end of a blocked period may lie inside another entry, so the start keeps moving
			// until it is free, at most 100 times.
			for (int i = 0; i < 100 && until != DateTime.MinValue; i++)
			{
				aItem.Start = until;
				until = cal.BlockedUntil(until);
			}
			DateTime stop = aItem.Start + length;
			if (l.BlockedTimeCalculatedStop)
			{
				// The stop is pushed out by the unblocked time still missing until all of it is
				// there, in at most 100 rounds. Example: start 11:00, length 2 h, 12:00–13:00
				// blocked. A stop of 13:00 holds only 1 h, so it moves to 14:00, which holds 2 h.
				for (int i = 0; i < 100; i++)
				{
					TimeSpan missing = length - Unblocked(cal, aItem.Start, stop);
					if (missing <= TimeSpan.Zero)
						break;
					stop += missing;
				}
			}
			aItem.Stop = stop;
		}
		/// <summary>
		/// The time from from to to outside the calendar's entries; time that several entries
		/// cover counts once.
		/// </summary>
		private static TimeSpan Unblocked(Calendar cal, DateTime from, DateTime to)
		{
			ArrayList starts = new ArrayList();
			ArrayList stops = new ArrayList();
			for (int i = 0; i < cal.CalendarEntries.Count; i++)
			{
				ArrayList occ = cal.CalendarEntries[i].Occurrences(from, to);
				for (int j = 0; j < occ.Count; j += 2)
				{
					// Each occurrence is clipped to the range before merging.
					starts.Add((DateTime)occ[j] < from ? from : (DateTime)occ[j]);
					stops.Add((DateTime)occ[j + 1] > to ? to : (DateTime)occ[j + 1]);
				}
			}
			DateTime[] s = (DateTime[])starts.ToArray(typeof(DateTime));
			DateTime[] t = (DateTime[])stops.ToArray(typeof(DateTime));
			// Sorting the starts carries each stop along with its start.
			Array.Sort(s, t);
			TimeSpan ret = to - from;
			DateTime reached = from;
			for (int i = 0; i < s.Length; i++)
			{
				// reached marks the furthest stop subtracted so far, so time covered twice is
				// taken off only once. Example: 08:00–18:00 with 10–12 and 11–13 blocked. From 10
				// h, 2 h are taken off, then only 12–13 is new, leaving 7 h.
				DateTime a = s[i] > reached ? s[i] : reached;
				if (t[i] > a)
				{
					ret -= t[i] - a;
					reached = t[i];
				}
			}
			return ret;
		}
	}
}

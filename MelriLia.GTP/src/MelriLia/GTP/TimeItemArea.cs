/*
 * Draws the Gantt chart's item area and turns mouse input into selection, moves, resizes, links
 * and new bars. Everything is computed in unturned axes (x along time, y across rows) and passed
 * through gantt.Turn just before drawing; mouse points are turned as they arrive, so one code path
 * serves both orientations. Painting goes background first (pyjamas, day stripes, calendars, grid
 * lines), then bars layer by layer, then links between drawn bars, then the today line, and
 * finally any drag preview. A drag is a press, move and release cycle sharing pressed, pressPoint,
 * dragItem, dragDiff and the row fields: OnMouseDown picks the mode, OnMouseMove updates the
 * preview through the Hoover event, and OnMouseUp commits and resets.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Collections;
using System.Windows.Forms;
using MelriLia.GTP.NonLinearTime;

namespace MelriLia.GTP
{
	/// <summary>
	/// The chart under the date scaler: rows of time items over pyjamas, calendar entries and
	/// lines. Drawn and hit-tested in the Gantt view's axes (x time, y rows), turned in
	/// schedule mode.
	/// </summary>
	public class TimeItemArea : OffscreenDraw
	{
		private Gantt gantt;
		/// <summary>
		/// Chosen on a press over a bar, from where the press falls on it, and reset to None on
		/// release.
		/// </summary>
		internal MouseMoveKind mouseMoveKind = MouseMoveKind.None;
		/// <summary>
		/// Link mode is checked before create mode, and both replace normal selection on a press.
		/// </summary>
		internal bool linkMode;
		internal bool createMode;
		internal TimeItemLayout createLayout;
		/// <summary>
		/// On release, layers are added to the row until this index exists.
		/// </summary>
		internal int createLayer;
		private bool pressed;
		private Point pressPoint;
		private Point currentPoint;
		private TimeItem dragItem;
		/// <summary>
		/// Time under the press point; drag offsets are measured from it.
		/// </summary>
		private DateTime dragTime;
		/// <summary>
		/// Time offset of the current drag, applied to Start, Stop or both depending on
		/// mouseMoveKind.
		/// </summary>
		private TimeSpan dragDiff;
		private GanttRow dragRow;
		/// <summary>
		/// Last row the pointer was over during a move. It is kept when the pointer leaves all
		/// rows.
		/// </summary>
		private GanttRow targetRow;
		private ArrayList selectedItems = new ArrayList();
		/// <summary>
		/// Rebuilt on each PaintTo with the unturned rectangle of every bar drawn; links are drawn
		/// only between entries of this table.
		/// </summary>
		private Hashtable drawnRects = new Hashtable();

		internal TimeItemArea(Gantt aGantt)
		{
			gantt = aGantt;
		}

		internal override void Draw(Graphics g, Size aSize)
		{
			gantt.Painted();
			// Turning the size makes Width the extent along the time axis in either orientation.
			Rectangle r = gantt.Turn(new Rectangle(Point.Empty, aSize));
			PaintTo(g, r.Width, r.Height, gantt.LayoutRows());
			PaintDrag(g, r.Width);
		}

		/// <summary>
		/// Draws the rows given (tops relative to the area) length long along the time axis.
		/// </summary>
		internal void PaintTo(Graphics g, int length, int breadth, ArrayList rows)
		{
			DateScaler ds = gantt.DateScaler;
			if (gantt.DrawPyjamas)
			{
				foreach (GanttRow r in rows)
				{
					// Only odd-numbered rows are shaded, so rows alternate.
					if (r.GridNode.row % 2 == 1)
					{
						Rectangle rr = gantt.Turn(new Rectangle(0, r.top, length, r.height));
						// The gradient runs across the row: vertical for horizontal rows,
						// horizontal when schedule mode turns them.
						using (LinearGradientBrush b = new LinearGradientBrush(rr, gantt.PyjamasColor, gantt.PyjamasGradientColor, gantt.ScheduleMode ? LinearGradientMode.Horizontal : LinearGradientMode.Vertical))
							g.FillRectangle(b, rr);
					}
				}
			}
			TimeResolution res = ds.Resolution;
			TimeResolution lo = gantt.VerticalDayStripesHighestResolution;
			TimeResolution hi = gantt.VerticalDayStripesLowestResolution;
			// The two bounds are ordered first, so either can be the larger one. Stripes show only
			// while the scaler's resolution lies between them, inclusive.
			if (gantt.VerticalDayStripes && res >= (lo < hi ? lo : hi) && res <= (lo < hi ? hi : lo))
			{
				using (SolidBrush b = new SolidBrush(gantt.VerticalDayStripesColor))
				{
					foreach (DateTime d in ds.Markers(TimeResolution.Days))
					{
						// Indexed by DayOfWeek, from Sunday at 0 to Saturday at 6.
						if (gantt.VerticalDayStripes_Days[(int)d.DayOfWeek])
						{
							int x = ds.TimeToPixel(d);
							// The stripe runs from the day's pixel to the next day's pixel, across
							// the whole breadth.
							g.FillRectangle(b, gantt.Turn(new Rectangle(x, 0, ds.TimeToPixel(d.AddDays(1)) - x, breadth)));
						}
					}
				}
			}
			gantt.PaintCalendars(g, length, 0, breadth, false);
			if (gantt.VerticalLines)
			{
				using (Pen p = new Pen(gantt.VerticalLinesColor))
				{
					p.DashStyle = DashStyle.Dot;
					foreach (DateTime t in ds.Markers(res))
					{
						int x = ds.TimeToPixel(t);
						g.DrawLine(p, gantt.Turn(new Point(x, 0)), gantt.Turn(new Point(x, breadth)));
					}
				}
			}
			// A fresh table on every paint, so links never use rectangles from an earlier scroll
			// position.
			drawnRects = new Hashtable();
			foreach (GanttRow r in rows)
			{
				// Layers are drawn in index order, so later layers cover earlier ones.
				for (int l = Math.Max(0, r.DrawLayerStart); l < r.Layers.Count; l++)
				{
					Layer layer = r.Layers[l];
					for (int i = 0; i < layer.Count; i++)
					{
						TimeItem ti = layer[i];
						// Bars wholly outside the scaler's span are skipped and left out of
						// drawnRects. A bar ending exactly at StartTime counts as outside.
						if (ti.Stop <= ds.StartTime || ti.Start >= ds.StopTime)
							continue;
						Rectangle rect = ItemRect(r, ti);
						DrawItem(g, ti, rect);
						drawnRects[ti] = rect;
					}
				}
			}
			foreach (TimeItemLink link in gantt.TimeItemLinks.All)
			{
				// A link whose start or target bar was not drawn, because it is off screen or in a
				// hidden layer, is not drawn either.
				if (drawnRects.Contains(link.Start) && drawnRects.Contains(link.Target))
					DrawLink(g, link, (Rectangle)drawnRects[link.Start], (Rectangle)drawnRects[link.Target]);
			}
			if (gantt.TodayLine)
			{
				// Uses the clock at paint time, so the line moves only when the area repaints.
				int x = ds.TimeToPixel(DateTime.Now);
				using (Pen p = new Pen(gantt.TodayLineColor, 2))
					g.DrawLine(p, gantt.Turn(new Point(x, 0)), gantt.Turn(new Point(x, breadth)));
			}
		}

		/// <summary>
		/// A time item's rectangle in its row, in the Gantt view's axes.
		/// </summary>
		internal Rectangle ItemRect(GanttRow r, TimeItem ti)
		{
			DateScaler ds = gantt.DateScaler;
			int x1 = ds.TimeToPixel(ti.Start);
			int x2 = ds.TimeToPixel(ti.Stop);
			int top = r.top;
			int h = r.height;
			// With several tracks the row is split into equal bands. For example, height 30 and 3
			// tracks give bands of 10, and track 2 starts at top + 20. A track index not below
			// tracks keeps the full row.
			if (r.IncreaseRowHeightOnCollision && r.tracks > 1 && ti.track < r.tracks)
			{
				h = r.height / r.tracks;
				top += ti.track * h;
			}
			int ti1 = ti.TimeItemLayout == null ? 3 : ti.TimeItemLayout.TopInset;
			int bi = ti.TimeItemLayout == null ? 3 : ti.TimeItemLayout.BottomInset;
			// Width and height are at least 1, so zero-length or thin bars still cover a pixel.
			// For example, row height 20 with insets 3 and 3 gives a bar 14 high.
			return new Rectangle(x1, top + ti1, Math.Max(1, x2 - x1), Math.Max(1, h - ti1 - bi));
		}

		private void DrawItem(Graphics g, TimeItem ti, Rectangle rect)
		{
			Rectangle sr = gantt.Turn(rect);
			Color c = ti.TimeItemLayout == null ? Color.SteelBlue : ti.TimeItemLayout.Color;
			using (SolidBrush b = new SolidBrush(c))
				g.FillRectangle(b, sr);
			// Selected bars get a 2-pixel black frame. Others get a dim gray frame with the fill's
			// alpha, so transparent layouts also get a transparent frame.
			using (Pen p = ti.Selected ? new Pen(Color.Black, 2) : new Pen(Color.FromArgb(c.A, Color.DimGray)))
				g.DrawRectangle(p, sr);
			if (ti.HasTexts)
			{
				for (int i = 0; i < ti.TimeItemTexts.Count; i++)
				{
					TimeItemText t = ti.TimeItemTexts[i];
					TimeItemTextLayout tl = t.TimeItemTextLayout;
					// Lookup order is the text's own layout, then the Gantt's layout by name, then
					// a new default layout.
					if (tl == null)
						tl = gantt.TimeItemTextLayouts[t.TimeItemTextLayoutName];
					if (tl == null)
						tl = new TimeItemTextLayout();
					Rectangle tr = rect;
					// Outside text starts 2 pixels after the bar's end in a box 200 pixels long,
					// and is always near-aligned there.
					if (tl.OutsideText)
						tr = new Rectangle(rect.Right + 2, rect.Y, 200, rect.Height);
					StringFormat sf = new StringFormat();
					sf.Alignment = tl.OutsideText ? StringAlignment.Near : tl.HorzAlign;
					sf.LineAlignment = tl.VertAlign;
					using (SolidBrush b = new SolidBrush(tl.Color))
						g.DrawString(t.Text, gantt.Font, b, gantt.Turn(tr), sf);
					sf.Dispose();
				}
			}
			// UserDraw runs after the built-in drawing, so handlers paint over the bar; they
			// receive the turned rectangle.
			if (gantt.UserDraw != null)
			{
				TimeItemEventArgs e = new TimeItemEventArgs(ti);
				e.G = g;
				e.Rect = sr;
				gantt.RaiseTimeItemEvent(gantt.UserDraw, e);
			}
		}

		private void DrawLink(Graphics g, TimeItemLink link, Rectangle from, Rectangle to)
		{
			Point p1 = new Point(from.Right, from.Y + from.Height / 2);
			Point p2 = new Point(to.Left, to.Y + to.Height / 2);
			Point[] pts;
			if (link.drawStyle == TimeItemLinkDrawStyle.Rectangle)
			{
				// For example, from (100,20) to (300,50) the points are (100,20), (106,20),
				// (106,50) and (300,50).
				int xm = p1.X + 6;
				pts = new Point[] { p1, new Point(xm, p1.Y), new Point(xm, p2.Y), p2 };
			}
			else
				pts = new Point[] { p1, p2 };
			// Points are turned one by one after the shape is built in unturned axes.
			for (int i = 0; i < pts.Length; i++)
				pts[i] = gantt.Turn(pts[i]);
			using (Pen p = new Pen(Color.Black))
			{
				p.CustomEndCap = new AdjustableArrowCap(4, 4);
				g.DrawLines(p, pts);
			}
		}

		/// <summary>
		/// What a drag in progress shows: the bar's new place, its date and target row, a link or
		/// a new bar being drawn.
		/// </summary>
		private void PaintDrag(Graphics g, int length)
		{
			if (!pressed)
				return;
			using (Pen p = new Pen(Color.Black))
			{
				p.DashStyle = DashStyle.Dash;
				// Link mode shows a dashed line from the press point to the pointer.
				if (linkMode && dragItem != null)
					g.DrawLine(p, gantt.Turn(pressPoint), gantt.Turn(currentPoint));
				else if (createMode && dragRow != null)
				{
					// A new bar is previewed between the press and pointer x, inset 2 pixels from
					// the row's edges.
					int x1 = Math.Min(pressPoint.X, currentPoint.X);
					g.DrawRectangle(p, gantt.Turn(new Rectangle(x1, dragRow.top + 2, Math.Abs(currentPoint.X - pressPoint.X), dragRow.height - 4)));
				}
				else if (dragItem != null && mouseMoveKind != MouseMoveKind.None && dragItem.GanttRow != null)
				{
					DateTime s = dragItem.Start;
					DateTime t = dragItem.Stop;
					// A left resize shifts only the start, a right resize only the stop, and a
					// move shifts both.
					if (mouseMoveKind != MouseMoveKind.RightResizeTI)
						s += dragDiff;
					if (mouseMoveKind != MouseMoveKind.LeftResizeTI)
						t += dragDiff;
					// Only moves preview in another row; resizes stay in the item's own row.
					GanttRow row = targetRow != null && mouseMoveKind == MouseMoveKind.MovingTI ? targetRow : dragItem.GanttRow;
					Rectangle r = ItemRect(row, dragItem);
					int x1 = gantt.DateScaler.TimeToPixel(s);
					// Only the row band from ItemRect is kept; x comes from the shifted times.
					r = new Rectangle(x1, r.Y, Math.Max(1, gantt.DateScaler.TimeToPixel(t) - x1), r.Height);
					g.DrawRectangle(p, gantt.Turn(r));
					// A red frame marks the target row when a move would change rows.
					if (gantt.TimeMoveMarkerRow && row != dragItem.GanttRow)
					{
						using (Pen rp = new Pen(Color.Red, 2))
							g.DrawRectangle(rp, gantt.Turn(new Rectangle(0, row.top, length - 1, row.height - 1)));
					}
					if (gantt.TimeMoveMarkerDate)
					{
						// A right resize labels the new stop just after the bar. Other drags label
						// the new start, measured so the text ends 2 pixels before the bar.
						bool atStop = mouseMoveKind == MouseMoveKind.RightResizeTI;
						string text = (atStop ? t : s).ToString("g");
						SizeF sz = g.MeasureString(text, Font);
						Point at = atStop ? new Point(r.Right + 2, r.Y) : new Point(r.Left - (int)sz.Width - 2, r.Y);
						g.DrawString(text, Font, Brushes.Black, gantt.Turn(at));
					}
				}
			}
		}

		/// <summary>
		/// The shown row at y (Gantt view's axes), or null.
		/// </summary>
		internal GanttRow RowAt(int y)
		{
			// Runs the Gantt's row layout on every call and returns the first row whose band holds
			// y. The band includes top and excludes top + height.
			foreach (GanttRow r in gantt.LayoutRows())
			{
				if (y >= r.top && y < r.top + r.height)
					return r;
			}
			return null;
		}
		/// <summary>
		/// The topmost time item at p (Gantt view's axes), or null.
		/// </summary>
		internal TimeItem ItemAt(Point p)
		{
			GanttRow r = RowAt(p.Y);
			if (r == null)
				return null;
			DateScaler ds = gantt.DateScaler;
			// Searches from the top layer down and from the last item first, the reverse of paint
			// order, so the bar drawn on top is found first.
			for (int l = r.Layers.Count - 1; l >= Math.Max(0, r.DrawLayerStart); l--)
			{
				Layer layer = r.Layers[l];
				for (int i = layer.Count - 1; i >= 0; i--)
				{
					TimeItem ti = layer[i];
					if (ti.Stop <= ds.StartTime || ti.Start >= ds.StopTime)
						continue;
					Rectangle rect = ItemRect(r, ti);
					// With a UserDrawBounds handler, a hit inside the rectangle can be narrowed by
					// a region in turned coordinates; no region means the rectangle counts. A miss
					// in the region goes on to the bars beneath.
					if (gantt.UserDrawBounds != null && rect.Contains(p))
					{
						TimeItemEventArgs e = new TimeItemEventArgs(ti);
						e.Rect = gantt.Turn(rect);
						gantt.RaiseTimeItemEvent(gantt.UserDrawBounds, e);
						if (e.BoundingRegion == null || e.BoundingRegion.IsVisible(gantt.Turn(p)))
							return ti;
					}
					else if (rect.Contains(p))
						return ti;
				}
			}
			return null;
		}

		/// <summary>
		/// Selects aItem (others deselected unless add) and raises OnTimeItem_SelectionChanged for
		/// each item whose Selected changed.
		/// </summary>
		private void Select(TimeItem aItem, bool add)
		{
			// Changes are collected and raised at the end, so handlers see the final selection.
			ArrayList changed = new ArrayList();
			if (!add)
			{
				foreach (TimeItem ti in selectedItems)
				{
					// A clicked item that is already selected stays selected and raises no change.
					if (ti != aItem && ti.Selected)
					{
						ti.Selected = false;
						changed.Add(ti);
					}
				}
				selectedItems.Clear();
			}
			if (aItem != null)
			{
				if (!aItem.Selected)
				{
					aItem.Selected = true;
					changed.Add(aItem);
				}
				if (!selectedItems.Contains(aItem))
					selectedItems.Add(aItem);
			}
			// Set even when aItem is null, so a click on empty space also clears the focus.
			gantt.FocusedTimeItem = aItem;
			foreach (TimeItem ti in changed)
				gantt.RaiseTimeItemEvent(gantt.SelectionChanged, new TimeItemEventArgs(ti));
		}

		protected override void OnMouseDown(MouseEventArgs e)
		{
			base.OnMouseDown(e);
			// Takes focus so the wheel and keys reach this area after a click.
			Focus();
			if (e.Button != MouseButtons.Left)
				return;
			// Mouse coordinates are turned into the unturned axes used everywhere else.
			Point p = gantt.Turn(new Point(e.X, e.Y));
			pressed = true;
			pressPoint = p;
			currentPoint = p;
			// Per-press state is reset before a mode is chosen.
			dragDiff = TimeSpan.Zero;
			targetRow = null;
			TimeItem ti = ItemAt(p);
			if (linkMode)
			{
				// The link source may be null; then the release adds no link.
				dragItem = ti;
				return;
			}
			if (createMode)
			{
				dragRow = RowAt(p.Y);
				return;
			}
			// Ctrl adds to the selection; otherwise the clicked item, or nothing, becomes the only
			// selection.
			Select(ti, (Control.ModifierKeys & Keys.Control) == Keys.Control);
			dragItem = ti;
			if (ti == null)
				return;
			// The left edge is tested first, so on a bar narrower than twice ResizeAreaSize the
			// left edge wins. With size 5 and a bar from x 100 to 200, a press at 103 resizes the
			// start, one at 197 resizes the stop, and one at 150 moves the bar.
			Rectangle r = ItemRect(ti.GanttRow, ti);
			if (p.X - r.Left < gantt.ResizeAreaSize)
				mouseMoveKind = MouseMoveKind.LeftResizeTI;
			else if (r.Right - p.X <= gantt.ResizeAreaSize)
				mouseMoveKind = MouseMoveKind.RightResizeTI;
			else
				mouseMoveKind = MouseMoveKind.MovingTI;
			dragTime = gantt.DateScaler.PixelToTime(p.X);
		}

		protected override void OnMouseMove(MouseEventArgs e)
		{
			base.OnMouseMove(e);
			Point p = gantt.Turn(new Point(e.X, e.Y));
			currentPoint = p;
			if (pressed && dragItem != null && mouseMoveKind != MouseMoveKind.None)
			{
				TimeItemEventArgs ev = new TimeItemEventArgs(dragItem);
				ev.x = p.X;
				// The handler receives the raw pointer offset and may change ev.x to snap the
				// position.
				ev.Diff = gantt.DateScaler.PixelToTime(p.X) - dragTime;
				gantt.RaiseTimeItemEvent(gantt.Hoover, ev);
				// Recomputed from ev.x, so a position set by the Hoover handler wins over the
				// pointer.
				dragDiff = gantt.DateScaler.PixelToTime(ev.x) - dragTime;
				if (mouseMoveKind == MouseMoveKind.MovingTI)
				{
					// The target row is updated only for moves, and only while the pointer is over
					// a row.
					GanttRow r = RowAt(p.Y);
					if (r != null)
						targetRow = r;
				}
				AutoScroll(p);
				Invalidate();
			}
			else if (pressed)
				Invalidate();
			else
			{
				TimeItem ti = ItemAt(p);
				Cursor c = Cursors.Default;
				if (ti != null)
				{
					Rectangle r = ItemRect(ti.GanttRow, ti);
					// The same edge rule as OnMouseDown. Schedule mode uses the vertical sizing
					// cursor because time runs vertically there.
					bool edge = p.X - r.Left < gantt.ResizeAreaSize || r.Right - p.X <= gantt.ResizeAreaSize;
					c = edge ? (gantt.ScheduleMode ? Cursors.SizeNS : Cursors.SizeWE) : Cursors.Hand;
					TimeItemEventArgs ev = new TimeItemEventArgs(ti);
					ev.x = p.X;
					// Hovering raises Hoover without a Diff.
					gantt.RaiseTimeItemEvent(gantt.Hoover, ev);
				}
				Cursor = c;
			}
		}

		/// <summary>
		/// A drag near an edge scrolls the rows or pans the time.
		/// </summary>
		private void AutoScroll(Point p)
		{
			// The turned size gives the area's extent in unturned axes.
			Rectangle r = gantt.Turn(new Rectangle(Point.Empty, Size));
			// An 8-pixel margin at each edge scrolls one row or pans 8 pixels per mouse move.
			// AutoScroll runs only from OnMouseMove, so holding the pointer still stops the
			// scrolling.
			if (gantt.AutoScrollGridEnable && p.Y < 8)
				gantt.ScrollRows(-1);
			else if (gantt.AutoScrollGridEnable && p.Y > r.Height - 8)
				gantt.ScrollRows(1);
			DateScaler ds = gantt.DateScaler;
			if (gantt.AutoScrollTimeEnable && (p.X < 8 || p.X > r.Width - 8))
				ds.PanPixels(ds.Effective(ds.StartTime), ds.Effective(ds.StopTime), p.X < 8 ? 8 : -8);
		}

		protected override void OnMouseUp(MouseEventArgs e)
		{
			base.OnMouseUp(e);
			// A release without a left-button press is ignored.
			if (!pressed)
				return;
			pressed = false;
			Point p = gantt.Turn(new Point(e.X, e.Y));
			if (linkMode && dragItem != null)
			{
				TimeItem target = ItemAt(p);
				// Releasing over empty space or over the source bar itself adds no link.
				if (target != null && target != dragItem)
					gantt.TimeItemLinks.Add(dragItem, target);
			}
			else if (createMode && dragRow != null && Math.Abs(p.X - pressPoint.X) > 2)
			{
				while (dragRow.Layers.Count <= createLayer)
					dragRow.Layers.AddLayer();
				TimeItem ti = dragRow.Layers[createLayer].AddNewTimeItem();
				// Start and Stop come from the smaller and larger x, so dragging leftward also
				// gives Start before Stop. Each assignment runs the row's collision path.
				ti.Start = gantt.DateScaler.PixelToTime(Math.Min(p.X, pressPoint.X));
				ti.Stop = gantt.DateScaler.PixelToTime(Math.Max(p.X, pressPoint.X));
				// createLayout replaces the default layout that AddNewTimeItem assigned.
				if (createLayout != null)
					ti.TimeItemLayout = createLayout;
			}
			else if (dragItem != null && mouseMoveKind != MouseMoveKind.None)
				FinishMove();
			// All drag state is reset whatever branch ran, and the refresh clears the preview.
			dragItem = null;
			dragRow = null;
			targetRow = null;
			mouseMoveKind = MouseMoveKind.None;
			gantt.RefreshAll();
		}

		/// <summary>
		/// Applies a move or resize: OnTimeItem_BeforeMove, the change, a row change with
		/// OnTimeItem_ChangeRow, the blocked-time check, then OnTimeItem_Move.
		/// </summary>
		private void FinishMove()
		{
			TimeItem ti = dragItem;
			GanttRow from = ti.GanttRow;
			// The row changes only for moves that reached another row.
			GanttRow to = mouseMoveKind == MouseMoveKind.MovingTI && targetRow != null ? targetRow : from;
			// A drag that changed neither time nor row raises no events.
			if (dragDiff == TimeSpan.Zero && to == from)
				return;
			TimeItemEventArgs ev = new TimeItemEventArgs(ti);
			ev.Diff = dragDiff;
			gantt.RaiseTimeItemEvent(gantt.BeforeMove, ev);
			// When a BeforeMove handler leaves Allow false, nothing changes and no further events
			// are raised.
			if (!ev.Allow)
				return;
			if (mouseMoveKind == MouseMoveKind.MovingTI)
			{
				ti.Start += dragDiff;
				ti.Stop += dragDiff;
			}
			else if (mouseMoveKind == MouseMoveKind.LeftResizeTI && ti.Start + dragDiff < ti.Stop)
				ti.Start += dragDiff;
			else if (mouseMoveKind == MouseMoveKind.RightResizeTI && ti.Stop + dragDiff > ti.Start)
				ti.Stop += dragDiff;
			if (to != from)
			{
				// The item keeps its layer index in the new row, and layers are added as needed.
				// Removing before adding keeps the item in one layer only, and both rows are
				// notified.
				int l = from.Layers.IndexOf(ti.layer);
				ti.layer.Remove(ti);
				while (to.Layers.Count <= l)
					to.Layers.AddLayer();
				to.Layers[l].Add(ti);
				TimeItemEventArgs cr = new TimeItemEventArgs(ti);
				cr.Diff = dragDiff;
				gantt.RaiseTimeItemEvent(gantt.ChangeRow, cr);
			}
			// Runs after the item is in its final row and times, and before Moved, so Moved
			// handlers see the outcome.
			gantt.CheckIfStartInBlockedTime(ti);
			TimeItemEventArgs mv = new TimeItemEventArgs(ti);
			mv.Diff = dragDiff;
			gantt.RaiseTimeItemEvent(gantt.Moved, mv);
		}

		protected override void OnDoubleClick(EventArgs e)
		{
			base.OnDoubleClick(e);
			gantt.RaiseAreaDoubleClick(e);
		}

		protected override void OnMouseWheel(MouseEventArgs e)
		{
			base.OnMouseWheel(e);
			// Three rows per wheel event whatever the Delta size. A positive Delta passes -3; zero
			// or negative passes 3.
			gantt.ScrollRows(e.Delta > 0 ? -3 : 3);
		}
	}
}

/*
 * Exercises the chart area of the demo window by calling its mouse handlers by name with synthetic
 * events; a press, moves and a release make up a drag. Pixel positions come from
 * DateScaler.TimeToPixel and the window's Middle and RowMiddle helpers. The tests check selection,
 * moves across rows, edge resizing, the text the form writes into its events box, link and create
 * modes, scrolling to a bar, a shape override and snapping of moves to the hour.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using MelriLia.GTP;
using Xunit;

namespace GanttTests
{
	/// <summary>
	/// The chart's interaction, driven through its own mouse handlers.
	/// </summary>
	public class ItemsTests
	{
		static void Mouse(Gantt g, string what, int x, int y, int clicks)
		{
			Ui.Call(g.TimeItemArea, what, new MouseEventArgs(MouseButtons.Left, clicks, x, y, 0));
		}
		static void Drag(Gantt g, Point from, Point to)
		{
			// A press, a move halfway, a move to the end and a release; the moves carry a click
			// count of 0, as plain moves do.
			Mouse(g, "OnMouseDown", from.X, from.Y, 1);
			Mouse(g, "OnMouseMove", (from.X + to.X) / 2, (from.Y + to.Y) / 2, 0);
			Mouse(g, "OnMouseMove", to.X, to.Y, 0);
			Mouse(g, "OnMouseUp", to.X, to.Y, 1);
		}
		static TimeItem Bar(Gantt g, int row)
		{
			// The first bar of a row's first layer.
			return GanttRow.FromGridNode(g.Grid.RootNodes[row]).Layers[0][0];
		}
		static Point Right(GanttWindow w, TimeItem ti)
		{
			// One pixel left of the bar's stop, on its right edge, where a press starts a resize.
			return new Point(w.Gantt.DateScaler.TimeToPixel(ti.Stop) - 1, w.Middle(ti).Y);
		}

		[Fact]
		public void ClickSelectsDragMovesAndChangesRowDoubleClickAddsText()
		{
			using (GanttWindow w = new GanttWindow())
			{
				Gantt g = w.Gantt;
				TimeItem a = Bar(g, 2);
				TimeItem b = Bar(g, 4);
				Point pa = w.Middle(a);
				Mouse(g, "OnMouseDown", pa.X, pa.Y, 1);
				Mouse(g, "OnMouseUp", pa.X, pa.Y, 1);
				Assert.True(a.Selected);
				Assert.Same(a, g.FocusedTimeItem);
				Assert.Same(a, ((PropertyGrid)w.Field("propertyGridTimeItem")).SelectedObject);
				// A drag that ends where it began selects b and unselects a without adding any
				// text, so it is not taken as a move.
				Drag(g, w.Middle(b), w.Middle(b));
				Assert.False(a.Selected);
				Assert.True(b.Selected);
				Assert.Equal(0, b.TimeItemTexts.Count);

				DateTime start = b.Start;
				Point pb = w.Middle(b);
				// Moving 30 pixels right and down onto row 6 changes the bar's row and moves its
				// start more than a day later.
				Drag(g, pb, new Point(pb.X + 30, w.RowMiddle(g.Grid.RootNodes[6])));
				Assert.Same(g.Grid.RootNodes[6], b.GanttRow.GridNode);
				Assert.True(b.Start > start.AddDays(1));
				Assert.Equal("I was Moved", b.TimeItemTexts[0].Text);

				// OnDoubleClick carries no position, so the cursor is placed over a first.
				Cursor.Position = g.TimeItemArea.PointToScreen(w.Middle(a));
				Application.DoEvents();
				Ui.Call(g.TimeItemArea, "OnDoubleClick", EventArgs.Empty);
				Assert.Equal("I was dbl-clicked", a.TimeItemTexts[0].Text);
			}
		}

		[Fact]
		public void EdgesResizeAndEventsAreWritten()
		{
			using (GanttWindow w = new GanttWindow())
			{
				Gantt g = w.Gantt;
				TextBox events = (TextBox)w.Field("textBoxEvents");
				TimeItem ti = Bar(g, 1);
				DateTime start = ti.Start;
				DateTime stop = ti.Stop;
				Point r = Right(w, ti);
				Mouse(g, "OnMouseDown", r.X, r.Y, 1);
				// The events box is written during the move, before the release.
				Mouse(g, "OnMouseMove", r.X + 20, r.Y, 0);
				Assert.Equal("Resizing a time item  east", events.Text);
				Mouse(g, "OnMouseUp", r.X + 20, r.Y, 1);
				Assert.Equal(start, ti.Start);
				Assert.True(ti.Stop > stop.AddDays(1));

				// One pixel inside the bar's start, on its left edge.
				Point l = new Point(g.DateScaler.TimeToPixel(ti.Start) + 1, r.Y);
				Mouse(g, "OnMouseDown", l.X, l.Y, 1);
				Mouse(g, "OnMouseMove", l.X - 20, l.Y, 0);
				Assert.Equal("Resizing a time item west", events.Text);
				Mouse(g, "OnMouseUp", l.X - 20, l.Y, 1);
				Assert.True(ti.Start < start);

				Point m = w.Middle(ti);
				Mouse(g, "OnMouseDown", m.X, m.Y, 1);
				Mouse(g, "OnMouseMove", m.X + 5, m.Y, 0);
				Assert.Equal("Moving a time item", events.Text);
				// Released where the press began; the following move with no button clears the
				// events box.
				Mouse(g, "OnMouseUp", m.X, m.Y, 1);
				Mouse(g, "OnMouseMove", m.X, m.Y, 0);
				Assert.Equal("", events.Text);
			}
		}

		[Fact]
		public void LinkAndTimeItemCreateModes()
		{
			using (GanttWindow w = new GanttWindow())
			{
				Gantt g = w.Gantt;
				((CheckBox)w.Field("checkBox1")).Checked = true;
				// Setting Checked and then calling the handler by name turns on link mode.
				w.Press("checkBox1_CheckedChanged");
				TimeItem a = Bar(g, 1);
				TimeItem b = Bar(g, 2);
				Drag(g, w.Middle(a), w.Middle(b));
				TimeItemLink link = (TimeItemLink)g.TimeItemLinks.GetLinksFromStart(a)[0];
				Assert.Same(b, link.Target);
				// The link is drawn in black 3 pixels right of a's stop.
				Assert.Equal(Color.Black.ToArgb(), GanttWindow.Shot(g.TimeItemArea).GetPixel(g.DateScaler.TimeToPixel(a.Stop) + 3, w.Middle(a).Y).ToArgb());
				((CheckBox)w.Field("checkBox1")).Checked = false;
				w.Press("checkBox1_CheckedChanged");

				((CheckBox)w.Field("checkBoxTimeItemCreate")).Checked = true;
				w.Press("checkBoxTimeItemCreate_CheckedChanged_1");
				int y = w.RowMiddle(g.Grid.RootNodes[5]);
				Drag(g, new Point(5, y), new Point(60, y));
				Layer l = GanttRow.FromGridNode(g.Grid.RootNodes[5]).Layers[0];
				TimeItem made = l[l.Count - 1];
				Assert.Same(g.TimeItemLayouts[0], made.TimeItemLayout);
				// The expected start is 5 pixels' worth of a 30-day span across the area's width.
				// At 600 pixels wide that is 5 * 30 / 600 = 0.25 of a day after StartTime, which
				// is the same date.
				Assert.Equal(g.DateScaler.StartTime.AddDays(5 * 30.0 / g.TimeItemArea.Width).Date, made.Start.Date);
			}
		}

		[Fact]
		public void MakeSureVisibleSizeOverrideAndQuantify()
		{
			using (GanttWindow w = new GanttWindow())
			{
				Gantt g = w.Gantt;
				TimeItem far = GanttRow.FromGridNode(g.Grid.RootNodes[7]).Layers[0][60];
				g.FocusedTimeItem = far;
				w.Press("buttonMakeSureVTimeItem_Click");
				// The button scrolls the time scale until the far bar's start lies inside it.
				Assert.True(far.Start >= g.DateScaler.StartTime && far.Start < g.DateScaler.StopTime);

				w.Press("buttonSetUpTestSizeOverride_Click");
				TimeItem ellipse = Bar(g, 0);
				g.DateScaler.TimeSpanSet(ellipse.Start.AddDays(-5), ellipse.Start.AddDays(25));
				Point c = w.Middle(ellipse);
				Rectangle r = g.Grid.RootNodes[0].GetCell(0).CellRect;
				int left = g.DateScaler.TimeToPixel(ellipse.Start);
				Assert.Same(ellipse, g.TimeItemFromPoint(c.X, c.Y));
				// With the span set to 30 days around the overridden bar, its centre is a hit but
				// a point two pixels past its start near the top of row 0 is not, so hit testing
				// follows the drawn shape; 30 pixels right of the centre is drawn white.
				Assert.Null(g.TimeItemFromPoint(left + 2, r.Y - g.DateScalerHeight + 4));
				Assert.Equal(Color.White.ToArgb(), GanttWindow.Shot(g.TimeItemArea).GetPixel(c.X + 30, c.Y).ToArgb());

				w.Press("buttonQuantifyMovement_Click");
				TimeItem q = Bar(g, 0);
				g.DateScaler.TimeSpanSet(q.Start.AddHours(-2), q.Start.AddHours(22));
				Point p = new Point(g.DateScaler.TimeToPixel(q.Start.AddHours(1)), w.Middle(q).Y);
				Drag(g, p, new Point(p.X + 37, p.Y));
				// Dragging 37 pixels across a 24-hour span leaves the start within one pixel's
				// worth of minutes of a whole hour. At 600 pixels wide that is 24 * 60 / 600 = 2.4
				// minutes.
				double off = Math.Abs((q.Start - g.DateScaler.SnapTime(q.Start, TimeSpan.FromHours(1))).TotalMinutes);
				Assert.InRange(off, 0, 24 * 60.0 / g.TimeItemArea.Width);
			}
		}
	}
}

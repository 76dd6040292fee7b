/*
 * Checks blocked time and collision detection, both through the demo window and on bare Gantt
 * controls that NewGantt builds with one row and a calendar of blocked entries. The blocked-time
 * test calls CheckIfStartInBlockedTime directly and traces where a start is pushed and where the
 * stop ends up. The collision test counts OnCollisionDetect events in a field while switching
 * detection off per row, off for all rows, and to synchronous mode.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using MelriLia.GTP;
using Xunit;

namespace GanttTests
{
	/// <summary>
	/// Blocked time and collision detection.
	/// </summary>
	public class RulesTests
	{
		[Fact]
		public void BarsKeepOutOfBlockedTimeAtStartUpAndOnMoves()
		{
			using (GanttWindow w = new GanttWindow())
			{
				Gantt g = w.Gantt;
				for (int r = 0; r < 10; r++)
				{
					Layer l = GanttRow.FromGridNode(g.Grid.RootNodes[r]).Layers[0];
					for (int i = 0; i < l.Count; i++)
						Assert.True(l[i].Start.DayOfWeek != DayOfWeek.Saturday && l[i].Start.DayOfWeek != DayOfWeek.Sunday, l[i].Start.ToString());
				}
				TimeItem ti = GanttRow.FromGridNode(g.Grid.RootNodes[1]).Layers[0][0];
				DateTime saturday = ti.Start.Date;
				while (saturday.DayOfWeek != DayOfWeek.Saturday)
					saturday = saturday.AddDays(1);
				Point m = w.Middle(ti);
				// The distance in pixels from the bar's start to noon on the next Saturday, used
				// as the drag offset.
				int dx = g.DateScaler.TimeToPixel(saturday.AddHours(12)) - g.DateScaler.TimeToPixel(ti.Start);
				Ui.Call(g.TimeItemArea, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, m.X, m.Y, 0));
				Ui.Call(g.TimeItemArea, "OnMouseMove", new MouseEventArgs(MouseButtons.Left, 0, m.X + dx, m.Y, 0));
				Ui.Call(g.TimeItemArea, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, m.X + dx, m.Y, 0));
				// Dropped at Saturday noon, the start is pushed to the end of the weekend,
				// midnight two days after the Saturday.
				Assert.Equal(saturday.AddDays(2), ti.Start);
			}
		}

		[Fact]
		public void ExpandRowOnCollision()
		{
			using (GanttWindow w = new GanttWindow())
			{
				Gantt g = w.Gantt;
				GanttRow row = GanttRow.FromGridNode(g.Grid.RootNodes[3]);
				g.FocusedTimeItem = row.Layers[0][0];
				((CheckBox)w.Field("checkBox2")).Checked = true;
				// Checking the box sets IncreaseRowHeightOnCollision on the focused bar's row.
				w.Press("checkBox2_CheckedChanged");
				Assert.True(row.IncreaseRowHeightOnCollision);
				TimeItem extra = row.Layers[0].AddNewTimeItem();
				extra.Start = row.Layers[0][0].Start.AddHours(5);
				extra.Stop = extra.Start.AddDays(1);
				// The overlap grows row 3 to 56 pixels, and the two bars are drawn one above the
				// other, sampled 14 pixels either side of extra's middle.
				Assert.Equal(56, g.Grid.RootNodes[3].GetCell(0).CellRect.Height);
				Bitmap b = GanttWindow.Shot(g.TimeItemArea);
				Point m = w.Middle(extra);
				Assert.Equal(Color.SteelBlue.ToArgb(), b.GetPixel(m.X, m.Y + 14).ToArgb());
				Assert.Equal(Color.GreenYellow.ToArgb(), b.GetPixel(m.X, m.Y - 14).ToArgb());
			}
		}

		static Gantt NewGantt(out Layer layer, out Calendar cal)
		{
			Gantt g = new Gantt();
			g.Grid.Columns.AddNew(CellType.Text);
			layer = GanttRow.FromGridNode(g.Grid.RootNodes.AddNode()).Layers[0];
			cal = new Calendar();
			g.Calendars.Add(cal);
			// Blocked time is taken from the calendar of the layout that new bars use.
			g.TimeItemLayouts[0].BlockedTimeCalendar = cal;
			return g;
		}
		static CalendarEntry Entry(DateTime start, int hours, TimeSpan frequency)
		{
			CalendarEntry e = new CalendarEntry();
			e.Start = start;
			e.Stop = start.AddHours(hours);
			// A Frequency of TimeSpan.Zero makes a one-off entry, while seven days repeats it
			// weekly.
			e.Frequency = frequency;
			return e;
		}
		static void Refuse(Gantt aGantt, TimeItemEventArgs e)
		{
			// Refusing makes the check move the start instead of accepting it in blocked time.
			e.Allow = false;
		}

		[Fact]
		public void BlockedTimeRepeatsAllowsAndKeepsLengthsCountingOverlapsOnce()
		{
			Layer layer;
			Calendar cal;
			using (Gantt g = NewGantt(out layer, out cal))
			{
				DateTime d = new DateTime(2026, 1, 5);
				// A weekly 24-hour block starting at d, and a one-off day at d + 2.
				cal.CalendarEntries.Add(Entry(d, 24, TimeSpan.FromDays(7)));
				cal.CalendarEntries.Add(Entry(d.AddDays(2), 24, TimeSpan.Zero));
				TimeItem ti = layer.AddNewTimeItem();
				ti.Start = d.AddDays(70).AddHours(6);
				ti.Stop = ti.Start.AddDays(3);
				g.CheckIfStartInBlockedTime(ti);
				// d + 70 is ten weeks on, inside the weekly block, yet with no handler the start
				// stays.
				Assert.Equal(d.AddDays(70).AddHours(6), ti.Start);

				g.OnTimeItem_StartMovedIntoBlockedTime += new TimeItemEvent(Refuse);
				g.CheckIfStartInBlockedTime(ti);
				// With Refuse attached, which stays for the rest of the test, the start moves to
				// the block's end at d + 71 and the 3-day length is kept.
				Assert.Equal(d.AddDays(71), ti.Start);
				Assert.Equal(TimeSpan.FromDays(3), ti.Length);

				ti.Start = d.AddDays(2).AddHours(1);
				ti.Stop = d.AddDays(9).AddHours(1);
				g.TimeItemLayouts[0].BlockedTimeCalculatedStop = true;
				g.CheckIfStartInBlockedTime(ti);
				// Worked example: d + 2 + 1h to d + 9 + 1h is 168 hours, with 23 blocked at d + 2
				// and 24 at d + 7, leaving 121 free. The start moves to d + 3 and the stop stays,
				// since d + 3 to d + 9 + 1h is 145 hours less the same 24, again 121.
				Assert.Equal(d.AddDays(3), ti.Start);
				Assert.Equal(d.AddDays(9).AddHours(1), ti.Stop);

				ti.Start = d.AddDays(9).AddHours(1);
				g.CheckIfStartInBlockedTime(ti);
				// d + 9 + 1h lies outside both blocks, so nothing moves.
				Assert.Equal(d.AddDays(9).AddHours(1), ti.Start);

				cal.CalendarEntries.Add(Entry(d.AddDays(13), 48, TimeSpan.Zero));
				ti.Start = d.AddDays(13).AddHours(1);
				ti.Stop = d.AddDays(18);
				g.CheckIfStartInBlockedTime(ti);
				// The new 48-hour block overlaps the weekly one at d + 14. Counting that overlap
				// once, 47 of the 119 hours from d + 13 + 1h to d + 18 are blocked, leaving 72; d
				// + 15 to d + 18 is 72 free hours, so the stop stays at d + 18.
				Assert.Equal(d.AddDays(15), ti.Start);
				Assert.Equal(d.AddDays(18), ti.Stop);
			}
		}

		/// <summary>
		/// xUnit runs each test on its own instance, so the count starts at 0.
		/// </summary>
		int collisions;
		void Count(Gantt aGantt, CollisionDetectEventArgs e)
		{
			collisions++;
		}

		[Fact]
		public void CollisionDetectionOffPerRowForAllDeferredAndAtOnce()
		{
			Layer layer;
			Calendar cal;
			using (Gantt g = NewGantt(out layer, out cal))
			{
				g.Size = new Size(600, 300);
				g.OnCollisionDetect += new CollisionDetectEvent(Count);
				GanttRow row = GanttRow.FromGridNode(g.Grid.RootNodes[0]);
				DateTime d = new DateTime(2026, 3, 2);
				TimeItem a = layer.AddNewTimeItem();
				a.Start = d;
				a.Stop = d.AddDays(2);
				TimeItem b = layer.AddNewTimeItem();
				b.Start = d.AddDays(1);
				b.Stop = d.AddDays(3);
				// Setting overlapping times raises no event at once, because detection is
				// deferred.
				Assert.Equal(0, collisions);
				Rectangle r = g.Grid.RootNodes[0].GetCell(0).CellRect;
				// Reading a CellRect runs the pending detection, giving one event.
				Assert.Equal(1, collisions);

				row.CollisionDetect = false;
				b.Start = d.AddHours(30);
				r = g.Grid.RootNodes[0].GetCell(0).CellRect;
				row.CollisionDetect = true;
				g.TurnOffAllCollisionDetect = true;
				r = g.Grid.RootNodes[0].GetCell(0).CellRect;
				// With the row's own switch off, and then with the global switch on, changes raise
				// no event.
				Assert.Equal(1, collisions);

				g.TurnOffAllCollisionDetect = false;
				g.CollisionDetectionSyncron = true;
				b.Stop = d.AddDays(4);
				// In synchronous mode, the change raises its event at once.
				Assert.Equal(2, collisions);
				b.Start = d.AddDays(5);
				b.Stop = d.AddDays(6);
				// Moving b clear of a raises no event.
				Assert.Equal(2, collisions);
			}
		}
	}
}

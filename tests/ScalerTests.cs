/*
 * Drives the DateScaler of a fresh GanttWindow through synthetic mouse events, bound changes and
 * hour hiding, then checks StartTime, StopTime and TimeToPixel against the expected scale. Each
 * test builds and disposes its own window, so no view state carries from one test to the next.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using MelriLia.GTP;
using MelriLia.GTP.NonLinearTime;
using Xunit;

namespace GanttTests
{
	/// <summary>
	/// The date scaler: pans, zoom, bounds, hidden hours and the day stripes.
	/// </summary>
	public class ScalerTests
	{
		/// <summary>
		/// Always sends the left button with a click count of 1; the delta only matters for the
		/// wheel handler.
		/// </summary>
		static void Mouse(DateScaler ds, string what, int x, int y, int delta)
		{
			Ui.Call(ds, what, new MouseEventArgs(MouseButtons.Left, 1, x, y, delta));
		}

		[Fact]
		public void PanButtonsDraggingAndWheel()
		{
			using (GanttWindow w = new GanttWindow())
			{
				DateScaler ds = w.Gantt.DateScaler;
				DateTime start = ds.StartTime;
				TimeSpan span = ds.StopTime - ds.StartTime;
				// A press 5 pixels inside the right edge pans one day later, and two presses near
				// the left edge pan two days back, so the net shift is one day.
				Mouse(ds, "OnMouseDown", ds.Width - 5, 5, 0);
				Assert.Equal(start.AddDays(1), ds.StartTime);
				Mouse(ds, "OnMouseDown", 5, 5, 0);
				Mouse(ds, "OnMouseDown", 5, 5, 0);
				Assert.Equal(start.AddDays(-1), ds.StartTime);
				// Edge panning moves both ends, so the visible span keeps its length.
				Assert.Equal(span, ds.StopTime - ds.StartTime);

				start = ds.StartTime;
				Mouse(ds, "OnMouseDown", 300, 30, 0);
				Mouse(ds, "OnMouseMove", 200, 30, 0);
				Mouse(ds, "OnMouseUp", 200, 30, 0);
				// Dragging 100 pixels left moves the start later by 100/Width of the span; only
				// dates are compared because pixel rounding blurs the time of day.
				Assert.Equal(start.AddTicks((long)(span.Ticks * 100.0 / ds.Width)).Date, ds.StartTime.Date);

				// A positive wheel delta at the centre zooms in, which shortens the span.
				Mouse(ds, "OnMouseWheel", ds.Width / 2, 30, 120);
				TimeSpan zoomed = ds.StopTime - ds.StartTime;
				Assert.True(zoomed < span);
				int width = ds.Width;
				// Widening the control changes pixels per tick but keeps the time span.
				w.Gantt.Width += 100;
				Assert.NotEqual(width, ds.Width);
				Assert.Equal(zoomed, ds.StopTime - ds.StartTime);
			}
		}

		[Fact]
		public void BiggerJumpAndAPanClampedAtTheBound()
		{
			using (GanttWindow w = new GanttWindow())
			{
				DateScaler ds = w.Gantt.DateScaler;
				// With the bigger jump on, a 50 pixel drag moves the old start about 200 pixels
				// left, so drags pan roughly four times further.
				w.Press("buttonSetUpBiggerJumpOnTimeScroll_Click");
				DateTime start = ds.StartTime;
				Mouse(ds, "OnMouseDown", 300, 30, 0);
				for (int x = 290; x >= 250; x -= 10)
					Mouse(ds, "OnMouseMove", x, 30, 0);
				Mouse(ds, "OnMouseUp", 250, 30, 0);
				Assert.InRange(ds.TimeToPixel(start), -203, -197);

				start = ds.StartTime;
				Mouse(ds, "OnMouseDown", ds.Width - 5, 5, 0);
				// The edge button now jumps four days instead of one.
				Assert.Equal(start.AddDays(4), ds.StartTime);

				// Four days back would reach start, but the pan stops at the lower bound while
				// keeping the 30-day span.
				ds.LowerBound = start.AddDays(2);
				Mouse(ds, "OnMouseDown", 5, 5, 0);
				Assert.Equal(start.AddDays(2), ds.StartTime);
				Assert.Equal(start.AddDays(32), ds.StopTime);
			}
		}

		[Fact]
		public void HideSomeHoursTakesThemOutOfTheScale()
		{
			using (GanttWindow w = new GanttWindow())
			{
				DateScaler ds = w.Gantt.DateScaler;
				DateTime d = DateTime.Today;
				ds.TimeSpanSet(d.AddHours(-2), d.AddHours(10));
				int before = ds.TimeToPixel(d.AddHours(8));
				((Button)w.Field("button3")).PerformClick();
				Assert.Equal(ds.TimeToPixel(d.AddHours(4)), ds.TimeToPixel(d.AddHours(6)));
				Assert.Equal(ds.TimeToPixel(d.AddHours(4).AddMinutes(30)), ds.TimeToPixel(d.AddHours(6)));
				Assert.True(ds.TimeToPixel(d.AddHours(8)) < before);
				// The two hours from 6:00 to 8:00 take about the width of one visible hour, within
				// a pixel of rounding.
				Assert.InRange(ds.TimeToPixel(d.AddHours(8)) - ds.TimeToPixel(d.AddHours(6)) - (ds.TimeToPixel(d.AddHours(1)) - ds.TimeToPixel(d)), -1, 1);
				Assert.Equal(d.AddHours(8), ds.SnapTime(d.AddHours(7).AddMinutes(40), TimeSpan.FromHours(1)));
			}
		}

		[Fact]
		public void MarkersAcrossMidnightAndDayStripesBetweenResolutions()
		{
			using (GanttWindow w = new GanttWindow())
			{
				Gantt g = w.Gantt;
				DateScaler ds = g.DateScaler;
				DateTime d = DateTime.Today;
				ds.HideHours(new int[] { 0 });
				ds.TimeSpanSet(d.AddHours(-3), d.AddHours(3));
				Assert.Equal(ds.TimeToPixel(d), ds.TimeToPixel(d.AddHours(1)));
				// Hours 21, 22 and 23 are visible before the hidden midnight hour, and 1 and 2
				// after it, so midnight sits at 3/5 of the width.
				Assert.InRange(ds.TimeToPixel(d) - ds.Width * 3 / 5, -1, 1);

				g.VerticalDayStripesColor = Color.Purple;
				g.VerticalDayStripes = true;
				ds.HideHours(new int[0]);
				DateTime sunday = d;
				while (sunday.DayOfWeek != DayOfWeek.Sunday)
					sunday = sunday.AddDays(1);
				// Calendar entries and rows are cleared so only the stripe colours the sampled
				// pixel.
				g.Calendars[0].CalendarEntries.Clear();
				g.Grid.RootNodes.Clear();
				ds.TimeSpanSet(d.AddDays(-8), d.AddDays(22));
				int x = ds.TimeToPixel(sunday.AddHours(12));
				Assert.Equal(Color.Purple.ToArgb(), GanttWindow.Shot(g.TimeItemArea).GetPixel(x, 10).ToArgb());
				ds.TimeSpanSet(d.AddDays(-200), d.AddDays(200));
				x = ds.TimeToPixel(sunday.AddHours(12));
				// At a 400-day span the same spot is not purple, so the stripes depend on the
				// scale's resolution.
				Assert.NotEqual(Color.Purple.ToArgb(), GanttWindow.Shot(g.TimeItemArea).GetPixel(x, 10).ToArgb());
			}
		}
	}
}

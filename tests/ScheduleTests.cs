/*
 * Turns on schedule mode through the window's checkbox and checks that the view rotates, with the
 * grid hidden and time running down a left-docked scaler. It then drags a bar downward, looks for
 * its pixels and turns the mode off again to check that the layout and hit testing come back.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using MelriLia.GTP;
using Xunit;

namespace GanttTests
{
	public class ScheduleTests
	{
		[Fact]
		public void ScheduleModeTurnsTheViewMovesBarsDownAndTurnsBack()
		{
			using (GanttWindow w = new GanttWindow())
			{
				Gantt g = w.Gantt;
				// The first bar in the first layer of the second root row.
				TimeItem ti = GanttRow.FromGridNode(g.Grid.RootNodes[1]).Layers[0][0];
				Point gantt = w.Middle(ti);
				((CheckBox)w.Field("checkBoxScheduleMode")).Checked = true;
				// The handler is called explicitly after Checked is set.
				w.Press("checkBoxScheduleMode_CheckedChanged");
				Assert.True(g.ScheduleMode);
				Assert.False(g.Grid.Visible);
				Assert.Equal(DockStyle.Left, g.DateScaler.Dock);
				Assert.Equal(g.TimeItemArea.Height, g.DateScaler.Height);

				// In schedule mode the row axis becomes X and time becomes Y, so the old Y and the
				// pixel for start plus 12 hours land on the bar.
				Point p = new Point(gantt.Y, g.DateScaler.TimeToPixel(ti.Start.AddHours(12)));
				Assert.Same(ti, g.TimeItemFromPoint(p.X, p.Y));
				Assert.Null(g.TimeItemFromPoint(gantt.X, gantt.Y));
				// A day spans more than 15 pixels, so the 18 pixel drag below moves the bar by
				// more than 12 hours.
				Assert.True(Math.Abs(g.DateScaler.TimeToPixel(ti.Start) - g.DateScaler.TimeToPixel(ti.Start.AddDays(1))) > 15);
				DateTime start = ti.Start;
				Ui.Call(g.TimeItemArea, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, p.X, p.Y, 0));
				Ui.Call(g.TimeItemArea, "OnMouseMove", new MouseEventArgs(MouseButtons.Left, 0, p.X, p.Y + 18, 0));
				Ui.Call(g.TimeItemArea, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, p.X, p.Y + 18, 0));
				Assert.True(ti.Start > start.AddHours(12));
				// The window renames the bar after the move.
				Assert.Equal("I was Moved", ti.TimeItemTexts[0].Text);

				g.DateScaler.TimeSpanSet(ti.Start, ti.Start.AddDays(30));
				Bitmap b = GanttWindow.Shot(g);
				int y = 0;
				// Scans down the bar's column for the first GreenYellow pixel, which should lie
				// within 2 pixels of the bar's start on the scaler.
				while (y < b.Height && b.GetPixel(g.TimeItemArea.Left + p.X, y).ToArgb() != Color.GreenYellow.ToArgb())
					y++;
				Assert.InRange(y - g.DateScaler.Top - g.DateScaler.TimeToPixel(ti.Start), 0, 2);

				((CheckBox)w.Field("checkBoxScheduleMode")).Checked = false;
				w.Press("checkBoxScheduleMode_CheckedChanged");
				Assert.True(g.Grid.Visible);
				// Horizontal mode restores the 46 pixel scaler height.
				Assert.Equal(46, g.DateScalerHeight);
				Assert.Same(ti, g.TimeItemFromPoint(w.Middle(ti).X, w.Middle(ti).Y));
			}
		}
	}
}

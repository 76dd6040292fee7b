/*
 * UI tests that drive the demo form end to end and check both its model and its rendered pixels.
 * GanttWindow shows the form, pumps messages once, and exposes the chart, named fields and button
 * handlers. Checks read nodes, layers, layouts and calendars, and also pixels captured with
 * DrawToBitmap, compared with a tolerance where colors may blend. Each test builds and disposes
 * its own window, so button presses never carry over between tests. Pixel positions come from the
 * DateScaler and from grid cell rectangles, so the tests follow whatever scale and row layout the
 * form sets up.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using GanttTest;
using MelriLia.GTP;
using Xunit;

namespace GanttTests
{
	/// <summary>
	/// The test window as the program joins it: the form is shown (its Load fills the chart) and
	/// its buttons are pressed through their handlers.
	/// </summary>
	public class GanttWindow : IDisposable
	{
		public WinForm Form;
		public Gantt Gantt;

		public GanttWindow()
		{
			Form = new WinForm();
			Form.Show();
			// Processes the messages queued by Show before the chart is read.
			Application.DoEvents();
			Gantt = (Gantt)Ui.Get(Form, "gantt1");
		}
		public void Press(string handler)
		{
			// Handlers receive the form as sender and empty EventArgs.
			Ui.Call(Form, handler, Form, EventArgs.Empty);
		}
		public object Field(string name)
		{
			return Ui.Get(Form, name);
		}
		public static Bitmap Shot(Control c)
		{
			// Captures the control's own painting at its full size, independent of what covers it
			// on screen.
			Bitmap b = new Bitmap(c.Width, c.Height);
			c.DrawToBitmap(b, new Rectangle(0, 0, c.Width, c.Height));
			return b;
		}
		/// <summary>
		/// The middle of a bar in the chart.
		/// </summary>
		public Point Middle(TimeItem ti)
		{
			// The midpoint time is Start plus half the length in ticks. For example, 08:00 to
			// 12:00 gives 10:00, which the scaler turns into an x.
			return new Point(Gantt.DateScaler.TimeToPixel(ti.Start + new TimeSpan(ti.Length.Ticks / 2)), RowMiddle(ti.GanttRow.GridNode));
		}
		/// <summary>
		/// The chart y of a row's middle, from its grid cell (the grid header is as high as the scaler).
		/// </summary>
		public int RowMiddle(GridNode n)
		{
			Rectangle r = n.GetCell(0).CellRect;
			// For example, a cell at y 60 and 20 high, with a scaler 40 high, gives 60 - 40 + 10 =
			// 30.
			return r.Y - Gantt.DateScalerHeight + r.Height / 2;
		}
		public void Dispose()
		{
			// Closes before disposing, so the form's closing handlers run.
			Form.Close();
			Form.Dispose();
		}
	}

	public class CoreTests
	{
		static bool Near(Color a, Color b)
		{
			// Each of red, green and blue must differ by less than 24; alpha is ignored.
			return Math.Abs(a.R - b.R) < 24 && Math.Abs(a.G - b.G) < 24 && Math.Abs(a.B - b.B) < 24;
		}

		[Fact]
		public void StartUpChart()
		{
			using (GanttWindow w = new GanttWindow())
			{
				Gantt g = w.Gantt;
				Assert.Equal(6, g.Grid.Columns.Count);
				Assert.Equal("CustomCell", g.Grid.Columns[5].Title);
				Assert.Equal(10, g.Grid.RootNodes.Count);
				// The form starts the scale 15 days before today.
				Assert.Equal(DateTime.Today.AddDays(-15), g.DateScaler.StartTime);
				TimeItem ti = GanttRow.FromGridNode(g.Grid.RootNodes[3]).Layers[0][0];
				Assert.Equal(100, ti.GanttRow.Layers[0].Count);
				Assert.Same(g.TimeItemLayouts.GetFromName("WorkTimeAware"), ti.TimeItemLayout);
				Assert.Equal(28, g.Grid.RootNodes[0].GetCell(5).CellRect.Height);

				// The bar's middle pixel must show the WorkTimeAware layout's green.
				Assert.True(Near(Color.GreenYellow, GanttWindow.Shot(g.TimeItemArea).GetPixel(w.Middle(ti).X, w.Middle(ti).Y)));
				// The grid is widened so the sixth column is on screen before it is shot.
				g.GridWidth = 500;
				Bitmap grid = GanttWindow.Shot(g.Grid);
				Rectangle custom = g.Grid.RootNodes[0].GetCell(5).CellRect;
				bool text = false;
				// Scans the row 7 pixels below the custom cell's top for any Firebrick text pixel.
				for (int x = custom.Left; x < custom.Right; x++)
					text |= Near(grid.GetPixel(x, custom.Top + 7), Color.Firebrick);
				Assert.True(text);
				DateTime saturday = DateTime.Today;
				// Finds the next Saturday, counting today.
				while (saturday.DayOfWeek != DayOfWeek.Saturday)
					saturday = saturday.AddDays(1);
				// The scaler pixel 3 above its bottom at Saturday noon must lean red: R above G by
				// more than 20.
				Color weekend = GanttWindow.Shot(g.DateScaler).GetPixel(g.DateScaler.TimeToPixel(saturday.AddHours(12)), g.DateScalerHeight - 3);
				Assert.True(weekend.R > weekend.G + 20);
			}
		}

		[Fact]
		public void LoadALotStaysUsable()
		{
			using (GanttWindow w = new GanttWindow())
			{
				DateTime t0 = DateTime.Now;
				w.Press("buttonLoadALot_Click");
				// Loading has a 30-second bound, and drawing both controls after scrolling to row
				// 900 has a 2-second bound.
				Assert.True(DateTime.Now - t0 < TimeSpan.FromSeconds(30));
				Assert.Equal(1010, w.Gantt.Grid.RootNodes.Count);
				Assert.Equal(300, GanttRow.FromGridNode(w.Gantt.Grid.RootNodes[1009]).Layers[0].Count);
				w.Gantt.Grid.ScrollbarNodes.Value = 900;
				t0 = DateTime.Now;
				GanttWindow.Shot(w.Gantt.TimeItemArea);
				GanttWindow.Shot(w.Gantt.Grid);
				Assert.True(DateTime.Now - t0 < TimeSpan.FromSeconds(2));
			}
		}

		[Fact]
		public void APageDownTheRowScrollBarSkipsNoRow()
		{
			using (GanttWindow w = new GanttWindow())
			{
				w.Press("buttonLoadALot_Click");
				VScrollBar sb = w.Gantt.Grid.ScrollbarNodes;
				for (int page = 0; page < 3; page++)
				{
					// For each of three pages, the last row on the page, at Value + LargeChange -
					// 1, must be laid out and end inside the grid, so paging skips no row. With
					// Value 0 and LargeChange 20, row 19 is checked before Value becomes 20.
					Rectangle last = w.Gantt.Grid.RootNodes[sb.Value + sb.LargeChange - 1].GetCell(0).CellRect;
					Assert.True(last.Height > 0 && last.Bottom <= w.Gantt.Grid.Height);
					sb.Value += sb.LargeChange;
				}
			}
		}

		[Fact]
		public void RowsClearAndCalendarButtons()
		{
			using (GanttWindow w = new GanttWindow())
			{
				Gantt g = w.Gantt;
				w.Press("buttonAddWorkTimeAwareTimeItems_Click");
				Assert.Equal(20, g.Grid.RootNodes.Count);
				w.Press("buttonTransparentTI_Click");
				Assert.Equal(50, g.TimeItemLayouts.GetFromName("WorkTimeAware").Color.A);

				w.Press("buttonAddBlockedTime_Click");
				Assert.Equal(CalendarBrushKind.Hatch, g.Calendars[0].CalendarEntries[0].BrushKind);
				w.Press("buttonClear_Click");
				Assert.Equal(0, g.Grid.RootNodes.Count);
				// Steps the fixed start date forward by weeks to the first matching weekday on or
				// after today, where the blocked entry is expected.
				DateTime blocked = new DateTime(2000, 3, 1);
				while (blocked < DateTime.Today)
					blocked = blocked.AddDays(7);
				Bitmap b = GanttWindow.Shot(g.TimeItemArea);
				int x = g.DateScaler.TimeToPixel(blocked.AddHours(12));
				int red = 0;
				// Samples 16 pixels along a small zigzag (x + y mod 4) so hatch lines cross some
				// samples. Between 1 and 15 red hits means a hatch, neither empty nor solid.
				for (int y = 0; y < 16; y++)
					red += b.GetPixel(x + y % 4, y).R > 200 && b.GetPixel(x + y % 4, y).G < 80 ? 1 : 0;
				Assert.InRange(red, 1, 15);

				w.Press("buttonClearBlockedTime_Click");
				Assert.Equal(0, g.Calendars[0].CalendarEntries.Count);
				b = GanttWindow.Shot(g.TimeItemArea);
				for (int y = 0; y < 16; y++)
					Assert.False(b.GetPixel(x + y % 4, y).R > 200 && b.GetPixel(x + y % 4, y).G < 80);
			}
		}

		[Fact]
		public void APropertyChangedInThePropertyGridRedraws()
		{
			using (GanttWindow w = new GanttWindow())
			{
				Assert.Same(w.Gantt, ((PropertyGrid)w.Field("propertyGrid1")).SelectedObject);
				// The value is set through TypeDescriptor, as the property grid would set it, and
				// the area must repaint with it: the pixel 2 below the top at the current time's x
				// must be exactly red.
				TypeDescriptor.GetProperties(w.Gantt)["TodayLineColor"].SetValue(w.Gantt, Color.Red);
				int x = w.Gantt.DateScaler.TimeToPixel(DateTime.Now);
				Assert.Equal(Color.Red.ToArgb(), GanttWindow.Shot(w.Gantt.TimeItemArea).GetPixel(x, 2).ToArgb());
			}
		}

		[Fact]
		public void AddAndRemoveRemovesTheLastRowOrNothing()
		{
			using (GanttWindow w = new GanttWindow())
			{
				GridNode second = w.Gantt.Grid.RootNodes[8];
				// From ten rows, the handler must leave nine with node 8 unchanged, so only the
				// last row goes; on an empty grid it must leave nothing.
				w.Press("buttonTestCaseAddRemove_Click");
				Assert.Equal(9, w.Gantt.Grid.RootNodes.Count);
				Assert.Same(second, w.Gantt.Grid.RootNodes[8]);
				w.Press("buttonClear_Click");
				w.Press("buttonTestCaseAddRemove_Click");
				Assert.Equal(0, w.Gantt.Grid.RootNodes.Count);
			}
		}

		[Fact]
		public void TimeItemsSampleAndALot()
		{
			using (GanttWindow w = new GanttWindow())
			{
				w.Press("buttonTimeItems_Click");
				// After the press, each of the ten rows holds 101 items, and buttonAddALot adds
				// 1000 more to row 0.
				for (int i = 0; i < 10; i++)
					Assert.Equal(101, GanttRow.FromGridNode(w.Gantt.Grid.RootNodes[i]).Layers[0].Count);
				w.Press("buttonAddALot_Click");
				Assert.Equal(1101, GanttRow.FromGridNode(w.Gantt.Grid.RootNodes[0]).Layers[0].Count);
			}
		}

		[Fact]
		public void CompleteIterationGotoRowAndAutoResize()
		{
			using (GanttWindow w = new GanttWindow())
			{
				Gantt g = w.Gantt;
				TimeItem ti = GanttRow.FromGridNode(g.Grid.RootNodes[2]).Layers[0][1];
				TimeItemText tt = new TimeItemText();
				tt.Text = "before";
				// The text is attached before the press, so the handler must reach existing texts
				// and set them to ">>".
				ti.TimeItemTexts.Add(tt);
				w.Press("buttonCompleteIteration_Click");
				Assert.Equal(">>", tt.Text);

				((TextBox)w.Field("textBoxGotoRow")).Text = "6";
				w.Press("buttonGotoRow_Click");
				// After going to row 6, the cell just below the header at x 5 belongs to node 6,
				// so it is the top row.
				Assert.Same(g.Grid.RootNodes[6], g.Grid.GridStructure.CellFromXY(5, g.DateScalerHeight + 2).Node);
				TimeItem first = GanttRow.FromGridNode(g.Grid.RootNodes[6]).Layers[0][0];
				// A hit at y 8, inside the top row, must find the first item of row 6.
				Assert.Same(first, g.TimeItemFromPoint(w.Middle(first).X, 8));

				w.Press("buttonSetUpAutoResizeColInGrid_Click");
				g.GridWidth = 600;
				// The auto-resize setup makes the column widths sum to the new grid width.
				Assert.Equal(600, g.Grid.Columns.SumWidth());
			}
		}

		[Fact]
		public void DrawLayersCustomHeadAndSizeOverride()
		{
			using (GanttWindow w = new GanttWindow())
			{
				Gantt g = w.Gantt;
				// The handler gives row 10 four layers; the expected colors come from the items it
				// adds.
				w.Press("button6_Click");
				GanttRow r = GanttRow.FromGridNode(g.Grid.RootNodes[10]);
				Assert.Equal(4, r.Layers.Count);
				// Scrolls so that row 10 is the top row before shooting.
				g.Grid.ScrollbarNodes.Value = 10;
				int y = w.RowMiddle(r.GridNode);
				int x1 = g.DateScaler.TimeToPixel(DateTime.Today.AddHours(12));
				int x2 = g.DateScaler.TimeToPixel(DateTime.Today.AddHours(36));
				Bitmap before = GanttWindow.Shot(g.TimeItemArea);
				Assert.True(Near(Color.Yellow, before.GetPixel(x1, y)));
				Assert.True(Near(Color.Blue, before.GetPixel(x1, y - 8)));
				// After DrawLayerStart becomes 1, layer 0's blue is gone, and the hit test at x2
				// finds layer 1's first item.
				w.Press("button7_Click");
				Assert.Equal(1, r.DrawLayerStart);
				Assert.False(Near(Color.Blue, GanttWindow.Shot(g.TimeItemArea).GetPixel(x1, y - 8)));
				Assert.Same(r.Layers[1][0], g.TimeItemFromPoint(x2, y));

				w.Press("buttonAddCustomDrawnColumnHead_Click");
				w.Press("buttonGridSizeOverride_Click");
				Assert.Equal(8, g.Grid.Columns.Count);
				g.GridWidth = 900;
				Bitmap b = GanttWindow.Shot(g.Grid);
				Rectangle head = g.Grid.Columns[7].ColumnCell.CellRect;
				int ring = 0;
				// Scans the middle column of the custom head for red pixels; 1 to 4 hits means an
				// outline rather than a fill.
				for (int hy = head.Top; hy <= head.Bottom; hy++)
					ring += b.GetPixel(head.Left + head.Width / 2, hy).R > 200 && b.GetPixel(head.Left + head.Width / 2, hy).G < 100 ? 1 : 0;
				Assert.InRange(ring, 1, 4);
				Rectangle wide = g.Grid.RootNodes[10].GetCell(0).CellRect;
				// The pixel 460 in from row 10's first cell must be exactly red.
				Assert.Equal(Color.Red.ToArgb(), b.GetPixel(wide.Left + 460, wide.Top + wide.Height / 2).ToArgb());
			}
		}

		[Fact]
		public void TreeOrderColumnMovesAndRowLayout()
		{
			using (GanttWindow w = new GanttWindow())
			{
				GridStructure s = w.Gantt.Grid.GridStructure;
				GridNode sub = s.RootNodes[1].SubNodes.AddNode();
				GridNode subsub = sub.SubNodes.AddNode();
				// ForwardTree steps depth-first: to the first child, then past the last descendant
				// to the next root, and returns null after the last root.
				Assert.Same(sub, s.ForwardTree(s.RootNodes[1]));
				Assert.Same(subsub, s.ForwardTree(sub));
				Assert.Same(s.RootNodes[2], s.ForwardTree(subsub));
				Assert.Null(s.ForwardTree(s.RootNodes[9]));
				Assert.Equal(2, subsub.SubLevel);
				// After adding the two subnodes, the scrollbar's reachable count is 11.
				Assert.Equal(11, w.Gantt.Grid.ScrollbarNodes.Maximum - w.Gantt.Grid.ScrollbarNodes.LargeChange + 1);

				s.RootNodes[0].GetCell(1).Content.Value = "multi";
				// Moving column 1 to position 4 carries the cell content and the title with it.
				s.Columns.Move(1, 4);
				Assert.Equal("multi", s.RootNodes[0].GetCell(4).Content.Value);
				Assert.Equal("MultiText", s.Columns[4].Title);
				// An x past the total column width gives -1, and the point (1,1) gives no cell.
				Assert.Equal(-1, s.Columns.ColumnIndexFromXY(s.Columns.SumWidth() + 1, 0));
				Assert.Null(s.CellFromXY(1, 1));
			}
		}
	}
}

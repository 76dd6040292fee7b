/*
 * Drives the demo window's grid the way a user would, calling its protected mouse, key and
 * key-press handlers by name through Ui.Call, then checking focus, the current editor, cell
 * contents and the colour of pixels in a screenshot. Click and Key are the input helpers every
 * test shares. Selected and Menu read back what the grid drew or would show, and Box presses
 * without releasing so that a message box can take the mouse-up. Each test builds its own
 * GanttWindow inside using, so no state carries from one test to the next.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using MelriLia.GTP;
using Xunit;

namespace GanttTests
{
	/// <summary>
	/// The grid's interaction, driven through its own mouse and key handlers.
	/// </summary>
	public class GridTests
	{
		/// <summary>
		/// Presses and releases 3 pixels inside the cell's top-left corner with the same click
		/// count on both events, so a count of 2 reaches the grid as a double click; the cell must
		/// already have an on-screen CellRect.
		/// </summary>
		static Cell Click(Gantt g, int row, int col, int clicks)
		{
			Cell c = g.Grid.RootNodes[row].GetCell(col);
			Rectangle r = c.CellRect;
			Ui.Call(g.Grid, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, clicks, r.X + 3, r.Y + 3, 0));
			Ui.Call(g.Grid, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, clicks, r.X + 3, r.Y + 3, 0));
			return c;
		}
		static void Key(Gantt g, Keys k)
		{
			// Enter and Escape go through ProcessDialogKey, the path that commits or drops an open
			// editor.
			Ui.Call(g.Grid, "ProcessDialogKey", k);
		}

		[Fact]
		public void Button2SelectsWholeRows()
		{
			using (GanttWindow w = new GanttWindow())
			{
				Gantt g = w.Gantt;
				// Widens the grid so columns 1 to 3 are on screen and their CellRects can be
				// clicked and sampled.
				g.GridWidth = 500;
				Cell c = Click(g, 2, 1, 1);
				Assert.Same(c, g.Grid.GridStructure.FocusedCell);
				Rectangle other = g.Grid.RootNodes[2].GetCell(3).CellRect;
				// A point 40 pixels into column 3 of the same row is not highlight-coloured, so a
				// plain click selects no whole row.
				Assert.NotEqual(SystemColors.Highlight.ToArgb(), GanttWindow.Shot(g.Grid).GetPixel(other.X + 40, other.Y + 5).ToArgb());
				w.Press("button2_Click");
				Click(g, 2, 0, 1);
				// After button2_Click, the same kind of press in column 0 paints column 3 of row 2
				// with the highlight colour.
				Assert.Equal(SystemColors.Highlight.ToArgb(), GanttWindow.Shot(g.Grid).GetPixel(other.X + 40, other.Y + 5).ToArgb());
				w.Press("button4_Click");
				Assert.NotEqual(SystemColors.Highlight.ToArgb(), GanttWindow.Shot(g.Grid).GetPixel(other.X + 40, other.Y + 5).ToArgb());
			}
		}

		[Fact]
		public void StartEditKeepsOnEnterAndDropsOnEscape()
		{
			using (GanttWindow w = new GanttWindow())
			{
				Gantt g = w.Gantt;
				w.Press("buttonStartEdit_Click");
				GridNode n = g.Grid.RootNodes[10];
				TextBox tb = (TextBox)g.Grid.CurrentEditor;
				// The editor is placed on the cell it edits, which is row 10, column 0.
				Assert.Equal(n.GetCell(0).CellRect.Location, tb.Location);
				tb.Text = "kept";
				Key(g, Keys.Enter);
				Assert.Null(g.Grid.CurrentEditor);
				Assert.Equal("kept", n.GetCell(0).Content.Value);

				// Escape leaves the value that the Enter above stored.
				n.GetCell(0).StartEdit();
				g.Grid.CurrentEditor.Text = "dropped";
				Key(g, Keys.Escape);
				Assert.Equal("kept", n.GetCell(0).Content.Value);
			}
		}

		[Fact]
		public void MakeSureFocusedCellVisibleAndMultiSelect()
		{
			using (GanttWindow w = new GanttWindow())
			{
				Gantt g = w.Gantt;
				w.Press("buttonLoadALot_Click");
				// Scrolling to row 500 first gives it an on-screen CellRect for Click.
				g.Grid.ScrollbarNodes.Value = 500;
				Cell far = Click(g, 500, 0, 1);
				g.Grid.ScrollbarNodes.Value = 0;
				w.Press("buttonMakeSureCellVisible_Click");
				Assert.Equal(500, g.Grid.ScrollbarNodes.Value);
				// After the button, the scroll position is back at 500 and a hit test at the
				// cell's current place finds it.
				Assert.Same(far, g.Grid.GridStructure.CellFromXY(3, far.CellRect.Y + 3));

				GridStructure s = g.Grid.GridStructure;
				// With true, the row 501 cell joins the selection while multi-select is on.
				Ui.Call(s, "Select", s.RootNodes[501].GetCell(0), true);
				Assert.Equal(2, Selected(g, far));
				((CheckBox)w.Field("checkBoxMultiSGrid")).Checked = false;
				// Reselects far without the additive flag; with the box cleared, the additive call
				// on row 501 still leaves only one of the two rows drawn selected.
				Ui.Call(s, "Select", far, false);
				Ui.Call(s, "Select", s.RootNodes[501].GetCell(0), true);
				Assert.Equal(1, Selected(g, far));
			}
		}
		/// <summary>
		/// How many of the cell's column, on its row and the next, are drawn selected.
		/// </summary>
		static int Selected(Gantt g, Cell c)
		{
			// Samples 40 pixels in and 3 down on the cell's row, and at the same spot one cell
			// height lower, which assumes the next row has the same height.
			Bitmap b = GanttWindow.Shot(g.Grid);
			int n = 0;
			for (int i = 0; i < 2; i++)
				n += b.GetPixel(c.CellRect.X + 40, c.CellRect.Y + 3 + i * c.CellRect.Height).ToArgb() == SystemColors.Highlight.ToArgb() ? 1 : 0;
			return n;
		}

		[Fact]
		public void CellEditorsCustomEditDoubleClickAndMenu()
		{
			using (GanttWindow w = new GanttWindow())
			{
				Gantt g = w.Gantt;
				g.GridWidth = 500;
				g.Grid.RootNodes[1].GetCell(2).StartEdit();
				// Column 2 opens a DateTimePicker without its check box, and Enter stores a
				// DateTime.
				Assert.False(((DateTimePicker)g.Grid.CurrentEditor).ShowCheckBox);
				Key(g, Keys.Enter);
				Assert.IsType<DateTime>(g.Grid.RootNodes[1].GetCell(2).Content.Value);
				g.Grid.RootNodes[1].GetCell(3).StartEdit();
				Assert.IsType<ComboBox>(g.Grid.CurrentEditor);
				Key(g, Keys.Escape);
				Click(g, 1, 4, 1);
				// A space typed on the focused column 4 cell stores true.
				Ui.Call(g.Grid, "OnKeyPress", new KeyPressEventArgs(' '));
				Assert.Equal(true, g.Grid.RootNodes[1].GetCell(4).Content.Value);

				Cell custom = Click(g, 3, 5, 1);
				// A single click on column 5 opens no custom editor. The double click below shows
				// a message box, which the timer closes, and then puts the track bar on the grid.
				Assert.Null(Ui.Get(w.Form, "customEditTrackBar"));
				bool shown = false;
				Timer t = Ui.WhenShown<Form>("MessageBoxForm", delegate(Form f)
				{
					shown = true;
					f.Close();
				});
				Click(g, 3, 5, 2);
				t.Dispose();
				Assert.True(shown);
				TrackBar tb = (TrackBar)Ui.Get(w.Form, "customEditTrackBar");
				Assert.Same(g.Grid, tb.Parent);
				tb.Value = 42;
				// Clicking another cell commits the track bar's value to the cell and removes the
				// bar.
				Click(g, 4, 0, 1);
				Assert.Equal(42, custom.Content.Value);
				Assert.Null(Ui.Get(w.Form, "customEditTrackBar"));

				Click(g, 6, 5, 1);
				// Any typed character also opens the custom editor on column 5, and Escape removes
				// it.
				Ui.Call(g.Grid, "OnKeyPress", new KeyPressEventArgs('k'));
				Assert.NotNull(Ui.Get(w.Form, "customEditTrackBar"));
				Key(g, Keys.Escape);
				Assert.Null(Ui.Get(w.Form, "customEditTrackBar"));

				Assert.Same(w.Field("contextMenuStrip1"), g.Grid.ContextMenuStrip);
				Assert.True(Menu(w, g, new Point(10, 400)));
				// The menu opens over the columns and is cancelled 10 pixels past the sum of their
				// widths.
				Assert.False(Menu(w, g, new Point(g.Grid.Columns.SumWidth() + 10, 400)));
			}
		}
		/// <summary>
		/// Whether the grid menu opens with the mouse at p (grid coordinates).
		/// </summary>
		static bool Menu(GanttWindow w, Gantt g, Point p)
		{
			// CancelEventArgs carries no position, so the real cursor is moved over the point, and
			// DoEvents lets the move take effect before the handler runs.
			Cursor.Position = g.Grid.PointToScreen(p);
			Application.DoEvents();
			CancelEventArgs e = new CancelEventArgs();
			Ui.Call(w.Form, "contextMenuStrip1_Opening", w.Field("contextMenuStrip1"), e);
			return !e.Cancel;
		}

		/// <summary>
		/// Presses on a cell of the first column with the given click count, as the window gives it while
		/// the form's box takes the release; says whether the box showed.
		/// </summary>
		static bool Box(Gantt g, int row, int clicks)
		{
			bool shown = false;
			Timer t = Ui.WhenShown<Form>("MessageBoxForm", delegate(Form f)
			{
				shown = true;
				f.Close();
			});
			Rectangle r = g.Grid.RootNodes[row].GetCell(0).CellRect;
			// Only the press is sent; no OnMouseUp follows.
			Ui.Call(g.Grid, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, clicks, r.X + 3, r.Y + 3, 0));
			t.Dispose();
			return shown;
		}

		[Fact]
		public void AfterTheDoubleClickBoxAPressWithClicksLeftAtTwoIsOneClick()
		{
			using (GanttWindow w = new GanttWindow())
			{
				Gantt g = w.Gantt;
				// Focuses row 1 first so the double press below lands on the focused cell.
				Click(g, 1, 0, 1);
				Assert.True(Box(g, 1, 2));
				// A count of 2 on row 4, which is not the focused cell, shows no box; the press is
				// taken as a single click.
				Assert.False(Box(g, 4, 2));
				// This release at (5, 5) hits no cell, yet the press above has left focus on row 4
				// and no editor is open.
				Ui.Call(g.Grid, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, 5, 5, 0));
				Assert.Same(g.Grid.RootNodes[4].GetCell(0), g.Grid.GridStructure.FocusedCell);
				Assert.Null(g.Grid.CurrentEditor);
				// Now that row 4 is focused, the same double press shows the box.
				Assert.True(Box(g, 4, 2));
			}
		}

		[Fact]
		public void AClickOutsideTheCellsFocusesNothing()
		{
			using (GanttWindow w = new GanttWindow())
			{
				Gantt g = w.Gantt;
				Click(g, 2, 0, 1);
				// A press 3 pixels above the grid's bottom, below the last row, leaves focus on
				// row 2.
				Ui.Call(g.Grid, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 5, g.Grid.Height - 3, 0));
				Assert.Same(g.Grid.RootNodes[2].GetCell(0), g.Grid.GridStructure.FocusedCell);
				Assert.Null(g.Grid.GridStructure.CellFromXY(5, g.Grid.Height - 3));
				// (5, 5), at the top of the grid, hits no cell either.
				Assert.Null(g.Grid.GridStructure.CellFromXY(5, 5));
			}
		}
	}
}

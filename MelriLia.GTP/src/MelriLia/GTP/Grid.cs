/*
 * A tree grid drawn beside the chart, with its event argument types and a double-buffered base
 * control. Drawing goes Draw, then PaintTo over the rows from gantt.LayoutRows, and each painted
 * cell stores its rectangle in its content. Mouse and key input move focus and selection and open
 * edits. OnMouseDown judges double-clicks itself and sets pendingEdit, then OnMouseUp opens the
 * edit. StartEdit toggles Bool cells, raises events for custom cells, or adds an editor control.
 * EndEdit writes the value back or drops it, then disposes the editor. currentEditor with editCell
 * and customEditCell are the two kinds of open edit, and StartEdit ends any open edit first, so
 * only one is open at a time.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;

namespace MelriLia.GTP
{
	public delegate void CustomCellEventHandler(Grid aGrid, CustomCellEventArgs e);
	public delegate void EditCellHandler(Grid grid, BeforeEditEventArgs beforeEdit);

	/// <summary>
	/// One class serves every custom-cell event: drawing sets G and DrawRect, a height query reads
	/// ReturnHeight back, and a mouse-started edit sets MouseEventThatStartedEdit.
	/// </summary>
	public class CustomCellEventArgs : EventArgs
	{
		private Cell cell;
		private Graphics g;
		private Rectangle drawRect;
		/// <summary>
		/// Stays 0 unless a handler sets it, and RowHeight takes the larger of it and the plain
		/// height, so 0 leaves the plain height.
		/// </summary>
		private int returnHeight;
		private MouseEventArgs mouseEventThatStartedEdit;

		internal CustomCellEventArgs(Cell aCell)
		{
			cell = aCell;
		}
		public Cell Cell
		{
			get { return cell; }
		}
		public Graphics G
		{
			get { return g; }
			set { g = value; }
		}
		public Rectangle DrawRect
		{
			get { return drawRect; }
			set { drawRect = value; }
		}
		/// <summary>
		/// The height the handler asks for the cell's row.
		/// </summary>
		public int ReturnHeight
		{
			get { return returnHeight; }
			set { returnHeight = value; }
		}
		public MouseEventArgs MouseEventThatStartedEdit
		{
			get { return mouseEventThatStartedEdit; }
			set { mouseEventThatStartedEdit = value; }
		}
	}

	/// <summary>
	/// Raised when an editor has been made for a cell, before it shows.
	/// </summary>
	public class BeforeEditEventArgs : EventArgs
	{
	}

	public class CellTypeChooseEventArgs : EventArgs
	{
		private CellType typeToGiveNewCell;

		public CellType TypeToGiveNewCell
		{
			get { return typeToGiveNewCell; }
			set { typeToGiveNewCell = value; }
		}
	}

	/// <summary>
	/// A control that paints through a back buffer.
	/// </summary>
	public class OffscreenDraw : Control
	{
		public OffscreenDraw()
		{
			// UserPaint with AllPaintingInWmPaint and OptimizedDoubleBuffer makes all painting go
			// through OnPaint into a buffer; ResizeRedraw repaints the whole control on resize.
			SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
		}
		protected override void OnPaint(PaintEventArgs e)
		{
			// Subclasses override Draw; the base Draw paints nothing past the cleared background.
			e.Graphics.Clear(BackColor);
			Draw(e.Graphics, ClientSize);
		}
		internal virtual void Draw(Graphics g, Size aSize)
		{
		}
	}

	/// <summary>
	/// The tree grid on the left of the Gantt; its rows line up with the chart's.
	/// </summary>
	[TypeConverter(typeof(ExpandableObjectConverter))]
	public class Grid : OffscreenDraw
	{
		private Gantt gantt;
		private GridStructure gridStructure;
		private VScrollBar scrollbarNodes = new VScrollBar();
		private bool hasHeader = true;
		private Color bottomColor = Color.White;
		private bool drawPyjamas = false;
		private Color pyjamasColor = SystemColors.ControlLight;
		private Color pyjamasGradientColor = SystemColors.ControlLightLight;
		private ImageList imageList;
		private BorderStyle borderStyle = BorderStyle.None;
		private bool autoCreateColumnsFromDataset;
		private string rootNodes_DataMember;
		private object rootNodes_DataSource;
		private Control currentEditor;
		private Cell editCell;
		/// <summary>
		/// Set while a custom cell's edit is open; built-in editors use currentEditor and editCell
		/// instead.
		/// </summary>
		private Cell customEditCell;
		/// <summary>
		/// The cell whose edit opens at mouse up after a double-click.
		/// </summary>
		private Cell pendingEdit;
		/// <summary>
		/// The last left press's cell, point and tick count, kept to judge whether the next press
		/// makes a double-click.
		/// </summary>
		private Cell lastDownCell;
		private Point lastDownPoint;
		private int lastDownTime;

		public event CustomCellEventHandler OnCustomCellDraw;
		public event EditCellHandler OnBeforeEditCell;

		internal Grid(Gantt aGantt)
		{
			gantt = aGantt;
			gridStructure = new GridStructure(this);
			SetStyle(ControlStyles.Selectable, true);
			scrollbarNodes.Maximum = 0;
			scrollbarNodes.ValueChanged += new EventHandler(ScrollbarNodes_ValueChanged);
		}
		internal Gantt Gantt
		{
			get { return gantt; }
		}
		public GridStructure GridStructure
		{
			get { return gridStructure; }
		}
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public GridColumns Columns
		{
			get { return gridStructure.Columns; }
		}
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public GridNodes RootNodes
		{
			get { return gridStructure.RootNodes; }
		}
		/// <summary>
		/// The row scroll bar; Value is the index of the top row.
		/// </summary>
		[Browsable(false)]
		public VScrollBar ScrollbarNodes
		{
			get { return scrollbarNodes; }
		}
		[Browsable(false)]
		public Control CurrentEditor
		{
			get { return currentEditor; }
		}
		public bool HasHeader
		{
			get { return hasHeader; }
			set { hasHeader = value; Invalidate(); }
		}
		public Color BottomColor
		{
			get { return bottomColor; }
			set { bottomColor = value; Invalidate(); }
		}
		public bool DrawPyjamas
		{
			get { return drawPyjamas; }
			set { drawPyjamas = value; Invalidate(); }
		}
		public Color PyjamasColor
		{
			get { return pyjamasColor; }
			set { pyjamasColor = value; Invalidate(); }
		}
		public Color PyjamasGradientColor
		{
			get { return pyjamasGradientColor; }
			set { pyjamasGradientColor = value; Invalidate(); }
		}
		public ImageList ImageList
		{
			get { return imageList; }
			set { imageList = value; }
		}
		public BorderStyle BorderStyle
		{
			get { return borderStyle; }
			set { borderStyle = value; Invalidate(); }
		}
		public bool AutoCreateColumnsFromDataset
		{
			get { return autoCreateColumnsFromDataset; }
			set { autoCreateColumnsFromDataset = value; }
		}
		public string RootNodes_DataMember
		{
			get { return rootNodes_DataMember; }
			set { rootNodes_DataMember = value; }
		}
		public object RootNodes_DataSource
		{
			get { return rootNodes_DataSource; }
			set { rootNodes_DataSource = value; }
		}
		internal int HeaderHeight
		{
			// Gives the header the scaler's height, so the grid's header row lines up with the
			// scaler.
			get { return hasHeader ? gantt.DateScalerHeight : 0; }
		}
		internal int PlainRowHeight
		{
			// For example, a font 13 pixels high gives rows 19 pixels high.
			get { return Font.Height + 6; }
		}

		private void ScrollbarNodes_ValueChanged(object sender, EventArgs e)
		{
			// An open edit ends and keeps its value, since its editor was placed over the cell's
			// position before the scroll.
			EndEdit(true);
			gantt.StructureChanged();
		}

		internal override void Draw(Graphics g, Size aSize)
		{
			gantt.Painted();
			PaintTo(g, aSize.Width, aSize.Height, HeaderHeight, gantt.LayoutRows());
			if (borderStyle != BorderStyle.None)
				ControlPaint.DrawBorder(g, new Rectangle(0, 0, aSize.Width, aSize.Height), Color.DimGray, ButtonBorderStyle.Solid);
		}

		/// <summary>
		/// Draws the header and the given rows (tops relative to the rows' area).
		/// </summary>
		internal void PaintTo(Graphics g, int width, int height, int header, ArrayList rows)
		{
			// Starts at the header's bottom, so with no rows everything below the header gets
			// bottomColor.
			int bottom = header;
			Pen linePen = new Pen(Color.Silver);
			using (SolidBrush back = new SolidBrush(BackColor))
				g.FillRectangle(back, 0, 0, width, height);
			foreach (GanttRow r in rows)
			{
				Rectangle rowRect = new Rectangle(0, header + r.top, width, r.height);
				// Rows with an odd row index get the vertical gradient.
				if (drawPyjamas && r.GridNode.row % 2 == 1)
				{
					using (LinearGradientBrush b = new LinearGradientBrush(rowRect, pyjamasColor, pyjamasGradientColor, LinearGradientMode.Vertical))
						g.FillRectangle(b, rowRect);
				}
				for (int i = 0; i < Columns.Count; i++)
				{
					Cell c = r.GridNode.GetCell(i);
					Rectangle cr = new Rectangle(Columns.Left(i), rowRect.Y, Columns[i].Width, rowRect.Height);
					// Records where the cell was drawn.
					c.Content.LimitRect = cr;
					// The first column indents 12 pixels per sub level, and a node with sub nodes
					// gets 12 more for its box; at level 2 the box starts at 26 and the text at
					// 36.
					int indent = i == 0 ? r.GridNode.SubLevel * 12 : 0;
					if (i == 0 && r.GridNode.SubNodes.Count > 0)
					{
						g.DrawRectangle(Pens.Gray, indent + 2, cr.Y + cr.Height / 2 - 4, 8, 8);
						g.DrawLine(Pens.Black, indent + 4, cr.Y + cr.Height / 2, indent + 8, cr.Y + cr.Height / 2);
						indent += 12;
					}
					DrawCell(g, c, cr, indent);
					g.DrawRectangle(linePen, cr.X, cr.Y, cr.Width - 1, cr.Height - 1);
				}
				bottom = rowRect.Bottom;
			}
			if (bottom < height)
			{
				using (SolidBrush b = new SolidBrush(bottomColor))
					g.FillRectangle(b, 0, bottom, width, height - bottom);
			}
			// The header is painted after the rows, so it stays over anything drawn into its band.
			if (header > 0)
			{
				for (int i = 0; i < Columns.Count; i++)
				{
					Rectangle hr = new Rectangle(Columns.Left(i), 0, Columns[i].Width, header);
					g.FillRectangle(SystemBrushes.Control, hr);
					ControlPaint.DrawBorder3D(g, hr, Border3DStyle.Etched);
					// With body false only OnCustomCellDraw fires; the gantt's custom-cell event
					// is raised for body cells only.
					if (Columns[i].ColumnCell.CellType == CellType.Custom)
						RaiseCustomDraw(g, Columns[i].ColumnCell, hr, false);
					else
						DrawText(g, Columns[i].Title, Font, Brushes.Black, hr, StringAlignment.Center);
				}
			}
			linePen.Dispose();
		}

		private void DrawCell(Graphics g, Cell c, Rectangle r, int indent)
		{
			if (c.selected)
				g.FillRectangle(SystemBrushes.Highlight, r);
			Brush textBrush = c.selected ? SystemBrushes.HighlightText : Brushes.Black;
			object v = c.Content.Value;
			if (c.CellType == CellType.Custom)
				RaiseCustomDraw(g, c, r, true);
			else if (c.CellType == CellType.Bool)
			{
				// The check box is at most 13 pixels and centered; a 19-pixel row gives 13 with a
				// 3-pixel top gap, and a 10-pixel row gives 8.
				int s = Math.Min(13, r.Height - 2);
				ControlPaint.DrawCheckBox(g, r.X + 3, r.Y + (r.Height - s) / 2, s, s, (v is bool && (bool)v) ? ButtonState.Checked : ButtonState.Normal);
			}
			else if (c.CellType == CellType.TimeDate)
				DrawText(g, v is DateTime ? ((DateTime)v).ToShortDateString() : "", Font, textBrush, r, StringAlignment.Near);
			else if (v != null)
				DrawText(g, v.ToString(), Font, textBrush, new Rectangle(r.X + indent, r.Y, r.Width - indent, r.Height), StringAlignment.Near);
			if (c == gridStructure.FocusedCell)
				ControlPaint.DrawFocusRectangle(g, r);
		}

		internal static void DrawText(Graphics g, string s, Font f, Brush b, Rectangle r, StringAlignment horz)
		{
			// Text is inset 2 pixels on each side, so a rectangle 4 pixels wide or less leaves no
			// room and nothing is drawn.
			if (r.Width <= 4 || r.Height <= 0)
				return;
			StringFormat sf = new StringFormat();
			sf.Alignment = horz;
			sf.LineAlignment = StringAlignment.Center;
			sf.Trimming = StringTrimming.EllipsisCharacter;
			g.DrawString(s, f, b, new RectangleF(r.X + 2, r.Y, r.Width - 4, r.Height), sf);
			sf.Dispose();
		}

		private void RaiseCustomDraw(Graphics g, Cell c, Rectangle r, bool body)
		{
			CustomCellEventArgs e = new CustomCellEventArgs(c);
			e.G = g;
			e.DrawRect = r;
			if (OnCustomCellDraw != null)
				OnCustomCellDraw(this, e);
			if (body)
				gantt.RaiseGridCustomCell(Gantt.CustomCellKind.Draw, this, e);
		}

		/// <summary>
		/// The row height of a node: the plain height or what its custom cells ask, whichever is larger.
		/// </summary>
		internal int RowHeight(GridNode aNode)
		{
			// For example, plain height 19 and a handler asking 40 gives 40, and a handler asking
			// 0 gives 19.
			int h = PlainRowHeight;
			for (int i = 0; i < Columns.Count; i++)
			{
				Cell c = aNode.GetCell(i);
				if (c.CellType == CellType.Custom)
				{
					CustomCellEventArgs e = new CustomCellEventArgs(c);
					gantt.RaiseGridCustomCell(Gantt.CustomCellKind.Height, this, e);
					h = Math.Max(h, e.ReturnHeight);
				}
			}
			return h;
		}

		/// <summary>
		/// The grid judges a double-click itself: a second left press on the same cell, soon and near
		/// enough; the args handed on say 1 or 2 clicks accordingly.
		/// </summary>
		protected override void OnMouseDown(MouseEventArgs e)
		{
			Cell c = gridStructure.CellFromXY(e.X, e.Y);
			Size near = SystemInformation.DoubleClickSize;
			// A double-click needs the same cell as the last left press, the left button, no more
			// than DoubleClickTime milliseconds between presses, and no more than half of
			// DoubleClickSize on each axis; a 4x4 size allows 2 pixels.
			bool dbl = c != null && c == lastDownCell && e.Button == MouseButtons.Left && Environment.TickCount - lastDownTime <= SystemInformation.DoubleClickTime
				&& Math.Abs(e.X - lastDownPoint.X) <= near.Width / 2 && Math.Abs(e.Y - lastDownPoint.Y) <= near.Height / 2;
			// Cleared after a double-click or a non-left press, so a third quick press starts a
			// new count.
			lastDownCell = dbl || e.Button != MouseButtons.Left ? null : c;
			// Drops any edit left pending from an earlier press.
			pendingEdit = null;
			lastDownPoint = e.Location;
			lastDownTime = Environment.TickCount;
			// Handlers and the base class get 2 clicks for a judged double-click and 1 otherwise.
			e = new MouseEventArgs(e.Button, dbl ? 2 : 1, e.X, e.Y, e.Delta);
			base.OnMouseDown(e);
			// Takes focus so key input comes to the grid.
			Focus();
			// A press on the custom cell that already has focus starts its edit with the mouse
			// event; a press on any other cell ends the open edit first.
			if (c != null && c.CellType == CellType.Custom && c == gridStructure.FocusedCell)
			{
				customEditCell = c;
				CustomCellEventArgs ce = new CustomCellEventArgs(c);
				ce.MouseEventThatStartedEdit = e;
				gantt.RaiseGridCustomCell(Gantt.CustomCellKind.EditStartByMouse, this, ce);
			}
			else if (c != null)
			{
				EndEdit(true);
				// A right press on a selected cell leaves focus and selection as they are; Select
				// is told whether Ctrl is held.
				if (e.Button == MouseButtons.Left || c.selected == false)
				{
					gridStructure.FocusedCell = c;
					gridStructure.Select(c, (Control.ModifierKeys & Keys.Control) == Keys.Control);
				}
				// The edit opens at mouse up, not during the press.
				if (e.Clicks == 2 && e.Button == MouseButtons.Left)
					pendingEdit = c;
			}
			else
				EndEdit(true);
			gantt.RaiseGridMouseDown(this, e);
		}

		protected override void OnMouseUp(MouseEventArgs e)
		{
			base.OnMouseUp(e);
			if (pendingEdit != null)
				StartEdit(pendingEdit);
			pendingEdit = null;
		}

		protected override void OnMouseWheel(MouseEventArgs e)
		{
			base.OnMouseWheel(e);
			// Each wheel step scrolls 3 rows, up for a positive delta.
			gantt.ScrollRows(e.Delta > 0 ? -3 : 3);
		}

		protected override bool IsInputKey(Keys keyData)
		{
			// Every key, arrows and Tab included, reaches OnKeyDown instead of being used for
			// dialog navigation.
			return true;
		}

		protected override void OnKeyDown(KeyEventArgs e)
		{
			base.OnKeyDown(e);
			// Here Escape as well as Enter keeps the value when a custom edit is open; F2 opens
			// the focused cell's edit.
			if (customEditCell != null && (e.KeyCode == Keys.Enter || e.KeyCode == Keys.Escape))
				EndEdit(true);
			else if (gridStructure.FocusedCell != null && e.KeyCode == Keys.F2)
				StartEdit(gridStructure.FocusedCell);
		}

		/// <summary>
		/// A character typed on the focused cell starts its edit with that character.
		/// </summary>
		protected override void OnKeyPress(KeyPressEventArgs e)
		{
			base.OnKeyPress(e);
			// Control characters such as Backspace or Escape start no edit, and neither does
			// typing while a custom edit is open.
			if (gridStructure.FocusedCell == null || char.IsControl(e.KeyChar) || customEditCell != null)
				return;
			e.Handled = true;
			StartEdit(gridStructure.FocusedCell);
			// In a text or combo editor the typed character replaces the text and the caret goes
			// after it; other cell types get no character.
			if (currentEditor is TextBox)
			{
				currentEditor.Text = e.KeyChar.ToString();
				((TextBox)currentEditor).SelectionStart = 1;
			}
			else if (currentEditor is ComboBox)
			{
				currentEditor.Text = e.KeyChar.ToString();
				((ComboBox)currentEditor).SelectionStart = 1;
			}
		}

		/// <summary>
		/// Enter or Escape in an editor (or the form's custom editor) ends the edit; Escape drops
		/// the editor's value.
		/// </summary>
		protected override bool ProcessDialogKey(Keys keyData)
		{
			// Enter keeps the value and Escape drops it; returning true stops the form from
			// handling these keys itself.
			if ((keyData == Keys.Enter || keyData == Keys.Escape) && (currentEditor != null || customEditCell != null))
			{
				EndEdit(keyData == Keys.Enter);
				return true;
			}
			return base.ProcessDialogKey(keyData);
		}

		/// <summary>
		/// Opens the editor for the cell's type; Bool cells toggle, custom cells raise their event.
		/// </summary>
		internal void StartEdit(Cell aCell)
		{
			// Ends any open edit, keeping its value, so only one editor exists at a time.
			EndEdit(true);
			gridStructure.FocusedCell = aCell;
			if (aCell.CellType == CellType.Bool)
			{
				object v = aCell.Content.Value;
				// A value that is not a bool, null included, becomes true.
				aCell.Content.Value = !(v is bool && (bool)v);
				return;
			}
			// The cell is made visible before its rectangle is taken for the editor's bounds.
			aCell.MakeSureVisible();
			Rectangle r = aCell.CellRect;
			aCell.Content.LimitRect = r;
			if (aCell.CellType == CellType.Custom)
			{
				customEditCell = aCell;
				gantt.RaiseGridCustomCell(Gantt.CustomCellKind.EditStartByKey, this, new CustomCellEventArgs(aCell));
				return;
			}
			object val = aCell.Content.Value;
			Control ed;
			if (aCell.CellType == CellType.TimeDate)
			{
				DateTimePicker p = new DateTimePicker();
				p.ShowCheckBox = true;
				// Without a DateTime value the picker keeps its own default.
				if (val is DateTime)
					p.Value = (DateTime)val;
				ed = p;
			}
			else if (aCell.CellType == CellType.ComboText)
			{
				ComboBox cb = new ComboBox();
				cb.Text = val == null ? "" : val.ToString();
				ed = cb;
			}
			else
			{
				TextBox tb = new TextBox();
				tb.Text = val == null ? "" : val.ToString();
				if (aCell.CellType == CellType.MultiText)
				{
					tb.Multiline = true;
					// A multi-line editor is at least three plain rows high, 57 pixels when plain
					// rows are 19.
					r.Height = Math.Max(r.Height, 3 * PlainRowHeight);
				}
				ed = tb;
			}
			ed.Bounds = r;
			currentEditor = ed;
			editCell = aCell;
			// Fires once the editor has been made but before it is added and focused.
			if (OnBeforeEditCell != null)
				OnBeforeEditCell(this, new BeforeEditEventArgs());
			// Leaving the editor ends the edit and keeps its value.
			ed.Leave += new EventHandler(Editor_Leave);
			Controls.Add(ed);
			ed.Focus();
		}

		private void Editor_Leave(object sender, EventArgs e)
		{
			if (sender == currentEditor)
				EndEdit(true);
		}

		/// <summary>
		/// Ends an edit: keep puts the editor's value into the cell, else it is dropped.
		/// </summary>
		internal void EndEdit(bool keep)
		{
			if (customEditCell != null)
			{
				Cell c = customEditCell;
				// The field is cleared before the event is raised, so an EndEdit called from the
				// handler does not raise it again.
				customEditCell = null;
				gantt.RaiseGridCustomCell(Gantt.CustomCellKind.EndEdit, this, new CustomCellEventArgs(c));
				Invalidate();
			}
			if (currentEditor == null)
				return;
			Control ed = currentEditor;
			Cell cell = editCell;
			// Cleared before the editor is removed, so a Leave raised by the removal fails the
			// sender check in Editor_Leave and does not end the edit twice.
			currentEditor = null;
			editCell = null;
			if (keep)
			{
				// A picker gives a DateTime; every other editor stores its text as a string.
				if (ed is DateTimePicker)
					cell.Content.Value = ((DateTimePicker)ed).Value;
				else
					cell.Content.Value = ed.Text;
			}
			Controls.Remove(ed);
			ed.Dispose();
			// Focus returns to the grid so keys keep arriving here.
			Focus();
		}
	}
}

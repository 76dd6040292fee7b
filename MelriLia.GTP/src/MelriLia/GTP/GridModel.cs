/*
 * Holds a grid's tree of rows, its columns, the focused cell and the selection. Nodes sit in
 * GridNodes lists, and each node keeps one Cell per column in column order, which AddNew, Move and
 * Attach keep in step. Every Insert, Remove and Clear calls StructureChanged, which drops the
 * cached flat Rows list so that the next read rebuilds it in tree order through ForwardTree, and
 * then tells the grid's Gantt. Hit testing and cell rectangles add up column widths for x, and use
 * the Gantt's layout rows shifted down by the header height for y. Setters that change what is
 * shown invalidate the grid.
 */
using System;
using System.Drawing;
using System.Collections;
using System.ComponentModel;

namespace MelriLia.GTP
{
	/// <summary>
	/// Each Cell copies its column's type when it is created, so changing a column's type later
	/// does not reach cells that already exist.
	/// </summary>
	public enum CellType
	{
		Text,
		MultiText,
		TimeDate,
		ComboText,
		Bool,
		Custom
	}

	/// <summary>
	/// The nodes, columns, focus and selection of a Grid.
	/// </summary>
	public class GridStructure
	{
		private Grid grid;
		private GridNodes rootNodes;
		private GridColumns columns;
		private Cell focusedCell;
		/// <summary>
		/// Holds exactly the cells whose selected flag is true. Select adds a cell only when the
		/// flag is off, so no cell is listed twice.
		/// </summary>
		private ArrayList selected = new ArrayList();
		private bool multiSelect = true;
		private bool rowSelect = false;
		/// <summary>
		/// Cache of Rows; null means stale. StructureChanged resets it.
		/// </summary>
		private ArrayList rows;

		internal GridStructure(Grid aGrid)
		{
			grid = aGrid;
			// The root list has a null parent, so nodes added to it get parent null and SubLevel
			// 0.
			rootNodes = new GridNodes(this, null);
			columns = new GridColumns(this);
		}
		internal Grid Grid
		{
			get { return grid; }
		}
		public GridNodes RootNodes
		{
			get { return rootNodes; }
		}
		public GridColumns Columns
		{
			get { return columns; }
		}
		/// <summary>
		/// The first node of the tree.
		/// </summary>
		public GridNode TopNode
		{
			get
			{
				if (rootNodes.Count == 0)
					return null;
				return rootNodes[0];
			}
		}
		/// <summary>
		/// The next node in tree order, subnodes included; null after the last.
		/// </summary>
		public GridNode ForwardTree(GridNode aNode)
		{
			// Walks depth first, parent before children. With roots A (children B, C) and D: A
			// gives B; B has no children, so its sibling C; C has no next sibling, so the walk
			// climbs to A and returns D; D climbs to null and returns null.
			if (aNode.SubNodes.Count > 0)
				return aNode.SubNodes[0];
			while (aNode != null)
			{
				// Root nodes have no parent, so their siblings are the root list.
				GridNodes siblings = aNode.parent == null ? rootNodes : aNode.parent.SubNodes;
				if (aNode.Index + 1 < siblings.Count)
					return siblings[aNode.Index + 1];
				aNode = aNode.parent;
			}
			return null;
		}
		/// <summary>
		/// All nodes in tree order; the row scroll bar counts in it.
		/// </summary>
		internal ArrayList Rows
		{
			get
			{
				if (rows == null)
				{
					rows = new ArrayList();
					GridNode n = TopNode;
					while (n != null)
					{
						// Stores each node's position in the flat order.
						n.row = rows.Count;
						rows.Add(n);
						n = ForwardTree(n);
					}
				}
				return rows;
			}
		}
		internal void StructureChanged()
		{
			// The cache is dropped first so that the Rows read below rebuilds it; focus on a node
			// no longer in the tree is then cleared.
			rows = null;
			if (focusedCell != null && focusedCell.Node != null && !Rows.Contains(focusedCell.Node))
				focusedCell = null;
			grid.Gantt.StructureChanged();
		}
		public Cell CellFromXY(int x, int y)
		{
			// The column is found from x alone. A point that lies in no layout row gives null.
			int col = columns.ColumnIndexFromXY(x, y);
			if (col == -1)
				return null;
			foreach (GanttRow r in grid.Gantt.LayoutRows())
			{
				int top = r.top + grid.HeaderHeight;
				if (y >= top && y < top + r.height)
					return r.GridNode.GetCell(col);
			}
			return null;
		}
		public Cell FocusedCell
		{
			get { return focusedCell; }
			set
			{
				focusedCell = value;
				grid.Invalidate();
			}
		}
		public void ClearSelections()
		{
			foreach (Cell c in selected)
				c.selected = false;
			selected.Clear();
			grid.Invalidate();
		}
		/// <summary>
		/// Selects a cell, or its whole row with RowSelect; adds to the selection when asked.
		/// </summary>
		internal void Select(Cell aCell, bool add)
		{
			// Without add, or with MultiSelect off, the old selection is cleared first, so only
			// the new cell or row stays selected.
			if (!add || !multiSelect)
				ClearSelections();
			ArrayList cells = new ArrayList();
			if (rowSelect)
				cells.AddRange(aCell.Node.cells);
			else
				cells.Add(aCell);
			foreach (Cell c in cells)
			{
				if (!c.selected)
				{
					c.selected = true;
					selected.Add(c);
				}
			}
			grid.Invalidate();
		}
		public bool MultiSelect
		{
			get { return multiSelect; }
			set { multiSelect = value; }
		}
		public bool RowSelect
		{
			get { return rowSelect; }
			set { rowSelect = value; }
		}
	}

	public class GridColumns
	{
		private ArrayList list = new ArrayList();
		private GridStructure structure;

		internal GridColumns(GridStructure aStructure)
		{
			structure = aStructure;
		}
		/// <summary>
		/// Adds a column and gives every existing node a cell in it.
		/// </summary>
		public GridColumn AddNew(CellType aType)
		{
			GridColumn c = new GridColumn(structure, aType);
			list.Add(c);
			// Only nodes reachable through Rows get the new cell. A node attached later gets one
			// cell per column from Attach.
			foreach (GridNode n in structure.Rows)
				n.cells.Add(new Cell(n, c));
			structure.Grid.Invalidate();
			return c;
		}
		public int Count
		{
			get { return list.Count; }
		}
		public GridColumn this[int index]
		{
			get { return (GridColumn)list[index]; }
		}
		internal int IndexOf(GridColumn aColumn)
		{
			return list.IndexOf(aColumn);
		}
		public int SumWidth()
		{
			int w = 0;
			foreach (GridColumn c in list)
				w += c.Width;
			return w;
		}
		public GridColumn FirstVisibleColumn()
		{
			if (list.Count == 0)
				return null;
			return this[0];
		}
		/// <summary>
		/// Moves a column, and the cells of every node with it.
		/// </summary>
		public void Move(int from, int to)
		{
			// The item is removed before it is inserted, so to is its index in the final list. For
			// [A,B,C], Move(0,2) gives [B,C] and then [B,C,A]. Each node's cells move the same
			// way, so cell i stays under column i.
			object c = list[from];
			list.RemoveAt(from);
			list.Insert(to, c);
			foreach (GridNode n in structure.Rows)
			{
				object cell = n.cells[from];
				n.cells.RemoveAt(from);
				n.cells.Insert(to, cell);
			}
			structure.Grid.Invalidate();
		}
		/// <summary>
		/// The column under x, -1 outside the columns.
		/// </summary>
		public int ColumnIndexFromXY(int x, int y)
		{
			// left is the right edge of column i. With widths 75 and 50, x=100 fails at 75 and
			// passes at 125, so the result is 1. A negative x, or one past the sum of widths,
			// gives -1. y is not read.
			int left = 0;
			for (int i = 0; i < list.Count; i++)
			{
				left += this[i].Width;
				if (x >= 0 && x < left)
					return i;
			}
			return -1;
		}
		internal int Left(int index)
		{
			// Sums the widths of the columns before index, so Left(0) is 0.
			int left = 0;
			for (int i = 0; i < index; i++)
				left += this[i].Width;
			return left;
		}
	}

	public class GridColumn
	{
		private GridStructure structure;
		private string title = "";
		private int width = 75;
		internal CellType cellType;
		private Cell columnCell;

		internal GridColumn(GridStructure aStructure, CellType aType)
		{
			structure = aStructure;
			cellType = aType;
			// The header cell has no node. Its type is set to Text after the constructor has
			// copied the column's type.
			columnCell = new Cell(null, this);
			columnCell.cellType = CellType.Text;
		}
		public string Title
		{
			get { return title; }
			set
			{
				title = value;
				structure.Grid.Invalidate();
			}
		}
		public int Width
		{
			get { return width; }
			set
			{
				width = value;
				structure.Grid.Invalidate();
			}
		}
		public int Index
		{
			get { return structure.Columns.IndexOf(this); }
		}
		internal GridStructure Structure
		{
			get { return structure; }
		}
		/// <summary>
		/// The header's cell.
		/// </summary>
		public Cell ColumnCell
		{
			get { return columnCell; }
		}
		/// <summary>
		/// The header cell becomes Custom, drawn by the grid's OnCustomCellDraw.
		/// </summary>
		public void ReCreateColumnCellToCustomType()
		{
			// A new Cell replaces the old one, so any Content set on the previous header cell is
			// lost.
			columnCell = new Cell(null, this);
			columnCell.cellType = CellType.Custom;
			structure.Grid.Invalidate();
		}
	}

	public class GridNodes
	{
		private ArrayList list = new ArrayList();
		private GridStructure structure;
		private GridNode parent;

		internal GridNodes(GridStructure aStructure, GridNode aParent)
		{
			structure = aStructure;
			parent = aParent;
		}
		public GridNode AddNode()
		{
			GridNode n = new GridNode();
			Add(n);
			return n;
		}
		public void Add(GridNode aNode)
		{
			Insert(list.Count, aNode);
		}
		public void Insert(int index, GridNode aNode)
		{
			// Attach gives the node a new, empty subnode list and fresh cells for the current
			// columns, so a node inserted again loses its earlier subnodes and cell values.
			aNode.parent = parent;
			aNode.Attach(structure);
			list.Insert(index, aNode);
			// Keeps every index equal to its position from the insert point on; ForwardTree relies
			// on this to find the next sibling.
			Renumber(index);
			structure.StructureChanged();
		}
		public void Remove(int index)
		{
			list.RemoveAt(index);
			// Nodes after the removed one shift down by one, and renumbering fixes their indexes.
			Renumber(index);
			structure.StructureChanged();
		}
		public void Clear()
		{
			list.Clear();
			structure.StructureChanged();
		}
		public int Count
		{
			get { return list.Count; }
		}
		public GridNode this[int index]
		{
			get { return (GridNode)list[index]; }
		}
		private void Renumber(int from)
		{
			for (int i = from; i < list.Count; i++)
				this[i].index = i;
		}
	}

	/// <summary>
	/// A grid row; its cells follow the columns.
	/// </summary>
	public class GridNode
	{
		private GridStructure structure;
		private GridNodes subNodes;
		internal GridNode parent;
		internal ArrayList cells = new ArrayList();
		internal int index;
		internal int row;
		internal GanttRow ganttRow;

		internal void Attach(GridStructure aStructure)
		{
			structure = aStructure;
			subNodes = new GridNodes(aStructure, this);
			// Cells are rebuilt with one per column, in the current column order.
			cells.Clear();
			for (int i = 0; i < aStructure.Columns.Count; i++)
				cells.Add(new Cell(this, aStructure.Columns[i]));
		}
		/// <summary>
		/// The index in its parent's list.
		/// </summary>
		public int Index
		{
			get { return index; }
		}
		/// <summary>
		/// The depth, 0 for root nodes.
		/// </summary>
		public int SubLevel
		{
			// Counts parents up to the root by recursion: a child of a root node gives 1.
			get { return parent == null ? 0 : parent.SubLevel + 1; }
		}
		public Cell GetCell(int i)
		{
			return (Cell)cells[i];
		}
		public GridNodes SubNodes
		{
			get { return subNodes; }
		}
		public GridStructure GridStructure
		{
			get { return structure; }
		}
	}

	public class Cell
	{
		private GridNode node;
		private GridColumn column;
		private CellContent content;
		internal CellType cellType;
		internal bool selected;

		internal Cell(GridNode aNode, GridColumn aColumn)
		{
			node = aNode;
			column = aColumn;
			cellType = aColumn.cellType;
			content = new CellContent(this);
		}
		public CellContent Content
		{
			get { return content; }
		}
		public GridNode Node
		{
			get { return node; }
		}
		public GridColumn Column
		{
			get { return column; }
		}
		/// <summary>
		/// Its column's index.
		/// </summary>
		public int Index
		{
			get { return column.Index; }
		}
		internal CellType CellType
		{
			get { return cellType; }
		}
		/// <summary>
		/// The cell's rectangle in grid coordinates (empty when its row is not shown).
		/// </summary>
		public Rectangle CellRect
		{
			get
			{
				Grid g = column.Structure.Grid;
				// x comes from the column's left edge. With no node this is the header rectangle,
				// from y 0 to HeaderHeight.
				Rectangle r = new Rectangle(column.Structure.Columns.Left(column.Index), 0, column.Width, g.HeaderHeight);
				if (node == null)
					return r;
				// Looks for the node among the Gantt's layout rows. A node with no layout row
				// gives Rectangle.Empty.
				foreach (GanttRow row in g.Gantt.LayoutRows())
				{
					if (row.GridNode == node)
						return new Rectangle(r.X, g.HeaderHeight + row.top, r.Width, row.height);
				}
				return Rectangle.Empty;
			}
		}
		public void StartEdit()
		{
			column.Structure.Grid.StartEdit(this);
		}
		/// <summary>
		/// Scrolls the grid and the chart to the cell's row.
		/// </summary>
		public void MakeSureVisible()
		{
			column.Structure.Grid.Gantt.MakeSureVisible(node, DateTime.MinValue);
		}
	}

	public class CellContent
	{
		private object value;
		private Cell cell;
		private Rectangle limitRect;

		internal CellContent(Cell aCell)
		{
			cell = aCell;
		}
		public object Value
		{
			get { return value; }
			set
			{
				this.value = value;
				// Each assignment invalidates the whole grid, even if the value is unchanged.
				cell.Column.Structure.Grid.Invalidate();
			}
		}
		/// <summary>
		/// The cell's rectangle in grid coordinates, as last drawn.
		/// </summary>
		public Rectangle LimitRect
		{
			get { return limitRect; }
			set { limitRect = value; }
		}
	}
}

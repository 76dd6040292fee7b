/*
 * Holds the chart's data model. Each grid node gets one GanttRow, made lazily and cached on the
 * node. The row owns an ordered Layers list, which always starts with one layer, and each Layer
 * holds TimeItem bars. Edits flow upward: setting a bar's Start or Stop calls its row's Changed,
 * which marks collisions pending, runs detection at once when the Gantt asks for it, and refreshes
 * the whole chart, while purely visual setters call Redraw instead. A row reaches its Gantt only
 * through the grid node's structure, so rows and items not yet in a grid refresh nothing. Layouts,
 * texts and links are plain holders that the drawing code reads.
 */
using System;
using System.Drawing;
using System.Collections;
using System.ComponentModel;

namespace MelriLia.GTP
{
	/// <summary>
	/// Only one drawing style exists, and TimeItemLayout defaults to it.
	/// </summary>
	public enum TimeItemStyle
	{
		Rectangle
	}

	public enum TimeItemLinkDrawStyle
	{
		/// <summary>
		/// One segment from the start bar's right edge at mid-height to the target bar's left edge
		/// at mid-height.
		/// </summary>
		Straight,
		/// <summary>
		/// Adds a short horizontal step of 6 pixels, then turns to the target's height before
		/// running to the target.
		/// </summary>
		Rectangle
	}

	/// <summary>
	/// The chart row of one grid node: its layers of time items.
	/// </summary>
	public class GanttRow
	{
		private GridNode gridNode;
		private Layers layers;
		/// <summary>
		/// When false, Changed still marks collisions pending, so switching it back on can replay
		/// the pending work.
		/// </summary>
		private bool collisionDetect = true;
		private bool increaseRowHeightOnCollision = false;
		private int drawLayerStart = 0;
		/// <summary>
		/// Set by every Changed call. The CollisionDetect setter reads it to decide whether
		/// re-enabling must run Changed.
		/// </summary>
		internal bool collisionPending = false;
		/// <summary>
		/// Number of stacked tracks the row's bars share when IncreaseRowHeightOnCollision is on.
		/// ItemRect divides the row height by it, so 1 means every bar gets the full height.
		/// </summary>
		internal int tracks = 1;
		/// <summary>
		/// Row position and size across the time axis, in the Gantt view's axes, read by drawing
		/// and hit testing after the Gantt's row layout.
		/// </summary>
		internal int top;
		internal int height;

		/// <summary>
		/// Private, so FromGridNode is the only way to make a row and each node keeps a single row.
		/// </summary>
		private GanttRow(GridNode aNode)
		{
			gridNode = aNode;
			// The Layers constructor adds the first layer, so Layers[0] exists from the start.
			layers = new Layers(this);
		}
		/// <summary>
		/// The row of a node, made on first use.
		/// </summary>
		public static GanttRow FromGridNode(GridNode aNode)
		{
			// The row is cached on the node, so repeated calls return the same object with the
			// same layers and items.
			if (aNode.ganttRow == null)
				aNode.ganttRow = new GanttRow(aNode);
			return aNode.ganttRow;
		}
		public GridNode GridNode
		{
			get { return gridNode; }
		}
		public Layers Layers
		{
			get { return layers; }
		}
		public bool CollisionDetect
		{
			get { return collisionDetect; }
			set
			{
				collisionDetect = value;
				// Re-enabling with changes pending replays Changed, which may detect collisions
				// now and refreshes. Disabling, or re-enabling with nothing pending, only stores
				// the flag.
				if (value && collisionPending)
					Changed();
			}
		}
		public bool IncreaseRowHeightOnCollision
		{
			get { return increaseRowHeightOnCollision; }
			set
			{
				increaseRowHeightOnCollision = value;
				Redraw();
			}
		}
		/// <summary>
		/// Layers below this index are neither drawn nor hit-tested; TimeItemArea clamps negative
		/// values to 0.
		/// </summary>
		public int DrawLayerStart
		{
			get { return drawLayerStart; }
			set
			{
				drawLayerStart = value;
				Redraw();
			}
		}
		internal Gantt Gantt
		{
			get
			{
				// A node not yet in a grid structure has no Gantt, so every caller handles null.
				if (gridNode.GridStructure == null)
					return null;
				return gridNode.GridStructure.Grid.Gantt;
			}
		}
		/// <summary>
		/// The bars changed: collisions are checked now (CollisionDetectionSyncron) or before
		/// the row is next drawn.
		/// </summary>
		internal void Changed()
		{
			// Marked before the Gantt check, so a detached row still records that its bars
			// changed.
			collisionPending = true;
			Gantt g = Gantt;
			if (g == null)
				return;
			// With synchronous detection the collision pass runs before the refresh, so the
			// repaint follows the detection.
			if (g.CollisionDetectionSyncron)
				g.DetectCollisions(this);
			g.RefreshAll();
		}
		internal void Redraw()
		{
			Gantt g = Gantt;
			if (g != null)
				g.RefreshAll();
		}
	}

	/// <summary>
	/// Ordered layers of one row. Index 0 is drawn first, so higher layers paint over lower ones
	/// and are found first by hit tests.
	/// </summary>
	public class Layers
	{
		private ArrayList list = new ArrayList();
		private GanttRow ganttRow;

		internal Layers(GanttRow aRow)
		{
			ganttRow = aRow;
			// Every row starts with one layer, so callers can use Layers[0] without adding one.
			AddLayer();
		}
		public Layer AddLayer()
		{
			Layer l = new Layer(ganttRow);
			list.Add(l);
			return l;
		}
		/// <summary>
		/// Returns -1 for a layer not in this row. FinishMove uses the index to put a moved item
		/// into the same-numbered layer of its new row.
		/// </summary>
		internal int IndexOf(Layer aLayer)
		{
			return list.IndexOf(aLayer);
		}
		public int Count
		{
			get { return list.Count; }
		}
		public Layer this[int index]
		{
			get { return (Layer)list[index]; }
		}
	}

	/// <summary>
	/// One layer of a row; layers are drawn over each other.
	/// </summary>
	public class Layer
	{
		private ArrayList list = new ArrayList();
		internal GanttRow ganttRow;

		internal Layer(GanttRow aRow)
		{
			ganttRow = aRow;
		}
		/// <summary>
		/// Adds a time item with the Gantt's default layout (index 0).
		/// </summary>
		public TimeItem AddNewTimeItem()
		{
			// Start and Stop stay at DateTime's default until they are set.
			TimeItem ti = new TimeItem();
			Gantt g = ganttRow.Gantt;
			// A row without a Gantt leaves the layout null; drawing then falls back to SteelBlue
			// and insets of 3.
			if (g != null)
				ti.TimeItemLayout = g.TimeItemLayouts[0];
			Add(ti);
			return ti;
		}
		internal void Add(TimeItem aItem)
		{
			// The owner is set before the row is told, so the item's GanttRow is valid during
			// Changed. The item is not taken out of a previous layer here; FinishMove calls Remove
			// on the old layer first.
			aItem.layer = this;
			list.Add(aItem);
			ganttRow.Changed();
		}
		internal void Remove(TimeItem aItem)
		{
			// Detaches the item, so its later setters reach no row.
			list.Remove(aItem);
			aItem.layer = null;
			ganttRow.Changed();
		}
		internal int IndexOf(TimeItem aItem)
		{
			return list.IndexOf(aItem);
		}
		public int Count
		{
			get { return list.Count; }
		}
		public TimeItem this[int index]
		{
			get { return (TimeItem)list[index]; }
		}
	}

	/// <summary>
	/// A bar from Start to Stop.
	/// </summary>
	public class TimeItem
	{
		private DateTime start;
		private DateTime stop;
		private TimeItemLayout timeItemLayout;
		private TimeItemTexts timeItemTexts;
		private bool selected;
		/// <summary>
		/// Set by Layer.Add and cleared by Layer.Remove. While null the item reaches no row, so its
		/// setters only store values.
		/// </summary>
		internal Layer layer;
		/// <summary>
		/// Track index within the row, read by ItemRect when the row has more than one track.
		/// </summary>
		internal int track;

		public DateTime Start
		{
			get { return start; }
			set
			{
				start = value;
				// Every Start or Stop assignment runs the row's collision path, so setting both
				// runs it twice.
				Changed();
			}
		}
		public DateTime Stop
		{
			get { return stop; }
			set
			{
				stop = value;
				Changed();
			}
		}
		/// <summary>
		/// Setting it sets Stop to Start plus the length.
		/// </summary>
		public TimeSpan Length
		{
			// Negative when Stop lies before Start.
			get { return stop - start; }
			// Goes through Stop so the row is notified. For example, Start 08:00 and Length 2h
			// give Stop 10:00.
			set { Stop = start + value; }
		}
		public TimeItemLayout TimeItemLayout
		{
			get { return timeItemLayout; }
			set
			{
				timeItemLayout = value;
				// A layout not yet bound to a Gantt adopts this item's Gantt, so its own setters
				// can refresh later. A layout already bound keeps its Gantt.
				if (value != null && value.gantt == null && GanttRow != null)
					value.gantt = GanttRow.Gantt;
				Redraw();
			}
		}
		public TimeItemTexts TimeItemTexts
		{
			get
			{
				// Created on first read, so merely reading this property allocates a collection.
				if (timeItemTexts == null)
					timeItemTexts = new TimeItemTexts(this);
				return timeItemTexts;
			}
		}
		internal bool HasTexts
		{
			// Lets drawing skip items without texts without triggering the lazy creation in
			// TimeItemTexts.
			get { return timeItemTexts != null && timeItemTexts.Count > 0; }
		}
		public bool Selected
		{
			get { return selected; }
			set
			{
				selected = value;
				Redraw();
			}
		}
		public GanttRow GanttRow
		{
			get
			{
				if (layer == null)
					return null;
				return layer.ganttRow;
			}
		}
		/// <summary>
		/// The index in its layer.
		/// </summary>
		public int Index
		{
			get
			{
				if (layer == null)
					return -1;
				// Linear search of the layer, so the cost grows with the layer's item count.
				return layer.IndexOf(this);
			}
		}
		/// <summary>
		/// Scrolls to the item's row and pans the span to its start.
		/// </summary>
		public void MakeSureVisible()
		{
			// Null when the item is detached or its row has no Gantt; then nothing scrolls.
			Gantt g = GanttRow == null ? null : GanttRow.Gantt;
			if (g != null)
				g.MakeSureVisible(GanttRow.GridNode, start);
		}
		/// <summary>
		/// Changed takes the row's collision path for time changes, while Redraw below only
		/// refreshes for visual changes.
		/// </summary>
		private void Changed()
		{
			if (layer != null)
				layer.ganttRow.Changed();
		}
		internal void Redraw()
		{
			if (layer != null)
				layer.ganttRow.Redraw();
		}
	}

	/// <summary>
	/// How a time item is drawn, and the blocked time it keeps out of.
	/// </summary>
	public class TimeItemLayout : ICloneable
	{
		private string name;
		/// <summary>
		/// These defaults match the fallbacks ItemRect and DrawItem use for items without a layout.
		/// </summary>
		private Color color = Color.SteelBlue;
		private TimeItemStyle timeItemStyle = TimeItemStyle.Rectangle;
		private int topInset = 3;
		private int bottomInset = 3;
		private Calendar blockedTimeCalendar;
		private bool blockedTimeCalculatedStop;
		/// <summary>
		/// Set when a TimeItem first takes this layout. Until then the Color and inset setters
		/// store values without refreshing.
		/// </summary>
		internal Gantt gantt;

		public string Name
		{
			get { return name; }
			set { name = value; }
		}
		public Color Color
		{
			get { return color; }
			set
			{
				color = value;
				Redraw();
			}
		}
		public TimeItemStyle TimeItemStyle
		{
			get { return timeItemStyle; }
			// Unlike Color and the insets, this setter and Name do not refresh the chart.
			set { timeItemStyle = value; }
		}
		public int TopInset
		{
			get { return topInset; }
			set
			{
				topInset = value;
				Redraw();
			}
		}
		public int BottomInset
		{
			get { return bottomInset; }
			set
			{
				bottomInset = value;
				Redraw();
			}
		}
		public Calendar BlockedTimeCalendar
		{
			get { return blockedTimeCalendar; }
			set { blockedTimeCalendar = value; }
		}
		public bool BlockedTimeCalculatedStop
		{
			get { return blockedTimeCalculatedStop; }
			set { blockedTimeCalculatedStop = value; }
		}
		public object Clone()
		{
			// A shallow copy: the clone shares the original's calendar object and Gantt reference.
			return MemberwiseClone();
		}
		private void Redraw()
		{
			if (gantt != null)
				gantt.RefreshAll();
		}
	}

	public class TimeItemLayouts
	{
		private ArrayList list = new ArrayList();

		internal void Add(TimeItemLayout aLayout)
		{
			list.Add(aLayout);
		}
		public int Count
		{
			get { return list.Count; }
		}
		public TimeItemLayout this[int index]
		{
			get { return (TimeItemLayout)list[index]; }
		}
		/// <summary>
		/// Returns the first layout whose Name equals aName by ordinal, case-sensitive string
		/// comparison, or null. With duplicate names only the earliest one is ever found.
		/// </summary>
		public TimeItemLayout GetFromName(string aName)
		{
			foreach (TimeItemLayout l in list)
			{
				if (l.Name == aName)
					return l;
			}
			return null;
		}
	}

	/// <summary>
	/// A text drawn in (or beside) a time item.
	/// </summary>
	public class TimeItemText
	{
		/// <summary>
		/// Starts empty rather than null, so drawing always has a string.
		/// </summary>
		private string text = "";
		private TimeItemTextLayout timeItemTextLayout;
		private string timeItemTextLayoutName;
		/// <summary>
		/// Set by TimeItemTexts.Add. Without an owner, Text changes redraw nothing.
		/// </summary>
		internal TimeItem owner;

		public string Text
		{
			get { return text; }
			set
			{
				text = value;
				if (owner != null)
					owner.Redraw();
			}
		}
		public TimeItemTextLayout TimeItemTextLayout
		{
			get { return timeItemTextLayout; }
			// Takes precedence over TimeItemTextLayoutName when drawing. Setting it does not
			// redraw.
			set { timeItemTextLayout = value; }
		}
		/// <summary>
		/// Names one of the Gantt's TimeItemTextLayouts, used when TimeItemTextLayout is null.
		/// </summary>
		public string TimeItemTextLayoutName
		{
			get { return timeItemTextLayoutName; }
			set { timeItemTextLayoutName = value; }
		}
	}

	public class TimeItemTextLayout
	{
		private Color color = Color.Black;
		private StringAlignment horzAlign = StringAlignment.Near;
		private StringAlignment vertAlign = StringAlignment.Center;
		private bool outsideText = false;

		public Color Color
		{
			get { return color; }
			set { color = value; }
		}
		public StringAlignment HorzAlign
		{
			get { return horzAlign; }
			set { horzAlign = value; }
		}
		public StringAlignment VertAlign
		{
			get { return vertAlign; }
			set { vertAlign = value; }
		}
		/// <summary>
		/// Drawn after the bar's end instead of inside it.
		/// </summary>
		public bool OutsideText
		{
			get { return outsideText; }
			set { outsideText = value; }
		}
	}

	/// <summary>
	/// Text layouts by name.
	/// </summary>
	public class TimeItemTextLayouts
	{
		private Hashtable table = new Hashtable();

		public TimeItemTextLayout this[string name]
		{
			// Hashtable throws on a null key, so a null name yields null here; an unknown name
			// also yields null.
			get { return name == null ? null : (TimeItemTextLayout)table[name]; }
			set { table[name] = value; }
		}
	}

	public class TimeItemTexts
	{
		private ArrayList list = new ArrayList();
		private TimeItem owner;

		internal TimeItemTexts(TimeItem aOwner)
		{
			owner = aOwner;
		}
		public void Add(TimeItemText aText)
		{
			// The owner is set before the redraw, so later Text changes on this text also redraw
			// its item.
			aText.owner = owner;
			list.Add(aText);
			owner.Redraw();
		}
		public int Count
		{
			get { return list.Count; }
		}
		public TimeItemText this[int index]
		{
			get { return (TimeItemText)list[index]; }
		}
	}

	/// <summary>
	/// A link from one time item to another.
	/// </summary>
	public class TimeItemLink
	{
		private TimeItem start;
		private TimeItem target;
		internal TimeItemLinkDrawStyle drawStyle;

		internal TimeItemLink(TimeItem aStart, TimeItem aTarget, TimeItemLinkDrawStyle aStyle)
		{
			start = aStart;
			target = aTarget;
			drawStyle = aStyle;
		}
		public TimeItem Start
		{
			get { return start; }
		}
		public TimeItem Target
		{
			get { return target; }
		}
	}

	public class TimeItemLinks
	{
		private ArrayList list = new ArrayList();
		/// <summary>
		/// Copied into each link when it is made, so changing it leaves existing links as they are.
		/// </summary>
		private TimeItemLinkDrawStyle creationTimeItemLinkDrawStyle = TimeItemLinkDrawStyle.Straight;

		/// <summary>
		/// The style new links get.
		/// </summary>
		public TimeItemLinkDrawStyle CreationTimeItemLinkDrawStyle
		{
			get { return creationTimeItemLinkDrawStyle; }
			set { creationTimeItemLinkDrawStyle = value; }
		}
		internal void Add(TimeItem aStart, TimeItem aTarget)
		{
			// Links are kept in creation order and drawn in that order.
			list.Add(new TimeItemLink(aStart, aTarget, creationTimeItemLinkDrawStyle));
		}
		/// <summary>
		/// Exposes the live list, so callers see and can change the stored links directly.
		/// </summary>
		internal ArrayList All
		{
			get { return list; }
		}
		/// <summary>
		/// Builds a new list on each call, matching Start by reference. The result is empty when no
		/// link starts at aStart.
		/// </summary>
		public ArrayList GetLinksFromStart(TimeItem aStart)
		{
			ArrayList ret = new ArrayList();
			foreach (TimeItemLink l in list)
			{
				if (l.Start == aStart)
					ret.Add(l);
			}
			return ret;
		}
	}
}

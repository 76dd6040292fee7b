using System;
using System.Drawing;
using System.Collections;
using System.Text;

namespace MelriLia.GTP
{
	/// <summary>
	/// An area of an HTML image map: the part of the chart it stands for, and its link.
	/// </summary>
	public interface IMapArea
	{
		object ActionOwner
		{
			get;
		}
		object ActionPart
		{
			get;
		}
		string hRef
		{
			get;
			set;
		}
	}

	public delegate void ImageMapActionCallback(ImageMapLogic sender, IMapArea aIMapArea);

	internal class MapArea : IMapArea
	{
		private object actionOwner;
		private object actionPart;
		private string _hRef = "";
		internal Rectangle rect;

		internal MapArea(object aOwner, object aPart, Rectangle aRect)
		{
			actionOwner = aOwner;
			actionPart = aPart;
			rect = aRect;
		}
		public object ActionOwner
		{
			get { return actionOwner; }
		}
		public object ActionPart
		{
			get { return actionPart; }
		}
		public string hRef
		{
			get { return _hRef; }
			set { _hRef = value; }
		}
	}

	/// <summary>
	/// Makes image map areas for the parts of a Gantt drawn into a picture.
	/// </summary>
	public class ImageMapLogic
	{
		/// <summary>
		/// Keeps the areas' parts that show in the control, offset by the point, and hands each
		/// to the callback.
		/// </summary>
		private IMapArea[] Produce(ArrayList areas, Point offset, Size shown, ImageMapActionCallback cb)
		{
			ArrayList ret = new ArrayList();
			foreach (MapArea a in areas)
			{
				a.rect.Intersect(new Rectangle(Point.Empty, shown));
				if (a.rect.IsEmpty)
					continue;
				a.rect.Offset(offset);
				if (cb != null)
					cb(this, a);
				ret.Add(a);
			}
			return (IMapArea[])ret.ToArray(typeof(IMapArea));
		}
		/// <summary>
		/// The pan buttons, then the whole scaler.
		/// </summary>
		public IMapArea[] ProduceAreas_DateScaler(Point offset, DateScaler ds, ImageMapActionCallback cb)
		{
			ArrayList areas = new ArrayList();
			int band = (ds.Height < ds.Width ? ds.Height : ds.Width) / 2;
			areas.Add(new MapArea(ds, ds.BackwardPan, ds.PanRect(ds.BackwardPan, ds.AxisLength, band)));
			areas.Add(new MapArea(ds, ds.ForwardPan, ds.PanRect(ds.ForwardPan, ds.AxisLength, band)));
			areas.Add(new MapArea(ds, ds, new Rectangle(Point.Empty, ds.Size)));
			return Produce(areas, offset, ds.Size, cb);
		}
		/// <summary>
		/// Column headers, expanders of nodes with subnodes, and the cells shown.
		/// </summary>
		public IMapArea[] ProduceAreas_Grid(Point offset, Grid grid, ImageMapActionCallback cb)
		{
			ArrayList areas = new ArrayList();
			for (int i = 0; i < grid.Columns.Count && grid.HeaderHeight > 0; i++)
				areas.Add(new MapArea(grid, grid.Columns[i], grid.Columns[i].ColumnCell.CellRect));
			foreach (GanttRow r in grid.Gantt.LayoutRows())
			{
				GridNode n = r.GridNode;
				int top = grid.HeaderHeight + r.top;
				if (n.SubNodes.Count > 0)
					areas.Add(new MapArea(grid, n, new Rectangle(n.SubLevel * 12, top, 12, r.height)));
				for (int i = 0; i < grid.Columns.Count; i++)
					areas.Add(new MapArea(grid, n.GetCell(i), new Rectangle(grid.Columns.Left(i), top, grid.Columns[i].Width, r.height)));
			}
			return Produce(areas, offset, grid.Size, cb);
		}
		/// <summary>
		/// The time items shown, then their rows.
		/// </summary>
		public IMapArea[] ProduceAreas_TimeItemArea(Point offset, Gantt gantt, ImageMapActionCallback cb)
		{
			ArrayList items = new ArrayList();
			ArrayList rows = new ArrayList();
			DateScaler ds = gantt.DateScaler;
			int length = ds.AxisLength;
			foreach (GanttRow r in gantt.LayoutRows())
			{
				rows.Add(new MapArea(gantt, r, gantt.Turn(new Rectangle(0, r.top, length, r.height))));
				for (int l = Math.Max(0, r.DrawLayerStart); l < r.Layers.Count; l++)
				{
					for (int i = 0; i < r.Layers[l].Count; i++)
					{
						TimeItem ti = r.Layers[l][i];
						if (ti.Stop > ds.StartTime && ti.Start < ds.StopTime)
							items.Add(new MapArea(gantt, ti, gantt.Turn(gantt.TimeItemArea.ItemRect(r, ti))));
					}
				}
			}
			items.AddRange(rows);
			return Produce(items, offset, gantt.TimeItemArea.Size, cb);
		}
		/// <summary>
		/// The map element with one rectangle area per map area.
		/// </summary>
		public string CreateImageMap(string name, params IMapArea[][] areas)
		{
			StringBuilder sb = new StringBuilder();
			sb.Append("<map name=\"" + name + "\">\r\n");
			foreach (IMapArea[] list in areas)
			{
				foreach (IMapArea a in list)
				{
					Rectangle r = ((MapArea)a).rect;
					sb.Append("<area shape=\"rect\" coords=\"" + r.Left + "," + r.Top + "," + r.Right + "," + r.Bottom + "\" " + a.hRef + ">\r\n");
				}
			}
			sb.Append("</map>");
			return sb.ToString();
		}
	}
}

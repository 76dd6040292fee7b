/*
 * Prints the chart page by page, paints all its parts onto one surface, and writes the chart as
 * XML. A print run is PrintInit, then PrintPage for as long as more comes back true, then
 * PrintEnd. printRow holds the first row of the next page between those calls and is -1 outside a
 * run. PrintPage lays out the rows that fit below the scaler and hands that same row list to both
 * the grid and the chart area, so the two sides show matching rows. WriteXml writes the span as
 * attributes, then Columns, nested Rows, Calendars and TimeItemLayouts, while ReadXml only skips
 * the element.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Collections;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace MelriLia.GTP
{
	/// <summary>
	/// Printing, drawing into a bitmap and writing the chart as XML.
	/// </summary>
	public partial class Gantt : IXmlSerializable
	{
		/// <summary>
		/// -1 marks that no run is in progress; PrintPage reads any negative value as row 0.
		/// </summary>
		private int printRow = -1;

		/// <summary>
		/// Starts a print run at the given node (null: the top).
		/// </summary>
		public void PrintInit(object aStartNode)
		{
			// Any negative index is raised to 0, so the run then starts at the first row.
			printRow = Math.Max(0, grid.GridStructure.Rows.IndexOf(aStartNode));
		}
		/// <summary>
		/// Draws the grid, and the run moves past the rows drawn.
		/// </summary>
		public void PrintPage(Graphics g, Rectangle clip, int gridWidth, int scalerHeight, ref bool more)
		{
			PrintPage(g, clip, gridWidth, scalerHeight, false, ref more, false);
		}
		/// <summary>
		/// Draws into clip the grid, the scaler over the chart for the current span, and the rows
		/// from the run's row that fit; more says rows remain. noGrid leaves the grid out;
		/// keepRows keeps the run at the same rows for a page that continues them.
		/// </summary>
		public void PrintPage(Graphics g, Rectangle clip, int gridWidth, int scalerHeight, bool noGrid, ref bool more, bool keepRows)
		{
			// Lets PrintPage work even when PrintInit was not called first.
			if (printRow < 0)
				printRow = 0;
			bool mode = scheduleMode;
			scheduleMode = false;
			// The saved state lets Restore undo the clip intersection once the page is done.
			GraphicsState st = g.Save();
			g.SetClip(clip, CombineMode.Intersect);
			// Rows are laid out from printRow in the height left below the scaler; for example, a
			// 800-pixel clip with a 40-pixel scaler leaves 760 pixels.
			ArrayList rows = LayoutRows(printRow, clip.Height - scalerHeight, true);
			int x = clip.X;
			if (!noGrid)
			{
				PaintPart(g, grid, x, clip.Y, gridWidth, clip.Height, scalerHeight, rows);
				x += gridWidth;
			}
			// printLength holds the chart width only while the scaler and chart are painted, and
			// is set back to 0 afterwards.
			dateScaler.printLength = clip.Right - x;
			PaintPart(g, dateScaler, x, clip.Y, clip.Right - x, scalerHeight, 0, null);
			PaintPart(g, timeItemArea, x, clip.Y + scalerHeight, clip.Right - x, clip.Height - scalerHeight, 0, rows);
			dateScaler.printLength = 0;
			g.Restore(st);
			scheduleMode = mode;
			// With keepRows the next page repeats these rows; otherwise, if 25 rows fit starting
			// at 0, the next page starts at 25 and more stays true while 25 is below the row
			// count.
			if (!keepRows)
				printRow += rows.Count;
			more = printRow < grid.GridStructure.Rows.Count;
		}
		public void PrintEnd()
		{
			printRow = -1;
		}
		/// <summary>
		/// Moves the origin to x,y and clips to w by h, so each part draws from 0,0 in its own
		/// space; header reaches only the grid.
		/// </summary>
		private void PaintPart(Graphics g, Control part, int x, int y, int w, int h, int header, ArrayList rows)
		{
			GraphicsState st = g.Save();
			g.TranslateTransform(x, y);
			g.IntersectClip(new Rectangle(0, 0, w, h));
			if (part == grid)
				grid.PaintTo(g, w, h, header, rows);
			else if (part == dateScaler)
				dateScaler.PaintTo(g, w, h);
			else
				timeItemArea.PaintTo(g, w, h, rows);
			g.Restore(st);
		}

		/// <summary>
		/// Draws the parts where they stand, so that a bitmap of the Gantt alone shows them, and in
		/// schedule mode the rows' headers in their band over the chart.
		/// </summary>
		protected override void OnPaint(PaintEventArgs e)
		{
			base.OnPaint(e);
			// Each visible part is drawn at its own position, clipped to its size and cleared with
			// its own back color.
			OffscreenDraw[] parts = new OffscreenDraw[] { grid, dateScaler, timeItemArea };
			foreach (OffscreenDraw part in parts)
			{
				if (!part.Visible)
					continue;
				GraphicsState st = e.Graphics.Save();
				e.Graphics.TranslateTransform(part.Left, part.Top);
				e.Graphics.IntersectClip(new Rectangle(Point.Empty, part.Size));
				e.Graphics.Clear(part.BackColor);
				part.Draw(e.Graphics, part.Size);
				e.Graphics.Restore(st);
			}
			if (!scheduleMode)
				return;
			Graphics g = e.Graphics;
			// The band is one plain row high and lies over the chart area's top edge.
			g.SetClip(new Rectangle(timeItemArea.Left, 0, timeItemArea.Width, grid.PlainRowHeight));
			foreach (GanttRow row in LayoutRows())
			{
				// Here a row's top and height are used along x, so each row's header cell starts
				// at its top offset and is as wide as the row is high.
				Rectangle h = new Rectangle(timeItemArea.Left + row.top, 0, row.height, grid.PlainRowHeight);
				g.FillRectangle(SystemBrushes.Control, h);
				ControlPaint.DrawBorder3D(g, h, Border3DStyle.Etched);
				// The first cell's value is the header text; with no columns the text is empty.
				object v = row.GridNode.GridStructure.Columns.Count > 0 ? row.GridNode.GetCell(0).Content.Value : null;
				Grid.DrawText(g, v == null ? "" : v.ToString(), Font, Brushes.Black, h, StringAlignment.Center);
			}
		}

		public XmlSchema GetSchema()
		{
			return null;
		}
		public void ReadXml(XmlReader reader)
		{
			// Skips the whole element, so reading restores nothing.
			reader.Skip();
		}
		/// <summary>
		/// Writes the span, columns, rows with their cells and time items, calendars and layouts.
		/// </summary>
		public void WriteXml(XmlWriter w)
		{
			// Unspecified mode writes the times without any time-zone offset.
			w.WriteAttributeString("StartTime", XmlConvert.ToString(dateScaler.StartTime, XmlDateTimeSerializationMode.Unspecified));
			w.WriteAttributeString("StopTime", XmlConvert.ToString(dateScaler.StopTime, XmlDateTimeSerializationMode.Unspecified));
			w.WriteStartElement("Columns");
			for (int i = 0; i < grid.Columns.Count; i++)
			{
				w.WriteStartElement("Column");
				w.WriteAttributeString("Title", grid.Columns[i].Title);
				w.WriteAttributeString("Width", grid.Columns[i].Width.ToString());
				w.WriteAttributeString("CellType", grid.Columns[i].cellType.ToString());
				w.WriteEndElement();
			}
			w.WriteEndElement();
			WriteNodes(w, grid.RootNodes);
			w.WriteStartElement("Calendars");
			for (int i = 0; i < calendars.Count; i++)
			{
				w.WriteStartElement("Calendar");
				if (calendars[i].Name != null)
					w.WriteAttributeString("Name", calendars[i].Name);
				CalendarEntries ce = calendars[i].CalendarEntries;
				for (int j = 0; j < ce.Count; j++)
				{
					w.WriteStartElement("CalendarEntry");
					w.WriteAttributeString("Start", XmlConvert.ToString(ce[j].Start, XmlDateTimeSerializationMode.Unspecified));
					w.WriteAttributeString("Stop", XmlConvert.ToString(ce[j].Stop, XmlDateTimeSerializationMode.Unspecified));
					w.WriteAttributeString("Frequency", XmlConvert.ToString(ce[j].Frequency));
					// ToHtml carries no alpha, so Alpha is written as its own attribute.
					w.WriteAttributeString("Color", ColorTranslator.ToHtml(ce[j].Color));
					w.WriteAttributeString("Alpha", ce[j].Alpha.ToString());
					w.WriteAttributeString("BrushKind", ce[j].BrushKind.ToString());
					w.WriteEndElement();
				}
				w.WriteEndElement();
			}
			w.WriteEndElement();
			w.WriteStartElement("TimeItemLayouts");
			for (int i = 0; i < timeItemLayouts.Count; i++)
				WriteLayout(w, timeItemLayouts[i]);
			w.WriteEndElement();
		}
		private void WriteLayout(XmlWriter w, TimeItemLayout l)
		{
			w.WriteStartElement("TimeItemLayout");
			if (l.Name != null)
				w.WriteAttributeString("Name", l.Name);
			// The color's alpha is packed ahead of the comma; for example, Color.FromArgb(128,
			// 255, 0, 0) gives "128,#FF0000".
			w.WriteAttributeString("Color", l.Color.A.ToString() + "," + ColorTranslator.ToHtml(l.Color));
			w.WriteAttributeString("TopInset", l.TopInset.ToString());
			w.WriteAttributeString("BottomInset", l.BottomInset.ToString());
			w.WriteEndElement();
		}
		/// <summary>
		/// Each Row holds its Cell elements, then a TimeItem for every item in each layer, then a
		/// nested Rows for its sub nodes, through recursion.
		/// </summary>
		private void WriteNodes(XmlWriter w, GridNodes nodes)
		{
			w.WriteStartElement("Rows");
			for (int i = 0; i < nodes.Count; i++)
			{
				GridNode n = nodes[i];
				w.WriteStartElement("Row");
				for (int c = 0; c < n.cells.Count; c++)
				{
					object v = n.GetCell(c).Content.Value;
					// Null is written as an empty string, DateTime through XmlConvert, and every
					// other value through ToString.
					w.WriteElementString("Cell", v == null ? "" : (v is DateTime ? XmlConvert.ToString((DateTime)v, XmlDateTimeSerializationMode.Unspecified) : v.ToString()));
				}
				if (n.ganttRow != null)
				{
					for (int l = 0; l < n.ganttRow.Layers.Count; l++)
					{
						Layer layer = n.ganttRow.Layers[l];
						for (int t = 0; t < layer.Count; t++)
						{
							TimeItem ti = layer[t];
							w.WriteStartElement("TimeItem");
							w.WriteAttributeString("Layer", l.ToString());
							w.WriteAttributeString("Start", XmlConvert.ToString(ti.Start, XmlDateTimeSerializationMode.Unspecified));
							w.WriteAttributeString("Stop", XmlConvert.ToString(ti.Stop, XmlDateTimeSerializationMode.Unspecified));
							// A layout is linked by name only, so an item with an unnamed layout
							// gets no Layout attribute.
							if (ti.TimeItemLayout != null && ti.TimeItemLayout.Name != null)
								w.WriteAttributeString("Layout", ti.TimeItemLayout.Name);
							// HasTexts is checked first, so TimeItemTexts is only read when the
							// item has texts.
							for (int k = 0; ti.HasTexts && k < ti.TimeItemTexts.Count; k++)
								w.WriteElementString("Text", ti.TimeItemTexts[k].Text);
							w.WriteEndElement();
						}
					}
				}
				if (n.SubNodes.Count > 0)
					WriteNodes(w, n.SubNodes);
				w.WriteEndElement();
			}
			w.WriteEndElement();
		}
	}
}

/*
 * Prints the demo chart onto plain bitmaps by calling the form's print handlers by name, then
 * counts GreenYellow pixels in regions to tell where bars and grid landed; HasMorePages gives the
 * page count. Begin runs before each job because it resets the form's page state. The last test
 * writes an image map, a JPEG and an XML file through the form's buttons and reads them back.
 */
using System;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Windows.Forms;
using System.Xml;
using MelriLia.GTP;
using Xunit;

namespace GanttTests
{
	/// <summary>
	/// Printing through the form's page handlers on a bitmap, image maps and XML.
	/// </summary>
	public class OutputTests
	{
		static PrintPageEventArgs Page(Bitmap b)
		{
			// A 700 by 1000 printable area with 50-pixel margins on an 800 by 1100 page.
			return new PrintPageEventArgs(Graphics.FromImage(b), new Rectangle(50, 50, 700, 1000), new Rectangle(0, 0, 800, 1100), null);
		}
		static int Green(Bitmap b, Rectangle r)
		{
			int n = 0;
			// Samples every second pixel in each direction, a quarter of the region.
			for (int x = r.Left; x < r.Right; x += 2)
				for (int y = r.Top; y < r.Bottom; y += 2)
					n += b.GetPixel(x, y).ToArgb() == Color.GreenYellow.ToArgb() ? 1 : 0;
			return n;
		}
		static bool Print(GanttWindow w, string handler, Bitmap b)
		{
			PrintPageEventArgs e = Page(b);
			Ui.Call(w.Form, handler, w.Form, e);
			return e.HasMorePages;
		}
		static void Begin(GanttWindow w)
		{
			// Setting the private firstInx flag and then running pd_BeginPrint starts a job as a
			// fresh print would.
			w.Form.GetType().GetField("firstInx", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(w.Form, true);
			Ui.Call(w.Form, "pd_BeginPrint", w.Form, new PrintEventArgs());
		}

		[Fact]
		public void PrintPreviewAlternatesSpanAndContinuation()
		{
			using (GanttWindow w = new GanttWindow())
			{
				DateScaler ds = w.Gantt.DateScaler;
				DateTime start = ds.StartTime;
				Begin(w);
				Bitmap first = new Bitmap(800, 1100);
				// The demo takes two pages. The first has bars right of x = 120 but no green in
				// the grid strip; the second has green there.
				Assert.True(Print(w, "pd_PrintPage", first));
				Bitmap second = new Bitmap(800, 1100);
				Assert.False(Print(w, "pd_PrintPage", second));
				// Printing leaves the scale's start time where it was.
				Assert.Equal(start, ds.StartTime);
				Rectangle grid = new Rectangle(20, 70, 100, 280);
				Assert.Equal(0, Green(first, grid));
				Assert.True(Green(second, grid) > 0);
				Assert.True(Green(first, new Rectangle(120, 70, 600, 280)) > 0);

				w.Press("buttonLoadALot_Click");
				Begin(w);
				Assert.True(Print(w, "pd_PrintPage", first));
				Assert.True(Print(w, "pd_PrintPage", second));
				// With many rows, each of these pages reports more to come.
				Assert.True(Print(w, "pd_PrintPage", first));

				w.Press("buttonClear_Click");
				Begin(w);
				// An empty chart prints on one page only.
				Assert.False(Print(w, "pd_PrintPage", first));
				Ui.Call(w.Form, "pd_EndPrint", w.Form, new PrintEventArgs());
			}
		}

		[Fact]
		public void PrintWithScalingAndCramOnOnePage()
		{
			using (GanttWindow w = new GanttWindow())
			{
				Bitmap b = new Bitmap(800, 1100);
				Begin(w);
				// Scaled printing fits the demo on one page, with all its green in the top 200
				// pixels of the printable area.
				Assert.False(Print(w, "pd_PrintPageWithScaling", b));
				Assert.True(Green(b, new Rectangle(50, 50, 700, 200)) > 0);
				Assert.Equal(0, Green(b, new Rectangle(50, 250, 700, 200)));

				w.Press("buttonLoadALot_Click");
				Begin(w);
				int pages = 1;
				while (Print(w, "pd_PrintPageWithScaling", b))
					pages++;
				// Worked example: with a DateScalerHeight of 40, 1010 * 28 / 1960 = 14 by integer
				// division, plus 1 gives 15 pages.
				Assert.Equal(1010 * 28 / (2 * 1000 - w.Gantt.DateScalerHeight) + 1, pages);

				Begin(w);
				// This handler never asks for a second page.
				Assert.False(Print(w, "pd_PrintPage_EverythingInOneOnePageNoMatterWhat", b));
			}
		}

		[Fact]
		public void ImageMapsAndSerialization()
		{
			string dir = Path.Combine(Path.GetTempPath(), "out" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);
			string old = Environment.CurrentDirectory;
			// Runs with a fresh temporary directory as the current directory, which is restored in
			// finally.
			Environment.CurrentDirectory = dir;
			try
			{
				using (GanttWindow w = new GanttWindow())
				{
					int boxes = 0;
					Timer t = Ui.WhenShown<Form>("MessageBoxForm", delegate(Form f)
					{
						boxes++;
						f.Close();
					});
					w.Press("buttonTestImageMaps_Click");
					t.Dispose();
					// Making the map shows exactly one message box.
					Assert.Equal(1, boxes);
					string htm = File.ReadAllText(@"c:\temp\phGTPNETImagemap.htm");
					Assert.Contains("<map name=\"MyImageMap\">", htm);
					Assert.Contains("Title='ForwardPan' href='ForwardPan'>", htm);
					Assert.Contains("href='GridCell3_0'>", htm);
					// Grid cell 3_0 has an area in the map, but 3_2 does not.
					Assert.DoesNotContain("href='GridCell3_2'>", htm);
					TimeItem ti = GanttRow.FromGridNode(w.Gantt.Grid.RootNodes[0]).Layers[0][0];
					Rectangle r = w.Gantt.TimeItemArea.Bounds;
					int x = r.X + w.Gantt.DateScaler.TimeToPixel(ti.Start);
					// The first bar's area starts at the chart area's left plus the bar's start
					// pixel, 3 pixels below the area's top.
					Assert.Contains("coords=\"" + x + "," + (r.Y + 3) + ",", htm);
					Assert.True(new FileInfo(@"c:\temp\phGTPNETImage.jpeg").Length > 1000);
					Bitmap pic = (Bitmap)((PictureBox)w.Field("pictureBoxImageMaps")).Image;
					Color c = pic.GetPixel(x + 10, r.Y + 10);
					// Inside that bar, the shown picture is strongly green with little blue.
					Assert.True(c.G > 200 && c.B < 80);

					w.Press("buttonSerialize_Click");
					XmlDocument doc = new XmlDocument();
					doc.Load(@"c:\temp\GanttAsXML.xml");
					// XPath counts from 1, so Row[1] is the first row and Row[4]/Cell[1] is the
					// fourth row's first cell.
					Assert.Equal(6, doc.SelectNodes("/Gantt/Columns/Column").Count);
					Assert.Equal(10, doc.SelectNodes("/Gantt/Rows/Row").Count);
					Assert.Equal(100, doc.SelectNodes("/Gantt/Rows/Row[1]/TimeItem[@Layout='WorkTimeAware']").Count);
					Assert.Equal("3", doc.SelectSingleNode("/Gantt/Rows/Row[4]/Cell[1]").InnerText);
					Assert.Equal(2, doc.SelectNodes("/Gantt/Calendars/Calendar[1]/CalendarEntry").Count);
				}
			}
			finally
			{
				Environment.CurrentDirectory = old;
			}
		}
	}
}

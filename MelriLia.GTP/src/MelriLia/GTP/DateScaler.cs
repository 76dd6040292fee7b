/*
 * Draws and drives the time axis over the chart, and maps between times and pixels. Every mapping
 * goes through effective ticks, a count that leaves out hidden hours, so mapping, panning and
 * zooming all give hidden hours zero width. Painting picks the finest marker step whose labels
 * fit. It draws that step's labels in the lower half and the next coarser step's span texts in the
 * upper half, turning every shape through the Gantt for schedule mode. Pan buttons, dragging and
 * the wheel all change the span through ChangeSpan, which raises the event and applies the bounds.
 */
using System;
using System.Drawing;
using System.Collections;
using System.ComponentModel;
using System.Globalization;
using System.Windows.Forms;
using MelriLia.GTP.NonLinearTime;

namespace MelriLia.GTP.NonLinearTime
{
	/// <summary>
	/// The step between the date scaler's markers.
	/// </summary>
	public enum TimeResolution
	{
		Hours,
		Days,
		Weeks,
		Months,
		Years
	}
}

namespace MelriLia.GTP
{
	public enum DateScalerChangeKind
	{
		Pan,
		Zoom
	}

	public enum ResizingType
	{
		KeepSpan
	}

	public enum FishEyeMagnification
	{
		Low
	}

	public delegate void BeforeScaleOrSpanChangeEventHandler(DateScaler dateScaler, BeforeScaleOrSpanChangeArgs e);

	/// <summary>
	/// A span change the user asked for; a handler may change the new span.
	/// </summary>
	public class BeforeScaleOrSpanChangeArgs : EventArgs
	{
		private DateScalerChangeKind dateScalerChangeKind;
		private DateTime newStartTime;
		private DateTime newStopTime;

		internal BeforeScaleOrSpanChangeArgs(DateScalerChangeKind aKind, DateTime aStart, DateTime aStop)
		{
			dateScalerChangeKind = aKind;
			newStartTime = aStart;
			newStopTime = aStop;
		}
		public DateScalerChangeKind DateScalerChangeKind
		{
			get { return dateScalerChangeKind; }
		}
		public DateTime NewStartTime
		{
			get { return newStartTime; }
			set { newStartTime = value; }
		}
		public DateTime NewStopTime
		{
			get { return newStopTime; }
			set { newStopTime = value; }
		}
	}

	/// <summary>
	/// The time axis over the chart: a band of span texts over a band of markers, pan buttons at
	/// its ends. Hidden hours take no width.
	/// </summary>
	[TypeConverter(typeof(ExpandableObjectConverter))]
	public class DateScaler : OffscreenDraw
	{
		private const int PanButtonSize = 14;
		private Gantt gantt;
		/// <summary>
		/// The span the axis shows, by default one month around today. StartTime, StopTime and
		/// TimeSpanSet set it without applying the bounds or raising the event.
		/// </summary>
		private DateTime startTime = DateTime.Today.AddDays(-15);
		private DateTime stopTime = DateTime.Today.AddDays(15);
		/// <summary>
		/// Only ChangeSpan keeps the span inside these bounds; setting them does not move the
		/// current span.
		/// </summary>
		private DateTime lowerBound = DateTime.MinValue;
		private DateTime upperBound = DateTime.MaxValue;
		private Font markerTextFont = new Font(FontFamily.GenericSansSerif, 7.5f);
		private Font spanTextFont = new Font(FontFamily.GenericSansSerif, 8f, FontStyle.Bold);
		private Color markerTextColor = Color.Black;
		private Color spanTextColor = Color.SlateGray;
		private Color scaleMarkerColor = Color.Black;
		private bool showWeekNumbers = false;
		private bool useDayNumbersNotWeeks = true;
		private DayOfWeek startOfWeek = DayOfWeek.Monday;
		private ResizingType resizeType = ResizingType.KeepSpan;
		private Color fishEyeColor = Color.AliceBlue;
		private bool fishEyeenabled = false;
		private FishEyeMagnification fishEyeMagnification = FishEyeMagnification.Low;
		/// <summary>
		/// One flag per hour of the day, index 0 to 23; a set flag hides that hour on every day.
		/// </summary>
		private bool[] hidden = new bool[24];
		/// <summary>
		/// Bare objects whose identity names each pan button; PanRect compares them by reference.
		/// </summary>
		private object backwardPan = new object();
		private object forwardPan = new object();
		/// <summary>
		/// The last drag position along the axis, or -1 when no drag is in progress.
		/// </summary>
		private int dragX = -1;
		/// <summary>
		/// When positive, replaces the control's own length in AxisLength.
		/// </summary>
		internal int printLength = 0;

		public event BeforeScaleOrSpanChangeEventHandler OnBeforeScaleOrSpanChange;

		internal DateScaler(Gantt aGantt)
		{
			gantt = aGantt;
		}
		public DateTime StartTime
		{
			get { return startTime; }
			set { startTime = value; gantt.RefreshAll(); }
		}
		public DateTime StopTime
		{
			get { return stopTime; }
			set { stopTime = value; gantt.RefreshAll(); }
		}
		public DateTime LowerBound
		{
			get { return lowerBound; }
			set { lowerBound = value; }
		}
		public DateTime UpperBound
		{
			get { return upperBound; }
			set { upperBound = value; }
		}
		public Font MarkerTextFont
		{
			get { return markerTextFont; }
			set { markerTextFont = value; Invalidate(); }
		}
		public Font SpanTextFont
		{
			get { return spanTextFont; }
			set { spanTextFont = value; Invalidate(); }
		}
		public Color MarkerTextColor
		{
			get { return markerTextColor; }
			set { markerTextColor = value; Invalidate(); }
		}
		public Color SpanTextColor
		{
			get { return spanTextColor; }
			set { spanTextColor = value; Invalidate(); }
		}
		public Color ScaleMarkerColor
		{
			get { return scaleMarkerColor; }
			set { scaleMarkerColor = value; Invalidate(); }
		}
		public bool ShowWeekNumbers
		{
			get { return showWeekNumbers; }
			set { showWeekNumbers = value; Invalidate(); }
		}
		public bool UseDayNumbersNotWeeks
		{
			get { return useDayNumbersNotWeeks; }
			set { useDayNumbersNotWeeks = value; Invalidate(); }
		}
		public DayOfWeek StartOfWeek
		{
			get { return startOfWeek; }
			set { startOfWeek = value; gantt.RefreshAll(); }
		}
		/// <summary>
		/// KeepSpan: a resized chart keeps its span.
		/// </summary>
		public ResizingType ResizeType
		{
			get { return resizeType; }
			set { resizeType = value; }
		}
		public Color FishEyeColor
		{
			get { return fishEyeColor; }
			set { fishEyeColor = value; }
		}
		public bool FishEyeenabled
		{
			get { return fishEyeenabled; }
			set { fishEyeenabled = value; }
		}
		public FishEyeMagnification FishEyeMagnification
		{
			get { return fishEyeMagnification; }
			set { fishEyeMagnification = value; }
		}
		/// <summary>
		/// Stands for the pan button at the scaler's start.
		/// </summary>
		[Browsable(false)]
		public object BackwardPan
		{
			get { return backwardPan; }
		}
		/// <summary>
		/// Stands for the pan button at the scaler's end.
		/// </summary>
		[Browsable(false)]
		public object ForwardPan
		{
			get { return forwardPan; }
		}

		public void TimeSpanSet(DateTime aStart, DateTime aStop)
		{
			startTime = aStart;
			stopTime = aStop;
			gantt.RefreshAll();
		}

		/// <summary>
		/// Those hours of every day take no width.
		/// </summary>
		public void HideHours(int[] hours)
		{
			// The new list replaces any earlier one, so hours left out become visible again. An
			// hour outside 0 to 23 throws IndexOutOfRangeException; duplicates are harmless.
			hidden = new bool[24];
			foreach (int h in hours)
				hidden[h] = true;
			gantt.RefreshAll();
		}

		private long VisiblePerDay
		{
			get
			{
				int n = 0;
				for (int h = 0; h < 24; h++)
				{
					if (!hidden[h])
						n++;
				}
				return n * TimeSpan.TicksPerHour;
			}
		}
		/// <summary>
		/// Ticks since DateTime.MinValue, hidden hours left out.
		/// </summary>
		internal long Effective(DateTime t)
		{
			// Example with hours 0 to 7 hidden: a day counts 16 visible hours, so day N at 09:30
			// maps to N × 16 h, plus 1 h for hour 8, plus 30 minutes. A time inside a hidden hour
			// gets no within-hour part, so 05:15 maps to the same value as 08:00.
			long within = t.Ticks % TimeSpan.TicksPerDay;
			int hour = (int)(within / TimeSpan.TicksPerHour);
			long sum = (t.Ticks / TimeSpan.TicksPerDay) * VisiblePerDay;
			for (int h = 0; h < hour; h++)
			{
				if (!hidden[h])
					sum += TimeSpan.TicksPerHour;
			}
			if (!hidden[hour])
				sum += within % TimeSpan.TicksPerHour;
			return sum;
		}
		internal DateTime FromEffective(long e)
		{
			long vpd = VisiblePerDay;
			// Undoes Effective. Whole visible days give whole calendar days, and the remainder is
			// walked through the visible hours until it fits inside one. With hours 0 to 7 hidden,
			// a remainder of 1.5 h passes hour 8 and lands at 09:30.
			long rem = e % vpd;
			long ticks = (e / vpd) * TimeSpan.TicksPerDay;
			for (int h = 0; h < 24; h++)
			{
				if (hidden[h])
					continue;
				if (rem < TimeSpan.TicksPerHour)
					return new DateTime(ticks + h * TimeSpan.TicksPerHour + rem);
				rem -= TimeSpan.TicksPerHour;
			}
			return new DateTime(ticks);
		}
		internal int AxisLength
		{
			get
			{
				if (printLength > 0)
					return printLength;
				// In schedule mode time runs down the control, so its height is the axis length.
				return gantt.ScheduleMode ? Height : Width;
			}
		}
		private double PixelsPerTick
		{
			// Math.Max keeps the divisor at least one tick, so an empty or reversed span causes no
			// division by zero.
			get { return AxisLength / (double)Math.Max(1, Effective(stopTime) - Effective(startTime)); }
		}
		public int TimeToPixel(DateTime aTime)
		{
			double x = (Effective(aTime) - Effective(startTime)) * PixelsPerTick;
			// Times far outside the span are clamped to ±100000 pixels before rounding, which
			// keeps the result inside int range.
			return (int)Math.Round(Math.Max(-100000, Math.Min(100000, x)));
		}
		internal DateTime PixelToTime(int x)
		{
			// The inverse of TimeToPixel, counted in effective ticks, so a pixel never maps into a
			// hidden hour.
			return FromEffective(Effective(startTime) + (long)(x / PixelsPerTick));
		}
		/// <summary>
		/// The nearest multiple of aSpan.
		/// </summary>
		public DateTime SnapTime(DateTime aTime, TimeSpan aSpan)
		{
			// Multiples are counted from DateTime.MinValue, not from the span's start. With a
			// 15-minute span, 10:08 is 40.53 quarter hours into its day and rounds to 10:15. An
			// exact half rounds to even under Math.Round, so 10:07:30 gives 10:00.
			long n = (long)Math.Round(aTime.Ticks / (double)aSpan.Ticks);
			return new DateTime(n * aSpan.Ticks);
		}

		/// <summary>
		/// The marker step that suits the width.
		/// </summary>
		internal TimeResolution Resolution
		{
			get
			{
				// A sample label for each step is measured against that step's width in pixels.
				// Years is never measured and serves as the fallback.
				string[] samples = new string[] { "88", "88", "w88", "Sep", "8888" };
				// Units are in effective ticks, so a day is only its visible hours; a month counts
				// as 30 days and a year as 365.
				long[] units = new long[] { TimeSpan.TicksPerHour, VisiblePerDay, 7 * VisiblePerDay, 30 * VisiblePerDay, 365 * VisiblePerDay };
				// A 1×1 bitmap provides a Graphics for measuring text outside of painting.
				using (Bitmap b = new Bitmap(1, 1))
				using (Graphics g = Graphics.FromImage(b))
				{
					for (int i = 0; i < 4; i++)
					{
						// Steps are tried from finest to coarsest; the first whose width holds its
						// sample plus 4 pixels wins.
						if (units[i] * PixelsPerTick >= g.MeasureString(samples[i], markerTextFont).Width + 4)
							return (TimeResolution)i;
					}
				}
				return TimeResolution.Years;
			}
		}
		private DateTime Floor(DateTime t, TimeResolution res)
		{
			switch (res)
			{
				case TimeResolution.Hours:
					return new DateTime(t.Year, t.Month, t.Day, t.Hour, 0, 0);
				case TimeResolution.Days:
					return t.Date;
				case TimeResolution.Weeks:
					// Goes back to the most recent StartOfWeek. Example: with Monday as the start,
					// a Wednesday goes back (3 − 1 + 7) % 7 = 2 days, and a Sunday goes back 6.
					return t.Date.AddDays(-(((int)t.DayOfWeek - (int)startOfWeek + 7) % 7));
				case TimeResolution.Months:
					return new DateTime(t.Year, t.Month, 1);
				default:
					return new DateTime(t.Year, 1, 1);
			}
		}
		private DateTime Next(DateTime t, TimeResolution res)
		{
			switch (res)
			{
				case TimeResolution.Hours:
					return t.AddHours(1);
				case TimeResolution.Days:
					return t.AddDays(1);
				case TimeResolution.Weeks:
					return t.AddDays(7);
				case TimeResolution.Months:
					return t.AddMonths(1);
				default:
					return t.AddYears(1);
			}
		}
		/// <summary>
		/// The marker times of a resolution from the span's start to its stop.
		/// </summary>
		internal ArrayList Markers(TimeResolution res)
		{
			ArrayList ret = new ArrayList();
			DateTime t = Floor(startTime, res);
			// The stop time is included. Stopping before year 9999 keeps Next from passing
			// DateTime.MaxValue.
			while (t <= stopTime && t.Year < 9999)
			{
				// Hidden hours get no marker; coarser steps are kept even when they begin inside a
				// hidden hour.
				if (res != TimeResolution.Hours || !hidden[t.Hour])
					ret.Add(t);
				t = Next(t, res);
			}
			return ret;
		}
		private string Label(DateTime t, TimeResolution res, bool upper)
		{
			// Upper labels name the span of the coarser step: a day for hour markers, a year for
			// month markers, otherwise month and year.
			if (upper)
			{
				if (res == TimeResolution.Hours)
					return t.ToString("ddd d MMM yyyy");
				if (res == TimeResolution.Months)
					return t.ToString("yyyy");
				return t.ToString("MMMM yyyy");
			}
			switch (res)
			{
				case TimeResolution.Hours:
					return t.Hour.ToString("00");
				case TimeResolution.Days:
					// The single-letter weekday is the first letter of the current culture's
					// abbreviated day name.
					return useDayNumbersNotWeeks ? t.Day.ToString() : t.ToString("ddd").Substring(0, 1);
				case TimeResolution.Weeks:
					if (showWeekNumbers)
						return "w" + CultureInfo.CurrentCulture.Calendar.GetWeekOfYear(t, CalendarWeekRule.FirstFourDayWeek, startOfWeek);
					return t.ToString("d MMM");
				case TimeResolution.Months:
					return t.ToString("MMM");
				default:
					return t.ToString("yyyy");
			}
		}
		/// <summary>
		/// Maps a marker step to the coarser step of the span band: hours to days, days and weeks
		/// to months, months and years to years.
		/// </summary>
		private static TimeResolution Upper(TimeResolution res)
		{
			if (res == TimeResolution.Hours)
				return TimeResolution.Days;
			if (res == TimeResolution.Months || res == TimeResolution.Years)
				return TimeResolution.Years;
			return TimeResolution.Months;
		}

		internal override void Draw(Graphics g, Size aSize)
		{
			// Turning the size gives the length along the axis and the thickness across it, in
			// both modes.
			Rectangle r = gantt.Turn(new Rectangle(Point.Empty, aSize));
			PaintTo(g, r.Width, r.Height);
		}

		/// <summary>
		/// Draws the scaler length long along the time axis and thickness across it.
		/// </summary>
		internal void PaintTo(Graphics g, int length, int thickness)
		{
			// The upper half holds span texts and the lower half holds markers.
			int band = thickness / 2;
			TimeResolution res = Resolution;
			// Calendars are shaded in the lower band before the lines and texts, so those are
			// drawn on top.
			gantt.PaintCalendars(g, length, band, thickness - band, true);
			Pen markerPen = new Pen(scaleMarkerColor);
			SolidBrush markerBrush = new SolidBrush(markerTextColor);
			SolidBrush spanBrush = new SolidBrush(spanTextColor);
			ArrayList markers = Markers(res);
			for (int i = 0; i < markers.Count; i++)
			{
				DateTime t = (DateTime)markers[i];
				int x = TimeToPixel(t);
				// Each label is centred in the gap up to the next marker. The last label uses the
				// position where its next step would fall.
				int x2 = i + 1 < markers.Count ? TimeToPixel((DateTime)markers[i + 1]) : TimeToPixel(Next(t, res));
				g.DrawLine(markerPen, gantt.Turn(new Point(x, band)), gantt.Turn(new Point(x, thickness)));
				Grid.DrawText(g, Label(t, res, false), markerTextFont, markerBrush, gantt.Turn(new Rectangle(x, band, x2 - x, thickness - band)), StringAlignment.Center);
			}
			// At Years there is no coarser step, so the span band stays empty.
			if (res != TimeResolution.Years)
			{
				TimeResolution up = Upper(res);
				foreach (DateTime t in Markers(up))
				{
					int x = TimeToPixel(t);
					// Span texts are clipped to leave room for the pan buttons at both ends, and
					// are skipped when no room remains between them.
					int x1 = Math.Max(x, PanButtonSize);
					int x2 = Math.Min(TimeToPixel(Next(t, up)), length - PanButtonSize);
					g.DrawLine(markerPen, gantt.Turn(new Point(x, 0)), gantt.Turn(new Point(x, band)));
					if (x2 > x1)
						Grid.DrawText(g, Label(t, res, true), spanTextFont, spanBrush, gantt.Turn(new Rectangle(x1, 0, x2 - x1, band)), StringAlignment.Near);
				}
			}
			g.DrawLine(markerPen, gantt.Turn(new Point(0, band)), gantt.Turn(new Point(length, band)));
			g.DrawLine(markerPen, gantt.Turn(new Point(0, thickness - 1)), gantt.Turn(new Point(length, thickness - 1)));
			DrawPanButton(g, PanRect(backwardPan, length, band), false);
			DrawPanButton(g, PanRect(forwardPan, length, band), true);
			markerPen.Dispose();
			markerBrush.Dispose();
			spanBrush.Dispose();
		}
		/// <summary>
		/// The screen rectangle of a pan button.
		/// </summary>
		internal Rectangle PanRect(object aButton, int length, int band)
		{
			// Any object other than BackwardPan is given the forward button's position.
			int x = aButton == backwardPan ? 0 : length - PanButtonSize;
			return gantt.Turn(new Rectangle(x, 0, PanButtonSize, band));
		}
		private void DrawPanButton(Graphics g, Rectangle r, bool forward)
		{
			// Arrows point along the time axis: up and down in schedule mode, left and right
			// otherwise.
			ControlPaint.DrawScrollButton(g, r, gantt.ScheduleMode ? (forward ? ScrollButton.Down : ScrollButton.Up) : (forward ? ScrollButton.Right : ScrollButton.Left), ButtonState.Flat);
		}

		/// <summary>
		/// Raises OnBeforeScaleOrSpanChange, keeps the span inside the bounds and applies it.
		/// </summary>
		internal void ChangeSpan(DateScalerChangeKind aKind, DateTime aStart, DateTime aStop)
		{
			BeforeScaleOrSpanChangeArgs e = new BeforeScaleOrSpanChangeArgs(aKind, aStart, aStop);
			// A handler sees the requested span and may replace it through NewStartTime and
			// NewStopTime before the bounds apply.
			if (OnBeforeScaleOrSpanChange != null)
				OnBeforeScaleOrSpanChange(this, e);
			DateTime s = e.NewStartTime;
			DateTime t = e.NewStopTime;
			// The span is shifted, keeping its length, to sit inside the bounds; a span longer
			// than the bounds ends up exactly equal to them. Example with bounds Jan 1 to Jan 31:
			// Dec 25–Jan 5 becomes Jan 1–Jan 12. Dec 20–Feb 10 first moves to Jan 1–Feb 22, is
			// pulled back to Dec 10–Jan 31, and then has its start raised to Jan 1. The shift
			// counts plain time, hidden hours included.
			if (s < lowerBound)
			{
				t = t + (lowerBound - s);
				s = lowerBound;
			}
			if (t > upperBound)
			{
				s = s - (t - upperBound);
				t = upperBound;
			}
			if (s < lowerBound)
				s = lowerBound;
			TimeSpanSet(s, t);
		}
		/// <summary>
		/// Pans by a number of pixels along the time axis, from the span given in effective ticks.
		/// </summary>
		internal void PanPixels(long aStart, long aStop, int dx)
		{
			// Pixels become effective ticks, so hidden hours take no drag distance. Subtracting
			// moves the span against the drag, so the content follows the pointer.
			long d = (long)(dx / PixelsPerTick);
			ChangeSpan(DateScalerChangeKind.Pan, FromEffective(aStart - d), FromEffective(aStop - d));
		}
		private void PanStep(bool forward)
		{
			TimeResolution res = Resolution;
			DateTime t = Floor(startTime, res);
			// One step of the current marker resolution at the start, so a month step uses that
			// month's real length.
			TimeSpan step = Next(t, res) - t;
			if (!forward)
				step = -step;
			ChangeSpan(DateScalerChangeKind.Pan, startTime + step, stopTime + step);
		}

		private int Along(MouseEventArgs e)
		{
			return gantt.ScheduleMode ? e.Y : e.X;
		}
		protected override void OnMouseDown(MouseEventArgs e)
		{
			base.OnMouseDown(e);
			// Taking focus lets this control receive the wheel events that zoom.
			Focus();
			// The band is half the thickness across the axis, which is the width in schedule mode.
			int band = (gantt.ScheduleMode ? Width : Height) / 2;
			if (e.Button != MouseButtons.Left)
				return;
			if (PanRect(backwardPan, AxisLength, band).Contains(e.X, e.Y))
				PanStep(false);
			else if (PanRect(forwardPan, AxisLength, band).Contains(e.X, e.Y))
				PanStep(true);
			else
			{
				// A press anywhere else starts a drag from this position.
				dragX = Along(e);
			}
		}
		protected override void OnMouseMove(MouseEventArgs e)
		{
			base.OnMouseMove(e);
			if (dragX >= 0 && e.Button == MouseButtons.Left)
			{
				PanPixels(Effective(startTime), Effective(stopTime), Along(e) - dragX);
				// Each move pans only by the distance since the previous one.
				dragX = Along(e);
			}
		}
		protected override void OnMouseUp(MouseEventArgs e)
		{
			base.OnMouseUp(e);
			// Ends any drag, whichever button was released.
			dragX = -1;
		}
		protected override void OnMouseWheel(MouseEventArgs e)
		{
			base.OnMouseWheel(e);
			long s = Effective(startTime);
			long t = Effective(stopTime);
			// The time under the pointer is the zoom centre. Both ends move towards or away from
			// it by the factor, so that time stays under the pointer. Example: with a span of 0 to
			// 1000 effective ticks, the pointer at 400 and a forward wheel turn (0.8), the new
			// span is 80 to 880.
			long mid = s + (long)(Along(e) / PixelsPerTick);
			double f = e.Delta > 0 ? 0.8 : 1.25;
			ChangeSpan(DateScalerChangeKind.Zoom, FromEffective(mid - (long)((mid - s) * f)), FromEffective(mid + (long)((t - mid) * f)));
		}
		protected override void OnResize(EventArgs e)
		{
			base.OnResize(e);
			// With KeepSpan the span is unchanged, so a resize changes pixels per tick and
			// everything must redraw.
			gantt.RefreshAll();
		}
	}
}

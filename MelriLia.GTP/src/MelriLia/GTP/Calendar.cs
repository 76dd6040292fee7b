/*
 * Holds a Gantt's calendars, which are named sets of entries. Each entry is a period that can
 * repeat at a fixed interval. Occurrences expands an entry into concrete start and stop pairs for
 * a time window. The chart shades those pairs, and BlockedUntil uses them to test whether a moment
 * is covered. Adding a calendar, or changing its entries, redraws the Gantt. Entries changed
 * before their calendar is added to a Calendars cause no redraw, because the calendar's gantt is
 * still null.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Collections;
using System.ComponentModel;

namespace MelriLia.GTP
{
	public enum CalendarBrushKind
	{
		Solid,
		Hatch
	}

	/// <summary>
	/// The calendars of a Gantt; their entries are drawn in the date scaler and the chart.
	/// </summary>
	public class Calendars
	{
		private ArrayList list = new ArrayList();
		internal Gantt gantt;

		internal Calendars(Gantt aGantt)
		{
			gantt = aGantt;
		}
		public void Add(Calendar aCalendar)
		{
			// The calendar takes this Gantt so that later changes to its entries can redraw it.
			aCalendar.gantt = gantt;
			list.Add(aCalendar);
			gantt.RefreshAll();
		}
		public int Count
		{
			get
			{
				return list.Count;
			}
		}
		public Calendar this[int index]
		{
			get
			{
				return (Calendar)list[index];
			}
		}
	}

	/// <summary>
	/// A named set of calendar entries (blocked or marked time).
	/// </summary>
	[TypeConverter(typeof(ExpandableObjectConverter))]
	public class Calendar
	{
		private string name;
		private CalendarEntries calendarEntries;
		internal Gantt gantt;

		public Calendar()
		{
			calendarEntries = new CalendarEntries(this);
		}
		public string Name
		{
			get
			{
				return name;
			}
			set
			{
				name = value;
			}
		}
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		public CalendarEntries CalendarEntries
		{
			get
			{
				return calendarEntries;
			}
		}
		/// <summary>
		/// The end of the entry occurrence that holds aTime, or DateTime.MinValue when none does.
		/// </summary>
		internal DateTime BlockedUntil(DateTime aTime)
		{
			// Stays MinValue unless some occurrence covers aTime. The window from aTime to one
			// tick later is half-open: an occurrence stopping exactly at aTime does not count,
			// while one starting at aTime does. Of several covering occurrences, the latest stop
			// wins.
			DateTime ret = DateTime.MinValue;
			for (int i = 0; i < calendarEntries.Count; i++)
			{
				ArrayList occ = calendarEntries[i].Occurrences(aTime, aTime.AddTicks(1));
				for (int j = 0; j < occ.Count; j += 2)
				{
					if ((DateTime)occ[j + 1] > ret)
						ret = (DateTime)occ[j + 1];
				}
			}
			return ret;
		}
	}

	public class CalendarEntries
	{
		private ArrayList list = new ArrayList();
		private Calendar calendar;

		internal CalendarEntries(Calendar aCalendar)
		{
			calendar = aCalendar;
		}
		public void Add(CalendarEntry aEntry)
		{
			list.Add(aEntry);
			Changed();
		}
		public void Clear()
		{
			list.Clear();
			Changed();
		}
		public int Count
		{
			get
			{
				return list.Count;
			}
		}
		public CalendarEntry this[int index]
		{
			get
			{
				return (CalendarEntry)list[index];
			}
		}
		private void Changed()
		{
			if (calendar.gantt != null)
				calendar.gantt.RefreshAll();
		}
	}

	/// <summary>
	/// A period from Start to Stop, repeated every Frequency from Start (zero: once).
	/// </summary>
	[TypeConverter(typeof(ExpandableObjectConverter))]
	public class CalendarEntry
	{
		private DateTime start;
		private DateTime stop;
		private TimeSpan frequency = TimeSpan.Zero;
		private Color color = Color.Gray;
		private byte alpha = 255;
		private CalendarBrushKind brushKind = CalendarBrushKind.Solid;
		private HatchStyle hatchStyle = HatchStyle.Cross;
		private bool drawInDateScaler = true;
		private bool drawInTimeItemArea = true;
		private object userReference;

		public DateTime Start
		{
			get { return start; }
			set { start = value; }
		}
		public DateTime Stop
		{
			get { return stop; }
			set { stop = value; }
		}
		public TimeSpan Frequency
		{
			get { return frequency; }
			set { frequency = value; }
		}
		public Color Color
		{
			get { return color; }
			set { color = value; }
		}
		public byte Alpha
		{
			get { return alpha; }
			set { alpha = value; }
		}
		public CalendarBrushKind BrushKind
		{
			get { return brushKind; }
			set { brushKind = value; }
		}
		public HatchStyle HatchStyle
		{
			get { return hatchStyle; }
			set { hatchStyle = value; }
		}
		public bool DrawInDateScaler
		{
			get { return drawInDateScaler; }
			set { drawInDateScaler = value; }
		}
		public bool DrawInTimeItemArea
		{
			get { return drawInTimeItemArea; }
			set { drawInTimeItemArea = value; }
		}
		public object UserReference
		{
			get { return userReference; }
			set { userReference = value; }
		}

		/// <summary>
		/// Start and stop of every occurrence that overlaps aFrom..aTo, in pairs.
		/// </summary>
		internal ArrayList Occurrences(DateTime aFrom, DateTime aTo)
		{
			ArrayList ret = new ArrayList();
			TimeSpan length = stop - start;
			long k = 0;
			// Jumps straight to the last repetition that could still reach aFrom instead of
			// walking from Start. Example: Start day 0 08:00, Stop 12:00, Frequency one day,
			// window day 3 10:00 to 11:00. The length is 4 h, and (day 3 06:00 − day 0 08:00) / 1
			// day = 2, so k begins at 2. That occurrence ends day 2 12:00 and is not added; k 3
			// gives day 3 08:00–12:00; k 4 starts past the window and ends the loop.
			if (frequency > TimeSpan.Zero && aFrom - length > start)
				k = (aFrom - length - start).Ticks / frequency.Ticks;
			while (true)
			{
				DateTime s = start.AddTicks(k * frequency.Ticks);
				if (s >= aTo)
					break;
				// Kept only when it ends after aFrom; an occurrence ending exactly at aFrom is
				// dropped.
				if (s + length > aFrom)
				{
					ret.Add(s);
					ret.Add(s + length);
				}
				// A zero or negative Frequency means a single occurrence, so the loop runs once.
				if (frequency <= TimeSpan.Zero)
					break;
				k++;
			}
			return ret;
		}

		internal Brush CreateBrush()
		{
			// Alpha replaces the alpha of Color. The caller owns the brush and must dispose it.
			Color c = Color.FromArgb(alpha, color);
			if (brushKind == CalendarBrushKind.Hatch)
				return new HatchBrush(hatchStyle, c, Color.Transparent);
			return new SolidBrush(c);
		}
	}
}

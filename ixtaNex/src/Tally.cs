/*
 * Collects statistics in static tables that share one lock. Named counters add up sums, watermarks
 * keep the lowest and highest values seen, and timers add up elapsed milliseconds per name. A
 * caller starts a timer, keeps the id it gets back and passes that id to stopTimer, which adds the
 * measurement to the totals for that name. flush writes every table as XML, but only when
 * something changed since the last flush or reset. loadTally reads such a file back and hands each
 * section to its own parser.
 */
using System;
using System.IO;
using System.Xml;
using System.Collections;

using ixtaNex.Utils;

namespace ixtaNex
{
/// <summary>
/// Lowest and highest values reported under one name, each stored with the time it was last reached
/// as a display string.
/// </summary>
public class WaterMark
	{
	public WaterMark() {}
	public long low;
	public String lowTime;
	public long high;
	public String highTime;
	}

/// <summary>
/// While a timer runs, total holds the start time in ticks. It only holds milliseconds after
/// stopTimer.
/// </summary>
public class TimerCell
	{
	public TimerCell() {}
	public String name = "";			// name as key to hashtable collection
	public long total;				// ms accum
	public long lo;						// ms min
	public long hi;						// ms max
	public long count;					// # accumulations
	}

/// <summary>
/// Static class to collect statistics on periodic events
/// </summary>
//----------------------------------------------------------------
//	Tally
//----------------------------------------------------------------
public static class Tally
	{
	/// <summary>
	/// Every public member locks this one string instance. The lock is re-entrant, so
	/// stopTimer(int) can call the two-argument overload while it holds the lock.
	/// </summary>
	static String _lock = "";						// lock for Monitor
	static Hashtable _counters = new Hashtable();	// name, data
	static Hashtable _timers = new Hashtable();		// name, data
	/// <summary>
	/// Running timers keyed by id. reset leaves this table as it is, so a timer started before a
	/// reset can still be stopped after it.
	/// </summary>
	static Hashtable _active = new Hashtable();		// tid, cell
	static Hashtable _waterMarks = new Hashtable();	// name, value
	static bool _dirty = false;						// reset
	/// <summary>
	/// Incremented before each use, so the first id handed out is 2.
	/// </summary>
	static int _tid = 1;

public static void
addToCounter(String counterName, int value)
	{
	lock (_lock)
		{
		_dirty = true;
		long sum = (long)value;
		// A counter row is {running sum as long, time of last add as string}. A new name starts
		// from value alone: adding 5 and then 3 leaves 8.
		object[] row = (object[])_counters[counterName];
		if (row == null)
			row = new object[2];
		else
			sum += (long)row[0];
		row[0] = sum;
		row[1] = (DateTimeUtil.Now()).ToString();
		_counters[counterName] = row;
		}
	}
	
public static void
waterMark(String waterMarkName, long value)
	{
	lock (_lock)
		{
		WaterMark row = (WaterMark)_waterMarks[waterMarkName];
		if (row == null)
			{
			row = new WaterMark();
			row.low = value;
			row.high = value;
			row.lowTime = DateTimeUtil.Now().ToString();
			row.highTime = row.lowTime;
			_dirty = true;
			_waterMarks.Add(waterMarkName, row);
			return;
			}
		// Both checks run, so a value equal to both bounds, such as a repeat of the first value,
		// refreshes both times. Ties count as new extremes.
		if (value <= row.low)
			{
			row.low = value;
			row.lowTime = DateTimeUtil.Now().ToString();
			_dirty = true;
			_waterMarks[waterMarkName] = row;
			}
		if (value >= row.high)
			{
			row.high = value;
			row.highTime = DateTimeUtil.Now().ToString();
			_dirty = true;
			_waterMarks[waterMarkName] = row;
			}
		}
	}

public static void
reset()
	{
	lock (_lock)
		{
		_dirty = false;
 		_counters = new Hashtable();	// name, data
		_timers = new Hashtable();		// name, data
		_waterMarks = new Hashtable();	// name, value
		}
	}

public static int
startTimer(String timerName)
	{
	lock (_lock)
		{
		TimerCell cell = new TimerCell();
		cell.name = timerName;
		cell.total = DateTimeUtil.Now().Ticks;
		_tid++;
		_active[_tid] = cell;
		return _tid;
		}
	}

public static void
stopTimer(int tid)
	{
	lock (_lock)
		{
		stopTimer(tid, DateTimeUtil.Now());
		}
	}
public static void
stopTimer(int tid, DateTime stopTime)
	{
	lock (_lock)
		{
		if (!_active.Contains(tid))
			return;
		_dirty = true;
		TimerCell cell = (TimerCell)_active[tid];
		_active.Remove(tid);
		Int64 n = stopTime.Ticks;
		// A stop time earlier than the start drops the measurement. The cell has already been
		// taken out of _active.
		if (n < cell.total)
			return;										// protect from clock reset
		// Ticks are 100 ns, so dividing by 10,000 gives ms: 25,000,000 ticks becomes 2,500 ms, and
		// any fraction is cut off.
		cell.total = (n - cell.total) / (10000L);				// convert to ms, maybe lost
		cell.count = 1;
		cell.lo = cell.total;
		cell.hi = cell.total;
		// The first stop under a name stores this cell as the aggregate. Later stops add to its
		// total and count and widen lo and hi.
		if (_timers.Contains(cell.name))
			{
			TimerCell ncell = (TimerCell)_timers[cell.name];
			ncell.total += cell.total;
			ncell.count++;
			if (cell.lo < ncell.lo)
				ncell.lo = cell.lo;
			if (cell.hi  > ncell.hi)
				ncell.hi = cell.hi;
			_timers[ncell.name] = ncell;
			}
		else
			_timers[cell.name] = cell;
		}
	}
	
public static void
flush(String filename, String version)
	{
	lock(_lock)
		{
		// Nothing is written unless a counter, watermark or timer changed since the last flush or
		// reset.
		if (!_dirty)
			return;

		_dirty = false;
		try
			{
			StreamWriter writer = new StreamWriter(filename);
			writer.WriteLine("<?xml version='1.0' encoding='utf-8'?>");
			String xsl = Branding.getInstance().XSL_HOME;
			writer.WriteLine("<?xml-stylesheet type='text/xsl' href='" + xsl + "tally.xsl'?>");
			DateTime now = DateTimeUtil.Now();
			writer.WriteLine("<tally date='" + now.ToString() + "' version='" + version + "' >");
			if (_counters.Count > 0)
				{
				writer.WriteLine("<counters>");
				foreach (String name in _counters.Keys)
					{
					String value;
					String time;
					object[] row = (object[])_counters[name];
					long l = (long)row[0];
					value = l.ToString();
					time = (String)row[1];
					writer.WriteLine("    <counter name='" + name + "' value='"+ value +"' time='"+ time +"' />");
					}
				writer.WriteLine("</counters>");
				}
			if (_waterMarks.Count > 0)
				{
				writer.WriteLine("<watermarks>");
				foreach (String name in _waterMarks.Keys)
					{
					WaterMark row = (WaterMark)_waterMarks[name];
					writer.WriteLine("    <watermark name='" + name + "' low='"+ row.low 
							 +"' lowtime='" + row.lowTime +"' high='" + row.high 
							 +"' hightime='"+ row.highTime+"' />");
					}
				writer.WriteLine("</watermarks>");
				}
			if (_timers.Count > 0)
				{
				writer.WriteLine("<timers>");
				foreach (String name in _timers.Keys)
					{
					TimerCell cell = (TimerCell)_timers[name];
					// Integer division, so a total of 10 ms over 3 runs reports 3.
					Int64 avg = cell.total / cell.count;
					writer.WriteLine("    <timer name='" + cell.name + "' total='"+ cell.total 
							 +"' count='"+cell.count +"' lo='" + cell.lo 
							 +"' hi='"+ cell.hi +"' avg='"+ avg +"' />");
					}
				writer.WriteLine("</timers>");
				}
			writer.WriteLine("</tally>");
			writer.Close();
			}
		catch (Exception e)
			{
			// A failure while writing is thrown again with the file name put in front of the
			// message.
			throw new Exception("Tally: filename '" + filename + "', " + e.Message);
			}
		}
	}
	
public static void
loadTally(String filename)
	{
	// Errors, a missing file among them, are swallowed. Anything parsed before the failure stays
	// in the tables.
	try
		{
		XmlTextReader reader = new XmlTextReader(filename);
		reader.XmlResolver = null;
		loadTally(reader);
		reader.Close();
		}
	catch (Exception)
		{
		}
	}
	
public static void
loadTally(XmlTextReader reader)
	{	// read from disk
	try
		{
		// Only the three section elements are acted on. Each parser reads its section up to the
		// matching end tag.
		while (reader.Read())		// read next token
			{
			if (!reader.IsStartElement()) 
				continue;
			if (reader.Name == "counters")
				parseCounters(reader);
			else if (reader.Name == "watermarks")
				parseWaterMarks(reader);
			else if (reader.Name == "timers")
				parseTimers(reader);
			// don't bother with tally node
			}
		}
	catch (Exception)
		{
		}
	}
static void
parseCounters(XmlTextReader reader)
	{
	String ender = "counters";
	String node1 = "counter";
	while (reader.Read())
		{
		if (reader.MoveToContent() == XmlNodeType.EndElement && reader.Name == ender)
			return;
		if (reader.NodeType == XmlNodeType.Element && reader.Name == node1)
			{
			// Attributes are read by position, so they must appear in the order flush writes them:
			// name, value, time. Loaded rows replace counters that have the same name.
			reader.MoveToFirstAttribute();
			String name = reader.Value;
			reader.MoveToNextAttribute();
			String value = reader.Value;
			reader.MoveToNextAttribute();
			String time = reader.Value;
			object[] row = new object[2];
			row[0] = Int64.Parse(value);
			row[1] = time;
			_counters[name] = row;
			}
		}
	// Running out of input before the section's end tag throws. The outer loadTally catches this
	// and stops reading.
	throw new ArgumentException("Missing '</" + ender + "'");
	}
static void
parseWaterMarks(XmlTextReader reader)
	{
	String ender = "watermarks";
	String node1 = "watermark";
	while (reader.Read())
		{
		if (reader.MoveToContent() == XmlNodeType.EndElement && reader.Name == ender)
			return;
		if (reader.NodeType == XmlNodeType.Element && reader.Name == node1)
			{
			reader.MoveToFirstAttribute();
			String name = reader.Value;
			WaterMark row = new WaterMark();
			reader.MoveToNextAttribute();
			row.low = Int64.Parse(reader.Value);
			reader.MoveToNextAttribute();
			// Stored times are skipped, and both watermark times are set to the moment of loading.
			row.lowTime = DateTimeUtil.Now().ToString();
			reader.MoveToNextAttribute();
			row.high = Int64.Parse(reader.Value);
			reader.MoveToNextAttribute();
			row.highTime = DateTimeUtil.Now().ToString();
			// Add throws if the name already exists, for example when a watermark was recorded
			// before loading. That ends the load at this entry.
			_waterMarks.Add(name, row);
			}
		}
	throw new ArgumentException("Missing '</" + ender + "'");
	}
static void
parseTimers(XmlTextReader reader)
	{
	String ender = "timers";
	String node1 = "timer";
	while (reader.Read())
		{
		if (reader.MoveToContent() == XmlNodeType.EndElement && reader.Name == ender)
			return;
		if (reader.NodeType == XmlNodeType.Element && reader.Name == node1)
			{
			TimerCell cell = new TimerCell();
			reader.MoveToFirstAttribute();
			cell.name = reader.Value;
			reader.MoveToNextAttribute();
			// total is read as milliseconds, not as start ticks, so later stops add to it
			// directly.
			cell.total = Int64.Parse(reader.Value);
			reader.MoveToNextAttribute();
			cell.count = Int64.Parse(reader.Value);
			reader.MoveToNextAttribute();
			cell.lo = Int64.Parse(reader.Value);
			reader.MoveToNextAttribute();
			cell.hi = Int64.Parse(reader.Value);
			// Add throws on a timer name that already exists, which ends the load here, just as
			// with watermarks.
			_timers.Add(cell.name, cell);
			}
		}
	throw new ArgumentException("Missing '</" + ender + "'");
	}
} 
}

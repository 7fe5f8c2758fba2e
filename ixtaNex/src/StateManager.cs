using System;
using System.IO;
using System.Xml;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Threading;

using ixtaNex.Listeners;
using ixtaNex.Utils;

namespace ixtaNex
{
/// <summary>
/// Flat file database to persist state information about entities.
/// For example, Guests, Hosts, Datastores, etc ..
///
/// NOTE: This is a singleton, but not *our* singleton framework because
/// we need cross-classloader access without an object stub proxy.
///
/// Access pattern:
///
///    StateManager sm = StateManager.getInstance();
///    sm.load(pathname);      //load from disk, called once at the very beginning, cache pre-loaded
///
///    sm.set(family, entityId, state, cookie);  // puts or updates, returns prior state
///    String state = sm.get(family, entityId);   // gets state or unknown
///    sm.save();  // saves cache to disk .. called at end of collector sweep
///
/// </summary>
//--------------------------------------------------------------
//	StateManager
//--------------------------------------------------------------
/// <summary>
///  singleton
///  serves as a database for entity states
///  caches state and dumps to a text file
///</summary>
public class StateManager : SettingsListener
	{
	private const String TID = "StMgr";
    private const String DATE_FORMAT = "MM/dd/yyyy HH:mm";
	private const int MAX_DAYS = 30;					// Purge records more than 30 days old

	/// <summary>
	/// Major family constants, order can be changed only
	/// by adding to end prior to NUM
	/// </summary>
	public enum Family
		{
		hostConnect = 0,
		hostStatus = 1,
		 vmPwr = 2,
		 vmHeartbeat = 3,
		 sensor = 4,
		 hardware = 5,
		 toolsStatus = 6,
		 misc = 7,
		 vmName = 8,
		 vmSegment = 9,			//associated VM record from active children (flag state).
		 hostName = 10,
		 hostSegment = 11,
		 hostPwr = 12,
		 dsName = 13,
		 dsSegment = 14,
		 dsUrl = 15,
	}

	public enum StateCodes
		{
		unknown = 0,
		connected = 1,
		disconnected = 2,
		notResponding = 3,
		green = 4,
		yellow = 5,
		red = 6,
		gray = 7,
		poweredOn = 8,
		poweredOff = 9,
		toolsNotInstalled = 10,
		toolsNotRunning = 11,
		toolsOk = 12,
		toolsOld = 13,
		suspended = 14,
		lastCode = 15
	}

	private static object _lock = new object();			// single threads get/put
	public const String UNKNOWN = "unknown";		// null return

	/// <summary>
	/// Defaults to Data\states.xml under the working directory; load replaces it with the path it
	/// is given, and save always writes to the current value.
	/// </summary>
	private String               _pathname;			// State database file.
	private bool                 _dirty;										// updated but not flushed
	private ArrayList            _familyNames;
	private static StateManager  _instance;
	//
	// Hash on entityId, where entityId is <major>:<minor>
	// Hashtable is Family(int)->state (string)
	// Associated with each entityId is a lastUpdate datetime.
	//
	private Dictionary<String,Object[]> _states;								// Tuple object as hashtable+datetime, <<hashtable>,<datetime>>

	//
	// Settings that control what gets saveed
	//
	private bool _eventOnHostConnect;
	private bool _eventOnHostStatus;
	private bool _eventOnVmPwr;
	private bool _eventOnVmHeartbeat;
	private bool _eventOnSensor;
	private bool _eventOnHardware;
	private bool _eventOnToolsStatus;

    /// <summary>
    /// Creation happens under _lock, so concurrent first calls all receive the same instance.
    /// </summary>
    public static StateManager getInstance()
	{
        lock (_lock)
		{
			if (_instance == null)
				_instance = new StateManager();
            return _instance;
		}
	}
	private 
    StateManager()
	{
		_dirty = false;										// not changed since load
		_states = new Dictionary<String,Object[]>(1000);			// <entityId, <State hashtable, datetime>>

        _pathname = Branding.getInstance().getWorkingDirectory() 
                  + "Data\\states.xml";
		//
		// NOTE: will call our onSettings method. Need to abstract this better
		// so we don't run unknown code within a constructor
		//
		Notify.addSettingsListener("StateManager", this);
        // Called once here so that the event flags are set before any set call, even if no
        // settings change is ever notified.
        onSettingsChange();
	}
    public virtual void 
    onSettingsChange()
	{
        RegistryAccess reg = RegistryAccess.getInstance();

        _eventOnHostConnect = reg.getBoolean("Collector/GlobalSettings", "EventOnHostConnectChange", true);
		_eventOnHostStatus = reg.getBoolean("Collector/GlobalSettings", "EventOnHostStatusChange", true);
		_eventOnVmPwr = reg.getBoolean("Collector/GlobalSettings", "EventOnVmPwrChange", true);
		_eventOnVmHeartbeat = reg.getBoolean("Collector/GlobalSettings", "EventOnVmHeartbeatChange", false);
		_eventOnSensor = reg.getBoolean("Collector/GlobalSettings", "EventOnSensorChange", true);
		_eventOnHardware = reg.getBoolean("Collector/GlobalSettings", "EventOnHardwareChange", true);
		_eventOnToolsStatus = reg.getBoolean("Collector/GlobalSettings", "EventOnToolsStatusChange", true);
	}

    public String 
    get(Family f, String entityId)
    { 
        lock (_lock) 
        {
            return this.getx(f, entityId, true);
        };
    }
    public String 
    get(Family f, String entityId, bool mapToState)
    { 
        lock (_lock) 
        {
            return this.getx(f, entityId, mapToState);
        };
    }
    public String 
    set(Family family, String entityId, String state, String cookie)
    { 
        return set(family, entityId, state, cookie, true);
    }
    public String 
    set(Family family, String entityId, String state)
    { 
        return set(family, entityId, state, null, true);
    }
    /// <summary>
    /// Returns the prior state, or the passed state unchanged when its family's event flag is off.
    /// In that case nothing is stored and the cache is not marked dirty.
    /// </summary>
    public String 
    set(Family family, String entityId, String state, String cookie, bool mapToState)
	{
        //
        // Should we even save these states?
        //
        if (family == Family.hostConnect && !_eventOnHostConnect)
        {
            return state;
        }
        if (family == Family.hostStatus && !_eventOnHostStatus)
        {
            return state;
        }
        if (family == Family.vmPwr && !_eventOnVmPwr)
        {
            return state;
        }
        if (family == Family.vmHeartbeat && !_eventOnVmHeartbeat)
        {
            return state;
        }
        if (family == Family.sensor && !_eventOnSensor)
        {
            return state;
        }
        if (family == Family.hardware && !_eventOnHardware)
        {
            return state;
        }
        if (family == Family.toolsStatus && !_eventOnToolsStatus)
        {
            return state;
        }
		lock (_lock)
		{
			// A null state is stored as "unknown", so set(null) and set("unknown") compare equal
			// to an unknown entry.
			if (state == null)
				state = UNKNOWN;
			if (cookie != null && cookie.Length == 0)
				cookie = null;

			String curState = this.getx(family, entityId, mapToState);
			// This is a reference comparison of strings. Equal text held in different instances
			// still counts as a change, causing one extra trace and a rewrite of the same value.
			if (curState != state)
			{
				// Trace text only. For example hostConnect with "h1:a" gives "hostConnect.h1:a".
				String subkey = family.ToString() + "." + entityId;
				String msg = "";
				if (cookie != null)
					msg += ", " + cookie;
				NTrace.post(3, TID, "StateManager: " + subkey + " changing from " + curState + " to " + state + msg);
				this.putx(family, entityId, state, mapToState);
			}
			return curState;					// return prior (or unknown) state
		}
	}

    public void 
    load(String pathname)
	{
        XmlTextReader reader = null;
		_pathname = pathname;

        try
		{
            reader = new XmlTextReader(pathname);
            reader.XmlResolver = null;
			while (reader.Read())
			{
				// Stops at </statemanager>. Any failure before that, such as a missing file or bad
				// XML, is swallowed and leaves whatever was already loaded.
				if (reader.MoveToContent() == XmlNodeType.EndElement && reader.Name == "statemanager")
					return;
				if (reader.NodeType == XmlNodeType.Element && reader.Name == "state")
				{
					// Attributes are read by position, not by name, in the order key, value, last,
					// matching what save writes.
					reader.MoveToFirstAttribute();
					String key = reader.Value.Trim();
					reader.MoveToNextAttribute();
					String state = reader.Value.Trim();			// State 
					reader.MoveToNextAttribute();
					String lastDTM = reader.Value.Trim();		// DateTime
                    try
					{
                        // Dates must match "MM/dd/yyyy HH:mm" in en-US, for example "03/07/2024
                        // 14:05". Any other form throws, and the record is dropped.
                        DateTime dt = DateTime.ParseExact(lastDTM, DATE_FORMAT, new CultureInfo("en-US"));   // throw if bad format
						// Splits at the first '.', so "vmPwr.vm1:x" gives the family "vmPwr" and
						// the entity "vm1:x". A key with no '.' makes Substring throw, and the
						// entry is skipped.
						int n = key.IndexOf(".");
						Family f = mapNameToFamily(key.Substring(0, n));
						String ename = key.Substring(n+1);
						// The file's timestamp is kept, so getTuple's 30-day expiry counts from
						// the original update, not from the time of loading.
						this.putx(f, ename, state, dt, true);		// mapToState=true. Will convert strings to codes.
					}
					catch (Exception)
					{
						//
						// Mangled state value like date, so skip this one .. and removed.
						//
						NTrace.post(2, TID, "Removing bad-format state for entityId: " + key);
					}
				}
			}
        }
		catch (Exception)
		{
		}
		finally
		{
			// Runs in finally, so even a partial load leaves the cache clean until the next real
			// change.
			_dirty = false;						// don't save what we just loaded
			if (reader != null)
                reader.Close();
		}
	}
    public void 
    save()
	{
		lock (_lock)
		{
			// A clean cache skips the write entirely, keeping the file untouched between sweeps
			// with no changes.
			if (!_dirty)						// don't save identical state file set
				return;

			try
			{
				// Cleared before writing. If the write fails the changes are not retried until
				// another put sets the flag again.
				_dirty = false;
				StreamWriter writer = new StreamWriter(_pathname);
				writer.WriteLine("<?xml version='1.0' encoding='utf-8'?>");
				String xsl = "StateTbl.xsl";
				writer.WriteLine("<?xml-stylesheet type='text/xsl' href='../xsl/" + xsl + "'?>");
				DateTime now = DateTimeUtil.Now();
				writer.WriteLine("<statemanager date='" + now.ToString() + "' >");
				foreach (String key in _states.Keys)
				{
					// Tuples older than MAX_DAYS come back null and are left out of the file. This
					// is how stale entries get purged on disk.
					object[] tuple = getTuple(key);
					if (tuple != null)
					{
						Hashtable ht = (Hashtable)tuple[0];
                        String datetm = ((DateTime)tuple[1]).ToString(DATE_FORMAT, new CultureInfo("en-US"));

						foreach (String subkey in ht.Keys)
						{
							String compKey = key;
							String id = subkey;
							String codeId = null;
							int n = subkey.IndexOf(".");
							if (n >= 0)
							{
								id = subkey.Substring(0, n);					// Family
								codeId = subkey.Substring(n+1);
								// Rebuilds the entityId from the major key and the subkey suffix.
								// For example key "h1" and subkey "0.a" give "hostConnect.h1:a".
								compKey = compKey + ":" + codeId;				// Create <family>.<Id>:<codeId><EntityId>
							}
							Family f = (Family)Int32.Parse(id);					// should be int string
                            // Stored values may be StateCodes (from mapToState) or raw strings.
                            // Both are written as their text.
                            String state = ht[subkey] is StateCodes ? this.mapCodeToState((StateCodes?)ht[subkey]) : ht[subkey] as String;
							// Values are escaped for the attributes, so a quote or '<' in an id or
							// state reads back as it was.
							writer.WriteLine("    <state key='{0}.{1}' value='{2}' last='{3}' />", f.ToString(), System.Security.SecurityElement.Escape(compKey), System.Security.SecurityElement.Escape(state), datetm);
						}
					}
				}
				writer.WriteLine("</statemanager>");
				writer.Close();
			}
			catch (Exception e)
			{
				// The tag passed here is the literal "TID", not the TID constant.
				NTrace.post(0, "TID", "StateManager: save failed, " + e.Message);
			}
		}
	}
	
	public override String 
	ToString()
	{
		// should always be 3 sub-states but isn't guaranteed
		long numKeys = _states.Count;		// Major keys
		long numDetails = 0;				// talley sub-states
		foreach (String key in _states.Keys)
		{
			object[] tuple = getTuple(key);
			if (tuple != null)
			{
				Hashtable ht = (Hashtable)tuple[0];
				numDetails += ht.Count;
			}
		}
		return String.Format("StateManager: Major Keys={0:n0}, Details={1:n0}", numKeys, numDetails);
	}

	//
	// invokes the method on success of lock at level 0 or recursion level 1+
	//
    string 
    getx(Family f, String entityId, bool mapToState)
	{
        // Returns null when the entry is missing or expired. With mapToState the caller then sees
        // "unknown" rather than null.
        Object[] tuple = this.getTuple(entityId);
		if (tuple == null)
		{
			if (!mapToState)
				return null;
			else
				return UNKNOWN;
		}
		Hashtable ht = (Hashtable)tuple[0];							// hashtable by family
        // Might return StateCode or String! Be carefule using, depends on use case
		Object stateCode = ht[this.makeSubKey(f, entityId)];
		if (!mapToState)
			return stateCode as String;
		else
			return this.mapCodeToState(stateCode as StateCodes?);		// Convert code to state string
	}

	//
	// invokes the method on success of lock at level 0 or recursion level 1+
	//

    void 
    putx(Family f, String entityId, String state, bool mapToState)
	{
        putx(f, entityId, state, DateTimeUtil.Now(), mapToState);
    }
    void 
    putx(Family family, String entityId, String state, DateTime dateTime, bool mapToState)
	{
		//
		// Create hashtable if needed
		//
		Hashtable ht = null;
		Object[] tuple = this.getTuple(entityId);
		if (tuple == null)
		{
			ht = new Hashtable();
			// Stores a StateCodes value when mapToState is true, otherwise the raw string. getx
			// must be called with the matching flag.
			ht[this.makeSubKey(family, entityId)] = (mapToState ? this.mapStateToCode(state) : (object)state);
			tuple = new Object[2] { ht, dateTime };				// Create new tuple
		}
		else
		{
			ht = (Hashtable)tuple[0];
			ht[this.makeSubKey(family, entityId)] = (mapToState ? this.mapStateToCode(state) : (object)state);
			// Any update refreshes the shared timestamp, and this keeps every family of that
			// entity from expiring.
			tuple[1] = dateTime;								// Update last save time
		}
		this.putTuple(entityId, tuple);							// Thread safe
	}
    StateManager.StateCodes
    mapStateToCode(String state)
	{
		// Matching ignores case and covers codes 0-14. Unrecognised text, "lastCode" included,
		// becomes unknown.
		for (int i=0; i<(int)StateCodes.lastCode; i++)
		{
			StateCodes code = (StateCodes)i;
			if (String.Compare(state, code.ToString(), true) == 0)
				return code;
		}
		return StateCodes.unknown;
	}
    string 
    mapCodeToState(StateCodes? code)
	{
		if (code == null)
			return StateCodes.unknown.ToString();
		return code.ToString();
    }
    String 
    makeKey(String entityId)
	{
		int i = entityId.IndexOf(":");
		if (i < 0)
			return entityId;
		return entityId.Substring(0,i);
	}
    /// <summary>
    /// The hashtable family subkey is <family> [+ "." + <suffix-of-entityId]
    /// </summary>
    /// <param name="f"></param>
    /// <param name="entityId"></param>
    /// <returns></returns>
    String
    makeSubKey(Family f, String entityId)
	{
		//
		// Hashtable subkey is <id of-family> + "." + <entity id>
		//
		String key = (int)f + "";
		int i = entityId.IndexOf(":");
		if (i < 0)
			return key;
		else
			return key + "." + entityId.Substring(i+1);
	}
    /// <summary>
    /// Access pattern:
    /// var tuple = getTuple(entityId);      defined object[]
    /// var ht = (Hashtable)tuple[0];        Hash <subkey, String status>
    /// DateTime lastUpdate = (DateTime)tuple[1];
    /// </summary>
    /// <param name="entityId"></param>
    /// <returns></returns>
    //
    // thread access safe
    //
    object[] 
    getTuple(String entityId)
	{
		String key = this.makeKey(entityId);
		if (!_states.ContainsKey(key))
			return null;
		object[] tuple = (object[])_states[key];
		if (tuple != null)
		{
			DateTime key_time = (DateTime)tuple[1];

			//
			// Invalidates the entry if more than MAX_DAYS days old
			//
			if (key_time.AddDays(MAX_DAYS) < DateTimeUtil.Now())
				return null;
		}
		return tuple;
	}
    void 
    putTuple(String entityId, object[] tuple)
	{
		String key = this.makeKey(entityId);
		// Callers must hold _lock. This method does not take it itself.
		_states[key] = tuple;									// thread safe, outside
		_dirty = true;
	}

    StateManager.Family
    mapNameToFamily(String s)
	{
		if (_familyNames == null)
		{
			_familyNames = new ArrayList();
			// Every family is listed, hostConnect (0) to dsUrl (15).
			for (Family f= Family.hostConnect; f<=Family.dsUrl; f++)		// loop doesn't work well with tags
			{
				_familyNames.Add(f.ToString());
			}
		}
		for (int i=0; i<_familyNames.Count; i++)
		{
			if (s == (String)_familyNames[i])
				return (StateManager.Family)i;
		}
		// Unknown names are loaded under misc instead of causing an error.
		return Family.misc;							// on error, return misc
	}
}
}

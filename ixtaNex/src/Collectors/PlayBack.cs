/*
 * Replays recorded monitoring data for one target by reading numbered interval XML files in turn,
 * handing their stats collections to a performance processor and re-issuing recorded events to the
 * front end. Each startPerformanceInterval call clears _stats, and prepareCollection then advances
 * _interval to the next file, wrapping to file 0 when that file does not exist. parseInterval
 * streams the file, sending <event> elements to parseEvent and <VMwareStatsCollection> elements to
 * parseCollection. The cluster accessors read _stats as filled by the latest parse. Optional
 * settings rewrite hostnames to the target's name, suppress events, cap the number of distinct
 * hosts and pause after each event; shutdown ends those pauses.
 */
using System;
using System.Collections;
using System.Xml;
using System.Xml.Serialization;
using System.IO;
using System.Text;
using System.Threading;

using LsCommon;
using LsCollectorFrame;

using ixtaNex.Listeners;
using ixtaNex.FrontEnds;

using ixtaNex.Collectors;

namespace ixtaNex.Collectors
{
    /// <summary>
	/// A Record/PlayBack mechanism that uses flat XML files as a transfer medium.
	/// </summary>
	public class PlayBack : Collector, ShutdownListener
	{
        /// <summary>
        /// Tag passed to every NTrace call in this class to mark its messages.
        /// </summary>
        private const string TID = "PLYBK";

		/// <summary>
		/// Default pause in milliseconds after each generated event; setEventDelay can change it,
		/// and 0 or less turns the pause off.
		/// </summary>
		private const int DELAY = 200;


		/// <summary>
		/// Number of the interval file last read. It starts at -1 so that the first
		/// prepareCollection call raises it to 0 and reads interval.0000.xml.
		/// </summary>
		private int _interval = -1;
		/// <summary>
		/// When false, recorded events are still parsed, which moves the reader past them, but
		/// nothing is sent to the front end.
		/// </summary>
		private bool _generateEvents = true;
		/// <summary>
		/// -1 means no limit; _hosts stays null until setHostLimit is called, and okToAddHost then
		/// admits every host.
		/// </summary>
		private int _hostLimit = -1;
		private int _delay = DELAY;
		
		/// <summary>
		/// Collections of the current interval file; null means the next prepareCollection call
		/// must read a new file.
		/// </summary>
		private VMwareStatsCollection[] _stats = null;

		/// <summary>
		/// When true, hostnames in parsed stats and in collector and service events are replaced by
		/// _t.hostname.
		/// </summary>
		private bool _updateHostname = false;

		/// <summary>
		/// Lowercased hostnames admitted so far, used as a set whose values are a placeholder. Only
		/// setHostLimit creates it, so hosts admitted in earlier intervals stay admitted.
		/// </summary>
		private Hashtable _hosts = null;

		/// <summary>
		/// Manual-reset handle used as an interruptible sleep: event generators wait on it for
		/// _delay ms, and once shutdown sets it every later wait returns at once.
		/// </summary>
		private EventWaitHandle _threadSleep = new EventWaitHandle(false, EventResetMode.ManualReset);


		/// <summary>
		/// Creates a PlayBack Collector, which uses files that has been created by Record Collector as an VCache source.
		/// </summary>
		public PlayBack(Target t, BaseFE frontEnd, Configuration config, CapabilityMgmt capabilityList) : base(t, frontEnd, config, capabilityList)
		{
			// Hook PlayBack Shutdown Listener
			Notify.addShutdownListener("Playback", this, 3);
		}


		/// <summary>
		/// Builds the path of the interval file n of a target.
		/// </summary>
		/// <param name="baseDir">baseDir has path separator ("\\") at the end</param>
		public static string intervalPath(int n, string baseDir, string targetName)
		{
			string path = baseDir;

			// A backslash is added only when missing, so baseDir works with or without a trailing
			// separator.
			if( !path.EndsWith("\\") )
				path += "\\";

			// Interval files are numbered in four-digit lowercase hex, so n = 26 yields
			// "...\Data\<target>\interval.001a.xml". Platform adaptation: the folder is the
			// engine's Data, which on Linux differs from "data" (Windows names ignore case).
			return path + "Data\\" + targetName + "\\interval." + string.Format("{0:x04}", n) + ".xml";
		}

		public void setUpdateHostname(bool updateHostname)
		{
			this._updateHostname = updateHostname;
		}

		public void setGenerateEvents(bool generateEvents)
		{
			this._generateEvents = generateEvents;
		}

		/// <summary>
		/// Each call replaces the set and forgets hosts admitted before. A limit of 0 makes
		/// okToAddHost reject every new host, and a negative limit throws from the Hashtable
		/// constructor.
		/// </summary>
		public void setHostLimit(int limit)
		{
			this._hostLimit = limit;
			this._hosts = new Hashtable(limit, 1);
		}

		/// <summary>
		/// Returns the previous delay, for example 200 on the first call.
		/// </summary>
		public int setEventDelay(int delay)
		{
			int oldDelay = this._delay;
			this._delay = delay;
			return oldDelay;
		}


		/// <summary>
		/// Clears _stats first so that every interval reads a new file, then passes each collection
		/// of that file to server in file order.
		/// </summary>
		public override void startPerformanceInterval(PerformanceDataProcessor server)
		{
			_stats = null;

			// The file is read on this thread, so the recorded events in it are generated, with
			// their pauses, before any performance data is processed.
			prepareCollection();

			// parseInterval returns null when the file holds no VMwareStatsCollection, so an
			// interval with only events has no collections to process.
			for( int i=0; _stats != null && i<_stats.Length; i++ )
			{
				VMwareStatsCollection stat =
					getStatsForCluster(i, null);

				if( stat != null )
				{
					server.processPerformanceData(stat);
				}
			}
		}


		private void prepareCollection()
		{
			if( _stats == null )
			{
				// Example: after interval.0003.xml, _interval becomes 4; if interval.0004.xml is
				// missing it wraps to 0, so the recording plays in a loop.
				this._interval ++;

				string filename = intervalPath(this._interval, _installedDirectory, _t.hostname);

				if( ! File.Exists(filename) )
				{
					// If file 0 is missing as well, the read fails inside parseInterval, which
					// traces the error and rethrows it out of startPerformanceInterval.
					this._interval = 0;

					filename = intervalPath(this._interval, _installedDirectory, _t.hostname);
				}

				_stats =  parseInterval(filename);
			}
		}

		public override int getClusterCount()
		{
			// 0 before any file has been read, or when the last file held no collections.
			return (_stats==null)? 0: _stats.Length;
		}

		public override string getClusterName(int n)
		{
		    // n must be below getClusterCount(), and _stats must be non-null.
		    return _stats[n].cluster.clusterName;

		}

		/// <summary>
		/// Returns the cached collection of the current interval. oldStats is ignored and nothing
		/// is read again, so repeated calls return the same object.
		/// </summary>
		public override VMwareStatsCollection getStatsForCluster(int n, VMwareStatsCollection oldStats)
		{
		    NTrace.post(3, TID, "Retrieving stats (interval: " + this._interval + ")");

		    VMwareStatsCollection stats = _stats[n];

		    NTrace.post(3, TID, "returning stats (interval: " + this._interval + " )");

		    return stats;
		}

		public override Topology getTopology()
		{
		    // Find the topology.xml in the directory of the interval 0 file
		    Topology topology = new Topology();

		    string intervalZeroPath = intervalPath(0, _installedDirectory, _t.hostname);
		    // Cutting the interval 0 path at its last backslash gives the target's data folder,
		    // where topology.xml is expected. If that file is missing, an empty Topology is
		    // returned.
		    intervalZeroPath = intervalZeroPath.Substring(0, intervalZeroPath.LastIndexOf("\\"));
						
		    string topoFile = Path.Combine(intervalZeroPath, "topology.xml");
		    if( File.Exists(topoFile) )
		    {
			    topology.Load(topoFile);
		    }

		    return topology;
		}

		public override void  shutdown()
		{
			// Only sets the sleep handle, which ends the current and every later event pause.
			_threadSleep.Set();
		}


		/// <summary>
		/// Store into the Collection correctly
		/// </summary>
		public VMwareStatsCollection[] parseInterval(string filename)
		{
			try
			{
				XmlTextReader reader = new XmlTextReader(filename);
				// With no resolver, external DTDs and entities named in the file are not fetched.
				reader.XmlResolver = null;
				return this.parseInterval(reader);
			}
			catch( Exception e )
			{
				// Errors are traced as PB005 and rethrown, so a failure inside the reader overload
				// is traced twice, first as PB010 and then as PB005.
				NTrace.error("PB005", TID, "ParserError: " + e.Message + ", " + e.StackTrace);
				throw e;
			}
		}

		/// <summary>
		/// One pass over the document: events are handled as soon as they are met, so events and
		/// collections of one file are processed in document order.
		/// </summary>
		public VMwareStatsCollection[] parseInterval(XmlTextReader reader)
		{
			// Turns false once the host limit is full. Later collections are still parsed, which
			// moves the reader and runs okToAddHost, but they are dropped.
			bool parsingCollection = true;
			ArrayList stats = new System.Collections.ArrayList();

			try
			{
				while( reader.Read() )
				{
					if( reader.NodeType == XmlNodeType.Element && reader.Name == "event" )
					{
						this.parseEvent(reader);
					}
					else if( reader.NodeType == XmlNodeType.Element && reader.Name == "VMwareStatsCollection" )
					{
						VMwareStatsCollection s = this.parseCollection(reader);

						if( s != null && parsingCollection )
						{
							stats.Add(s);

							if( this._updateHostname == true )
							{
								// Set after parsing, so it overrides both the clustername
								// attribute and any cluster element taken from the file.
								s.cluster.clusterName = this._t.hostname;
							}

							// okToAddHost never lets Count pass the limit, so equality means the
							// cap is full. Example: with limit 2, if the first collection admits
							// hosts a and b, it is kept and the later collections in the file are
							// dropped.
							if( this._hosts != null && this._hosts.Count == this._hostLimit )
							{
								parsingCollection = false;	// Host limit reached.  Ignore other hosts in interval xml.
							}
						}
					}
				}

                // set the target's status to green
                TargetManager.getInstance().setStatus(this._t.hostname, "green", FullTarget.statusType.m);
					
				reader.Close();

				// Returns null rather than an empty array when no collection was kept.
				if( stats.Count > 0 )
				{
					VMwareStatsCollection[] returnValue = new VMwareStatsCollection[stats.Count];
				
					for( int i=0; i<stats.Count; i++ )
					{
						returnValue[i] = (VMwareStatsCollection) stats[i];
					}
					return returnValue;
				}
				else
				{
					return null;
				}
			}
			catch( Exception e )
			{
				// LineNumber reports where the reader stopped, which points to the failing spot in
				// the file.
				NTrace.error("PB010", TID, "ParserError: @ line #" + reader.LineNumber + ", " + e.Message + ", " + e.StackTrace);
				throw e;
			}
		}


		//---------------------------------------------------Parser Routines---------------------------------------------

		private void parseEvent(XmlTextReader reader)
		{
			// Any exception here, such as a missing </event> or a non-numeric parameter, is
			// swallowed: the event is skipped and parsing of the file goes on from wherever the
			// reader stopped.
			try
			{
				// The first attribute of <event> is taken as the method name, whatever that
				// attribute is called.
				reader.MoveToAttribute(0);

				string methodName = reader.Value;

				// Parameters are read even when events are off, because this is what moves the
				// reader to </event>.
				ArrayList parms = this.parseEventParms(reader);

				if( this._generateEvents )
				{
					// Method names not listed here are ignored.
					if(methodName == "internalEventCollector")
					{
						this.genInternalEventCollector(parms);
					}
					else if(methodName == "internalEventService")
					{
						this.genInternalEventService(parms);
					}
					else if(methodName == "externalEventVC")
					{
						this.genExternalEventVC(parms);
					}
					else if(methodName == "eventSysLog")
					{
						this.genSyslogEvent(parms);
					}
				}
			}
			catch( Exception )
			{
			}
		}
		
		/// <summary>
		/// Collects the text of each &lt;param&gt; in order until &lt;/event&gt;; reaching the end
		/// of the document first throws ArgumentException.
		/// </summary>
		private ArrayList parseEventParms(XmlTextReader reader)
		{
			ArrayList parms = new System.Collections.ArrayList(); 

			while( reader.Read() )
			{
				// MoveToContent skips whitespace and comments, so only real nodes are tested.
				if( reader.MoveToContent() == XmlNodeType.EndElement && reader.Name == "event" )
				{
					return parms;
				}

				if( reader.NodeType == XmlNodeType.Element && reader.Name == "param")
				{
					// ReadInnerXml already moves past </param>. A CDATA wrapper shows up literally
					// in the inner XML and is stripped here: 9 characters for "<![CDATA[" and 3
					// for "]]>"; a "]]>" that the writer split across two sections is joined again.
					string value = reader.ReadInnerXml().Trim();

					if( value.StartsWith("<![CDATA[") )
					{
						value = value.Substring(9, value.Length-12).Replace("]]]]><![CDATA[>", "]]>");
					}

					parms.Add(value.Trim());
				}
			}

			throw new System.ArgumentException("Missing '</event>'");
		}


		/// <summary>
		/// Positions past the end read as an empty string; for example, with 9 parameters
		/// getParameter(9) returns "", and the flavor then stays normal.
		/// </summary>
		private string getParameter(int n, ArrayList parms)
		{
			if( n >= parms.Count )
			{
				return "";
			}

			return (string) parms[n];
		}

		/// <summary>
		/// Returns its argument unchanged, as does toMessageGroup.
		/// </summary>
		private string toOvoObject(string s)
		{
			return s;
		}

		private string toMessageGroup(string s)
		{
			return s;
		}


		/// <summary>
		/// Parameter layout: 0 event id, 1 severity, 2 message, 3 object, 4 message group, 5 option
		/// value, 6 host, 7 uuid, 8 guest name, 9 flavor. The first two are indexed directly, so
		/// fewer than two parameters or a non-numeric severity throws, and parseEvent drops the
		/// event.
		/// </summary>
		private void genInternalEventCollector(ArrayList parms)
		{
			CollectorEvent e = new CollectorEvent("PB010", this._t.hostname, "", "");

			e.eventId		= (string)parms[0];
			e.severity		= System.Convert.ToInt32((string)parms[1]);
			e.eventMsg		= getParameter(2, parms);
			e.ovoObject		= toOvoObject(getParameter(3, parms));
			e.msgGroup		= toMessageGroup(getParameter(4, parms));
			e.optionVar		= getParameter(5, parms);

			if( this._updateHostname )
			{
				e.hostName = this._t.hostname;
			}
			else
			{
				e.hostName	= getParameter(6, parms);
			}

			e.uuId			= getParameter(7, parms);
			e.guestName		= getParameter(8, parms);

            // The flavor text must match an enum name exactly, case included; empty or unknown
            // text leaves Flavor.normal.
            Event.Flavor e_flavor = Event.Flavor.normal;
            string e_flavor_str = getParameter(9, parms);
            foreach (Event.Flavor enum_flavor in Enum.GetValues(typeof(Event.Flavor)))
            {
                if (e_flavor_str == enum_flavor.ToString())
                {
                    e_flavor = enum_flavor;
                    break;
                }
            }

			NTrace.post(4, TID, "Generating internalEventCollector: " + e.eventMsg);

			this._frontEnd.internalEventCollector(e, e_flavor);

			// Waits up to _delay ms and returns early once shutdown has set the handle.
			if( this._delay > 0 )
			{
				this._threadSleep.WaitOne(this._delay, true);
			}
		}

		/// <summary>
		/// Same layout as genInternalEventCollector, except that index 9 holds the service name and
		/// the flavor moves to index 10.
		/// </summary>
		private void genInternalEventService(ArrayList parms)
		{
			CollectorEvent e = new CollectorEvent("PB010", this._t.hostname, "", "");

			e.eventId		= (string)parms[0];
			e.severity		= System.Convert.ToInt32((string)parms[1]);
			e.eventMsg		= getParameter(2, parms);
			e.ovoObject		= toOvoObject(getParameter(3, parms));
			e.msgGroup		= toMessageGroup(getParameter(4, parms));
			e.optionVar		= getParameter(5, parms);

			if( this._updateHostname )
			{
				e.hostName = this._t.hostname;
			}
			else
			{
				e.hostName	= getParameter(6, parms);
			}

			e.uuId			= getParameter(7, parms);
			e.guestName		= getParameter(8, parms);

			string serviceName = getParameter(9, parms);

            Event.Flavor e_flavor = Event.Flavor.normal;
            string e_flavor_str = getParameter(10, parms);
            foreach (Event.Flavor enum_flavor in Enum.GetValues(typeof(Event.Flavor)))
            {
                if (e_flavor_str == enum_flavor.ToString())
                {
                    e_flavor = enum_flavor;
                    break;
                }
            }

			NTrace.post(4, TID, "Generating internalEventCollector: " + e.eventMsg);

            this._frontEnd.internalEventService(e, serviceName, e_flavor);

            if (this._delay > 0)
            {
                this._threadSleep.WaitOne(this._delay, true);
            }
        }

		/// <summary>
		/// The single parameter is a serialized VirtualCenterEvent. A missing parameter or a failed
		/// deserialization is traced as PB020, and the event is dropped without a pause.
		/// </summary>
		private void genExternalEventVC(ArrayList parms)
		{
			MemoryStream inputStream;
			XmlSerializer serializer = new XmlSerializer(typeof(VirtualCenterEvent));
			
			VirtualCenterEvent vme;
			
			try
			{
				inputStream = this.loadMemoryStream((string) parms[0]);
				vme	= (VirtualCenterEvent) serializer.Deserialize(inputStream);
			}
			catch( Exception ex )
			{
				NTrace.error("PB020", TID, "genExternalEventVC( param0 );: " + ex.ToString());
				return;
			}

			NTrace.post(4, TID, "Generating externalEventVC: " + vme.server);

			this._frontEnd.externalEventVC(vme);

			if( this._delay > 0 )
			{
				this._threadSleep.WaitOne(this._delay, true);
			}
		}


		/// <summary>
		/// Layout: 0 internal flag, 1 sender IP, 2 numeric port, 3 port text, 4 message, 5 time
		/// stamp, 6 raw message, 7 priority, 8 severity name, 9 severity text, 10 facility, 11
		/// facility text, 12 time, 13 host, 14 tag. An empty or missing numeric parameter throws
		/// FormatException, and parseEvent drops the event.
		/// </summary>
		private void genSyslogEvent(ArrayList parms)
		{
			SyslogEvent se = new SyslogEvent();

			// true.ToString() is "True" and the comparison is exact, so "true" in lower case reads
			// as false.
			se.fInternal		= (getParameter(0, parms) == true.ToString());
			se.senderIP			= getParameter(1, parms);
			se.nSenderPort		= System.Convert.ToInt32(getParameter(2, parms));
			se.senderPort		= getParameter(3, parms);

			se.message			= getParameter(4, parms);
			se.timeStamp		= getParameter(5, parms);
			se.rawMessage		= getParameter(6, parms);

			se.priority			= System.Convert.ToInt32(getParameter(7, parms));

			string sev		= getParameter(8, parms);
			// Unknown or missing severity names fall back to SLS_DEBUG.
			if( sev == "SLS_EMERGENCY" )
				se.severity = SysLogSeverity.SLS_EMERGENCY;
			else if( sev == "SLS_ALERT" )
				se.severity = SysLogSeverity.SLS_ALERT;
			else if( sev == "SLS_CRITICAL" )
				se.severity = SysLogSeverity.SLS_CRITICAL;
			else if( sev == "SLS_ERROR" )
				se.severity = SysLogSeverity.SLS_ERROR;
			else if( sev == "SLS_WARNING" )
				se.severity = SysLogSeverity.SLS_WARNING;
			else if( sev == "SLS_NOTICE" )
				se.severity = SysLogSeverity.SLS_NOTICE;
			else if( sev == "SLS_INFORMATIONAL" )
				se.severity = SysLogSeverity.SLS_INFORMATIONAL;
			else
				se.severity = SysLogSeverity.SLS_DEBUG;

			se.severityDesc		= getParameter(9, parms);

			se.facility			= System.Convert.ToInt32(getParameter(10, parms));
			se.facilityDesc		= getParameter(11, parms);

			// Parameter 12 is a tick count as given by DateTime.Ticks; "0" yields
			// DateTime.MinValue.
			se.time				= new DateTime(System.Int64.Parse(getParameter(12, parms)));

			se.hostname			= getParameter(13, parms);
			se.tag				= getParameter(14, parms);

			NTrace.post(4, TID, "Generating sysLogEvent: " + se.message);

			this._frontEnd.eventSysLog(se);

			if( this._delay > 0 )
			{
				this._threadSleep.WaitOne(this._delay, true);
			}
		}

		/// <summary>
		/// ASCII encoding turns each non-ASCII character into '?', so such characters in the
		/// recorded text reach the serializer as '?'.
		/// </summary>
		private MemoryStream loadMemoryStream(string s)
		{
			MemoryStream stream	= new System.IO.MemoryStream();

			byte[] buffer	= new byte[s.Length];
				   buffer	= System.Text.ASCIIEncoding.ASCII.GetBytes(s);

			stream.Write(buffer, 0, buffer.Length);
			// Rewinds so the serializer reads from the start.
			stream.Seek(0, System.IO.SeekOrigin.Begin);

			return stream;
		}

		/// <summary>
		/// Admits a host when no limit is set or the host is already known; otherwise it is added
		/// only while fewer than _hostLimit hosts are known. Names are lowercased, so "HostA" and
		/// "hosta" count once. Example: limit 2 with a and b known, a returns true and c returns
		/// false. A null name throws when a limit is set.
		/// </summary>
		private bool okToAddHost(string hostname)
		{
			if( this._hosts == null )
				return true;

			hostname = hostname.ToLower();

			if( this._hosts.ContainsKey(hostname) )
				return true;

			if( this._hosts.Count >= this._hostLimit )
				return false;

			NTrace.post(3, TID, "okToAddHost: Adding #" + this._hosts.Count + ", " + hostname);
			this._hosts[hostname] = ".";

			return true;
		}


		//VMwareStatsCollection
		private VMwareStatsCollection parseCollection(XmlTextReader reader)
		{
			// Each record type is accepted under its long or its short element name, such as
			// VMwareHostStats or HostStats.
			VMwareStatsCollection ret = new VMwareStatsCollection();

			ArrayList clusters	= new ArrayList();
			ArrayList pools		= new ArrayList();

			//Get Attributes (clustername="...")
			reader.MoveToFirstAttribute();
			// The first attribute is the cluster name; with no attributes the reader stays on the
			// element, whose Value is empty.
			ret.cluster.clusterName = reader.Value;
			
			if( reader.HasAttributes == true )
			{
				reader.MoveToNextAttribute();
				ret.vem = reader.Value;
			}
			

			// Returns at the matching end tag; reaching the end of the document first throws.
			while( reader.Read() )
			{
				if( reader.MoveToContent() == XmlNodeType.EndElement && reader.Name == "VMwareStatsCollection")
				{
					return ret;
				}

				if( reader.NodeType == XmlNodeType.Element )
				{
					if( reader.Name == "VMStatsInfo" )
					{
						this.parseVMStatsInfo(reader, ret);
					}
					else if( reader.Name == "VMwareCluster" || reader.Name == "Cluster" )
					{
						// A cluster element discards pending clusters and pools, so only pools
						// listed after the latest cluster can be attached.
						clusters = new ArrayList();
						pools = new ArrayList();

						VMwareCluster cluster = new VMwareCluster();
						this.parseMetricClass(reader, cluster);

						clusters.Add(cluster);
					}
					else if( reader.Name == "VMwareResourcePool" || reader.Name == "ResourcePool" )
					{
						VMwareResourcePool pool = new VMwareResourcePool();
						this.parseMetricClass(reader, pool);

						pools.Add(pool);
					}
					else if( reader.Name == "VMwareHostProperties" || reader.Name == "HostProperties" )
					{
						VMwareHostProperties hostProps = new VMwareHostProperties();
						this.parseMetricClass(reader, hostProps);

						// Pending cluster and pools are attached only when an admitted host's
						// record arrives; the loop leaves the last pending cluster in ret.cluster,
						// and the lists are emptied so each is attached once.
						if( okToAddHost(hostProps.hostName) )
						{
							foreach (VMwareCluster tmpCluster in clusters)
							{
								ret.cluster = tmpCluster;
							}
							clusters = new ArrayList();

							foreach (VMwareResourcePool pool in pools)
							{
								ret.resourcePool[pool.EntityID] = pool;
							}
							pools = new ArrayList();

							ret.hostProps[hostProps.EntityID] = hostProps;
						}
					}
					else if( reader.Name == "VMwareHostStats" || reader.Name == "HostStats" )
					{
						VMwareHostStats hostStats = new VMwareHostStats();
						this.parseMetricClass(reader, hostStats);

						// Host stats attach pending cluster and pools the same way host properties
						// do.
						if( okToAddHost(hostStats.hostName) )
						{
							foreach (VMwareCluster tmpCluster in clusters)
							{
								ret.cluster = tmpCluster;
							}
							clusters = new ArrayList();

							foreach (VMwareResourcePool pool in pools)
							{
								ret.resourcePool[pool.EntityID] = pool;
							}
							pools = new ArrayList();

							ret.hostStats[hostStats.EntityID] = hostStats;
						}
					}
					else if( reader.Name == "VMwareHostDiskStats" || reader.Name == "HostDiskStats" )
					{
						VMwareHostDiskStats host_disk = new VMwareHostDiskStats();
						this.parseMetricClass(reader, host_disk);

						// Disk, network, datastore, sensor and VM records only need their host
						// admitted; they never attach clusters or pools.
						if( okToAddHost(host_disk.hostName) )
						{
							ret.hostDisks[host_disk.EntityID] = host_disk;
						}
					}
					else if( reader.Name == "VMwareHostNetStats" || reader.Name == "HostNetStats" )
					{
						VMwareHostNetStats host_net = new VMwareHostNetStats();
						this.parseMetricClass(reader, host_net);

						if( okToAddHost(host_net.hostName) )
						{
							ret.hostNets[host_net.EntityID] = host_net;
						}
					}
					else if( reader.Name == "VMwareDatastoreStats" || reader.Name == "DatastoreStats" )
					{
						VMwareDatastoreStats dss = new VMwareDatastoreStats();
						this.parseMetricClass(reader, dss);

						if( okToAddHost(dss.hostName) )
						{
							ret.hostDSS[dss.EntityID] = dss;
						}
					}
					else if( reader.Name == "VMwareSensorStats" || reader.Name == "SensorStats" )
					{
						VMwareSensorStats sensor = new VMwareSensorStats();
						this.parseMetricClass(reader, sensor);

						if( okToAddHost(sensor.hostName) )
						{
							ret.sensorStats[sensor.EntityID] = sensor;
						}
					}
					else if( reader.Name == "VMwareVMStats" || reader.Name == "VMStats" )
					{
						VMwareVMStats vmStats = new VMwareVMStats();
						this.parseMetricClass(reader, vmStats);

						if( okToAddHost(vmStats.hostName) )
						{
							ret.vmStats[vmStats.EntityID] = vmStats;
						}
					}
					else if( reader.Name == "VMwareVMDiskProperties" || reader.Name == "VMDiskProperties" )
					{
						VMwareVMDiskProperties vmDiskProp = new VMwareVMDiskProperties();
						this.parseMetricClass(reader, vmDiskProp);

						if( okToAddHost(vmDiskProp.hostName) )
						{
							ret.vmDiskProps[vmDiskProp.EntityID] = vmDiskProp;
						}
					}
					else if( reader.Name == "VMwareVMDiskStats" || reader.Name == "VMDiskStats" )
					{
						VMwareVMDiskStats vmDiskStats = new VMwareVMDiskStats();
						this.parseMetricClass(reader, vmDiskStats);

						if( okToAddHost(vmDiskStats.hostName) )
						{
							ret.vmDisks[vmDiskStats.EntityID] = vmDiskStats;
						}
					}
					else if( reader.Name == "VMwareVMNetStats" ||reader.Name == "VMNetStats" )
					{
						VMwareVMNetStats vmNetStats = new VMwareVMNetStats();
						this.parseMetricClass(reader, vmNetStats);

						if( okToAddHost(vmNetStats.hostName) )
						{
							ret.vmNets[vmNetStats.EntityID] = vmNetStats;
						}
					}
				}
			}

			throw new System.ArgumentException("Missing '</VMwareStatsCollection>'");
		}

		/// <summary>
		/// Sets fields on the collection itself from &lt;field&gt; elements until
		/// &lt;/VMStatsInfo&gt;; in each field the first attribute is the name and the second the
		/// value.
		/// </summary>
		private void parseVMStatsInfo(XmlTextReader reader, object stats)
		{
			Type baseType = stats.GetType();
			string className = "VMStatsInfo";

			while( reader.Read() )
			{
				if( reader.MoveToContent() == XmlNodeType.EndElement && reader.Name == className )
				{
					return;
				}

				if( reader.NodeType == XmlNodeType.Element && reader.Name == "field")
				{

					reader.MoveToFirstAttribute();

					string fieldName = reader.Value;

					reader.MoveToNextAttribute();

					// A hostName field takes the target name when rewriting is on.
					if( this._updateHostname == true && fieldName == "hostName" )
					{
						MetricClass.setField(stats, fieldName, this._t.hostname);
					}
					else
					{
						MetricClass.setField(stats, fieldName, reader.Value);
					}
				}
			}

			throw new System.ArgumentException("Missing '</" + className +"'");
		}


		/// <summary>
		/// Stops at the first end tag that is not &lt;/field&gt;, so one routine serves every
		/// record element, long or short name. className appears only in the error message.
		/// </summary>
		private void parseMetricClass(XmlTextReader reader, object metricClass)
		{
			Type baseType = metricClass.GetType();
			string className = baseType.Name;

			while( reader.Read() )
			{
				if( reader.MoveToContent() == XmlNodeType.EndElement && reader.Name != "field")
				{
					return;
				}

				if( reader.NodeType == XmlNodeType.Element && reader.Name == "field")
				{

					// The first attribute is the field name and the next one its text value, which
					// setField assigns by name.
					reader.MoveToFirstAttribute();

					string fieldName = reader.Value;

					reader.MoveToNextAttribute();

					if( this._updateHostname == true && fieldName == "hostName" )
					{
						MetricClass.setField(metricClass, fieldName, this._t.hostname);
					}
					else
					{
						MetricClass.setField(metricClass, fieldName, reader.Value);
					}
				}
			}

			throw new System.ArgumentException("Missing '</" + className +"'");
		}
	}
}

/*
 * Buffers performance statistics and events for each collection interval and writes them as one
 * XML file into a log directory when the interval ends. performanceInterval queues a copy of the
 * stats holding only the sections enabled in configuration. Each event callback flattens its event
 * into a list that starts with a timestamp and a type name. endPerformanceInterval takes both
 * queues under a lock and hands them to postStats. postStats writes the file and may start an
 * external script on its own thread through lorbetiaData. It also feeds base-unit stats into a
 * Rollup and recursively posts rollup files for units 1 to 3.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Collections;
using ixtaNex.Listeners;
using System.Xml.Serialization;
using ixtaNex.Utils;

namespace ixtaNex.FrontEnds
{
	public class XMLFE : BaseFE, SettingsListener
	{

		private const string TID = "XMLFE";
		public const string NL = "\r\n";

		private string		_logDir;
		private string		_logName;
		private string		_xmlPath;

		/// <summary>
		/// When true, stats are written in their internal ToString form instead of through
		/// ExportedStatsCollection.
		/// </summary>
		private bool		_internalView;
		/// <summary>
		/// Set by shutdown so that the final flush writes its file without posting rollups.
		/// </summary>
		private bool		_isStopping;

		private string		_xmlIntervalDir;

		/// <summary>
		/// Holds one ArrayList per event, laid out as timestamp, type name, then parameters. Both
		/// queues stay null while nothing is pending, and endPerformanceInterval relies on that to
		/// skip writing.
		/// </summary>
		private ArrayList	_eQueue;
		private ArrayList	_mQueue;

		/// <summary>
		/// Accumulates base-interval stats; addInstance returning true is what triggers rollup
		/// posting in postStats.
		/// </summary>
		private Rollup	_rollup = new Rollup();

		public void setInternalView(bool internalView)
		{
			_internalView = internalView;
		}

		/// <summary>
		/// Takes no lock itself; endPerformanceInterval calls it inside its lock after taking the
		/// queues.
		/// </summary>
		public void reset()
		{
			_eQueue = null;
			_mQueue = null;
		}

		//Begin of BaseFE Methods

		public override void initialize(string appName, Configuration config, CapabilityMgmt capabilityList)
		{
			base.initialize(appName, config, capabilityList);

			// Default output directory; onSettingsChange may replace it with a registry value.
			_xmlIntervalDir = getDataDir() + "Log\\";
			_logDir = getLogDirectory(false);
		}
		
		public override void performanceInterval(VMwareStatsCollection istats)
		{
			if(istats != null && istats.cluster != null)
				NTrace.post(3, TID, "performanceInterval: begin " + istats.cluster.clusterName);
			// Avoid sending an empty interval
			if (istats == null)
			{
				NTrace.post(3, TID, "performanceInterval: Empty stats, data collection suppressed");
				return;
			}

			// Created on the first stats of an interval, so an interval with neither stats nor
			// events produces no file.
			if (_mQueue == null) {
				_mQueue = new ArrayList();
			}

			// The basic fields are always copied. Each optional section is copied only when its
			// configuration value is above zero, so disabled sections stay null in the queued
			// copy. Cluster additionally needs a non-null source cluster.
			VMwareStatsCollection s = new VMwareStatsCollection();
			s.interval = istats.interval;
			s.sample = istats.sample;
			s.savedCount = istats.savedCount;
			s.vem = istats.vem;
			s.targetType = istats.targetType;
			s.registeredVMs = istats.registeredVMs;
			//
			if(istats.cluster != null && _config.Cluster > 0)
				s.cluster = istats.cluster;
	
			if(_config.ResourcePool > 0)
				s.resourcePool = istats.resourcePool;
			if(_config.HostProperties > 0)
				s.hostProps = istats.hostProps;
			if(_config.HostStats > 0)
				s.hostStats = istats.hostStats;
			if(_config.HostCPUStats > 0)
				s.hostCPUs = istats.hostCPUs;
			if(_config.HostDiskStats > 0)
				s.hostDisks = istats.hostDisks;
			if(_config.HostNetStats > 0)
				s.hostNets = istats.hostNets;
			if(_config.DatastoreStats > 0)
				s.hostDSS = istats.hostDSS;
			if(_config.SensorStats > 0)
				s.sensorStats = istats.sensorStats;
			if(_config.VMProperties > 0)
				s.vmProps = istats.vmProps;
			if(_config.VMStats > 0)
				s.vmStats = istats.vmStats;
			if(_config.VMDiskProperties > 0)
				s.vmDiskProps = istats.vmDiskProps;
			if(_config.VMDiskStats > 0)
				s.vmDisks = istats.vmDisks;
			if(_config.VMNetStats > 0)
				s.vmNets = istats.vmNets;

			_mQueue.Add(s);
		}


		public override void publishTopology(Topology newTopo, Topology oldTopo, Topology.Timeline timeline)
		{
		}


		public override void endPerformanceInterval()
		{
			NTrace.post(3, TID, "endPerformanceInterval: begin");
			// Nothing is written for an interval with no events and no stats; otherwise both
			// queues are taken and cleared before posting, so they are cleared even if writing failed.
			ArrayList mQueue;
			ArrayList eQueue;
			lock(this)
			{
				if(_eQueue == null && _mQueue == null)
					return;

				mQueue = _mQueue;
				eQueue = _eQueue;
				reset();
			}

			// Written outside the lock, so events arriving during the write go into fresh queues
			// for the next interval. Unit 0 marks a base interval.
			postStats(mQueue, eQueue, 0);

			NTrace.post(3, TID, "endPerformanceInterval: end");
		}


		public override void internalEventCollector(CollectorEvent evt, Event.Flavor flavor)
		{
			// Do not report the "n servers are down, skipping..." event
			if (flavor == Event.Flavor.downAnother || flavor == Event.Flavor.UpAnother)
				return;
	
			NTrace.post(3, TID, "internalEventCollector: [" + flavor.ToString() + "] " + evt.eventId + ", " + evt.eventMsg);

			// Index 0 holds the time and index 1 the type; eventToXML turns these into attributes
			// and every later item into a param.
			ArrayList l = new ArrayList();
			l.Add(timeStamp());

			l.Add("internalEventCollector");
			l.Add(evt.eventId);
			l.Add(evt.severity.ToString());
			l.Add(evt.eventMsg);
			l.Add(evt.ovoObject.ToString());
			l.Add(evt.msgGroup.ToString());
			l.Add(evt.optionVar);
			l.Add(evt.hostName);
			l.Add(evt.uuId);
			l.Add(evt.guestName);
			l.Add(flavor.ToString());

			queueEvent(l);
		}


		public override void internalEventService(CollectorEvent evt, string serviceId, Event.Flavor flavor)
		{
			// Do not report the "n servers are down, skipping..." event
			if (flavor == Event.Flavor.downAnother || flavor == Event.Flavor.UpAnother)
				return;

			NTrace.post(3, TID, "internalEventService: [" + flavor.ToString() + "] " + evt.eventId + ", " + evt.eventMsg);

			ArrayList l = new ArrayList();
			l.Add(timeStamp());

			l.Add("internalEventService");
			l.Add(evt.eventId);
			l.Add(evt.severity.ToString());
			l.Add(evt.eventMsg);
			l.Add(evt.ovoObject.ToString());
			l.Add(evt.msgGroup.ToString());
			l.Add(evt.optionVar);
			l.Add(evt.hostName);
			l.Add(evt.uuId);
			l.Add(evt.guestName);
			l.Add(serviceId);
			l.Add(flavor.ToString());

			queueEvent(l);
		}


		public override void externalEventVC(VirtualCenterEvent vce)
		{
			NTrace.post(3, TID, "externalEventVC: vcServerName=" + vce.server);

			ArrayList l = new ArrayList();
			l.Add(timeStamp());
			l.Add("externalEventVC");

			// Only the initial capacity of the stream; it grows if the serialized event is larger.
			int big = 100000;
			MemoryStream s;
			XmlSerializer xse = new XmlSerializer(vce.GetType());
			
			try{
		
				s = new MemoryStream(big);
				xse.Serialize(s, vce);

				byte[] b = new byte[s.Length];
				s.Seek(0, System.IO.SeekOrigin.Begin);
				s.Read(b, 0, (int)(s.Length));
				string eventText = System.Text.Encoding.ASCII.GetString(b);

				// Trailing characters after the last '>' are removed one by one. The text then
				// starts with '<', so eventToXML wraps it in CDATA.
				while (!eventText.EndsWith(">"))
					{
						eventText = eventText.Remove(eventText.Length-1,1);
					}

				l.Add(eventText);
				queueEvent(l);

			}
			catch(Exception e)
			{
				// A failed serialization is logged and the event is not queued.
				NTrace.error("XM010", TID, "externalEventVC: Cannot serialize, " + e.ToString());
			}
		}

		public override void eventSysLog(SyslogEvent se)
		{
			NTrace.post(3, TID, "eventSysLog: " + se.message + ", SenderIP: " + se.senderIP + ", SeverityDesc: " + se.severityDesc);

			ArrayList l = new ArrayList();
			l.Add(timeStamp());
			l.Add("eventSysLog");
			l.Add(se.fInternal.ToString());
			l.Add(se.senderIP);
			l.Add(se.nSenderPort.ToString());
			l.Add(se.senderPort);
			l.Add(se.message);
			l.Add(se.timeStamp);
			l.Add(se.rawMessage);
			l.Add(se.priority.ToString());
			l.Add(se.severity.ToString());
			l.Add(se.severityDesc);
			l.Add(se.facility.ToString());
			l.Add(se.facilityDesc);
			// The event time is stored as a tick count rather than formatted text.
			l.Add(se.time.Ticks.ToString());
			l.Add(se.hostname);
			l.Add(se.tag);

			queueEvent(l);
		}

		public override void shutdown()
		{
			// The flag is set before the flush so that postStats skips rollups for this last
			// interval.
			_isStopping = true;

			// Flush any pending "shutdown" events
			endPerformanceInterval();
		}

		void SettingsListener.onSettingsChange()
		{
			RegistryAccess ra = RegistryAccess.getInstance(); 

			// get settings from registry
			_xmlIntervalDir = getDataDir() + "Log\\";
			// The registry value overrides the default. Slashes become backslashes and a trailing
			// backslash is ensured, so "C:/x" becomes "C:\x\" and file names can be appended
			// directly.
			_xmlIntervalDir = ra.getString("Collector", "XMLIntervalDir", _xmlIntervalDir);
			_xmlIntervalDir = _xmlIntervalDir.Replace("/", "\\");

			if(!_xmlIntervalDir.EndsWith("\\"))
				_xmlIntervalDir += "\\";
		}

		//End of BaseFE Methods

		
		//Begin of XMLFE Methods

		private void postStats(ArrayList mQueue, ArrayList eQueue, int unit)
		{
			// The caller has already cleared the queues, so when export is off the interval's data
			// is discarded.
			if (!_capabilityList.isSet(Capabilities.XML_Metrics) || !_config.XmlExport)
			{
				NTrace.post(4, TID, "postStats: data collection suppressed");
				return;
			}

			// Passing true also creates the directory if it does not exist.
			string d = getLogDirectory(true);

			try
			{
				// Ping the investigator side bar to get a new interval number
				int intervalNum = SideBar.getInstance().nextIntervalIncrement();

				// The interval number is written as at least four lowercase hex digits, so 26
				// gives unitName(unit) + ".001a.xml".
				_logName = Rollup.unitName(unit) + "." + string.Format("{0:x04}", intervalNum) + ".xml";
				_xmlPath = d + _logName;
				NTrace.post(3, TID, "logfile: " + _logName);

				// Opened with append false, so an existing file of the same name is overwritten.
				StreamWriter out1 = new StreamWriter(_xmlPath, false);

				string xslHome = Branding.getInstance().XSL_HOME;
				string outer = "";
				outer += "<?xml version='1.0' encoding='utf-8'?>" + NL;
				outer += "<?xml-stylesheet type='text/xsl' href='" + xslHome + "interval4.xsl'?>" + NL;
				out1.WriteLine(outer);

				// Inside the interval element, all events are written first and then all stats.
				out1.WriteLine("<interval value='" + Singleton<RegistrySettings>.Instance.CollectionInterval + "' datetime='" + ixtaNex.Utils.DateTimeUtil.Now.Invoke().ToString() + "' >" + NL);	
				if(eQueue != null)
					for(int i = 0; i < eQueue.Count; i++)
					{
						out1.WriteLine(eventToXML((ArrayList)(eQueue[i])));
					}
				
				if(mQueue != null)
					for(int i = 0; i < mQueue.Count; i++)
					{
						VMwareStatsCollection istats = (VMwareStatsCollection)mQueue[i];
						// Normally we need to export the data into the standard XML format.
						// Sometimes we just need to export the internal XML format.
						if(_internalView)
						{
							out1.WriteLine(istats.ToString());
						}
						else
						{
							ExportedStatsCollection exStats = new ExportedStatsCollection(istats);
							out1.WriteLine(exStats.ToString());
						}
					}

				out1.WriteLine("</interval>");
				out1.Flush();
				// The file is closed before the script starts, so the script reads the completed
				// file.
				out1.Close();

				// If the Collector is pushing data into Investigator/Correlator/Reporter,
				// we need to trigger the launch of the lorbetiaData processing program.
				string pgm = getDataDir() + "nworksdata.cmd";
				// The script only runs if it exists in the data directory, and it gets the file
				// path and unit name.
				if(File.Exists(pgm))
				{
					lorbetiaData rs = new lorbetiaData(pgm, _xmlPath, Rollup.unitName(unit));
					rs.processData();
				}

				// if we're not terminating the Collector, post the rollups
				if (!_isStopping)
					if(mQueue != null && unit == 0)
						for(int i = 0; i < mQueue.Count; i++)
						{
							VMwareStatsCollection istats = (VMwareStatsCollection)mQueue[i];
							if(_rollup.addInstance(istats))
							{
								// Tries units 1, 2 and 3 in order and stops at the first level
								// whose getRollup returns null.
								for(int r = 1; r <= 3; r++)
								{
									VMwareStatsCollection rollup = _rollup.getRollup(r);
									if(rollup == null)
									break;
									ArrayList newQueue = new ArrayList();
									newQueue.Add(rollup);
									postStats(newQueue, null, r);
								}
							}
						}

			}
			catch(Exception e)
			{
				// Any failure in writing, launching or rolling up is logged; a recursive post
				// catches its own failures.
				NTrace.error("XM020", TID, "postStats: " + e.Message + NL + e.StackTrace);
			}
		}

		/// <summary>
		/// With false, the cached path is returned without touching the disk.
		/// </summary>
		private string getLogDirectory(bool fromRegistry)
		{
			if(!fromRegistry)
				return _xmlIntervalDir;

			NTrace.post(3, TID, "xmlIntervalDir=" + _xmlIntervalDir);

		
			if(!Directory.Exists(_xmlIntervalDir))
				Directory.CreateDirectory(_xmlIntervalDir);

			return _xmlIntervalDir;
		}

		private string timeStamp()
		{
			return ixtaNex.Utils.DateTimeUtil.Now.Invoke().ToString();
		}

		private void queueEvent(ArrayList evt)
		{
			// Events arrive through this lock, and endPerformanceInterval takes and clears the
			// queues under the same lock.
			lock(this)
			{
				if(_eQueue == null)
					_eQueue = new ArrayList();
				_eQueue.Add(evt);
			}
		}

		private string eventToXML(ArrayList evt)
		{
			// The type and time become attributes without passing through encode.
			string res =	("  <event type='" + evt[1] + "' time='" + evt[0] + "' >" + NL);
			for(int j = 2; j < evt.Count; j++)
			{
				string e = (string)evt[j];
					// Null parameters produce no element, so later parameters shift position in
					// the output.
					if(e != null)
						{
							// Text starting with '<' is kept as XML in a CDATA section. Each "]]>"
							// is split across two sections so it cannot end the section early.
							if(e.StartsWith("<"))
							{
								res += "    <param><![CDATA[" + NL;
								res += ("        " + e.Replace("]]>", "]]]]><![CDATA[>") + NL);
								res += "    ]]></param>" + NL;
							}
							else
								res += ("    <param>" + encode(e) + "</param>" + NL);
						}
			}
			res += "  </event>" + NL;
			return res;
		}

		/// <summary>
		/// '&amp;' is replaced first so the '&amp;' in the later "&amp;lt;" and "&amp;gt;" is not
		/// escaped again. Quotes are left as they are.
		/// </summary>
		private string encode(string s)
		{
			s = Regex.Replace(s, "&", "&amp;");
			s = Regex.Replace(s, "<", "&lt;");
			s = Regex.Replace(s, ">", "&gt;");
			return s;
		}

		// sample:
		//<?xml version='1.0' encoding='utf-8'?>
		//<?xml-stylesheet type='text/xsl' href='.../interval3.xsl'?>
		//<interval datetime='174979310' >
		//<server
		//<cpu..
		//<net..
		//<disk..
		//</server>
		//</interval>
		
		public override String ToString()
		{
			// Renders the live queues in the same layout without clearing them, with no interval
			// attribute and a different stylesheet than postStats.
			string res = "";

			res += "<?xml version='1.0' encoding='utf-8'?>"	+ NL;
			res += "<?xml-stylesheet type='text/xsl' href='http://xsl.example/xsl/interval3.xsl'?>" + NL;
			res += "<interval datetime='" + ixtaNex.Utils.DateTimeUtil.Now.Invoke().ToString() + "' >" + NL;
			if(_eQueue != null)
			{
				for(int i = 0; i < _eQueue.Count; i++)
				{
					res += eventToXML((ArrayList)(_eQueue[i]));
				}
			}

			// ouput a list of server nodes		
			if(_mQueue != null)
				for(int k = 0; k < _mQueue.Count; k++)
				{
					VMwareStatsCollection istats = (VMwareStatsCollection)_mQueue[k];
					// Normally we need to export the data into the standard XML format.
					// Sometimes we just need to export the internal XML format.
					if(_internalView)
					{
						res += istats.ToString();
					}
					else
					{
						ExportedStatsCollection exStats = new ExportedStatsCollection(istats);
						res += exStats.ToString();
					}
				}

			res += "</interval>";


			return res;
		}
	}

	//to post data to investigator/correlator/reporter through nworksdata.cmd
	public class lorbetiaData
	{
		private const string TID = "XMLFE";

		private string	_pgm;
		private string	_path;
		private string	_unit;

		public lorbetiaData(string pgm, string path, string unit)
		{
			_pgm  = pgm;
			_path = path;
			_unit = unit;
		}

		public void processData()
		{
			// The new thread is a foreground thread, so it keeps the process alive until the
			// script exits.
			Thread t = new Thread(new ThreadStart(this.startnworksData));
			//Name the thread generically, based off of this thread
			t.Name = TID+":lorbetiaData";
			t.Start();
		}

		public void startnworksData()
		{
			string pgm = _pgm;

			ProcessStartInfo psi = new ProcessStartInfo();

			psi.CreateNoWindow =		true;
			psi.UseShellExecute =		false;
			psi.RedirectStandardInput =	false;
			psi.RedirectStandardError =	false;
			psi.RedirectStandardOutput =false;
			
			psi.FileName = pgm;
			// The XML path is quoted so spaces survive, and the unit name follows it, for example
			// "\"C:\Log\a.xml\" name".
			psi.Arguments = "\"" + _path + "\" " + _unit;

			NTrace.post(3, TID, "Starting " + pgm + " with arguments '" + psi.Arguments + "'");

			Process p = new Process();
			p.StartInfo = psi;

			try
			{
				p.Start();
				// Blocks only the worker thread; a failure to start is logged at level 2 and
				// nothing else is done.
				p.WaitForExit();
				p.Close();
			}
			catch(Exception e)
			{
				NTrace.post(2, TID, "Cannot launch " + pgm + ", " + e.Message);
			}

		}

	}


}

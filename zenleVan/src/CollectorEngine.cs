using System;
using System.ServiceProcess;
using System.Reflection;
using System.Collections;
using System.Xml.Serialization;
using Microsoft.Win32;
using System.IO;
using ixtaNex;
using ixtaNex.Collectors;
using ixtaNex.Utils;
using lorbetiaInstall;
using ixtaNex.CmdServer;
using Cyleno.EMS.ClientAPI;
using System.Threading;
using System.Runtime.CompilerServices;
using System.Diagnostics;

using System.Linq;
using System.Collections.Generic;

namespace zenleVan
{
	/// <summary>
	/// Windows service that drives the collection cycle.
	/// </summary>
	public class CollectorEngine : System.ServiceProcess.ServiceBase, PerformanceDataProcessor, ixtaNex.Listeners.IntervalListener, ixtaNex.Listeners.SettingsListener
	{
		/// <summary>
		/// Used in threadSchedule to push the next tick forward to the start of the following
		/// minute.
		/// </summary>
		private static readonly TimeSpan Min = TimeSpan.FromMinutes(1);
		private const string TID = "ENGIN";
        private const int DEFAULT_LOGSIZE = 20;
        private const int FIVEMINUTES = 300;
        private const string NL = "\r\n";
        private System.Threading.ManualResetEvent _hStopPending = null;
        private System.Threading.Thread _hUpdatePendingStatus = null;
        private ixtaNex.FrontEnds.CollectionFE _frontEndList;
		private Dictionary _dictionary;

		//
		// Config Flags
		//
		private bool _enableWMI;
		private bool _allowAutoRestarts;
		
		//
		// Member Data
		//
		private System.Threading.Thread _server;
		private CircularQueue _dataQueue;
		private System.Threading.Thread _perfProcessor;
		private Topology _topo;
		private Topology _cachedTopology { get; set; }
		private Topology _oldTopo = null;
		private long _hostsPerInterval = 0;
		private long _vmActivePerInterval = 0;
		private long _vmTotalPerInterval = 0;
		private int _lastResponseId = 0;
		private DateTime _lastResponseTime = DateTime.MinValue;
		private long _vdfCycleStartTime;
		

		// Collection Cycle Data
		//
		private int _restartHour;
		private bool _globalTopoNow = false;
		private int _topoCycleTime; // minutes

		//Linux
		private int _sshPort;
		private string _sshOptions;

		private DateTime _startTime;

		private static int _interval;

		// locals
		private string _logDir;
		private string _tmpDir;
		private string _className;
		private string _classVersion;

		//
		// Managers
		//
		private Branding _branding;
		private ixtaNex.CmdServer.CmdServer _cmdServer;
		private System.Threading.EventWaitHandle _threadSleep = new System.Threading.EventWaitHandle(false, System.Threading.EventResetMode.ManualReset);

		private System.Threading.Timer _timer;
		private CapabilityMgmt _capabilityList;
		private Configuration _config;

		// immediate stats
		private int _statsProcessed = 0;

		private VMwareStatsCollectionCaretaker newStatsCaretaker = null;

		private System.ComponentModel.Container components = null;
		private DateTime _lastWarning = DateTimeUtil.Now().AddDays(-30);
		private bool _settingsChanged = true;
        private int _maxVmCount = -1;

		/// <summary>
		/// Entry point: installs, removes or upgrades the service when called with a switch,
		/// otherwise runs the service.
		/// </summary>
		/// <param name="args"></param>
		private static void Main(string[] args)
		{
			// A first argument that starts with '/', '-' or '\' selects install, remove/uninstall
			// or upgrade. A second argument "spi" clears the standalone flag. Unknown switches and
			// installer errors do nothing.
			if (args.Length >= 1 && args[0].Length > 1)
			{
				string option = args[0];
				if (option[0] == '/' || option[0] == '-' || option[0] == '\\')
				{
					bool standalone = true;
					if (args.Length >= 2 && args[1].ToLower().CompareTo("spi") == 0)
					{
						standalone = false;
					}
					InstallExtension installer = new InstallExtension();
					try
					{
						switch (option.Substring(1).ToLower())
						{
							case "install":
								installer.Install(standalone, null, null);
								break;
							case "remove":
							case "uninstall":
								installer.Uninstall(standalone, null, null);
								break;
							case "upgrade":
								installer.Upgrade(standalone, null, null);
								break;
						}
					}
					catch (Exception)
					{
					}
				}
			}
			else
			{
				System.ServiceProcess.ServiceBase[] servicesToRun = new System.ServiceProcess.ServiceBase[] { new CollectorEngine() };
				try
				{
					System.ServiceProcess.ServiceBase.Run(servicesToRun);
				}
				catch (Exception e)
				{
					NTrace.error("SV001", "RUN", "Unhandled exception, " + e.ToString());
					RestartService.autoRestart("Unhandled Exception");
				}
			}
		}

        //
        //  Constructor
        //
        public CollectorEngine()
		{
			_branding = Branding.getInstance();
			InitializeComponent();
		}

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			components = new System.ComponentModel.Container();
			this.ServiceName = "Cyleno VMware Collector";
		}

		public static bool isStopping() { return _stopping; } // set in Stop.  Terminates desert loops.

		#region CollectorEngine private member functions

		/// <summary>
		/// Re-reads settings from the registry and the license server. Runs at start and whenever
		/// settings listeners are signalled. A pending "rebuildtopology" task for this collector's
		/// GUID is accepted and completed straight away and forces a topology send in the next
		/// endInterval.
		/// </summary>
		public void onSettingsChange()
		{
			//
			// This onSettingsChange returns instantly.
			//
			RegistryAccess rAccess = RegistryAccess.getInstance();

			// instantly fetching new interval
			int newFileSize = rAccess.getInt("Collector/GlobalSettings", "LogFileSizeInMB", DEFAULT_LOGSIZE);
			// Only sizes from 1 up to 999,999 MB are taken. Anything else keeps the current size.
			if(newFileSize > 0 && newFileSize < 1000000)
			{
				_logFileSizeInMB = newFileSize;
			}
			updateCollectionInterval();
			NTrace.post(3, TID, "Interval Value: " + _interval);
			Event.resetMsgGroupTable();
            if (_enableWMI)
            {
                _restartHour = rAccess.getInt("Collector/GlobalSettings", "RestartHour", 25);
            }
            else
            {
                _restartHour = rAccess.getInt("Collector/GlobalSettings", "RestartHour", 25);
            }

			_allowAutoRestarts = rAccess.getBoolean("Collector/GlobalSettings", "AllowAutoRestarts", true);

			// If in LS mode, check for topology rebuild request:
			string collectorGuid = rAccess.getString("Collector", "CollectorGuid", string.Empty);
			_globalTopoNow = false;
			if (!string.IsNullOrWhiteSpace(collectorGuid))
			{
				string licenseServerName = Singleton<RegistrySettings>.Instance.GetLicenseServerName;
				int port = Singleton<RegistrySettings>.Instance.Port;
				try
				{
					if (!string.IsNullOrEmpty(licenseServerName))
					{
						using (VemClientSession session = new VemClientSession(licenseServerName, port))
						{
							session.Connect();
							ProviderConnector<TaskDataContract> connector = session.GetConnector<TaskDataContract>();
							// SingleOrDefault throws if more than one matching task is pending.
							// The catch below logs it and no rebuild is forced.
							TaskDataContract rebuildTask = connector.Enumerate().Where(t => "rebuildtopology".Equals(t.TaskName) && t.Status == TaskStatus.Pending && collectorGuid.Equals(t.Arguments.FirstOrDefault())).SingleOrDefault();
							if (rebuildTask != null)
							{
								NTrace.post(4, TID, "RebuildTopology forced.");
								TaskWrapper task = new TaskWrapper(session, rebuildTask);
								NTrace.post(4, TID, "Accepting task.");
								_globalTopoNow = true;
								ProviderMethodClientWrapper acceptMethod = connector.ProviderInstanceMethods().First(m => "Accept".Equals(m.Name));
								ProviderMethodClientWrapper completeMethod = connector.ProviderInstanceMethods().First(m => "Complete".Equals(m.Name));
								acceptMethod.Invoke(task.DataInstance, new KeyValuePair<string, object>[] { });
								completeMethod.Invoke(task.DataInstance, new KeyValuePair<string, object>[] { });
								NTrace.post(4, TID, "OK.");
							}
						}
					}
				}
				catch (Exception e)
				{
					NTrace.post(1, TID, e.ToString());
				}
			}
			else
			{
				NTrace.post(3, TID, "There is no 'CollectorGuid' key in registry were found.");
			}
			_topoCycleTime = rAccess.getInt("Collector/GlobalSettings", "TopoCycle", 30);
            // A rebuild requested through the license server takes priority. The registry TopoNow
            // flag is only read when there is no such task.
            if (!_globalTopoNow)
            {
                _globalTopoNow = rAccess.getBoolean("Collector/GlobalSettings", "TopoNow", false);
            }
			NTrace.post(Level.top, TID, "" + _capabilityList);
			// _config is still null on the first call from startServer, so reloading the
			// configuration is skipped there.
			if (_config != null)
			{
				_config.loadConfiguration();
				Profile.getInstance().setProperty("config",_config.ToString());
				if (_frontEndList != null) { _frontEndList.updateConfig(_config); }
			}
			StartSyslogServer();
		}

		/// <summary>
		/// This function is the fail-safe handler for this daemon, the last last
		/// chance to catch an unhandled exception.
		/// </summary>
		public static void failsafeHandler(object sender, UnhandledExceptionEventArgs args)
		{
			string ExceptionType_FullName = args.ExceptionObject.GetType().Name;
			// Aborts from OnStop, which are not terminating, are ignored. Everything else is
			// logged as a tombstone and an error.
			if (args.IsTerminating == false && ExceptionType_FullName == "ThreadAbortException")
			{
				return;
			}

			NTrace.tombstone("Unhandled Exception, terminating: " + args.IsTerminating, "Exception object: " + ExceptionType_FullName);
			Exception ExceptionObject = args.ExceptionObject as Exception;

			NTrace.post(Level.top, TID, "---------------------------------");
            NTrace.error("SV002", TID, "UnhandledException, object: " + ExceptionType_FullName);
            if (ExceptionObject != null)
                NTrace.post(Level.top, TID, ExceptionObject.ToString());
			NTrace.post(Level.top, TID, "---------------------------------");
		}

		/// <summary>
		/// Returns the license capabilities string. On success it caches the capabilities and
		/// clears FirstErrorTime in RegistrySettings, marks the license state green and sends
		/// SV223. If the license server refuses (LsException), the state becomes red, SV222 is sent
		/// once and the exception is rethrown. For any other failure the last cached capabilities
		/// are returned, and the error is rethrown only if none are cached.
		/// </summary>
		private string loadLicenseInfo()
		{
			string oldCapabilities;
			try
			{
				oldCapabilities = ixtaNex.LicenseServer.LsAssistant.Instance.Capabilities;
				Singleton<RegistrySettings>.Instance.Capabilities = oldCapabilities;
				Singleton<RegistrySettings>.Instance.FirstErrorTime = DateTime.MinValue;
				string status = ixtaNex.LicenseServer.LsAssistant.SetState("green");
				// This can run before startServer has built the front ends, so they are created
				// here, with both outputs, to be able to send the event.
				if (_frontEndList == null)
				{
					InitFrontEnd(true, true);
				}
				string msgNodeName = RegistryAccess.getInstance().getString("Collector/GlobalSettings", "DefaultMsgNodeName", "");
				CollectorEvent ev = new CollectorEvent("SV223", msgNodeName, "", "", Singleton<RegistrySettings>.Instance.VESName, Singleton<RegistrySettings>.Instance.FirstErrorTime.ToShortTimeString());
				ev.eventMsg = "Connection to Virtualization Extensions Service " + Singleton<RegistrySettings>.Instance.VESName + " has been restored.";
				// SV223 is sent as New when SetState reports the earlier state was not green,
				// which is a recovery. Otherwise it goes as Updated.
				Event.Flavor evFlavor = (status == null || status != "green") ? Event.Flavor.upFirst : Event.Flavor.UpAnother;
				_frontEndList.internalEventCollector(ev, evFlavor);
			}
			catch (Exception e)
			{
				try
				{
					ixtaNex.LicenseServer.LsAssistant.handleError(e);
				}
				catch (Cyleno.EMS.CollectorManager.LsException lsex)
				{
					string msgNodeName = RegistryAccess.getInstance().getString("Collector/GlobalSettings", "DefaultMsgNodeName", "");
					CollectorEvent ev = new CollectorEvent("SV222", msgNodeName, "", "", Singleton<RegistrySettings>.Instance.VESName, Singleton<RegistrySettings>.Instance.FirstErrorTime.ToString());
					ev.eventMsg = lsex.Message;
					if (_frontEndList == null)
					{
						InitFrontEnd(true, true);
					}
					ixtaNex.LicenseServer.LsAssistant.SetState("red");
					_frontEndList.internalEventCollector(ev, Event.Flavor.normal);
					throw; //  Unable to communicate with the License Server.
				}
				oldCapabilities = Singleton<RegistrySettings>.Instance.Capabilities;
				if (!string.IsNullOrEmpty(oldCapabilities))
				{
					return oldCapabilities;
				}
				else
				{
					throw;  // Simply unable to contact LS.
				}
			}
			return oldCapabilities;
		}


		/// <summary>
		/// Keeps telling the SCM that start is pending while license and environment load. On
		/// failure the error goes to the event log and is rethrown so the SCM sees the start fail.
		/// </summary>
		protected override void OnStart(string[] args)
		{
            try
            {
                SetServicePendingState();

                AppDomain currentDomain = AppDomain.CurrentDomain;
                currentDomain.UnhandledException += new UnhandledExceptionEventHandler(failsafeHandler);

                loadEnvironment();

                // A license server that cannot be reached and has no cached capabilities fails the
                // start here.
                string capabilitiesString = loadLicenseInfo();

                _capabilityList = new CapabilityMgmt(capabilitiesString);
				Profile.getInstance().setProperty("capabilities", _capabilityList.ToString());
				NTrace.post(Level.top, TID, string.Concat(_capabilityList));
				_server = new System.Threading.Thread(new System.Threading.ThreadStart(startServer));
				_server.Name = "CollectorEngine:Main";
				_server.Start();

				SetServiceStableState();
			}
			catch (Exception e)
			{
				NTrace.error("SV040", TID, "OnStart Exception occured in " + _branding.APPNAME + " Collector: " + e.Message + ", " + e.StackTrace);
				SystemEvent.post(Branding.getInstance().RUNTIME_NAME, "OnStart failed: " + e.Message + ", " + e.StackTrace, System.Diagnostics.EventLogEntryType.Error);
				SetServiceStableState();
				// mono-service ends the service's domain when the start fails, before the trace
				// daemon's next pass: write out what the start traced.
				NTrace.Flush();
				throw e;
			}
		}

		private void loadEnvironment()
		{
			// Setup Enviroment so we know where are files are

			_startTime = DateTimeUtil.Now();

			// 
			// Log, temporary, and Config directory paths
			//
			string baseDir = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().GetName().CodeBase);
			// log directory is relative to the working directory
			_logDir = Branding.getInstance().getWorkingDirectory() + "Log";
			_tmpDir = Branding.getInstance().getWorkingDirectory() + "Temp";
			_className = Assembly.GetExecutingAssembly().GetName().Name;
			_classVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
			Profile.getInstance().version = _classVersion;

			if (isServiceInstalled("MOM"))
			{
				Profile.getInstance().setProperty("MOM installed", "true");
			}
			if (this.isServiceInstalled("HealthService"))
			{
				Profile.getInstance().setProperty("SCOM installed", "true");
			}
			string message = "Starting Cyleno VMware Collector. Version: " + _classVersion;
			SystemEvent.post(Branding.getInstance().RUNTIME_NAME, message, System.Diagnostics.EventLogEntryType.Information);

			if (!Directory.Exists(_logDir))
			{
				Directory.CreateDirectory(_logDir);
			}
			NTrace.setupTrace(_branding.APPNAME, _logDir);
			NTrace.post(ixtaNex.Level.top, TID, _className + " Version: " + _classVersion + ", .NET Version: " + Environment.Version.ToString());
			Profile.getInstance().setProperty("traceLevel", "" + NTrace.getTraceLevel());
			NTrace.tombstone("Starting " + _className + " Version: " + _classVersion + ", .NET Version: " + Environment.Version.ToString());

			//
			// Make sure the temp dir exists:
			if (!Directory.Exists(_tmpDir))
			{
				NTrace.post(3, TID, "tmp directory " + _tmpDir + " did not exist, creating");
				Directory.CreateDirectory(_tmpDir);
			}
			Notify.addIntervalListener("Collector Engine", this);
			Notify.addSettingsListener("Collector Engine", this);
		}

		/// <summary>
		/// Runs on its own thread so OnStart can return to the SCM. Exceptions are logged and the
		/// thread ends, leaving the service running without a scheduler.
		/// </summary>
		private void startServer()
		{
			NTrace.post(3, TID, "startServer running");
			try
			{
				loadLicenseInfo();
				//set service to just below normal priority
				Process proc = Process.GetCurrentProcess();
				proc.PriorityClass = ProcessPriorityClass.BelowNormal;
				//
				string sym = Branding.getInstance().getWorkingDirectory() + @"Data\MileMark.xml";
				TargetManager.getInstance().load(sym);
                sym = Branding.getInstance().getWorkingDirectory() + @"Data\StateTbl.xml";
                StateManager.getInstance().load(sym);
                
				onSettingsChange();
                //
				// Menu items
				//
				SideBar.getInstance().version = _classVersion;

				//
				// Load configuration
				//
				_config = new Configuration();
				Profile.getInstance().setProperty("config", _config.ToString());

				// Init front ends
				try
				{
					_dictionary = Dictionary.getInstance();
					NTrace.post(3, TID, "Data dictionary " + _dictionary.getVersion());
					Profile.getInstance().dictionary = _dictionary.getVersion();
				}
				catch (Exception fe)
				{
					NTrace.error("SV023", TID, "Dictionary failure, " + fe.Message);
				}

				if (isStopping())
					return;

				//
				// If not stopping at this point then it's okay to send events:
				//
				if (isStopping())
					return;

				InitFrontEnd(_capabilityList.isSet(Capabilities.WMI_Metrics), _capabilityList.isSet(Capabilities.WMI_Events));

				if (isStopping())
					return;

				//
				// Cmd server
				//
				_cmdServer = ixtaNex.CmdServer.CmdServer.getInstance();
				_cmdServer.startServer();

				CollectorEvent evt2 = new CollectorEvent("SV010", "", "", "", _branding.SERVICE_FULL_NAME, "");
				_frontEndList.internalEventCollector(evt2, Event.Flavor.normal);
				StartSyslogServer();

				// Holds at most 128 items between the collector threads and queueDaemon.
				_dataQueue = new CircularQueue("PerfData", 128);
				_perfProcessor = new System.Threading.Thread(new ThreadStart(queueDaemon));
				_perfProcessor.Name = "CollectorEngine:perfProcessor";
				//
				// Set to AboveNormal
				//
				_perfProcessor.Priority = System.Threading.ThreadPriority.AboveNormal;
				_perfProcessor.Start();

				NTrace.post(3, TID, "Starting scheduler from ServiceStart");

				// wait to start;
				_threadSleep.WaitOne(30 * 1000, true);
				int DelayToInterval = 60 - DateTimeUtil.Now().Second;
				_threadSleep.WaitOne(DelayToInterval * 1000, true);

				// The timer is made disarmed and put into _timer before it is started.
				// threadSchedule reads _timer to re-arm itself, so it must already be there when
				// the first tick runs.
				System.Threading.Timer t = System.Threading.Interlocked.Exchange<Timer>(ref _timer, new System.Threading.Timer(this.threadSchedule, this, -1, -1));
				_timer.Change(0, -1);  // This lets the scheduler loop immediately, then only after Interval seconds has elapsed.
				if (t != null)
				{
					t.Dispose();
				}
				NTrace.post(3, TID, "Master Scheduler started!, interval: " + Interval);
			}
			catch (Exception e)
			{
				NTrace.error("SV040", TID, "OnStart Exception occured in " + _branding.APPNAME + " Collector: " + e.Message + NL + e.StackTrace);
				SystemEvent.post(Branding.getInstance().RUNTIME_NAME, "OnStart failed: " + e.Message, System.Diagnostics.EventLogEntryType.Error);
			}
		}

		/// <summary>
		/// Built only once. Later calls only push the current configuration and capabilities to the
		/// existing front ends. The XML front end is added for metrics or events, and the WMI front
		/// end too unless EnableWMI is false.
		/// </summary>
		private void InitFrontEnd(bool metric, bool evt)
		{
			if (_frontEndList != null)
			{
				if (_config != null) { _frontEndList.updateConfig(_config); }
				if (_capabilityList != null) { _frontEndList.SetCapabilityList(_capabilityList); }

				return;
			}

			//
			// Initialize Front ends
			//
			_frontEndList = new ixtaNex.FrontEnds.CollectionFE();

			if (metric || evt)
			{
				NTrace.post(3, TID, "Starting up XML_Metrics/XML_Events Front End - XMLFE");
				_frontEndList.add(new ixtaNex.FrontEnds.XMLFE());
			}
			if (metric || evt)
			{
				// We may decide to lock down WMI Output
				RegistryAccess m_rAccess = RegistryAccess.getInstance();
				_enableWMI = m_rAccess.getBoolean("Collector/GlobalSettings", "EnableWMI", true);

				if (_enableWMI == false)
				{
					NTrace.post(Level.detail, TID, "WMI Output suppressed by option");
				}
				else
				{
					NTrace.post(3, TID, "Starting up WMI_Metrics/WMI_Events Front End - WMIFE");
					_frontEndList.add(new ixtaNex.FrontEnds.WMIFE());
				}
			}

			//
			// This MUST BE THE LAST CALL.  All Front ends are loaded into the list and are initialized
			//
			NTrace.post(3, TID, "Initializing front ends");
			// initialize must come after every add, so that it covers all front ends.
			_frontEndList.initialize(_branding.APPNAME, _config, _capabilityList);
		}

		private void StartSyslogServer()
		{
			try
			{
				RegistryAccess m_rAccess = RegistryAccess.getInstance();
				bool enableSyslog = m_rAccess.getBoolean("Collector/GlobalSettings", "EnableSyslog", false);
				ixtaNex.Syslog.SyslogServer ss = ixtaNex.Syslog.SyslogServer.getInstance();
				if (enableSyslog)
				{
					// Starts only once, and only when there are front ends to send to. Disabling
					// it only clears IsServerRun.
					if (!ixtaNex.Syslog.SyslogServer.getInstance().IsServerRun && _frontEndList != null)
					{
						ss.startServer(_frontEndList);
					}
				}
				else
				{
					ixtaNex.Syslog.SyslogServer.getInstance().IsServerRun = false;
				}
			}
			catch (Exception e)
			{
				NTrace.error("SV030", TID, "syslog failed, " + e.Message);
			}
		}

		/// <summary>
		/// _stopping is set first so that queueDaemon, masterScheduler and startServer stop at
		/// their next check. SV045 goes out before the queue and collectors shut down. SV020 and
		/// the front-end shutdown come after the listeners are told.
		/// </summary>
		protected override void OnStop()
		{
            SetServicePendingState();

			_stopping = true;
			NTrace.post(ixtaNex.Level.top, TID, "Stop called.");
			NTrace.tombstone("Stop called");

			if (_frontEndList != null)
			{
				_frontEndList.isStopping = true;
				try
				{
					CollectorEvent evt1 = new CollectorEvent("SV045", "", "", "");
					_frontEndList.internalEventCollector(evt1, Event.Flavor.normal);
				}
				catch (Exception e)
				{
					NTrace.post(Level.detail, TID, "FrontEnd shutdown notify failed, " + e.Message);
				}
			}
			if (_perfProcessor != null)
			{
				// The abort ends up in failsafeHandler, which ignores a non-terminating
				// ThreadAbortException.
				_perfProcessor.Abort();
			}
			if (_dataQueue != null)
			{
				_dataQueue.shutdown();
			}

			CollectorsPrepareTask.Instance.shutdown();

			// Wakes any waits in startServer or masterScheduler so the threads can see _stopping.
			_threadSleep.Set();
			Notify.signalShutdownListeners();
			if (_frontEndList != null)
			{
				try
				{
					CollectorEvent evt2 = new CollectorEvent("SV020", "", "", "", _branding.SERVICE_FULL_NAME, "");
					_frontEndList.internalEventCollector(evt2, Event.Flavor.normal);
					NTrace.post(3, TID, "Shutting down frontEnds");
					_frontEndList.shutdown();
				}
				catch (Exception)
				{
				}
			}

			try
			{
				StateManager.getInstance().save();

				SideBar sidebarMgr = SideBar.getInstance();
				sidebarMgr.save();
			}
			catch (Exception e)
			{
				NTrace.post(Level.detail, CollectorEngine.TID, "State save failure, " + e.Message);
			}

			NTrace.post(ixtaNex.Level.top, TID, "Stop finished.");
			NTrace.close();

			SetServiceStableState();
		}

		/////////////////////////////////////////
		// Check if library is accessible
		////////////////////////////////////////
		public static void isLibraryAccessible(string dllName)
		{
			IntPtr hDLL = LoadLibrary(dllName);
			if (hDLL == IntPtr.Zero)
			{
				// Restore the native error code.
				int errorCode = System.Runtime.InteropServices.Marshal.GetLastWin32Error();
				throw new ArgumentException("Cannot load DLL '" + dllName + "', error: " + errorCode);
			}
		}
		[System.Runtime.InteropServices.DllImport("KERNEL32.DLL", EntryPoint = "LoadLibraryW",
			ExactSpelling = true,
			CharSet = System.Runtime.InteropServices.CharSet.Unicode,
			SetLastError = true,
			CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
		private static extern IntPtr LoadLibrary(string libname);

		/// <summary>
		/// This function does a warning check on license expiration.  It issues a
		/// message event if there is 21 days, 7 days and at expiration (meaning
		/// the service is no longer going to collect data)
		/// </summary>
		private bool checkLicenseExpiration()
		{
			int daysRemaining = Int32.MaxValue;
			try
			{
				daysRemaining = ixtaNex.LicenseServer.LsAssistant.Instance.DaysRemaining;
				bool licStatus = ixtaNex.LicenseServer.LsAssistant.Instance.FullLicense;// this will throws exception if license has been revoked
				Profile.getInstance().license = ixtaNex.LicenseServer.LsAssistant.Instance.ShortMessage + " - " + ixtaNex.LicenseServer.LsAssistant.Instance.LicenseType;
			}
			catch (Cyleno.EMS.CollectorManager.EvaliationFinishedException)
			{
				daysRemaining = 0;
			}
			catch (Cyleno.EMS.CollectorManager.ExpirationDateElapsedException)
			{
				daysRemaining = 0;
			}
			catch (Exception e)
			{
				NTrace.post(Level.detail, TID, "Can't obtain license info: " + e.Message);
			}

			bool status = daysRemaining > 0;

			if (daysRemaining > 21)
			{
				return true;
			}

			bool warning = false;
			if (daysRemaining <= 21)
			{
				if (daysRemaining > 7)
				{
					//
					// Produce a weekly warning
					//
					if (_lastWarning.AddDays(7) < DateTimeUtil.Now())
						warning = true;
				}
				else
				{
					//
					// Produce a daily warning
					//
					if (_lastWarning.AddHours(24) < DateTimeUtil.Now())
						warning = true;
				}
			}
			if (warning == false) return status;

			//
			// produce license warning message
			//
			_lastWarning = DateTimeUtil.Now();

			string productName;
			CollectorEvent evt;

			if (daysRemaining > 0)
			{
				productName = _branding.SERVICE_FULL_NAME;
				NTrace.error("SV060", TID, "License only has " + daysRemaining + " day(s) remaining", daysRemaining.ToString(), "", productName);
				evt = new CollectorEvent("SV060", "", "", "", daysRemaining.ToString(), "");
				_frontEndList.internalEventCollector(evt, Event.Flavor.normal);
				return true;
			}

			string messageString = "Your license has expired. VMware monitoring and data collection will stop until a valid license is installed.";
			NTrace.post(Level.top, TID, "===========================================");
            NTrace.error("SV061", TID, messageString);
            NTrace.post(Level.top, TID, "===========================================");
			evt = new CollectorEvent("SV061", "", "", "");
			_frontEndList.internalEventCollector(evt, Event.Flavor.normal);
			return status;
		}

		#endregion

		#region Scheduler functions

		public static int Interval
		{
			get
			{
				// _interval is written with Interlocked.Exchange from other threads, so it is read
				// with a volatile read.
				return System.Threading.Thread.VolatileRead(ref _interval);
			}
		}

		public static void updateCollectionInterval()
		{
			try
			{
				System.Threading.Interlocked.Exchange(ref _interval, Singleton<RegistrySettings>.Instance.CollectionInterval);
			}
			catch (Exception e)
			{
				NTrace.post(Level.diagnotic, TID, "Cannot update collection interval.  " + e.Message);
			}
		}


		/// <summary>
		/// Thread designed to take ourselves out of the ThreadPool.  The background
		/// threadpool thread doesn't seem to like performing long tasks and strange
		/// things happen if you don't sleep which is unacceptable because it is risky to
		/// call sleep(0) on threadpool threads.
		/// </summary>
		public void threadSchedule(object cookie)
		{
			updateCollectionInterval();

			// CompareExchange with null/null is an atomic read of _timer. It is null before
			// startServer installs the timer, or after masterScheduler has disposed it to stop
			// scheduling.
			Timer t = System.Threading.Interlocked.CompareExchange(ref _timer, null, null);
			if (t != null)
			{
				// Start aligned with management server
				System.DateTime utcTime = DateTimeUtil.UtcNow();
				// Only the seconds and milliseconds past the current UTC minute, so ticks can be
				// snapped to a minute boundary.
				TimeSpan timeToNow = new TimeSpan(0, 0, 0, utcTime.Second, utcTime.Millisecond);
				// Time to next interval
				TimeSpan interval = TimeSpan.FromSeconds(Interval);

				// Snaps the next tick to a minute boundary. With Interval 300 at 12:00:10.5, 10.5
				// s is subtracted and the wait is 289.5 s, ending at 12:05:00. At 12:00:45, 15 s
				// is added and the wait is 315 s, ending at 12:06:00. Snapping backwards only up
				// to 30 s keeps the wait from getting much shorter than Interval.
				if (timeToNow.Seconds <= 30)
				{
					interval -= timeToNow;
				}
				else
				{
					interval += Min - timeToNow;
				}
				NTrace.post(Level.debug, TID, "threadSchedule: Next interval at " + (utcTime + interval));
				NTrace.post(Level.debug, TID, "threadSchedule: Interval size " + interval.ToString());
				// A period of -1 makes the timer fire once, so the scheduler never overlaps
				// itself. Each tick has to re-arm it here.
				t.Change((long)interval.TotalMilliseconds, -1);
			}
			else
			{
				NTrace.post(Level.debug, TID, "threadSchedule: Timer not initialized yet.");
			}

			CollectorEngine engine = (CollectorEngine)cookie;
			engine.masterScheduler();
		}

		/// <summary>
		/// The master scheduler.  This is the job loop because either
		/// all jobs get attention or none do.
		/// </summary>
		public void masterScheduler()
		{
			if (isStopping())
			{
				return;
			}
			try
			{
				// The limit is in bytes, counted in millions: the default 20 MB gives 20,000,000.
				if (NTrace.checkLogSize(_logFileSizeInMB * 1000 * 1000))
				{
					//
					// Make sure we have full logging when creating a new file.
					//
					try
					{
						RegistryAccess rAccess = RegistryAccess.getInstance();
						rAccess.setTraceLevel(3);
						NTrace.post(ixtaNex.Level.top, TID, _className + " Version: " + _classVersion + ", Capabilites: " + _capabilityList.getMask() + ", .NET Version: " + Environment.Version.ToString());
					}
					catch (Exception e)
					{
                        //
						// Shutting us down because we can't open a log file
						// is at least something our administrator can see.
                        //
                        SystemEvent.post(Branding.getInstance().RUNTIME_NAME, "ThreadSched failed writing to new " + _logDir + @"\vmspi.log " + e.Message, System.Diagnostics.EventLogEntryType.Error);

						//
						// Stop the scheduler
						//
						Timer t = System.Threading.Interlocked.Exchange(ref _timer, null);
						if (t != null)
						{
							t.Dispose();
						}
						//
						// Stop the service
						// 
						System.ServiceProcess.ServiceController myService = new System.ServiceProcess.ServiceController(_branding.SERVICE_NAME);
						// Stops this very service from its own scheduler thread when the new log
						// file cannot be written. The timer is disposed first so that no more
						// ticks start.
						myService.Stop();
						_threadSleep.WaitOne(1000, true);
						return;
					}
				}

				checkLicenseExpiration();

				if (isStopping())
				{
					return;
				}

				string oldSignature = string.Format("{0:x04}", SideBar.getInstance().nextInterval());

				NTrace.post(Level.top, TID, "========================================");
				NTrace.post(Level.top, TID, "Next Collection Interval Beginning " + oldSignature);
				NTrace.post(Level.top, TID, "========================================");

				long peakVirtual = Process.GetCurrentProcess().PeakPagedMemorySize64;
				long workingset = Process.GetCurrentProcess().PeakWorkingSet64;
				long privateMemSize = Process.GetCurrentProcess().PrivateMemorySize64;
				int threadCount = Process.GetCurrentProcess().Threads.Count;
				NTrace.post(Level.top, TID, string.Format("Peak Virtual Memory: {0:n0}MB, Private Memory Size: {1:n0}MB", peakVirtual / 1048576, privateMemSize / 1048576));
				NTrace.post(Level.top, TID, "Thread count: " + threadCount);

				// Deadline for this cycle, one Interval from now. The rest of the time is spent
				// waiting so interval listeners see a whole period.
				DateTime endOfCycle = DateTimeUtil.Now().AddSeconds(Interval);

				CollectorEvent evt = new CollectorEvent("SV055", "", "", "", _className, _classVersion);
				_frontEndList.internalEventCollector(evt, Event.Flavor.normal);


				if (_settingsChanged == true)
				{
					Notify.signalSettingsListeners();
				}

				Notify.signalIntervalListeners(true);

				try
				{
					loadLicenseInfo();
					CollectorsPrepareTask.Instance.StartCollectors(_frontEndList, _config, _capabilityList, _cmdServer, this);
				}
				catch (Exception e)
				{
					NTrace.post(Level.detail, CollectorEngine.TID, e.Message);
				}

				StateManager.getInstance().save();

				SideBar sidebarMgr = SideBar.getInstance();
				sidebarMgr.save();

				int remainingTime = (int)endOfCycle.Subtract(DateTimeUtil.Now()).TotalMilliseconds;

                // Keeps 15 s before the next tick for the end-of-interval work. Example: Interval
                // 300 and collectors that took 200 s leave 100 - 15 = 85 s of waiting. A result
                // below 1 ms skips the wait and logs SV070.
                remainingTime -= 15000; // fifteen seconds rest
				if (remainingTime < 1)
				{
					NTrace.post(Level.top, TID, "Finished ThreadSched, ");
                    NTrace.error("SV070", TID, "Scheduling has taken longer than 5 minutes");
                }
                else
                {
					int rtSec = remainingTime / 1000;
					NTrace.post(Level.top, TID, "Finished ThreadSched, pausing " + rtSec + " seconds");
					// _threadSleep is set in OnStop, which cuts this wait short at shutdown.
					_threadSleep.WaitOne(remainingTime, true);
				}

				// Ends the interval for listeners, which the engine itself receives as
				// endInterval.
				Notify.signalIntervalListeners(false);

				string symName = Branding.getInstance().getWorkingDirectory() + @"Data\MileMark.xml";
				TargetManager.getInstance().save(symName);
				DateTime currentDate = DateTimeUtil.Now();
                TimeSpan timeSpan = currentDate.Subtract(_startTime);

				// RestartHour defaults to 25, which no clock hour equals, so by default there is
				// no daily restart. Requiring a nonzero Hours part of the uptime stops a service
				// started during the restart hour from restarting at once.
				if ((timeSpan.Hours > 0) && (currentDate.Hour == _restartHour))
                {
					RestartService.autoRestart("Normal scheduled restart");
				}
				//
				// Either because the user requested a restart or a job did we need to shutdown
				// Restart the service
				//
				string RestartIsScheduled = RestartService.isScheduled();
				if (RestartIsScheduled != null)
				{
					// Restarts whose reason starts with "Normal" always go ahead. Others happen
					// only when AllowAutoRestarts is set.
					if (RestartIsScheduled.StartsWith("Normal"))
					{
						RestartService.autoRestart(RestartIsScheduled);
					}
					else
					{
						if (_allowAutoRestarts == true)
						{
							RestartService.autoRestart(RestartIsScheduled);
						}
					}
				}
			}
			catch (Exception e)
			{
				NTrace.error("SV080", TID, "Scheduler thread experienced a critical error: " + NTrace.getMessage(e) + NL + e.StackTrace);
			}
		}

		#endregion

		#region PerformanceDataProcessor Members

		/// <summary>
		/// This function is called at the start of every thread/io interval
		/// </summary>
		public void beginInterval()
		{
			if (isStopping() == false)
			{
				NTrace.post(3, TID, "Beginning of interval, calling GC.Collect");
				GC.Collect();
                GC.WaitForPendingFinalizers();
            }
			zenleVan.Collectors.DatastoreMgmt.getInstance().clear();

            //
            // Just check if anything changed in license server
            // the info is not used anywhere in this beginInterval()
            //
            loadLicenseInfo();
            TargetManager.getInstance().updateProfile();
			Profile.getInstance().save(Branding.getInstance().getWorkingDirectory() + @"Log\profile.xml");
		}

		/// <summary>
		/// This item is called at the end of each thread/io interval.
		/// </summary>
		public void endInterval()
		{
			Tally.stopTimer(_lastResponseId, _lastResponseTime);
			String logFileDir = Branding.getInstance().getWorkingDirectory();

			RegistryAccess.getInstance().setTraceLevel(4);
			//
			//  Build dummy topology node in case we wern't able to connect to any targets during this interval
			//
			_topo = BuildDummyTopology(_topo);

			if (_topo != null)
			{
				if (!_topo.IsConnectionLost)
				{
					// Only a topology that really came from targets is cached. A topology padded
					// by BuildDummyTopology has IsConnectionLost set, and caching it would replace
					// real vCenter children with placeholders.
					_cachedTopology = _topo.Clone();
				}
				_topo.UpdateStats();
				String logFileName = logFileDir + @"Log\topology.xml";
				try
				{
					FilterTopology();
					_topo.Save(logFileName);
				}
				catch (Exception e)
				{
					NTrace.post(Level.detail, TID, "Cannot save Topology, " + e);
				}
			}
			bool sendTopo = false;
			Topology.Timeline timeline = Topology.Timeline.INCREMENTAL;
			// Topology kind has a fixed priority: the first interval after start sends
			// FULL_TOPOLOGY, then an explicit request (MODEL_REQUEST), then the periodic TopoCycle
			// (SCHEDULED). Otherwise it is INCREMENTAL.
			if (_firstTopo)
			{
				_firstTopo = false;
				sendTopo = true;
				timeline = Topology.Timeline.FULL_TOPOLOGY;
			}
			else if (_globalTopoNow)
			{
				sendTopo = true;
				timeline = Topology.Timeline.MODEL_REQUEST;
			}
			else if (DateTimeUtil.Now() > _nextTopoCycle)
			{
				sendTopo = true;
				timeline = Topology.Timeline.SCHEDULED;
			}
			
			// A topology request is one-shot. The registry flag is cleared so that the next
			// onSettingsChange does not re-arm it.
			if (_globalTopoNow)
			{
				_globalTopoNow = false;
				RegistryAccess m_rAccess = RegistryAccess.getInstance();
				m_rAccess.setBoolean("Collector/GlobalSettings", "TopoNow", false);
			}



			if (sendTopo)
			{
				// The next scheduled send is TopoCycle minutes after any send, not just scheduled
				// ones. A forced or first send therefore also pushes the schedule back.
				_nextTopoCycle = DateTimeUtil.Now().AddMinutes(_topoCycleTime);
				NTrace.post(ixtaNex.Level.detail, TID, "Next Topology cycle @ " + _nextTopoCycle);
			}

			NTrace.post(3, TID, "publishTopology, timeline=" + timeline);
			//
			//  Append version number to the topology.
			//
			if (_topo != null)
			{
				_topo.Root.SetProperty(Topology.Property.version, _classVersion);
			}
			int vmCountThreshold = RegistryAccess.getInstance().getInt("Collector/GlobalSettings", "VMsPerLargeScaleGroup", 25);
			bool thresholdChanged = false;
			// A changed VMsPerLargeScaleGroup value makes every VM on every host count as new
			// below, so all guests are regrouped under the new size. Without this, old containers
			// could keep more VMs than the new limit.
			if(vmCountThreshold != _maxVmCount)
			{
				_maxVmCount = vmCountThreshold;
				thresholdChanged = true;
			}
			FilterTopology();
            #region VMWARECONTAINER
            if (_topo != null)
            {
                List<TopologyNode> cachedVMs;
                // _oldTopo is the topology published last interval. Its containerId values are the
                // source for keeping VMs in their containers.
                if (_oldTopo == null || thresholdChanged)
                    cachedVMs = new List<TopologyNode>();
                else
                    cachedVMs = _oldTopo.GetChildren(_topo.Root, TopologyNode.NodeTypeEnum.VirtualMachine, true);

                List<TopologyNode> hosts = _topo.GetChildren(_topo.Root, TopologyNode.NodeTypeEnum.HostSystem, true);
                foreach (TopologyNode hostNode in hosts.Where(hostNode => hostNode != null))
                {
                    // Per host: container name to number of VMs already in it. It is rebuilt each
                    // interval from the previous topology's assignments.
                    var nameToCount = new Dictionary<string, int>();
                    List<TopologyNode> newVms = new List<TopologyNode>();
                    foreach (TopologyNode vm in _topo.GetChildren(_topo.Root, TopologyNode.NodeTypeEnum.VirtualMachine, true).Where(vm => vm != null))
                    {
                        if (vm.Properties["host"] != hostNode.Id) continue;
                        var oldVm = _oldTopo == null || thresholdChanged ? new TopologyNode() : _oldTopo.GetNode(vm.Id) ?? new TopologyNode();
                        // A VM keeps its previous container only if it was seen last interval and
                        // is still on the same host. A VM that moved to another host is assigned a
                        // new container, because container names are scoped to the host.
                        if (cachedVMs.Contains(vm) && vm.Properties["host"] == oldVm.Properties["host"])
                        {
                            vm.Properties["containerId"] = oldVm.Properties["containerId"];
							// A cached VM with no containerId is left out of the counts and does
							// not get a container in this pass.
							if (vm.Properties["containerId"] != null)
							{
								if (nameToCount.TryGetValue(vm.Properties["containerId"], out int id))
								{
									id++;
									nameToCount[vm.Properties["containerId"]] = id; //increase the count of VM's in container
								}
								else
								{
									nameToCount.Add(vm.Properties["containerId"], 1); //just in case we pull container ID from database, populate dictionary
								}
							}
						}
                        else
                        {
                            newVms.Add(vm);
                        }
                    }
                    // The first id for new containers on this host. It is recomputed whenever the
                    // current container fills up.
                    int containerId = GetContainerId(nameToCount, _maxVmCount, "GUESTCONTAINER");
                    int count = 0;
                    foreach (TopologyNode vm in newVms)
                    {
                        bool found = false;
                        // New VMs first fill any existing container that is under _maxVmCount, in
                        // dictionary order, before a new container is opened.
                        foreach (var pair in nameToCount.Where(key => key.Value < _maxVmCount))
                        {
                            vm.Properties["containerId"] = pair.Key;
                            count = pair.Value + 1;
                            nameToCount[pair.Key] = count;
                            found = true;
                            break;
                        }
                        if (!found)
                        {
                            // count is the fill level of the container most recently chosen for
                            // this host. Once it reaches the limit, a new id is taken and counting
                            // restarts at zero.
                            if (count >= _maxVmCount)
                            {
                                containerId = GetContainerId(nameToCount, _maxVmCount, "GUESTCONTAINER");
                                count = 0;
                            }
                            // Guest containers are named per host, e.g. "host1:GUESTCONTAINER0".
                            // VMs on different hosts therefore never share a container.
                            string containerName = vm.Properties["host"] + ":GUESTCONTAINER" + containerId;
                            count++;
                            nameToCount[containerName] = count;
                            vm.Properties["containerId"] = containerName;
                        }
                    }
                    // containersCount is the number of distinct containers on this host after
                    // assignment, including reused ones.
                    hostNode.SetProperty(Topology.Property.containersCount, nameToCount.Count.ToString(System.Globalization.CultureInfo.InvariantCulture));
                    NTrace.post(4, TID, "   " + hostNode.Name + " Containers: " + nameToCount.Count.ToString(System.Globalization.CultureInfo.InvariantCulture));
                }
            }
            #endregion
            #region DATASTORECONTAINER
            {
                // Datastore grouping works like VM grouping, but container names are global
                // ("DATASTORECONTAINER0") rather than per host. The size limit is read fresh every
                // interval, and a change in it does not regroup existing datastores.
                int datastoreCountThreshold = RegistryAccess.getInstance().getInt("Collector/GlobalSettings", "DSsPerLargeScaleGroup", 100);
				List<TopologyNode> cachedDatastore;
                if (_oldTopo == null)
                    cachedDatastore = new List<TopologyNode>();
                else
                    cachedDatastore = _oldTopo.GetChildren(_oldTopo.Root, TopologyNode.NodeTypeEnum.Datastore, true);
                List<TopologyNode> dataStores = _topo == null ? new List<TopologyNode>() : _topo.GetChildren(_topo.Root, TopologyNode.NodeTypeEnum.Datastore, true);
                {
                    List<TopologyNode> newDataStores = new List<TopologyNode>();
                    var nameToCount = new Dictionary<string, int>();
                    foreach (TopologyNode datastore in dataStores.Where(ds => ds != null))
                    {
                        TopologyNode parentNode = datastore.Parent;
                        // Datastores whose parent is an ESX host are skipped. Only datastores
                        // elsewhere in the tree are put into containers.
                        if (parentNode == null || parentNode.Type != TopologyNode.NodeTypeEnum.HostSystem)
                        {
                            var oldDs = _oldTopo == null ? new TopologyNode() : _oldTopo.GetNode(datastore.Id) ?? new TopologyNode();
                            if (cachedDatastore.Contains(datastore))
                            {
                                datastore.Properties["containerId"] = oldDs.Properties["containerId"];
								if (datastore.Properties["containerId"] != null)
								{
									if (nameToCount.TryGetValue(datastore.Properties["containerId"], out int id))
									{
										id++;
										nameToCount[datastore.Properties["containerId"]] = id; //increase the count of datastores in container
									}
									else
									{
										nameToCount.Add(datastore.Properties["containerId"], 1); //just in case we pull container ID from database, populate dictionary
									}
								}
							}
                            else
                            {
                                newDataStores.Add(datastore);
                            }
                        }
                    }
                    int containerId = GetContainerId(nameToCount, datastoreCountThreshold, "DATASTORECONTAINER");
                    {
                        int count = 0;
                        foreach (TopologyNode datastore in newDataStores)
                        {
                            bool found = false;
                            foreach (var pair in nameToCount)
                            {
                                // The first datastore container with room below the threshold
                                // takes the new datastore.
                                if (pair.Value >= datastoreCountThreshold) continue;
                                datastore.Properties["containerId"] = pair.Key;
                                count = pair.Value + 1;
                                nameToCount[pair.Key] = count;
                                found = true;
                                break;
                            }
                            if (!found)
                            {
                                if (count >= datastoreCountThreshold)
                                {
                                    containerId = GetContainerId(nameToCount, datastoreCountThreshold, "DATASTORECONTAINER");
                                    count = 0;
                                }
                                string containerName = "DATASTORECONTAINER" + containerId;
                                count++;
                                nameToCount[containerName] = count;
                                datastore.Properties["containerId"] = containerName;
                            }
                        }
                    }
                }
            }
            #endregion
            if (_frontEndList != null)
			{
				_frontEndList.publishTopology(_topo, _oldTopo, timeline);
			}
			if (_cmdServer != null)
			{
				_cmdServer.assignTopology(_topo);
			}
			// Hand-off: queueDaemon starts a new _topo from the next topology object it dequeues.
			// The published one becomes the reference for the next interval's container reuse and
			// publishTopology diff.
			_oldTopo = _topo;
			_topo = null;


			if (_frontEndList != null)
			{
				_frontEndList.endPerformanceInterval();
			}

			//Post timer info to the tally flatfile.
			Tally.addToCounter("!Interval", 1);
			Tally.waterMark("hostsPerInterval", _hostsPerInterval);
			Tally.waterMark("vmActivePerInterval", _vmActivePerInterval);
			Tally.waterMark("vmTotalPerInterval", _vmTotalPerInterval);
			// Per-interval counters feed the tally watermarks above and are reset so that each
			// interval reports only its own totals.
			_hostsPerInterval = 0;
			_vmActivePerInterval = 0;
			_vmTotalPerInterval = 0;

			
			string tallyLogPath = Branding.getInstance().getWorkingDirectory() + @"Log\tally.xml";
			Tally.flush(tallyLogPath, _classVersion);

			NTrace.post(ixtaNex.Level.detail, TID, "End of interval completed, " + _statsProcessed + " VMwareStatsCollection objects processed, topology was published");
			_statsProcessed = 0;
		}

		/// <summary>
		/// Picks the number to use in the next new container name. It returns the lowest id whose
		/// count is still below maxCount. If every container is full, it returns the highest id
		/// plus one. With no containers it returns 0. Example, maxCount 25: {..0: 25, ..1: 10}
		/// gives 1; {..0: 25, ..1: 25} gives 2.
		/// </summary>
		private int GetContainerId(Dictionary<string, int> containers, int maxCount, string containerType)
		{
			if (containers.Count == 0)
			{
				return 0;
			}
			int maxId = int.MaxValue;
			int minId = -1;
			foreach (KeyValuePair<string, int> pair in containers)
			{
				string containerNameProperty = pair.Key;
				// Keys that contain ':' are expected to hold the container name in their third
				// ':'-separated part. Keys without ':' are parsed whole.
				if (containerNameProperty.Contains(":"))
                {
					var array = containerNameProperty.Split(':');
					containerNameProperty = array[2];
                }
                var prop = containerNameProperty.Replace(containerType, "");
				// A suffix that does not parse leaves the id at 0, so such a container is counted
				// as id 0.
				int.TryParse(prop, out int idOfContainer);
				if (idOfContainer < maxId && pair.Value < maxCount)
				{
					maxId = idOfContainer;
				}
				if (idOfContainer > minId)
				{
					minId = idOfContainer;
				}
			}
			// No container with room was found, but at least one id was parsed, so a fresh id one
			// past the highest is used.
			if (maxId == int.MaxValue && minId >= 0)
			{
				return ++minId;
			}
			return maxId;
		}

		
		/// <summary>
		/// Traverse topology iteratively, each time checking if filtering is required.
		/// </summary>
		private void FilterTopology()
		{
			// Cluster 0 filters out clusters, datastores and VMs entirely, and the finer settings
			// below are not checked. Otherwise each node type is filtered only when all settings
			// that would need it are off.
			if (_config.Cluster == 0)
			{
				//Filter Cluster Nodes
				RecursiveFilteredTopology(_topo.Root, TopologyNode.NodeTypeEnum.ClusterComputeResource);
				//Filter Datastores
				RecursiveFilteredTopology(_topo.Root, TopologyNode.NodeTypeEnum.Datastore);
                //Filter VM
                RecursiveFilteredTopology(_topo.Root, TopologyNode.NodeTypeEnum.VirtualMachine);
			
			}
			
			else
			{
				if (_config.ResourcePool == 0)
				{
					//Filter Resource Pools
					RecursiveFilteredTopology(_topo.Root, TopologyNode.NodeTypeEnum.ResourcePool);
				}

				if (_config.DatastoreStats == 0)
				{
					RecursiveFilteredTopology(_topo.Root, TopologyNode.NodeTypeEnum.Datastore);
				}

				if (_config.HostStats == 0 && _config.HostProperties == 0)
				{
					RecursiveFilteredTopology(_topo.Root, TopologyNode.NodeTypeEnum.HostSystem);
				}
				else
				{
					if (_config.HostCPUStats == 0)
					{
						RecursiveFilteredTopology(_topo.Root, TopologyNode.NodeTypeEnum.Cpu);
					}
					if (_config.HostDiskStats == 0)
					{
						FilterNetAndDiskTopology(TopologyNode.NodeTypeEnum.HostSystem, TopologyNode.NodeTypeEnum.HostDisk);
					}
					if (_config.HostNetStats == 0)
					{
						FilterNetAndDiskTopology(TopologyNode.NodeTypeEnum.HostSystem, TopologyNode.NodeTypeEnum.Net);
					}
				}
				if (_config.VMProperties == 0 && _config.VMStats == 0)
				{
					RecursiveFilteredTopology(_topo.Root, TopologyNode.NodeTypeEnum.VirtualMachine); // This means you dont need to worry about filtering the rest of the child nodes
				}
				else
				{	// Cant filter out the whole thing because some properties are in the disk and net nodes
					// so as long as VMProperties or Stats are turned on then VM nodes will be filtered incrementaly
					if (_config.VMDiskProperties == 0 && _config.VMDiskStats == 0)
					{
						FilterNetAndDiskTopology(TopologyNode.NodeTypeEnum.VirtualMachine, TopologyNode.NodeTypeEnum.HostDisk);
					}
					if (_config.VMNetStats == 0)
					{
						FilterNetAndDiskTopology(TopologyNode.NodeTypeEnum.VirtualMachine, TopologyNode.NodeTypeEnum.Net);
					}

				}


			}
		}


		/// <summary>
		/// Filter a particular node type in network and disk subtrees and remove it from the topology that is sent out.
		/// </summary>
		/// <param name="inwhat"> Parent Node type are the nodes we want to filter inside of </param>
		/// <param name="what"> Filter node type</param>
		private void FilterNetAndDiskTopology(TopologyNode.NodeTypeEnum inwhat, TopologyNode.NodeTypeEnum what)
		{
			// Nodes of type "what" found under each node of type "inwhat" are removed. The
			// lists are snapshots, so removing from the tree does not disturb the loops.
			IList<TopologyNode> listof = _topo.GetChildren(_topo.Root, inwhat, true);

			foreach (TopologyNode entity in listof)
			{
				foreach (TopologyNode child in _topo.GetChildren(entity, what, true))
				{
					_topo.RemoveChild(child.Parent, child);//remove it from the tree
				}
			}

		}

		/// <summary>
		/// Removes every node of typenode under node. When a child is removed, the siblings shift
		/// down by one, so the index is stepped back to look at the same slot again. Errors are
		/// logged at debug level and leave the tree partly filtered.
		/// </summary>
		public static bool RecursiveFilteredTopology(ixtaNex.Topology topo, ixtaNex.TopologyNode node, ixtaNex.TopologyNode.NodeTypeEnum typenode)
		{
			//This function recursively filters the topology out of nodes of the specified type. It returns true when a node has been removed from the topology.
			//In this case the parent needs to rerun the function on itself again since this child node has been moved (but we still need to check all of its kids.....

			try
			{
				//check if we should remove this node
				if (node.Type == typenode)
				{
					NTrace.post(Level.debug, TID, "Deleting " + node.Name);
					topo.RemoveChild(node.Parent, node);
					return true;
				}
				//if not we still need to check its kids if it has any.
				if (node.Children != null && node.Children.Count > 0)
				{
					for (int i = 0; node.Children != null && i < node.Children.Count; i++)
					{
						if (RecursiveFilteredTopology(topo, node.Children[i], typenode))
							i--; // we need to recheck this node if one of its kids was removed.
					}
				}
			}
			catch (Exception e)
			{
				NTrace.post(Level.debug, TID, string.Format("Exception occured while removing from topology {0}", e.Message));
			}
			return false;
		}

		/// <summary>
		/// Same as the static overload, but works on _topo.
		/// </summary>
		private bool RecursiveFilteredTopology(ixtaNex.TopologyNode node, ixtaNex.TopologyNode.NodeTypeEnum typenode)
		{
			//This function recursively filters the topology out of nodes of the specified type. It returns true when a node has been removed from the topology.
			//In this case the parent needs to rerun the function on itself again since this child node has been moved (but we still need to check all of its kids.....

			try
			{
				//check if we should remove this node
				if (node.Type == typenode)
				{
					NTrace.post(Level.debug, TID, "Deleting " + node.Name);
					_topo.RemoveChild(node.Parent, node);
					return true;
				}
				//if not we still need to check its kids if it has any.
				if (node.Children != null && node.Children.Count > 0)
				{
					for (int i = 0; node.Children != null && i < node.Children.Count; i++)
					{
						if (this.RecursiveFilteredTopology(node.Children[i], typenode))
							i--; // we need to recheck this node if one of its kids was removed.
					}
				}
			}
			catch (Exception e)
			{
				NTrace.post(Level.debug, TID, string.Format("Exception occured while removing from topology {0}", e.Message));
			}
			return false;
		}

		/// <summary>
		///   Builds a standard topology with only VCenter's in it for the case where we are entirely 
		///   unable to communicate this during a collection interval.
		/// </summary>
		private Topology BuildDummyTopology(Topology topology)
		{
			if (_cachedTopology != null && _cachedTopology.NodeTable != null)
			{
				NTrace.post(3, TID, "BuildDummyTopology: _cachedTopology.NodeTable.Count = " + _cachedTopology.NodeTable.Count);
			}
			else
			{
				NTrace.post(3, TID, "BuildDummyTopology: _cachedTopology or _cachedTopology.NodeTable is null");
			}

			if (topology == null)
			{
				//
				//  Create the root node
				//
				topology = new Topology();
				topology.Root = new TopologyNode("VMware_Root", TopologyNode.NodeTypeEnum.Root, "VMware Infrastructure");

				//
				//  Add VEM and monitoring group - needed for collector scoping
				//
				string vem = Branding.getInstance().getVEMNetBiosName();
				topology.Root.SetProperty(Topology.Property.vem, vem);
				string vemFQDN = Branding.getInstance().getVEMname();
				topology.Root.SetProperty(Topology.Property.vemFQDN, vemFQDN);
				string monGroup = RegistryAccess.getInstance().getString("Collector/GlobalSettings", "MonitoringGroup", "N/A");
				topology.Root.SetProperty(Topology.Property.monitoringGroup, monGroup);
			}

			Hashtable targets = TargetManager.getInstance().getFullTargets();

			// With no configured targets, the topology is returned as passed in, or as the empty
			// root built above.
			if (targets == null || targets.Values.Count == 0)
			{
				return topology;
			}

			foreach (FullTarget ft in targets.Values)
			{
				//
				// Build _topo
				// Add child nodes to root node
				// Add properties to first _topo child
				//
				string name = "vCenter " + ft.target.hostname;
				//XNL requirement in SPI api, these are special nodes generated outside Topology.
				string serviceId = "VMFOLDER:" + ft.target.hostname + ":lorbetia";
				string typeId = (String.IsNullOrEmpty(ft.typeId)) ? "unknown" : ft.typeId;

				// A vCenter that already reported this interval is left untouched.
				TopologyNode child = topology.FindByName(name, TopologyNode.NodeTypeEnum.Target);
				if (child == null)
				{
					TopologyNode cachedVC = null;
					if (_cachedTopology != null)
					{
						cachedVC = _cachedTopology.FindByName(name, TopologyNode.NodeTypeEnum.Target);
					}
					child = new TopologyNode(serviceId, TopologyNode.NodeTypeEnum.Target, name);
					child.SetProperty(Topology.Property.serviceId, serviceId);
					child.SetProperty(Topology.Property.vmwareId, "none");
					child.SetProperty(Topology.Property.targetType, typeId);
					child.SetProperty(Topology.Property.target, ft.target.hostname);
					child.SetProperty(Topology.Property.targetPort, ft.target.port);

					// The node is built in a temporary topology so that UpdateNodeDictionary
					// indexes it and the cached children before they are merged.
					Topology tmp = new Topology();
					tmp.Root = new TopologyNode("VMware_Root", TopologyNode.NodeTypeEnum.Root, "VMware Infrastructure");

					tmp.AddChild(tmp.Root, child);

					//
					// Adding cached vc children to the dummy topology.
					//
					if (cachedVC != null && cachedVC.Children != null)
					{
						foreach (TopologyNode tn in cachedVC.Children)
						{
							tmp.AddChild(child, tn);
						}
					}
					tmp.UpdateNodeDictionary();
					topology.AddTopology(tmp);
					topology.IsConnectionLost = true;
				}
			}

			return topology;
		}
		/// <summary>
		/// This creates a copy of the FileSystemTargetsDictionary and traverses all the lists for
		/// targets which are ACTUALLY FILES defining a filesystem, and we collect performance counters from disk.
		/// Currently not threadsafe, the var ft is a reference so another thread could delete an entry.
		/// </summary>
		private ArrayList getFileSystemTargets()
		{
			ArrayList fileTargets = new ArrayList();
			try
			{
				var fileSystemTargetsDictionary = TargetManager.getInstance().GetFileSystemTargetsDictionary();
				if (fileSystemTargetsDictionary != null && fileSystemTargetsDictionary.Count > 0)
				{
					foreach (List<Target> targets in fileSystemTargetsDictionary.Values)
					{
						fileTargets.AddRange(targets);
					}
				}
				
			}
			catch (Exception e)
			{
				NTrace.error("SV210", TID, "getFileSystemTargets failed, " + e.Message + NL + e.StackTrace);
			}
			return fileTargets;
		}

		#endregion

		#region PerformanceDataProcessor Members

		public void processPerformanceData(Object newStats)
		{
			_dataQueue.enQueue(newStats);
		}

		/// <summary>
		/// The only consumer of _dataQueue. It runs until Stop. Collector threads enqueue through
		/// processPerformanceData, and this thread turns the items into front-end output and into
		/// the interval topology that endInterval publishes.
		/// </summary>
		private void queueDaemon()
		{
			NTrace.post(3, "SVQUE", "Top of Loop");
			while (isStopping() == false)
			{
				try
				{
					Object obj = _dataQueue.deQueue();
					// deQueue can return when the queue is shut down during Stop. The check avoids
					// processing after that.
					if (isStopping())
					{
						break;
					}
					// Items are told apart by runtime type name. Any other type is dequeued and
					// ignored.
					if (obj.GetType().Name == "VMwareStatsCollection")
					{
                        _lastResponseTime = DateTimeUtil.Now();
                        VMwareStatsCollection tempStats = (VMwareStatsCollection)obj;
						//
						// Force call to Now().  This is the earliest this data could be sampled.
						// We want the dictionary to see all samples as samples, one vstat back since this one we just processed.
						//
						tempStats.sample = DateTimeUtil.Now();
						if (tempStats.cluster != null)
						{
							NTrace.post(3, "SVQUE", "Processing data for " + tempStats.cluster.clusterName);
						}

						//
						// Running counters for the Tally file:
						//
						foreach (VMwareHostStats hostStats in tempStats.hostStats.Values)
						{
							Tally.waterMark("vmActivePerHost", hostStats.vmActive);
							Tally.waterMark("vmTotalPerHost", hostStats.vmTotal);
							_vmActivePerInterval += hostStats.vmActive;

						}
						_statsProcessed++;

						//
						// Rollup Vms
						//

						newStatsCaretaker = VMwareStatsCollectionCaretaker.getInstance();
						// If the cluster already has saved state from an earlier sample, the new
						// stats are rolled up against it before being passed on.
						if (newStatsCaretaker.Memento.ContainsKey(tempStats.clusterName) && newStatsCaretaker.Memento[tempStats.clusterName].State.Count != 0)
						{
							
							tempStats = tempStats.makeRollup(newStatsCaretaker.Memento[tempStats.clusterName]);
						}

						//
						// Save interval State in stack
						//
						newStatsCaretaker.Memento[tempStats.clusterName] = tempStats.createMemento(_frontEndList._config, ixtaNex.FrontEnds.BaseFE.incrementIndex, newStatsCaretaker.Memento.ContainsKey(tempStats.clusterName) ? newStatsCaretaker.Memento[tempStats.clusterName].State : null);
						//

						_frontEndList.performanceInterval(tempStats);

						if (tempStats.cluster != null)
						{
							NTrace.post(3, "SVQUE", "Cluster: " + tempStats.cluster.clusterName +
								", interval: " + tempStats.interval + " seconds");
						}
					}
					else if (obj.GetType().Name == "Topology")
					{
						Topology rogerthat = (Topology)obj;
						IList<TopologyNode> nodes = rogerthat.GetDirectChildren(rogerthat.Root);
						if (nodes.Count > 0)
						{
							string target = nodes[0].GetProperty(Topology.Property.target);
							NTrace.post(3, "SVQUE", "Processing topology, target: " + target);
							List<TopologyNode> eSXHosts = rogerthat.GetChildren(rogerthat.Root, TopologyNode.NodeTypeEnum.HostSystem, true);
							_hostsPerInterval += eSXHosts.Count;

							List<TopologyNode> VM_Nodes = rogerthat.GetChildren(rogerthat.Root, TopologyNode.NodeTypeEnum.VirtualMachine, true);
							_vmTotalPerInterval += VM_Nodes.Count;
							// The first topology of the interval is used as the container, and
							// later ones are merged into it. endInterval sets _topo back to null
							// so the next interval starts fresh.
							if (_topo == null)
							{
								_topo = (Topology)obj;
							}
							else
							{
								_topo.AddTopology((Topology)obj);
							}
						}
						else
						{
                            NTrace.post(Level.detail, "SVQUE", "Failure processing data, empty topology");
                        }
					}
				}
				catch (Exception e)
				{
					if (isStopping() == false)
					{
                        NTrace.error("SV120", "SVQUE", "Failure processing data, " + NTrace.getMessage(e) + ", \n" + e.StackTrace);
                    }
				}
			}
		}
		#endregion

        /// <summary>
        /// this checks if a service is installed based on a name which is passed as a
        /// parameter
        /// </summary>
        /// <param name="name">name of the service to check</param>
        /// <returns>true = service is installed</returns>
        private bool isServiceInstalled(string name)
		{
			// open HKLM\System\CurrentControlSet\Services key
			string keyValue = @"SYSTEM\CurrentControlSet\Services\" + name;
			try
			{
				RegistryKey sk1 = Registry.LocalMachine.OpenSubKey(keyValue);
				// Start value 2 means the service is set to start automatically. A missing key or
				// value throws and is reported as not installed.
				Int32 bootKey = (Int32)sk1.GetValue("Start");
				if (bootKey == 2)
				{
					return true; //other services {MOM, NetAgent}
				}
				else
				{
					return false; //department agent
				}
			}
			catch (Exception e)
			{
				string util = e.Message;
				return false; //most likely serivce is not installed properly
			}
		}

        /// <summary>
        ///  Startup thread to keep reporting to the SCM that
        ///  we are trying to start up.
        /// </summary>
        private void SetServicePendingState()
        {
            if (_hUpdatePendingStatus == null)
            {
                if (_hStopPending == null)
                {
                    _hStopPending = new ManualResetEvent(false);
                }
                else if (!_hStopPending.Reset())
                {
                    return;
                }

                _hUpdatePendingStatus = new Thread(new ThreadStart(UpdatePendingState));
                _hUpdatePendingStatus.Start();
            }
        }

        /// <summary>
        ///  Stop the start-up negotiation thread.
        /// </summary>
        private void SetServiceStableState()
        {
            if (_hUpdatePendingStatus != null)
            {
                if (_hStopPending.Set())
                {
                    // Waits for the heartbeat thread to end so that no request for more time is
                    // sent after the state change.
                    _hUpdatePendingStatus.Join(Timeout.Infinite);
                }
                else
                {
                    // If we can't peacefully set the event, abort the thread
                    _hUpdatePendingStatus.Abort();
                }
                _hUpdatePendingStatus = null;
            }
        }
        private void UpdatePendingState()
        {
            while (_hStopPending.WaitOne(1000, true) == false)
            {
                // sending PENDING to SCM, asking for additional 2000 milliseconds
                try
                {
                    RequestAdditionalTime(2000);
                }
                catch (NotImplementedException)
                {
                    return; // mono-service has no pending state to extend
                }
            }
        }
        private static bool _stopping = false;
        private bool _firstTopo = true;
        private DateTime _nextTopoCycle = DateTimeUtil.Now();
        private int _logFileSizeInMB = DEFAULT_LOGSIZE;
	}
}

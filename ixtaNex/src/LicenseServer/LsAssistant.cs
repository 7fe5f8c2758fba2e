/*
 * Connects the collector to a license server, polls it on a background thread and applies whatever
 * it returns. LsAssistant is a lazily created singleton. Its constructor opens the server from the
 * registry URI, builds an LsPoller (which registers the collector GUID), stores the license text
 * on the Profile, starts the poller and then subscribes to its events and to shutdown
 * notification. Each pass of the poller polls by GUID, fetches the effective collector settings
 * and splits the results into commands and jobs, raising OnCommand and OnJob. A failed pass raises
 * OnError and forces re-registration on the next pass. Once errors have lasted past the allowed
 * downtime, the assistant shuts down.
 */
using LandaRia;
using System;
using System.Text;
using Cyleno.LicenseServer;
using ixtaNex.Utils;
using ixtaNex.Listeners;
using ixtaNex.LicenseServer;
using System.Diagnostics;

using Cyleno.EMS.ClientAPI;
using Cyleno.EMS.ClientApi.Ext.View;
using Cyleno.EMS.CollectorManager;
using System.Linq;
using System.Collections.Generic;
using ixtaNex.LicenseServer.JobSynchronization;

namespace ixtaNex.LicenseServer
{
    /// <summary>
    /// Singleton over the license-server connection and the poller; it also listens for service
    /// shutdown.
    /// </summary>
    public class LsAssistant : ShutdownListener
    {
        public const string PRODUCT_ID = "Collector";
        private const string TID = "LS";
        private const string CAPABILITIES_FIELD = "Capabilities";
        private const string SHORTMESSAGE_FIELD = "ShortMessage";
        private const string LICENSETYPE_FIELD = "License Type";
        private const string DAYSLEFT_FIELD = "DaysLeft";
        private const string FULL_LICENSE_TYPE = "Full License";

        /// <summary>
        /// Guards lazy creation in Instance.
        /// </summary>
        static object _lockObject = new object();

        private static LsAssistant _stub;
        /// <summary>
        /// Last state text stored through SetState; it starts as unknown.
        /// </summary>
        private static string _state = "unknown";

        private Cyleno.LicenseServer.ILicenseServer _ls;
        private LsPoller _poller;
        /// <summary>
        /// Swaps in the new state text and returns the previous value; the first call returns
        /// unknown.
        /// </summary>
        public static string SetState(string state)
        {
            string r;
            lock (_state)
            {
                r = _state;
                _state = state;
            }
            return r;
        }



        public static LsAssistant Instance
        {
            get
            {
                // The instance is created on first access under the lock. shutdown clears _stub,
                // so a later access builds, connects and starts a new instance.
                lock (_lockObject)
                {
                    if (_stub == null)
                        _stub = new LsAssistant();
                    return _stub;
                }
            }
        }

        /// <summary>
        /// Joins the messages down the InnerException chain. For example, an outer message A with
        /// inner message B yields the prefix followed by "A. B." after Trim.
        /// </summary>
        public static void handleError(Exception e)
        {
            string m = "Virtualization Extensions problem: ";
            Exception t = e;
            // The do/while form always includes the outer exception's own message.
            do
            {
                m += t.Message + ". ";
                t = t.InnerException;
            }
            while (t != null);

            m = m.Trim();

            NTrace.post(0, TID, "Posting system event: " + m);

            DateTime lastErrorTime = Singleton<RegistrySettings>.Instance.FirstErrorTime;
            // A FirstErrorTime whose year equals the MinValue year means no error has been
            // stamped. The first error stamps it, and any later error throws LsException once more
            // than MaxLsDowntime has passed since that stamp. Within this method the stamp is only
            // ever set, never cleared.
            if (lastErrorTime.Year != DateTime.MinValue.Year)
            {
                if (DateTimeUtil.Now() - lastErrorTime > Singleton<RegistrySettings>.Instance.MaxLsDowntime)
                    throw new LsException(e, "Failed to connect to Virtualization Extensions Service {0} at {1}.", Singleton<RegistrySettings>.Instance.VESName, lastErrorTime);
            }
            else
                Singleton<RegistrySettings>.Instance.FirstErrorTime = DateTimeUtil.Now();

            DateTime le = Singleton<RegistrySettings>.Instance.LastErrorEvent;
            // A system event is posted only when none has been recorded or the previous error came
            // more than 24 hours ago. LastErrorEvent is refreshed on every call that reaches this
            // point, so the gap is measured from the last error, not from the last posted event.
            // The throw above skips both the event and this refresh.
            if (le == DateTime.MinValue || (DateTimeUtil.Now() - le) > new TimeSpan(24, 0, 0))
            {
                NTrace.post(4, TID, "Posting system event: " + m);
                SystemEvent.post(Branding.getInstance().SERVICE_NAME, m, EventLogEntryType.Warning);
            }
            Singleton<RegistrySettings>.Instance.LastErrorEvent = DateTimeUtil.Now();
        }

        /// <summary>
        /// Each of these reads is a separate server call for the Collector product.
        /// </summary>
        public string Capabilities { get { return _ls.getLicenseField(PRODUCT_ID, CAPABILITIES_FIELD); } }
        public string ShortMessage { get { return _ls.getLicenseField(PRODUCT_ID, SHORTMESSAGE_FIELD); } }
        public string LicenseType { get { return _ls.getLicenseField(PRODUCT_ID, LICENSETYPE_FIELD); } }
        /// <summary>
        /// Convert.ToInt32 turns a null field into 0 and throws FormatException on non-numeric
        /// text.
        /// </summary>
        public int DaysRemaining { get { return Convert.ToInt32(_ls.getLicenseField(PRODUCT_ID, DAYSLEFT_FIELD)); } }
        /// <summary>
        /// Exact, case-sensitive comparison with the text Full License.
        /// </summary>
        public bool FullLicense { get { return LicenseType == FULL_LICENSE_TYPE; } }

        private LsAssistant()
        {
            string uri = Singleton<RegistrySettings>.Instance.Uri;

            NTrace.post(4, TID, "Connecting to LS using reg URI...");
            _ls = Discovering.getByUri(uri);
            NTrace.post(4, TID, "Checking license...");
            Profile prof = Profile.getInstance();

            // LsPoller's constructor registers the collector with the server, so registration
            // completes before the license fields below are read.
            _poller = new LsPoller(_ls, prof.VEM_fqdn, prof.version, Branding.getInstance().getWorkingDirectory());

            prof.license =
                _ls.getLicenseField(PRODUCT_ID, SHORTMESSAGE_FIELD) + " - " +
                _ls.getLicenseField(PRODUCT_ID, LICENSETYPE_FIELD);

            // PollingTimeout is the sleep in milliseconds between successful passes.
            _poller.run(Singleton<RegistrySettings>.Instance.PollingTimeout);
            _poller.OnCommand += new EventHandler<CommandsEventArgs>(CommandHandler);
            _poller.OnJob += new EventHandler<JobsEventArgs>(JobHandler);
            _poller.OnError += new EventHandler<ErrorEventArgs>(ErrorHandler);
            // Registers this instance as a shutdown listener under the LS id, so shutdown runs
            // when the service stops.
            Notify.addShutdownListener(TID, this, 0);
            NTrace.post(0, TID, "LS polling started: " + uri);
        }

        /// <summary>
        /// handleError throws once the allowed downtime is exceeded. That exception, or any other
        /// failure inside handleError, leads to shutdown.
        /// </summary>
        void ErrorHandler(object src, ErrorEventArgs err)
        {
            try
            {
                handleError(err.Exception);
            }
            catch (Exception e)
            {
                NTrace.post(0, TID, "Critical error: " + e.Message);
                shutdown();
            }
        }

        /// <summary>
        /// Every command is traced with its parameters, but only UPDATE_COLLECTOR_SETTINGS acts, by
        /// setting TopoNow to 1. A registry failure is rethrown as ApplicationException, which
        /// skips the rest of the batch and reaches the poller's catch, which raises OnError.
        /// </summary>
        void CommandHandler(object src, CommandsEventArgs cmds)
        {
            foreach (LandaRia.Command cmd in cmds.Commands)
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendFormat("Command: {0}", cmd.Code.ToString());
                foreach (string s in cmd.Parameters)
                {
                    sb.AppendFormat("; {0}", s);
                }
                NTrace.post(3, TID, sb.ToString());

                if (cmd.Code == LandaRia.CommandCode.UPDATE_COLLECTOR_SETTINGS)
                {
                    try
                    {
                        NTrace.post(3, "TopologyResendTask", "ResendServiceMap: Setting TopoNow=1");
                        RegistryAccess.getInstance().setInt(@"Collector\GlobalSettings", "TopoNow", 1);
                    }
                    catch (Exception e)
                    {
                        throw new ApplicationException("There was an error saving this setting.", e);
                    }
                }


            }
        }

        void JobHandler(object src, JobsEventArgs jobs)
        {
            NTrace.post(3, TID,
                String.Format(".............{0}: Starting new targets update batch. {1} jobs received ..............",
                    DateTimeUtil.Now().ToString(), jobs.Jobs.Length));

            // Reconciles the received jobs with the current full targets through the two visitors.
            // This call is not wrapped here, so its exceptions propagate to the poller loop and
            // are reported through OnError.
            JobSynchronizer.Run(TargetManager.getInstance().getFullTargets(), jobs.Jobs,
                new JobSynchronizationVisitor(),
                new JobUpdateVisitor());

            try
            {
                NTrace.post(3, TID, "Updating Global Settings & Data Filters.");
                SettingsManagementHelper.SetGlobalSettings(jobs.CollectorOptions);
                // Collector options can be null when fetching them failed, and SetGlobalSettings
                // then writes nothing. Data filters come only from the first job and are skipped
                // for an empty batch.
                if (jobs.Jobs.Length != 0)
                    SettingsManagementHelper.SetDataFilters(jobs.Jobs[0].DataFilter);
            }
            catch (Exception e)
            {
                NTrace.post(3, TID,
                String.Format("Failed to update Global Settings or Data Filters: {0}", e.ToString()));
            }
            NTrace.post(3, TID,
                String.Format(".............{0}: Targets update finished....................", DateTimeUtil.Now().ToString()));
        }

        /// <summary>
        /// The _ls check makes a second call do nothing. Clearing _stub lets Instance build a fresh
        /// connection afterwards.
        /// </summary>
        public void shutdown()
        {
            NTrace.post(0, TID, "Shutdown invoked.");
            if (_ls != null)
            {
                _poller.stop();
                _ls = null;
                _stub = null;
                NTrace.post(0, TID, "Polling stopped.");
            }
        }
    }

    /// <summary>
    /// Carries the exception caught by one failed poll pass.
    /// </summary>
    public class ErrorEventArgs : EventArgs
    {
        Exception _err;
        public ErrorEventArgs(Exception e)
        {
            _err = e;
        }

        public Exception Exception
        {
            get { return _err; }
        }
    }

    /// <summary>
    /// Jobs from one poll pass together with the collector settings fetched in that same pass; the
    /// settings may be null.
    /// </summary>
    public class JobsEventArgs : EventArgs
    {
        LandaRia.Job[] _jobs;
        private CollectorSetting[] collectorOptions;
        internal JobsEventArgs(LandaRia.Job[] jobs, CollectorSetting[] collectorOptions)
        {
            _jobs = jobs;
            this.collectorOptions = collectorOptions;
        }

        public LandaRia.Job[] Jobs
        {
            get { return _jobs; }
        }

        internal CollectorSetting[] CollectorOptions
        {
            get { return collectorOptions; }
        }
    }

    /// <summary>
    /// Commands from one poll pass, delivered in one batch.
    /// </summary>
    public class CommandsEventArgs : EventArgs
    {
        LandaRia.Command[] _commands;
        public CommandsEventArgs(LandaRia.Command[] commands)
        {
            _commands = commands;
        }

        public LandaRia.Command[] Commands
        {
            get { return _commands; }
        }
    }

    /// <summary>
    /// One effective setting. Type decides whether SetGlobalSettings writes it as a boolean, an int
    /// or a string.
    /// </summary>
    class CollectorSetting
    {
        public readonly string Name;
        public readonly object Value;
        public readonly Type Type;
        public CollectorSetting(string name, Type type, object value)
        {
            Name = name;
            Type = type;
            Value = value;
        }
    }


    /// <summary>
    /// Background poller that registers the collector, loops over poll passes and reports each pass
    /// through its three event fields.
    /// </summary>
    class LsPoller : IDisposable
    {
        public EventHandler<JobsEventArgs> OnJob;
        public EventHandler<CommandsEventArgs> OnCommand;
        public EventHandler<ErrorEventArgs> OnError;

        Cyleno.LicenseServer.ILicenseServer _licenseServer;
        string _collectorGuid;

        System.Threading.Thread _workingTimer;

        string _name;
        string _version;
        string _installDir;

        /// <summary>
        /// Clearing _isRun lets the loop end after the current pass.
        /// </summary>
        bool _isRun = true;
        /// <summary>
        /// Starts true and is cleared only after the constructor's registration succeeds. While it
        /// is set, the next pass registers again before polling.
        /// </summary>
        bool _inError = true;

        string TID = "LSP";

        public LsPoller(Cyleno.LicenseServer.ILicenseServer ls, string name, string version, string installDir)
        {
            _licenseServer = ls;
            _name = name;
            _version = version;
            _installDir = installDir;

            registerOnEM();
            _inError = false;
        }

        /// <summary>
        /// The timeout is boxed into the thread start argument and parsed back in go.
        /// </summary>
        public void run(int timeoutInMilliseconds)
        {
            _isRun = true;
            _workingTimer = new System.Threading.Thread(go);
            _workingTimer.Priority = System.Threading.ThreadPriority.AboveNormal;
            _workingTimer.Start(timeoutInMilliseconds);
        }

        /// <summary>
        /// Clears the loop flag and aborts the thread, so a sleep or server call in progress is
        /// interrupted.
        /// </summary>
        public void stop()
        {
            _isRun = false;
            if (_workingTimer != null)
            {
                _workingTimer.Abort();
                _workingTimer = null;
            }
        }

        public void Dispose()
        {
            try { stop(); }
            catch { }
        }

        /// <summary>
        /// Reuses the GUID stored under Collector/CollectorGuid, or creates one when it is missing
        /// or empty, so the collector keeps one identity across restarts. The value is written back
        /// on every registration.
        /// </summary>
        private void registerOnEM()
        {
            _collectorGuid = RegistryAccess.getInstance().getString("Collector", "CollectorGuid", "");
            if (string.IsNullOrEmpty(_collectorGuid))
                _collectorGuid = Guid.NewGuid().ToString();
            RegistryAccess.getInstance().setString("Collector", "CollectorGuid", _collectorGuid);
            _licenseServer.register("Collector", _name, _version, _installDir, _collectorGuid);
        }

        void go(object data)
        {
            int timeout;
            // Falls back to 60000 ms when the argument text is not an integer.
            if (!int.TryParse(data.ToString(), out timeout)) timeout = 60000;
            do
            {
                NTrace.post(3, TID, "Start Polling Virtualization Extensions Server");
                try
                {
                    CollectorSetting[] collectorOptions;
                    if (_inError)
                    {
                        registerOnEM();
                        _inError = false;
                    }
                    // Arguments are evaluated left to right, so options are fetched after the poll
                    // returns. A failed fetch yields null instead of failing the pass.
                    process(_licenseServer.pollByGUID(_collectorGuid), collectorOptions = getCollectorOptions(_collectorGuid));
                    // The loop sleeps only after a successful pass. After an exception it starts
                    // the next pass without any delay.
                    if (_isRun) System.Threading.Thread.Sleep(timeout);
                }
                catch (Exception e)
                {
                    _inError = true;
                    if (OnError != null) OnError(this, new ErrorEventArgs(e));
                }
                NTrace.post(3, TID, "Finish Polling Virtualization Extensions Server");
            } while (_isRun);
        }

        /// <summary>
        /// Opens a session to the server name and port from settings, reads this collector by GUID
        /// and copies its effective settings. MonitoringGroup is appended as one extra string
        /// setting, so 3 effective settings give an array of 4 with MonitoringGroup last. Any
        /// failure is traced and returns null.
        /// </summary>
        private CollectorSetting[] getCollectorOptions(string collectorGuid)
        {
            try
            {
                string licenseServerName = Singleton<RegistrySettings>.Instance.GetLicenseServerName;
                int port = Singleton<RegistrySettings>.Instance.Port;

                using (VemClientSession session = new VemClientSession(licenseServerName, port))
                {
                    session.Connect();
                    CollectorClassRepository repo = new CollectorClassRepository(session);
                    RalvovelCollector collector = repo.GetCollector(collectorGuid);
                    SettingDataWrapper[] settings = collector.GetEffectiveSetting();

                    CollectorSetting[] resultSettings = new CollectorSetting[settings.Length + 1];
                    for (int i = 0; i < settings.Length; i++)
                        resultSettings[i] = new CollectorSetting(settings[i].Name, settings[i].Type, settings[i].Value);

                    resultSettings[settings.Length] = new CollectorSetting("MonitoringGroup", typeof(string), collector.MonitoringGroup);
                    return resultSettings;
                }
            }
            catch (Exception e)
            {
                NTrace.post(1, TID, "getCollectorOptions failed " + e.ToString());
                return null;
            }
        }

        private void process(IPollResult[] pollRes, CollectorSetting[] collectorOptions)
        {
            NTrace.post(3, TID, "Job length:" + pollRes.Length);

            // This loop only traces. It reads MonitoringHosts.Objects of every job, so a job
            // missing either of them throws and fails the whole pass.
            for (int i = 0; i < pollRes.Length; i++)
            {
                if (pollRes[i] is LandaRia.Job)
                {
                    NTrace.post(3, TID, "        Job id : " + ((LandaRia.Job)pollRes[i]).Id + " - " + ((LandaRia.Job)pollRes[i]).Monitored.ToString());
                    for (int j = 0; j < ((LandaRia.Job)pollRes[i]).MonitoringHosts.Objects.Length; j++)
                    {
                        NTrace.post(3, TID, "            MonitoringHosts.id : " + ((LandaRia.Job)pollRes[i]).MonitoringHosts.Objects[j].HostName + " - " + ((LandaRia.Job)pollRes[i]).MonitoringHosts.Objects[j].Monitoring.ToString());
                    }
                }
            }

            List<LandaRia.Command> cmds = new List<LandaRia.Command>();
            List<LandaRia.Job> jobs = new List<LandaRia.Job>();
            // Results that are neither a Command nor a Job are dropped.
            foreach (IPollResult res in pollRes)
            {
                if (res is LandaRia.Command) cmds.Add((res as LandaRia.Command));
                else if (res is LandaRia.Job) jobs.Add((res as LandaRia.Job));
            }

            if (cmds.Count > 0) processCommands(cmds.ToArray());
            // Commands are raised first and only when there are some, while OnJob is raised on
            // every successful pass, even with no jobs.
            processJobs(jobs.ToArray(), collectorOptions);
        }

        private void processCommands(LandaRia.Command[] cmds)
        {
            if (OnCommand != null) OnCommand(this, new CommandsEventArgs(cmds));
        }

        private void processJobs(LandaRia.Job[] jobs, CollectorSetting[] collectorOptions)
        {
            if (OnJob != null) OnJob(this, new JobsEventArgs(jobs, collectorOptions));
        }
    }


}

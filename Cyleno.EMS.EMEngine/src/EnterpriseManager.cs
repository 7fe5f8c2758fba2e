/*
 * Runs the monitoring engine's lifecycle: it starts everything on a background thread, hands out
 * the current license and shuts it all down again. InitRoutine builds the shared WorkingState from
 * the config file, the registry license and the database file. It then wires up the health
 * reporter, Hyper-V discovery, the client API service, the scheduler and the target manager. Start
 * turns monitoring on once that has finished. Shutdown waits for initialization, tears the parts
 * down and clears InitThread, after which every guarded member throws ObjectDisposedException.
 * DistributeLicense swaps the license under the WorkingState write lock and notifies subscribers
 * on the thread pool.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Cyleno.EMS.CollectorManager;
using Cyleno.EMS.Common.Logging;
using Cyleno.EMS.Common.Threading;
using Cyleno.EMS.Common.Utils;
using Cyleno.EMS.Core;
using Cyleno.EMS.Core.Extensions;
using Cyleno.EMS.Core.ClientAPI;
using Cyleno.EMS.Core.Config;
using Cyleno.EMS.Core.Data.Model;
using Cyleno.EMS.Core.Data.Repository;
using Cyleno.EMS.Core.EventLogProcessing;
using Cyleno.EMS.Core.HealthManagement;
using Cyleno.EMS.Core.Licensing;
using Cyleno.EMS.Core.SelfManagement;
using Cyleno.ZentaRia.HyperV;
using Cyleno.ZentaRia.HyperV.Licensing;

namespace Cyleno.EMS.EMEngine
{
    public sealed class EnterpriseManager : ILicenseDispatcher, ILicenseLocator<IHVLicense>
    {
        /// <summary>
        /// Fallback Hyper-V discovery period in minutes (2 * 60 = 120), used when the product key
        /// sets an interval below 10.
        /// </summary>
        const int HYPER_V_DISCOVERY_INTERVAL_MIN = 2 * 60;

        public const string CONFIG_NAME = "Config\\vem.config.xml";//contains FULL path
        /// <summary>
        /// Backing delegate for OnInitializeDone; it is invoked once with the initialization
        /// exception, or null on success.
        /// </summary>
        private InitializeDone _initializeDone;

        private WorkingState _state;
        private TargetManager _targetManager;
        private Thread _initThread;
        private CollectorsManager _collectorsManager;
        private License _license;
        private CheckLicenseDailyJob _checkLicenseDailyJob;
        private ClientApiService _clientApiService;
        private HealthReporter _eventHealthReporter;
        //**Hyper-V
        private HyperVDiscoveryService _hvDiscoveryService;        
        private Quartz _quartz;
        private ConfigObserver _configuratinWatcher;
        private DebugAssistant _debugOutputAssistant;
        /// <summary>
        /// Trace source tag passed to every NTrace call in this class and its nested job.
        /// </summary>
        private static readonly string TID = "MG";


        #region public interface
        public event InitializeDone OnInitializeDone
        {
            // Lock-free subscribe: if another thread changes the field between the read and the
            // CompareExchange, the loop retries with the newer list so that no handler is lost.
            add
            {
                InitializeDone handlers = _initializeDone;
                InitializeDone comparand;
                do
                {
                    comparand = handlers;
                    InitializeDone updated = (InitializeDone)System.Delegate.Combine(comparand, value);
                    handlers = System.Threading.Interlocked.CompareExchange(
                        ref _initializeDone, updated, comparand);
                } while ((object)handlers != (object)comparand);
            }

            // Same compare-and-swap retry loop as add, removing the handler instead of combining
            // it.
            remove
            {
                InitializeDone handlers = _initializeDone;
                InitializeDone comparand;
                do
                {
                    comparand = handlers;
                    InitializeDone updated = (InitializeDone)System.Delegate.Remove(comparand, value);
                    handlers = System.Threading.Interlocked.CompareExchange(
                        ref _initializeDone, updated, comparand);
                } while ((object)handlers != (object)comparand);
            }
        }

        public EnterpriseManager()
        {
        }

        /// <exception cref="Exceptions.VemException"></exception>
        /// <exception cref="Exceptions.WaitTimeoutExceedException"></exception>
        public void Initialize()
        {
            System.Exception initializationError = null;
            // Captures the error reported by OnInitializationThreadTerminated so it can be
            // rethrown on the calling thread.
            InitializeDone callBack = (System.Exception ex) =>
            {
                initializationError = ex;
            };

            try
            {
                OnInitializeDone += callBack;
                InitializeAsync();
                // Blocks up to two minutes, then throws WaitTimeoutExceedException if the init
                // thread is still running.
                WaitInitializationFinished();
                if (initializationError != null)
                {
                    throw new Exceptions.InitializeException(
                        Cyleno.EMS.EMEngine.Resources.InitializeExceptionMsg, initializationError);
                }
            }
            finally
            {
                // Unsubscribing in finally keeps repeated calls from piling up stale callbacks,
                // even when the wait times out.
                OnInitializeDone -= callBack;
            }
        }
        public void InitializeAsync()
        {
            // Start runs only if InitRoutine returned; any exception skips it and leaves the
            // thread body, and the terminated handler receives it.
            ThreadStartWrapper threadWrapper = new ThreadStartWrapper(() =>
            {
                InitRoutine();
                Start();
            });
            threadWrapper.OnThreadTerminated += OnInitializationThreadTerminated;
            // Setting InitThread is also what makes Disposed false, so CheckNotDisposed-guarded
            // members work only after this assignment.
            InitThread = threadWrapper.LaunchWorkAsync(System.Threading.ThreadPriority.Normal);
        }
        /// <exception cref="Exceptions.VemException"></exception>
        public void Shutdown()
        {
            CheckNotDisposed();
            try
            {
                // Shutdown cannot tear down parts that the init thread is still creating, so it
                // waits for that thread first.
                WaitInitializationFinished();

                MinQuartz.Stop();
                // Stop needs TargetManager and WorkingState still set, because it saves state
                // there, so it must come before CleanUp and the disposals below.
                Stop();
                _configuratinWatcher.Dispose();
                WorkingState.CleanUp();
                TargetManager.Dispose();
                _license.Dispose();

                TerminateCheckLicenseDailyJob();
                StopClientApiService();

                ServiceLocator.GetService<IPerfCountersProvider>().DestroyAllPublishedInstances();
            }
            catch (System.Exception ex)
            {
                if (ex is Exceptions.VemException) throw;
                throw new Exceptions.VemException(Cyleno.EMS.EMEngine.Resources.ShutdownExceptionMsg, ex);
            }
            finally
            {
                // Clearing InitThread flips Disposed to true even if teardown failed, so later
                // calls throw ObjectDisposedException.
                InitThread = null;
                CollectorManager = null;
                TargetManager = null;
                WorkingState = null;
                MinQuartz = null;
                _license = null;
                _configuratinWatcher = null;
                _eventHealthReporter = null;
            }
            return;
        }
        public bool IsWorked { get { return !this.Disposed; } }
        public void WaitInitializationFinished()
        {
            // A thread that has already finished is not joined again, so after initialization this
            // returns at once.
            if (InitThread.IsAlive)
            {
                if (!InitThread.Join(120000))
                    throw new Exceptions.WaitTimeoutExceedException(120000);
            }
        }
        #endregion

        #region private routine
        private void Start()
        {
            CheckNotDisposed();
            TargetManager.MonitoringEnabled = true;

            // Example: a key value of 15 gives a 15-minute discovery period, while 5 falls back to
            // 120 minutes.
            int intervalMin = Branding.Instance.ProguctKey.HyperVDiscoveryIntervalMin;
            if (intervalMin >= 10)
                _hvDiscoveryService.Start( TimeSpan.FromMinutes(intervalMin) );
            else
                _hvDiscoveryService.Start(TimeSpan.FromMinutes(HYPER_V_DISCOVERY_INTERVAL_MIN));
        }
        private void Stop()
        {
            CheckNotDisposed();
            TargetManager.MonitoringEnabled = false;
            // State is saved after monitoring is switched off, so no further target updates are in
            // flight while it is written.
            WorkingState.Save();
            _hvDiscoveryService.Stop();
        }
        private void CheckNotDisposed()
        {
            // Disposed is true both before InitializeAsync and after Shutdown, since both leave
            // InitThread null.
            if (this.Disposed)
                throw new System.ObjectDisposedException(this.GetType().FullName);
        }

        private void InitRoutine()
        {
            try
            {
                // The scheduler is created first but started only after its consumers are
                // subscribed below.
                MinQuartz = new Quartz();

                // Platform adaptation: Mono's MONO_IOMAP maps the backslashes of a full path only.
                VemConfig.Instance.Load(Path.GetFullPath(CONFIG_NAME));

                // DistributeLicense below needs WorkingState for its write lock, so the license is
                // loaded here and passed on only once WorkingState exists.
                var license = LicenseManager.Instance.LoadFromRegistry();

                WorkingState = new WorkingState(
                    InitDbContext()
                    );
                WorkingState.Restore(license);
                DistributeLicense(license);

                // Trace level comes from the stored settings, so it can be applied only after
                // WorkingState has been restored.
                NTrace.EnableLogging(WorkingState.EMSettings.Get(SettingsValueNames.TraceLevel).Value);

                _configuratinWatcher = new ConfigObserver(WorkingState.EMSettings);

                //** Health Reporter
                _eventHealthReporter = new HealthReporter(this, WorkingState, _configuratinWatcher,
                    new CollectorHealthPolicy(WorkingState.EMSettings.Get(SettingsValueNames.ReportCollectorHealthStateInterval).Value)
                    , new TargetHealthPolicy(WorkingState.EMSettings.Get(SettingsValueNames.ReportTargetHealthStateInterval).Value)
                    , new MonGroupHealthPolicy(WorkingState.EMSettings.Get(SettingsValueNames.ReportCollectorHealthStateInterval).Value)
                    , new LicenseHealthPolicy(60)
                    , new HyperVLicenseHealthPolicy(60)
                    );

                // Registered before the maintenance jobs run, so those jobs can already resolve
                // IHealthReporter.
                ServiceLocator.RegisterService<IHealthReporter>(_eventHealthReporter);
                WorkingState.ExcecuteMaintenanceJobs();
                WorkingState.HealthReporter = _eventHealthReporter;


                //**Hyper-V Discovery init
                bool serviceProviderMode = WorkingState.EMSettings.Get(SettingsValueNames.ServiceProviderMode).Value;

                string scomGatewayHost = WorkingState.ScomGateway.Host;
                // Discovery runs against localhost unless a gateway is enabled and has a host;
                // only then are the gateway credentials split into domain and user name.
                if (!WorkingState.ScomGateway.Enabled || scomGatewayHost == null)
                {
                    _hvDiscoveryService = new HyperVDiscoveryService("localhost", null, null, null, this, _eventHealthReporter, serviceProviderMode);
                }
                else
                {
                    
                    NetworkCredential ntLogin = Credential.GetNetworkCredential(WorkingState.ScomGateway.User);

                    _hvDiscoveryService = new HyperVDiscoveryService(scomGatewayHost
                        , ntLogin.Domain, ntLogin.UserName, WorkingState.ScomGateway.Password, this, _eventHealthReporter, serviceProviderMode);
                }

                // Must follow discovery setup because the client API service receives
                // _hvDiscoveryService.
                StartClientApiService();

                MinQuartz.SubscribeConsumer(_eventHealthReporter);
                // Both consumers are subscribed before MinQuartz.Start, so neither misses the
                // first ticks.
                MinQuartz.SubscribeConsumer(_clientApiService);

                MinQuartz.Start();

                //**fix according new policies
                System.Net.ServicePointManager.SecurityProtocol =
                      SecurityProtocolType.SystemDefault;

                // _state is the WorkingState restored above.
                this.CollectorManager = CollectorsManager.Instance(_state, this);

                this.TargetManager = new TargetManager(this.WorkingState);
                // Settings hold seconds and the manager wants milliseconds; for example, 30
                // becomes 30000.
                this.TargetManager.IntervalFrequency = WorkingState.EMSettings.Get(SettingsValueNames.TargetRefreshPeriod).Value * 1000;
                this.TargetManager.TargetConnectionTimeoutMs = WorkingState.EMSettings.Get(SettingsValueNames.TargetConnectionTimeout).Value * 1000;               
                WorkingState.TargetManager = this.TargetManager;                


                // Targets are registered here, but monitoring stays off until Start sets
                // MonitoringEnabled.
                RegisterTargetsForMonitoring();

                InitAndStartCheckLicenseDailyJob();

                // Publishing is delayed by the configured number of startup seconds.
                WorkingState.EnablePerfCountersPublishing(VemConfig.Instance.PerfCountersSettings.StartupPublishingDelaySec);
            }
            catch
            {
                //** if engine cannot start trace is enabled by default
                NTrace.EnableLogging(Severity.Max);
                // Rethrowing lets the exception leave the thread body, and the terminated handler
                // then reports it to Initialize.
                throw;
            }
        }

        void StartDebugAssistant()
        {
            // Creates and registers the assistant only when none exists yet.
            if (_debugOutputAssistant == null)
            {
                _debugOutputAssistant = new DebugAssistant();
                _debugOutputAssistant.Start();
                DebugTrace.SetDebugAssistant(_debugOutputAssistant);
            }
        }
        void StopDebugAssistant()
        {
            if (_debugOutputAssistant != null)
            {
                // The trace hook is detached before the assistant stops, so traces no longer reach
                // it while it shuts down.
                DebugTrace.SetDebugAssistant(null);
                _debugOutputAssistant.Stop();
            }
        }

        void StartClientApiService()
        {
            // Any previous instance is stopped first so two services never run side by side.
            if (_clientApiService != null)
                _clientApiService.Stop();
            _clientApiService = new ClientApiService(
                WorkingState,
                this,
                _hvDiscoveryService,
                "Cyleno/VEM/Client");

            _clientApiService.Run();
        }
        void StopClientApiService()
        {
            if (_clientApiService != null)
            {
                // The field is cleared before Dispose, so a second call finds null and does
                // nothing.
                var service = _clientApiService;
                _clientApiService = null;
                service.Dispose();
            }
        }
        void InitAndStartCheckLicenseDailyJob()
        {
            // Replaces any earlier job so only one daily timer exists.
            TerminateCheckLicenseDailyJob();
            _checkLicenseDailyJob = new CheckLicenseDailyJob(this, true);
            // Runs one check right away on the calling thread instead of waiting for the first
            // midnight tick.
            _checkLicenseDailyJob.FireJobPayload();
        }
        void TerminateCheckLicenseDailyJob()
        {
            if (_checkLicenseDailyJob != null)
            {
                _checkLicenseDailyJob.Stop();
                _checkLicenseDailyJob = null;
            }
        }

        /// <summary>
        /// Checks license expiry on a timer aligned to UTC midnight and logs a warning on set days
        /// before expiry, or an expired notice once it has lapsed.
        /// </summary>
        private class CheckLicenseDailyJob : IDisposable
        {
            static readonly TimeSpan DayInterval = TimeSpan.FromDays(1.0);
            static readonly TimeSpan SecInterval = TimeSpan.FromSeconds(1.0);
            /// <summary>
            /// Days before expiry on which a warning is logged: weekly from four weeks out, then
            /// daily in the last week.
            /// </summary>
            static readonly int[] ExpireCheckDays = new int[] { 28, 21, 14, 7, 6, 5, 4, 3, 2, 1, 0 };

            Timer m_jobScheduleTimer;
            bool m_disposed;
            ILicenseDispatcher _licenseDispatcher;
            /// <summary>
            /// Set to 1 while a check runs, so a timer tick that overlaps a manual or earlier run
            /// is skipped.
            /// </summary>
            int _threadOverlapFlag;

            public CheckLicenseDailyJob(ILicenseDispatcher licenseDispatcher, bool autostart)
            {
                _licenseDispatcher = licenseDispatcher;
                if (autostart)
                    Start();
            }
            public void Start()
            {
                if (m_disposed != true)
                {
                    // Waits until one second past the next UTC midnight; at 22:30:00 UTC, 24h
                    // minus 22:30:00 plus 1s gives 01:30:01.
                    TimeSpan nextJobTimeSpan = (DayInterval - DateTime.UtcNow.TimeOfDay).Add(SecInterval);
                    if (nextJobTimeSpan < TimeSpan.Zero)
                        nextJobTimeSpan = TimeSpan.Zero;

                    // After the first fire, the timer repeats every 24 hours.
                    m_jobScheduleTimer = new Timer(TimerCallbackRoutine, this, nextJobTimeSpan, DayInterval);
                }
            }
            public void Stop()
            {
                Dispose(true);
            }
            public void FireJobPayload()
            {
                CheckNotDisposed();
                TimerCallbackRoutine(null);
            }
            void TimerCallbackRoutine(object state)
            {
                // The flag is taken only when it is 0; a second concurrent caller sees 1 and logs
                // a warning instead.
                if (Interlocked.CompareExchange(ref _threadOverlapFlag, + 1, 0) == 0)
                {
                    try
                    {
                        JobPayload();
                        // The flag is released on both the success and the failure path; failures
                        // are only traced and never propagate to the timer.
                        Interlocked.Decrement(ref _threadOverlapFlag);
                    }
                    catch (Exception ex)
                    {
                        Interlocked.Decrement(ref _threadOverlapFlag);
                        NTrace.Error(TID, ex.ToString());
                    }
                }
                else
                {
                    NTrace.Warn(typeof(CheckLicenseDailyJob).Name, "Overlap detected. Skip job.");
                }
            }
            void JobPayload()
            {
                License actualLicense = _licenseDispatcher.ActualLicense;
                if (!actualLicense.Expired)
                {
                    DateTime expirationDate = actualLicense.ExpirationDate;
                    // The cast truncates; an expiry 6.7 days away gives 6, which is in
                    // ExpireCheckDays, so a warning is sent.
                    int daysToExpireLeft = (int)(expirationDate - DateTime.Now).TotalDays;

                    NTrace.Debug(TID, "CheckLicenseDailyJob. DaysLeft: {0}.", daysToExpireLeft);

                    if (Array.IndexOf(ExpireCheckDays, daysToExpireLeft) >= 0)
                    {
                        Log.LicenseWillExpireOn(expirationDate).Send();
                    }
                }
                else
                {
                    Log.LicenseHasExpired().Send();
                }
            }
            void CheckNotDisposed()
            {
                if (m_disposed)
                {
                    throw new System.ObjectDisposedException(typeof(CheckLicenseDailyJob).FullName);
                }
            }

            ~CheckLicenseDailyJob()
            {
                Dispose(false);
            }
            protected void Dispose(bool disposing)
            {
                if (m_disposed != true)
                {
                    // Marking disposed first makes repeated Dispose or Stop calls do nothing.
                    m_disposed = true;

                    if (disposing)
                    {
                        // The finalizer is suppressed only on the explicit path; the finalizer
                        // itself passes false.
                        System.GC.SuppressFinalize(this);
                    }

                    if (m_jobScheduleTimer != null)
                    {
                        m_jobScheduleTimer.Dispose();
                        m_jobScheduleTimer = null;
                    }
                }
            }
            public void Dispose()
            {
                try
                {
                    // Any exception from disposal is swallowed here.
                    this.Dispose(true);
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Lifecycle flag derived from InitThread: it is set by InitializeAsync and cleared by
        /// Shutdown.
        /// </summary>
        bool Disposed { get { return (this.InitThread == null); } }

        private WorkingState WorkingState
        {
            get { return this._state; }
            set { this._state = value; }
        }
        private TargetManager TargetManager
        {
            get { return this._targetManager; }
            set { this._targetManager = value; }
        }
        private CollectorsManager CollectorManager
        {
            get { return this._collectorsManager; }
            set { this._collectorsManager = value; }
        }
        private Thread InitThread
        {
            get { return this._initThread; }
            set { this._initThread = value; }
        }
        private Quartz MinQuartz
        {
            get { return this._quartz; }
            set { this._quartz = value; }
        }
        private void RegisterTargetsForMonitoring()
        {
            foreach (Target t in WorkingState.Targets)
            {
                TargetManager.Register(t);
            }
        }


        private DataSetContext InitDbContext()
        {
            // Creates the database file with default content when it is missing, then loads it
            // into a fresh context.
            string dbFile = Branding.Instance.GetDbFileFullPath();

            NTrace.post(3, TID,
                "Init db context: " + dbFile
                );

            FileInfo dbFileInfo = new FileInfo(dbFile);
            if (dbFileInfo.Exists == false)
            {
                NTrace.Warn(TID, "No file found. Create new.");

                // The parent directory is created first because opening the file would otherwise
                // fail.
                if (dbFileInfo.Directory.Exists == false)
                    dbFileInfo.Directory.Create();

                // CreateNew throws if the file has appeared since the Exists check, so an existing
                // file is never overwritten.
                var fileStream = dbFileInfo.Open(
                    FileMode.CreateNew, FileAccess.Write, FileShare.None);
                using (StreamWriter writer = new StreamWriter(fileStream, Encoding.UTF8))
                {
                    writer.Write(DataSetContext.GetDefaulContextContent());
                }
                NTrace.Info(TID, dbFile + " file was created.");
            }

            DataSetContext defaultDataContext = new DataSetContext();
            defaultDataContext.Configure().File(new DbFile(dbFile));
            defaultDataContext.Load();
            return defaultDataContext;
        }

        private void OnInitializationThreadTerminated(ThreadStartWrapper sender, System.Exception ex)
        {
            try
            {
                if (ex != null)
                {
                    // Severity 1 logs the failure before subscribers are told about it.
                    NTrace.post(1, TID, "Initalization FAILED: " + ex);
                }

                if (this._initializeDone != null)
                {
                    // Receives null on success, so Initialize throws only when an exception
                    // reached this handler.
                    _initializeDone(ex);
                }
            }
            finally
            {
                // Detaches in finally so the wrapper does not keep a reference to this manager
                // even if a subscriber throws.
                sender.OnThreadTerminated -= OnInitializationThreadTerminated;
            }
        }

        #endregion

        #region ILicenseDispatcher implementattion
        /// <summary>
        /// Backing delegate for OnLicenseChanged, updated through the same compare-and-swap loop as
        /// OnInitializeDone.
        /// </summary>
        Cyleno.EMS.Core.Licensing.LicenseChanged<IHVLicense> _licenseChanged;
        public event Cyleno.EMS.Core.Licensing.LicenseChanged<IHVLicense> OnLicenseChanged
        {
            add
            {
                Cyleno.EMS.Core.Licensing.LicenseChanged<IHVLicense> handlers = _licenseChanged;
                Cyleno.EMS.Core.Licensing.LicenseChanged<IHVLicense> comparand;
                do
                {
                    comparand = handlers;
                    Cyleno.EMS.Core.Licensing.LicenseChanged<IHVLicense> updated =
                        (Cyleno.EMS.Core.Licensing.LicenseChanged<IHVLicense>)System.Delegate.Combine(comparand, value);
                    handlers = System.Threading.Interlocked.CompareExchange(
                        ref _licenseChanged, updated, comparand);
                } while ((object)handlers != (object)comparand);
            }

            remove
            {
                Cyleno.EMS.Core.Licensing.LicenseChanged<IHVLicense> handlers = _licenseChanged;
                Cyleno.EMS.Core.Licensing.LicenseChanged<IHVLicense> comparand;
                do
                {
                    comparand = handlers;
                    Cyleno.EMS.Core.Licensing.LicenseChanged<IHVLicense> updated =
                        (Cyleno.EMS.Core.Licensing.LicenseChanged<IHVLicense>)System.Delegate.Remove(comparand, value);
                    handlers = System.Threading.Interlocked.CompareExchange(
                        ref _licenseChanged, updated, comparand);
                } while ((object)handlers != (object)comparand);
            }
        }

        public void DistributeLicense(License lic)
        {
            CheckNotDisposed();
            Assert.ArgumentNotNull(lic, "lic");

            // The write lock, held at most 60000 ms, keeps readers of WorkingState from seeing the
            // old license in one place and the new one in the other.
            using (WorkingState.ReadWriteLock.AcquireWriteLock(60000))
            {                
                // Atomic swap returns the previous license, which is disposed only after
                // WorkingState has switched to the new one.
                var oldLicense = Interlocked.Exchange(ref _license, lic);
                WorkingState.DistributeLicense(lic);
                if (oldLicense != null)
                    oldLicense.Dispose();
            }

            // The handler list is copied so an unsubscribe racing with this call cannot make the
            // invocation fail on null.
            var licenseChangedHandler = _licenseChanged;
            if (licenseChangedHandler != null)
            {
                // Subscribers run on the thread pool, outside the lock, and receive the new
                // license as IHVLicense.
                System.Threading.ThreadPool.QueueUserWorkItem((k) =>
                {
                    licenseChangedHandler((IHVLicense)k);
                }, lic);
            }
            try
            {
                // Failing to write to the product key is only logged; the license stays
                // distributed.
                Branding.Instance.WriteLicenseInfoToProductKey(lic);
            }
            catch (Exception ex)
            {
                Cyleno.EMS.Common.Logging.NTrace.post(0x1, TID, ex.ToString() );
            }
        }

        public License ActualLicense 
        {
            get
            {
                // Throws before initialization starts and after shutdown.
                CheckNotDisposed();
                return _license;
            }
        }

        #endregion
        #region ILicenseLocator implementattion
        public IHVLicense GetLicense()
        {
            CheckNotDisposed();
            // Returns the same license object as ActualLicense, seen through IHVLicense.
            return _license;
        }       

        #endregion
    }
}

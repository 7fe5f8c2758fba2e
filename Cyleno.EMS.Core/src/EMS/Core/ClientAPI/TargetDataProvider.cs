/*
 * Serves client API calls that manage monitored virtualization targets held in a shared
 * WorkingState. The calls check connections, discover, add, reconfigure, balance and remove
 * targets, and manage a client plugin on vCenter targets. Multi-host calls start one connection
 * task per host and wait for them in rounds of the configured connection timeout. A shared
 * CancellationTokenSource cancels outstanding work, and each task's outcome becomes a per-host
 * status. Methods that change stored targets look them up by host name in State.Targets under
 * State.ReadWriteLock, and call State.Save before releasing the write lock when something changed.
 * The class is also its own IDataProvider and enumerates stored targets under the read lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Cyleno.EMS.ClientAPI;
using Cyleno.EMS.Common.Logging;
using Cyleno.EMS.Common.Utils;
using Cyleno.EMS.Core.Certificate;
using Cyleno.EMS.Core.Data.Model;
using Cyleno.EMS.Core.Helpers;
using Cyleno.EMS.VMwareMonitor.VMware;

namespace Cyleno.EMS.Core.ClientAPI
{
    internal sealed partial class TargetDataProvider : ContractProvider<TargetDataContract, TargetDataProvider>, IDataProvider
    {
        /// <summary>
        /// Shared state holding the targets, monitoring groups, target manager and read/write lock;
        /// the constructor rejects null, so every method can dereference it.
        /// </summary>
        private WorkingState m_state;

        /// <summary>
        /// Used only to reach the job service in CreateTestConnectionJob; the constructor does not
        /// check it for null.
        /// </summary>
        private ClientSessionImpl m_session;

        /// <summary>
        /// Tag passed with every trace message this class posts.
        /// </summary>
        public static readonly Tid TID = new Tid(typeof(TargetDataProvider), "TRGDP");

        /// <summary>
        /// Type name handed to ViDataAccessFactory.CreateInstance; the object returned is used
        /// through dynamic, so RegisterExtension, UnregisterExtension and IsExtensionExist are
        /// bound only at run time and a missing member fails then.
        /// </summary>
        private static readonly string PluginRegisterClassName = "Cyleno.EMS.VMwareMonitor.vSphereClientPlugin.PluginRegister";

        /// <summary>
        /// Passed unchanged to register, unregister and the existence check, and returned by
        /// GetViClientPluginKey, so all four calls refer to the same plugin registration.
        /// </summary>
        private const string ViClientPluginKey = "com.cyleno.ves.plugin.Cyleno Virtualization Extensions";

        /// <summary>
        /// Tests a connection to every host in parallel with the same port and credentials, and
        /// stores nothing in the state. The result is a flat array with three slots per host, in
        /// the order of computerNames.
        /// </summary>
        [ProviderMethod(MethodName = "CheckVMwareServerConnectionAvailable", Static = true)]
        public object[] CheckVMwareServerConnectionAvailable(
            [ProviderMethodParameter("computerNames")] string[] computerNames,
            [ProviderMethodParameter("port")] int port,
            [ProviderMethodParameter("user")] string userName,
            [ProviderMethodParameter("pswd")] string password)
        {
            // The host list must be non-empty, the port must lie in 0..32767 and the user name
            // must contain non-space text; a null password is replaced by an empty string below.
            Assert.ArgumentNotNullOrEmpty(computerNames, nameof(computerNames));
            Assert.ArgumentInRange(port, 0, 32767, nameof(port));
            Assert.ArgumentNotNullEmptyOrWhiteSpace(userName, nameof(userName));

            // The password is left out of the trace; hosts are joined with semicolons inside the
            // comma-separated argument list.
            NTrace.post(Severity.DEBUG, TID, $"{nameof(CheckVMwareServerConnectionAvailable)} enter, Args: [{string.Join(", ", new[] { string.Join(";", computerNames), port.ToString(), userName })}]");

            // These targets are temporary: they carry no proxy and are never added to
            // State.Targets.
            List<Target> targets = computerNames
            .Select(host => new Target(host, port, userName, password ?? string.Empty, null))
            .ToList();

            // One token source is shared by all checks, so a single Cancel reaches every check
            // still running.
            var cts = new CancellationTokenSource();
            var tasks = targets.Select(targ => targ.CheckConnection(cts.Token)).ToArray();

            // Host i uses index 3*i for its status and 3*i+1 for its error text; the third slot
            // stays null. For two hosts the array has 6 entries, filled at 0, 1, 3 and 4.
            object[] retArray = new object[tasks.Length * 3];

            // Read once, so every wait round below uses the same value.
            int timeout = SettingsUtil.GetTargetConnectionTimeoutMs(State);

            using (var allTaskComplited = new AsyncScope<ConnectorResult<int>>(true, tasks))
            {
                // Each round waits up to timeout ms for all tasks; if it expires, the token is
                // canceled and another round starts. Repeated Cancel calls are harmless, and the
                // loop ends only when every task has finished, so a task that ignores the token
                // keeps the call waiting.
                while (!allTaskComplited.WaitAll(timeout))
                {
                    cts.Cancel();
                }

                for (int i = 0, j = 0; i < tasks.Length; i++, j += 3)
                {
                    // Task thrown exception
                    try
                    {
                        // For a faulted or canceled task, Result throws an AggregateException,
                        // which lands in the catch below.
                        var result = tasks[i].Result;

                        // The connection status is stored as the int that the connector returned.
                        retArray[j] = result.Result;
                        retArray[j + 1] = string.Empty;
                        object error;
                        // Error text comes from the optional ErrorText property; when it is absent
                        // or null the slot keeps the empty string set above.
                        if (result.Properties != null && result.Properties.TryGetValue("ErrorText", out error)
                            && error != null)
                        {
                            retArray[j + 1] = error.ToString();
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failed or canceled check still yields an entry:
                        // ConnectionStatus.Unknown plus the exception message, so every host gets
                        // a status.
                        retArray[j] = (int)ConnectionStatus.Unknown;
                        retArray[j + 1] = ex.Message;
                    }
                }
            }
            NTrace.post(Severity.DEBUG, TID, $"{nameof(CheckVMwareServerConnectionAvailable)} leave.");
            return retArray;
        }

        /// <summary>
        /// Read from the integer options argument of AddMonitoringTargetEx; values outside these
        /// bits pass through the cast but are never tested.
        /// </summary>
        [Flags]
        private enum AddMonitoringTargetExOptions
        {
            None = 0,
            AddEvenIfError = 1,
            AddDelayed = 1 << 1
        }
        
        /// <summary>
        /// Outcome for one host of AddMonitoringTargetEx; CreateMethodResult turns a list of these
        /// into parallel Status and Errors arrays.
        /// </summary>
        private class TargetAddResult
        {
            public Target Target { get; set; }
            public TargetStatus Status { get; set; }
            public Exception Exception { get; set; }
        }
        /// <summary>
        /// Sent to the client as ints: None 0, Added 1, Aborted 2, Failed 3. PrepareResults and
        /// AddMonitoringTargetsDelayed always replace None before a result is built.
        /// </summary>
        enum TargetStatus
        {
            None = 0,
            Added, 
            Aborted,
            Failed
        }

        /// <summary>
        /// Adds several hosts at once. Without AddDelayed it connects to each host first; with
        /// AddDelayed it stores them unconnected and requests a topology refresh. The returned
        /// MethodResult holds one status and one error per host, in the order of hosts.
        /// </summary>
        [ProviderMethod(MethodName = "AddMonitoringTargetEx", Static = true)]
        public CompositeObject AddMonitoringTargetEx(
            [ProviderMethodParameter("hosts")] string[] hosts,
            [ProviderMethodParameter("port")] int port,
            [ProviderMethodParameter("user")] string userName,
            [ProviderMethodParameter("pswd")] string password,
            [ProviderMethodParameter("enableMonitoring")] bool enableMonitoring,
            [ProviderMethodParameter("options")] int options,
            [ProviderMethodParameter("monGroup")] string monGroup = null,
            [ProviderMethodParameter("proxyHost")] string proxyHost = null,
            [ProviderMethodParameter("proxyPort")] int proxyPort = 0,
            [ProviderMethodParameter("proxyUser")] string proxyUser = null,
            [ProviderMethodParameter("proxyPswd")] string proxyPswd = null)
        {
            Assert.ArgumentNotNullOrEmpty(hosts, nameof(hosts));
            Assert.ArgumentInRange(port, 0, 32767, nameof(port));
            Assert.ArgumentNotNullEmptyOrWhiteSpace(userName, nameof(userName));

            // A null monGroup selects the default group, and a non-null value that is empty or
            // whitespace is rejected here. A name that matches no group is caught only in
            // ProcessMonitoringTargets, which is not reached when no host connects.
            if (monGroup != null && String.IsNullOrWhiteSpace(monGroup))
                throw new ArgumentException(nameof(monGroup));

            NTrace.post(Severity.DEBUG, TID, $"{nameof(AddMonitoringTargetEx)} enter, Args: [{string.Join(", ", new[] { string.Join(";", hosts), port.ToString(), userName, monGroup ?? string.Empty })}]");
            NTrace.post(Severity.DEBUG, TID, $"ProxyArgs: [{string.Join(", ", new[] { (string)proxyHost, proxyPort.ToString(), proxyUser })}]");
            // A proxy is built only when proxyHost is given, and this one WebProxyInfo instance is
            // shared by all targets of the call.
            var proxy = proxyHost == null
                ? null
                : new WebProxyInfo(proxyHost, proxyPort, Credential.Create(proxyUser, proxyPswd));

            // The integer from the client is read as a flag set. AddEvenIfError is 1 and AddDelayed
            // is 2, so 3 asks for both. The AddDelayed branch never looks at AddEvenIfError.
            AddMonitoringTargetExOptions opts = (AddMonitoringTargetExOptions) options;

            CompositeObject retResult = null;

            // Used for the wait rounds below and, through PrepareResults, in the text of the
            // timeout error.
            int timeout = SettingsUtil.GetTargetConnectionTimeoutMs(State);
            // All targets share port, user, password and proxy; a null password becomes an empty
            // string.
            var targets = hosts.Select(host => new Target(host, port, userName, password ?? string.Empty, proxy)).ToList();
            bool addEvenIfError = opts.HasFlag(AddMonitoringTargetExOptions.AddEvenIfError);

            if (opts.HasFlag(AddMonitoringTargetExOptions.AddDelayed))
            {
                // No connection is attempted on this path, so AddEvenIfError has no effect and
                // every host is reported as Added.
                retResult = AddMonitoringTargetsDelayed(targets, monGroup, enableMonitoring);
            }
            else
            {
                var cts = new CancellationTokenSource();
                // Each task fetches one host's topology. tasks[i] belongs to targets[i], and the
                // loop below and PrepareResults rely on that index pairing.
                var tasks = targets.Select(targ => targ.GetTopologyAsync(cts.Token)).ToArray();

                using (var allTaskComplited = new AsyncScope<ConnectorResult<Topology>>(true, tasks))
                {
                    // Same wait, cancel and wait-again loop as in
                    // CheckVMwareServerConnectionAvailable.
                    while (!allTaskComplited.WaitAll(timeout))
                    {
                        cts.Cancel();
                    }

                    //process task(s) result
                    var connectedTargets = new List<Target>();
                    for (int i = 0; i < tasks.Length; i++)
                    {
                        var target = targets[i];
                        // Only tasks that ran to completion count as connected; faulted and
                        // canceled ones stay out of connectedTargets but keep their index in
                        // targets.
                        if (tasks[i].Status == System.Threading.Tasks.TaskStatus.RanToCompletion)
                        {
                            // The fetched topology is copied into the target before the target can
                            // be stored.
                            target.SetConnectorResult(tasks[i].Result);
                            connectedTargets.Add(target);
                        }
                    }

                    // Targets are stored only if at least one connected. Then either every host
                    // has connected, or AddEvenIfError is set and the connected subset is stored.
                    // Without AddEvenIfError, a single failed host means nothing is stored, and every
                    // host that did connect is reported as Aborted.
                    bool processTargets = (connectedTargets.Count == targets.Count || addEvenIfError) && connectedTargets.Count > 0;
                    if (processTargets)
                    {
                        // This call can throw for an unknown monitoring group or a failed save;
                        // the exception then leaves this method and no MethodResult is returned.
                        ProcessMonitoringTargets(connectedTargets, monGroup, enableMonitoring);
                    }

                    // The aborted flag is true when nothing was stored. For example, with three
                    // hosts where two connect and one times out and options is 0, nothing is
                    // stored and the statuses are [2, 2, 3]. With options 1 the two connected
                    // hosts are stored and the statuses are [1, 1, 3].
                    retResult = CreateMethodResult(PrepareResults(tasks.ToList(), targets, !processTargets, timeout));
                }
            }

            NTrace.post(Severity.DEBUG, TID, $"{nameof(AddMonitoringTargetEx)} leave.");
            return retResult;
        }

        /// <summary>
        /// Stores every host without contacting it. Each target gets an empty topology and is
        /// marked unavailable, and is then stored through the same path as a connected target.
        /// Afterwards a topology refresh is requested from the target manager.
        /// </summary>
        private CompositeObject AddMonitoringTargetsDelayed(List<Target> targets, string monGroup, bool enableMonitoring)
        {
            List<TargetAddResult> results = new List<TargetAddResult>(targets.Count);

            for (int i = 0; i < targets.Count; ++i)
            {
                // The empty topology gives ProcessMonitoringTargets a topology to walk; Available
                // is false because no connection has been made.
                targets[i].CreateEmptyEsxTopology();
                targets[i].Available = false;
                results.Add(new TargetAddResult
                {
                    Target = targets[i],
                    Exception = null,
                    Status = TargetStatus.Added
                });

            }

            ProcessMonitoringTargets(targets, monGroup, enableMonitoring);

            // Time since the last topology refresh event. If a minute or more has passed, the
            // refresh is requested after 1000 ms, otherwise after MIN_TIMEOUT_MS; for example, a
            // refresh 90 seconds ago gives 1000 ms.
            TimeSpan topoRefreshTimeout = DateTime.UtcNow - State.TargetManager.LastTopologyRefreshEventTimeUtc;
            if (topoRefreshTimeout >= TimeSpan.FromMinutes(1))
                State.TargetManager.TryForceTopologyRefreshAfter(1000);
            else
                State.TargetManager.TryForceTopologyRefreshAfter(TargetDataProvider.MIN_TIMEOUT_MS);

            // Every entry is Added with no error, although none of these targets has connected
            // yet.
            return CreateMethodResult(results);
        }
        
        /// <summary>
        /// Stores a batch of targets under the write lock. It resolves the monitoring group,
        /// assigns it, adds and registers each target, optionally balances it, and then saves once.
        /// If the save fails, every target of this batch is unregistered and removed again before
        /// the exception is rethrown.
        /// </summary>
        private void ProcessMonitoringTargets(List<Target> targets, string monGroup, bool enableMonitoring)
        {
            var state = State;
            using (var write = state.ReadWriteLock.AcquireWriteLock(MIN_TIMEOUT_MS))
            {
                MonitoringGroup monGrp = null;
                // The group lookup ignores case; a null name selects the default group.
                if (monGroup != null)
                    monGrp = state.MonitoringGroups.FirstOrDefault(mg => mg.Name.Equals(monGroup, StringComparison.OrdinalIgnoreCase));
                else
                    monGrp = state.MonitoringGroups.DefaultMonitoringGroup;

                // This throws before any target is touched, so a bad group name leaves the state
                // as it was.
                if (monGrp == null)
                    ThrowHelper.ThrowClApiMonGroupInstanceNotFound(monGroup);

                for (int i = 0; i < targets.Count; ++i)
                {
                    Target target = targets[i];
                    target.MonitoringGroup = monGrp;
                    // Cluster and datastore-container elements of the topology take the same group
                    // as the target; other element kinds keep whatever group they have.
                    foreach (var topoEl in target.Topology.GetAllTopologyElements().Where(el => el.GetDataType() == DataType.Cluster || el.GetDataType() == DataType.DatastoreContainer))
                    {
                        topoEl.MonitoringGroup = monGrp;
                    }
                    state.Targets.Add(target);
                    state.TargetManager.Register(target);
                    
                    // Only host-type elements are balanced, one target at a time as it is added.
                    if (enableMonitoring)
                    {
                        state.Balance(target.Topology.GetAllTopologyElements().Where(topoEl =>
                            topoEl.GetDataType() == DataType.Host));
                    }
                }

                try
                {
                    // Save runs once for the whole batch, after all targets are in place.
                    state.Save();
                }
                catch (Exception ex)
                {
                    NTrace.post(Severity.ERROR, TID, ex.ToString());
                    //rollback 
                    for (int i = 0; i < targets.Count; i++)
                    {
                        // Undoes the add and register for every target passed in, not only the
                        // ones that made it into the list before a failure.
                        state.TargetManager.Unregister(targets[i]);
                        state.Targets.Remove(targets[i]);
                    }
                    throw;
                }
            }
        }

        /// <summary>
        /// Builds one TargetAddResult per task, pairing tasks[i] with targets[i]. A faulted task
        /// becomes Failed with a new exception carrying only a message; a canceled task becomes
        /// Failed with a timeout error built from targetConnectionTimeout. Any other task becomes
        /// Aborted when aborted is true, and Added otherwise.
        /// </summary>
        private List<TargetAddResult> PrepareResults(List<Task<ConnectorResult<Topology>>> tasks,
            List<Target> targets, bool aborted, int targetConnectionTimeout)
        {
            List<TargetAddResult> results = new List<TargetAddResult>(tasks.Count);
            for (int i = 0; i < tasks.Count; ++i)
            {
                var aggEx = tasks[i].Exception;
                Exception ex = null;
                TargetStatus status = TargetStatus.None;
                // Exception is set only for faulted tasks; a canceled task has none and falls
                // through to the IsCanceled check.
                if (aggEx != null)
                {
                    status = TargetStatus.Failed;
                    // The message comes from the first exception after flattening, or from the
                    // aggregate itself when it has no inner exceptions; the type and stack are
                    // dropped.
                    ex = new Exception((aggEx.Flatten().InnerExceptions.FirstOrDefault() ?? aggEx).Message);
                }
                else if (tasks[i].IsCanceled)
                {
                    status = TargetStatus.Failed;
                    ex = ThrowHelper.TargetConnectionTimeout(targetConnectionTimeout);
                }
                else
                {
                    status = aborted ? TargetStatus.Aborted : TargetStatus.Added;
                    ex = null;
                }

                results.Add(new TargetAddResult()
                {
                    Target = targets[i],
                    Exception = ex,
                    Status = status
                });
            }
            return results;
        }
        
        /// <summary>
        /// Wraps the results into a CompositeObject named MethodResult, with a method-name meta
        /// entry and two arrays of equal length in input order: Status as ints, and Errors as
        /// exceptions that are null for added or aborted hosts. Both AddMonitoringTargetEx paths
        /// use this method, so the meta name is always AddMonitoringTargetEx.
        /// </summary>
        private static CompositeObject CreateMethodResult(List<TargetAddResult> TargetAddResults)
        {
            var result = new CompositeObject("MethodResult");
            result.AddStringEntry("__Meta/MethodName", nameof(AddMonitoringTargetEx));

            Exception[] errors = new Exception[TargetAddResults.Count];
            int[] statuses = new int[TargetAddResults.Count];
            for (int i = 0; i < TargetAddResults.Count; i++)
            {
                statuses[i] = (int)TargetAddResults[i].Status;
                errors[i] = TargetAddResults[i].Exception;
            }
            result.AddArrayEntry("Status", statuses);
            result.AddArrayEntry("Errors", errors);

            return result;
        }

        /// <summary>
        /// The state is required; the session may be null; proxyFactory goes to the
        /// ContractProvider base.
        /// </summary>
        internal TargetDataProvider(WorkingState state, ClientSessionImpl session, IProxyFactory proxyFactory)
            : base(proxyFactory)
        {
            Assert.ArgumentNotNull(state, nameof(state));
            m_state = state;
            m_session = session;
        }

        internal WorkingState State
        {
            get
            {
                return m_state;
            }
        }

        /// <summary>
        /// The contract base gets this same object as its data provider.
        /// </summary>
        protected override IDataProvider Provider
        {
            get
            {
                return this;
            }
        }

        #region IDataProvider implementation

        /// <summary>
        /// Runs SaveInstanceInternal under the write lock and returns the same instance it was
        /// given.
        /// </summary>
        public ManagementClass SaveInstance(ManagementClass dataInstance)
        {
            ManagementClass resultInstance;
            using (this.m_state.ReadWriteLock.AcquireWriteLock(MIN_TIMEOUT_MS))
            {
                SaveInstanceInternal(dataInstance);
                resultInstance = dataInstance;
            }

            return resultInstance;
        }

        /// <summary>
        /// Instances cannot be created or deleted through this interface; targets are added and
        /// removed through the provider methods of this class.
        /// </summary>
        public ManagementClass CrateInstance(params object[] args)
        {
            throw new InvalidOperationException();
        }

        public void DeleteInstance(ManagementClass instance)
        {
            throw new InvalidOperationException();
        }

        /// <summary>
        /// This is an iterator, so the filter is parsed and the read lock taken only when
        /// enumeration starts. A parse error therefore surfaces on the first MoveNext, not at the
        /// call. The lock, acquired with a 60000 ms timeout, stays held until the caller finishes
        /// or disposes the enumerator.
        /// </summary>
        public IEnumerable<ManagementClass> Enumerate(string filterExprStr)
        {
            var expr = new ExpressionParser(filterExprStr);
            var excutor = new ExpressionExcecutor(expr.Parse());
            // One record is reused for every target; only its ManagedObject is swapped before each
            // evaluation.
            GenericRecord<TargetDataContract> record = new GenericRecord<TargetDataContract>();
            using (var read = State.ReadWriteLock.AcquireReadLock(60000))
            {
                foreach (var t in State.Targets)
                {
                    record.ManagedObject = t;
                    if (excutor.Evaluate(record))
                    {
                        yield return new ManagementData<TargetDataContract>(t);
                    }
                }
            }
        }

        /// <summary>
        /// The unfiltered form; it also holds the read lock for the whole enumeration.
        /// </summary>
        public IEnumerable<ManagementClass> Enumerate()
        {
            using (var read = State.ReadWriteLock.AcquireReadLock(60000))
            {
                foreach (var t in State.Targets)
                    yield return new ManagementData<TargetDataContract>(t);
            }
        }
        #endregion

        [ProviderMethod(MethodName = "GetViClientPluginKey", Static = true)]
        public string GetViClientPluginKey()
        {
            return ViClientPluginKey;
        }
        /// <summary>
        /// Registers the plugin on the stored target whose host matches vicServer, ignoring case,
        /// and whose platform is VirtualizationPlatform.vCenter. The lookup runs under the write
        /// lock; the registration call itself runs after the lock is released, using the target's
        /// stored connection settings.
        /// </summary>
        [ProviderMethod(MethodName = "RegisterViClientPlugin", Static = true)]
        public bool RegisterViClientPlugin([ProviderMethodParameter("vicServer")] string vicServer,
                                           [ProviderMethodParameter("configUrl")] string configUrl)
        {
            Assert.ArgumentNotNullEmptyOrWhiteSpace(vicServer, nameof(vicServer));
            Assert.ArgumentNotNullEmptyOrWhiteSpace(configUrl, nameof(configUrl));

            NTrace.post(Severity.DEBUG, TID,
                $"{nameof(TargetDataProvider.RegisterViClientPlugin)} enter, Args: [{string.Join(", ", new[] { vicServer, configUrl })}]");

            Target vcTarget = null;
            using (var write = State.ReadWriteLock.AcquireWriteLock(MIN_TIMEOUT_MS))
            {
                var targets = State.Targets;
                vcTarget = targets.FirstOrDefault(t => (String.Equals(t.ConnectionSettings.Host, vicServer, StringComparison.OrdinalIgnoreCase) && t.Platform == VirtualizationPlatform.vCenter));

                // With no match a not-found fault is thrown, so vcTarget is non-null after this
                // block.
                if (vcTarget == null)
                    ThrowHelper.ThrowClApiMonitoringTargetInstanceNotFound(vicServer);
            }

            // The version is passed as Major.Minor; for example, product version 7.2.1 gives 7.2.
            var version = Branding.Instance.ProductVersion;

            dynamic extensionMgr = ViDataAccessFactory.CreateInstance(PluginRegisterClassName);
            var connectionSettings = vcTarget.ConnectionSettings;

            bool result = extensionMgr.RegisterExtension(connectionSettings, configUrl,
                ViClientPluginKey,
                version.Major + "." + version.Minor);

            NTrace.post(Severity.DEBUG, TID, $"{nameof(TargetDataProvider.RegisterViClientPlugin)} leave.");
            return result;
        }

        /// <summary>
        /// Same lookup as RegisterViClientPlugin, then removes the registration under the shared
        /// key and returns the registrar's result.
        /// </summary>
        [ProviderMethod(MethodName = "UnregisterViClientPlugin", Static = true)]
        public bool UnregisterViClientPlugin([ProviderMethodParameter("vicServer")] string vicServer)
        {
            Assert.ArgumentNotNullEmptyOrWhiteSpace(vicServer, nameof(vicServer));

            NTrace.post(Severity.DEBUG, TID,
                $"{nameof(TargetDataProvider.UnregisterViClientPlugin)} enter, Args: [{vicServer}]");

            Target vcTarget = null;
            using (var write = State.ReadWriteLock.AcquireWriteLock(MIN_TIMEOUT_MS))
            {
                var targets = State.Targets;
                vcTarget = targets.FirstOrDefault(t => (String.Equals(t.ConnectionSettings.Host, vicServer, StringComparison.OrdinalIgnoreCase) && t.Platform == VirtualizationPlatform.vCenter));

                if (vcTarget == null)
                    ThrowHelper.ThrowClApiMonitoringTargetInstanceNotFound(vicServer);
            }

            dynamic extensionMgr = ViDataAccessFactory.CreateInstance(PluginRegisterClassName);

            bool result = extensionMgr.UnregisterExtension(vcTarget.ConnectionSettings, ViClientPluginKey);

            NTrace.post(Severity.DEBUG, TID, $"{nameof(TargetDataProvider.UnregisterViClientPlugin)} leave.");
            return result;
        }

        /// <summary>
        /// Same lookup as RegisterViClientPlugin; reports whether the registrar finds an extension
        /// with the shared key on that server.
        /// </summary>
        [ProviderMethod(MethodName = "IsViClientPluginExist", Static = true)]
        public bool IsViClientPluginExist([ProviderMethodParameter("vicServer")] string vicServer)
        {
            Assert.ArgumentNotNullEmptyOrWhiteSpace(vicServer, nameof(vicServer));

            NTrace.post(Severity.DEBUG, TID,
                $"{nameof(TargetDataProvider.IsViClientPluginExist)} enter, Args: [{vicServer}]");

            Target vcTarget = null;
            using (var write = State.ReadWriteLock.AcquireWriteLock(MIN_TIMEOUT_MS))
            {
                var targets = State.Targets;
                vcTarget = targets.FirstOrDefault(t => (String.Equals(t.ConnectionSettings.Host, vicServer, StringComparison.OrdinalIgnoreCase) && t.Platform == VirtualizationPlatform.vCenter));

                if (vcTarget == null)
                    ThrowHelper.ThrowClApiMonitoringTargetInstanceNotFound(vicServer);
            }

            dynamic extensionMgr = ViDataAccessFactory.CreateInstance(PluginRegisterClassName);

            bool result = extensionMgr.IsExtensionExist(vcTarget.ConnectionSettings, ViClientPluginKey);

            NTrace.post(Severity.DEBUG, TID, $"{nameof(TargetDataProvider.IsViClientPluginExist)} leave.");
            return result;
        }

        /// <summary>
        /// Picks a config script by the stored target's API version: major version 4 or higher uses
        /// the V40 template, and anything lower uses the V10 template. Only url and iconUrl go into
        /// the script; vCenterServer is used only to find the target.
        /// </summary>
        [ProviderMethod(MethodName = "GenerateViClientPluginConfig", Static = true)]
        public string GenerateViClientPluginConfig([ProviderMethodParameter("vCenterServer")] string vCenterServer,
                                                   [ProviderMethodParameter("url")] string url,
                                                   [ProviderMethodParameter("iconUrl")] string iconUrl)
        {
            Assert.ArgumentNotNullEmptyOrWhiteSpace(url, nameof(url));
            Assert.ArgumentNotNullEmptyOrWhiteSpace(iconUrl, nameof(iconUrl));

            NTrace.post(Severity.DEBUG, TID, $"{nameof(TargetDataProvider.GenerateViClientPluginConfig)} enter, Args: [{string.Join(", ", new[] { url, iconUrl })}]");

            NTrace.post(Severity.DEBUG, TID,
                $"{nameof(TargetDataProvider.GenerateViClientPluginConfig)} enter, Args:[path:{url}]");

            var productName = Branding.Instance.ProductName;

            Target vcTarget = null;
            using (var write = State.ReadWriteLock.AcquireWriteLock(MIN_TIMEOUT_MS))
            {
                var targets = State.Targets;
                vcTarget = targets.FirstOrDefault(t => (String.Equals(t.ConnectionSettings.Host, vCenterServer, StringComparison.OrdinalIgnoreCase) && t.Platform == VirtualizationPlatform.vCenter));

                if (vcTarget == null)
                    ThrowHelper.ThrowClApiMonitoringTargetInstanceNotFound(vCenterServer);
            }

            // Turns the target's stored API version string into a Version so that its major number
            // can be compared.
            Version vcVersion = VimClientUtils.VimApiVer2Version(vcTarget.Version);
            string script = null;
            if (vcVersion.Major >= 4)
            {
                script = VicPluginConfigTemplate.GetScriptConfigyrationV40(url, iconUrl);
            }
            else
            {
                script = VicPluginConfigTemplate.GetScriptConfigyrationV10(url, iconUrl);
            }

            NTrace.post(Severity.DEBUG, TID, $"{nameof(TargetDataProvider.GenerateViClientPluginConfig)} leave.");
            return script;
        }

        /// <summary>
        /// Replaces each host name in targetList, in place, and returns the same array. A matching
        /// stored target gives its version, or an empty string when the version is null; no match
        /// gives null. Matching ignores case and any platform is accepted. For example, ["esx1",
        /// "missing"] becomes [version of esx1, null].
        /// </summary>
        [ProviderMethod(MethodName = "GetVersionInfo", Static = true)]
        public string[] GetVersionInfo([ProviderMethodParameter("targetList")] string[] targetList)
        {
            if (targetList == null)
            {
                throw new ArgumentNullException(nameof(targetList));
            }

            NTrace.post(Severity.DEBUG, TID, $"{nameof(TargetDataProvider.GetVersionInfo)} enter, Args: [{string.Join(", ", targetList)}]");

            using (var write = State.ReadWriteLock.AcquireWriteLock(MIN_TIMEOUT_MS))
            {
                for (int i = 0; i < targetList.Length; i++)
                {
                    string targetHostName = targetList[i];
                    var target = State.Targets.FirstOrDefault(t => String.Equals(t.ConnectionSettings.Host, targetHostName, StringComparison.OrdinalIgnoreCase));
                    if (target != null)
                    {
                        targetList[i] = target.Version ?? string.Empty;
                    }
                    else
                    {
                        targetList[i] = null;
                        NTrace.post(Severity.DEBUG, TID, "Target not found. " + targetHostName);
                    }
                }
            }

            NTrace.post(Severity.DEBUG, TID, $"{nameof(TargetDataProvider.GetVersionInfo)} leave.");
            return targetList;
        }

        /// <summary>
        /// Connects to a host and returns its topology elements except containers; nothing is
        /// stored. A null password means the credentials of the stored target whose host equals
        /// hostName are reused. That match is exact and case-sensitive, and an unknown host raises
        /// not found.
        /// </summary>
        [ProviderMethod(MethodName = "DiscoverTarget", Static = true)]
        public ManagementData<TopologyElementDataContract>[] DiscoverTarget([ProviderMethodParameter("host")] string hostName,
                                                                            [ProviderMethodParameter("port")] int port,
                                                                            [ProviderMethodParameter("user")] string userName,
                                                                            [ProviderMethodParameter("pswd")] string password,
                                                                            [ProviderMethodParameter("proxyHost")] string proxyHost = null,
                                                                            [ProviderMethodParameter("proxyPort")] int proxyPort = 0,
                                                                            [ProviderMethodParameter("proxyUser")] string proxyUser = null,
                                                                            [ProviderMethodParameter("proxyPswd")] string proxyPswd = null)
        {
            NTrace.post(Severity.DEBUG, TID, $"{nameof(DiscoverTarget)} enter, Args: [{string.Join(", ", new[] { hostName, port.ToString(), userName })}]");
            NTrace.post(Severity.DEBUG, TID, $"ProxyArgs: [{string.Join(", ", new[] { (string)proxyHost, proxyPort.ToString(), proxyUser })}]");

            Target managementTarget = null;
            if (password == null)
            {
                using (var write = State.ReadWriteLock.AcquireWriteLock(MIN_TIMEOUT_MS))
                {
                    var targets = State.Targets;
                    managementTarget =
                        targets.FirstOrDefault(t =>
                            t.ConnectionSettings.Host.Equals(hostName));
                    if (managementTarget == null)
                    {
                        ThrowHelper.ThrowClApiMonitoringTargetInstanceNotFound(hostName);
                    }
                    password = managementTarget.ConnectionSettings.Credential.GetPasswordStringCopy();
                }
            }

            WebProxyInfo proxyInfo = null;
            if(proxyHost!=null)
            {
                // The stored proxy password is used only when the caller gave none and a stored
                // target was found, which happens only on the null-password path.
                if (proxyPswd == null && managementTarget != null && managementTarget.ConnectionSettings.WebProxyInfo != null)
                {
                    proxyPswd = managementTarget.ConnectionSettings.WebProxyInfo.Credential.GetPasswordStringCopy();
                }
                proxyInfo = new WebProxyInfo(proxyHost, proxyPort, Credential.Create(proxyUser, proxyPswd));
            }

            // managementTarget is replaced by a freshly connected target; the stored one served
            // only as a source of passwords.
            managementTarget = proxyInfo == null ? ConnectTarget(hostName, port, userName, password)
                : ConnectTarget(hostName, port, userName, password, proxyInfo);

            var ret = managementTarget.Topology.GetTopologyElements(TopologyFilter.Builtin.EnumerateAllExceptContainer)
                .Select(el => new ManagementData<TopologyElementDataContract>(el)).ToArray();
            NTrace.post(Severity.DETAIL, TID, $"{nameof(DiscoverTarget)} leave.");
            return ret;
        }

        /// <summary>
        /// Connects first, outside the lock, so connection errors propagate before the state is
        /// touched. The target is then stored in the default monitoring group; its cluster and
        /// datastore-container elements get that group too.
        /// </summary>
        [ProviderMethod(MethodName = "AddTarget", Static = true)]
        public void AddTarget([ProviderMethodParameter("host")] string hostName,
                              [ProviderMethodParameter("port")] int port,
                              [ProviderMethodParameter("user")] string userName,
                              [ProviderMethodParameter("pswd")] string password,
                              [ProviderMethodParameter("proxyHost")] string proxyHost = null,
                              [ProviderMethodParameter("proxyPort")] int proxyPort = 0,
                              [ProviderMethodParameter("proxyUser")] string proxyUser = null,
                              [ProviderMethodParameter("proxyPswd")] string proxyPswd = null)
        {
            NTrace.post(Severity.DEBUG, TID, $"{nameof(AddTarget)} enter, Args: [{string.Join(", ", new[] { hostName, port.ToString(), userName })}]");
            NTrace.post(Severity.DEBUG, TID, $"ProxyArgs: [{string.Join(", ", new[] { (string)proxyHost, proxyPort.ToString(), proxyUser })}]");
            var target = proxyHost == null
                ? ConnectTarget(hostName, port, userName, password)
                : ConnectTarget(hostName, port, userName, password, new WebProxyInfo(proxyHost, proxyPort, Credential.Create(proxyUser, proxyPswd)));
            var state = this.m_state;
            using (var write = state.ReadWriteLock.AcquireWriteLock(MIN_TIMEOUT_MS))
            {
                var monGrp = state.MonitoringGroups.DefaultMonitoringGroup;
                target.MonitoringGroup = monGrp;
                foreach (var topoEl in target.Topology.GetAllTopologyElements().Where(el => el.GetDataType() == DataType.Cluster || el.GetDataType() == DataType.DatastoreContainer))
                {
                    topoEl.MonitoringGroup = monGrp;
                }
                state.Targets.Add(target);
                state.TargetManager.Register(target);
                // If the save throws, the target is unregistered and the exception is rethrown.
                try
                {
                    state.Save();
                }
                catch
                {
                    state.TargetManager.Unregister(target);
                    throw;
                }
            }
            NTrace.post(Severity.DEBUG, TID, $"{nameof(AddTarget)} leave.");
        }

        /// <summary>
        /// Works like AddTarget, but validates its arguments and accepts a group name: null means
        /// the default group, and an unknown name raises not found after the connection has already
        /// been made. No balancing is done here.
        /// </summary>
        [ProviderMethod(MethodName = "AddMonitoringTarget", Static = true)]
        public void AddMonitoringTarget([ProviderMethodParameter("host")] string hostName,
                                [ProviderMethodParameter("port")] int port,
                                [ProviderMethodParameter("user")] string userName,
                                [ProviderMethodParameter("pswd")] string password,
                                [ProviderMethodParameter("monGroup")] string monGroup = null,
                                [ProviderMethodParameter("proxyHost")] string proxyHost = null,
                                [ProviderMethodParameter("proxyPort")] int proxyPort = 0,
                                [ProviderMethodParameter("proxyUser")] string proxyUser = null,
                                [ProviderMethodParameter("proxyPswd")] string proxyPswd = null)
        {
            Assert.ArgumentNotNullEmptyOrWhiteSpace(hostName, nameof(hostName));
            Assert.ArgumentInRange(port, 0, 32767, nameof(port));
            Assert.ArgumentNotNullEmptyOrWhiteSpace(userName, nameof(userName));

            if (monGroup != null && String.IsNullOrWhiteSpace(monGroup))
                throw new ArgumentException(nameof(monGroup));

            NTrace.post(Severity.DEBUG, TID, $"{nameof(AddMonitoringTarget)} enter, Args: [{string.Join(", ", new[] { hostName, port.ToString(), userName, monGroup ?? string.Empty })}]");
            NTrace.post(Severity.DEBUG, TID, $"ProxyArgs: [{string.Join(", ", new[] { (string)proxyHost, proxyPort.ToString(), proxyUser })}]");

            var target = proxyHost == null
             ? ConnectTarget(hostName, port, userName, password)
             : ConnectTarget(hostName, port, userName, password, new WebProxyInfo(proxyHost, proxyPort, Credential.Create(proxyUser, proxyPswd)));

            var state = this.m_state;
            using (state.ReadWriteLock.AcquireWriteLock(MIN_TIMEOUT_MS))
            {
                MonitoringGroup monGrp = null;
                if (monGroup != null)
                    monGrp = state.MonitoringGroups.FirstOrDefault(mg => mg.Name.Equals(monGroup, StringComparison.OrdinalIgnoreCase));
                else
                    monGrp = state.MonitoringGroups.DefaultMonitoringGroup;

                if (monGrp == null)
                    ThrowHelper.ThrowClApiMonGroupInstanceNotFound(monGroup);

                target.MonitoringGroup = monGrp;
                foreach (var topoEl in target.Topology.GetAllTopologyElements().Where(el => el.GetDataType() == DataType.Cluster || el.GetDataType() == DataType.DatastoreContainer))
                {
                    topoEl.MonitoringGroup = monGrp;
                }
                state.Targets.Add(target);
                state.TargetManager.Register(target);
                try
                {
                    state.Save();
                }
                catch
                {
                    state.TargetManager.Unregister(target);
                    throw;
                }
            }
            NTrace.post(Severity.DEBUG, TID, $"{nameof(AddMonitoringTarget)} leave.");
        }

        /// <summary>
        /// Changes the connection settings of a stored target. The lookup ignores case using the
        /// current culture, unlike the ordinal comparisons elsewhere. Omitted values keep the
        /// stored ones: a negative port, a null password, or a null proxy password when a proxy
        /// host is given. A null proxyHost leaves the new settings without a proxy.
        /// </summary>
        [ProviderMethod(MethodName = "SetTargetSettings", Static = true)]
        public void SetTargetSettings([ProviderMethodParameter("host")] string hostName,
                                   [ProviderMethodParameter("port")] int port,
                                   [ProviderMethodParameter("user")] string userName,
                                   [ProviderMethodParameter("pswd")] string password,
                                   [ProviderMethodParameter("proxyHost")]string proxyHost = null,
                                   [ProviderMethodParameter("proxyPort")]int proxyPort = 0,
                                   [ProviderMethodParameter("proxyUser")]string proxyUser = null,
                                   [ProviderMethodParameter("proxyPswd")]string proxyPswd = null)
        {
            Assert.ArgumentNotNullEmptyOrWhiteSpace(hostName, nameof(hostName));
            Assert.ArgumentNotNull(userName, nameof(userName));

            NTrace.post(Severity.DEBUG, TID, $"{nameof(SetTargetSettings)} enter, Args: [{string.Join(", ", new[] { hostName, port.ToString(), userName })}]");
            NTrace.post(Severity.DEBUG, TID, $"ProxyArgs: [{string.Join(", ", new[] { (string)proxyHost, proxyPort.ToString(), proxyUser })}]");

            var state = m_state;
            // This uses a fixed 30000 ms lock timeout instead of MIN_TIMEOUT_MS.
            using (state.ReadWriteLock.AcquireWriteLock(30000))
            {
                Target target = null;
                target = state.Targets.FirstOrDefault(t => t.ConnectionSettings.Host.Equals(hostName, StringComparison.CurrentCultureIgnoreCase));
                if (target == null)
                {
                    ThrowHelper.ThrowClApiMonitoringTargetInstanceNotFound(hostName);
                }

                WebProxyInfo proxyInfo = null;
                if (proxyHost != null)
                {
                    if (proxyPswd == null && target.ConnectionSettings.WebProxyInfo!=null)
                    {
                        proxyPswd = target.ConnectionSettings.WebProxyInfo.Credential.GetPasswordStringCopy();
                    }
                    proxyInfo = new WebProxyInfo(proxyHost, proxyPort, Credential.Create(proxyUser, proxyPswd));
                }

                // For example, port -1 keeps the stored port, while port 0 is used as given.
                if (port < 0)
                {
                    NTrace.post(Severity.DETAIL, TID, "Port not specified, use current.");
                    port = target.ConnectionSettings.Port;
                }

                if (password == null)
                {
                    password = target.ConnectionSettings.Credential.GetPasswordStringCopy();
                }

                var conSet = new ConnectionSettings(hostName, port, proxyInfo, Credential.Create(userName, password));

                // If TryConnectionSettings throws, the availability change and the save below are
                // skipped and the lock is released by the using block.
                target.TryConnectionSettings(conSet);
                ((ITargetManagerAppView)state).SetTargetAvailable(target);
                state.Save();
            }
            NTrace.post(Severity.DEBUG, TID, $"{nameof(SetTargetSettings)} leave.");
        }

        /// <summary>
        /// Exposed as SetProxySettings. It replaces only the proxy of a stored target and keeps
        /// host, port, user and password. The host must match exactly, case included, and a null
        /// proxyHost removes the proxy.
        /// </summary>
        [ProviderMethod(MethodName = "SetProxySettings", Static = true)]
        public void SetTargetSettings(
                                    [ProviderMethodParameter("host")] string host,
                                    [ProviderMethodParameter("proxyHost")] string proxyHost,
                                    [ProviderMethodParameter("proxyPort")] int proxyPort,
                                    [ProviderMethodParameter("proxyUser")] string proxyUser,
                                    [ProviderMethodParameter("proxyPswd")] string proxyPswd)
        {
            Assert.ArgumentNotNullEmptyOrWhiteSpace(host, nameof(host));

            NTrace.post(Severity.DEBUG, TID, $"SetProxySettings enter, Args: [{string.Join(", ", new[] { host, (string)proxyHost, proxyPort.ToString(), proxyUser })}]");

            var state = m_state;

            // Read before the lock; used for the data refresh that follows the settings change.
            int tmout = SettingsUtil.GetTargetConnectionTimeoutMs(state);
            using (var axis = state.ReadWriteLock.AcquireWriteLock(30000))
            {
                Target target = null;

                target = state.Targets.FirstOrDefault(t =>
                    t.ConnectionSettings.Host.Equals(host));

                if (target == null)
                {
                    ThrowHelper.ThrowClApiMonitoringTargetInstanceNotFound(host);
                }

                if (proxyHost != null && proxyPswd == null && target.ConnectionSettings.WebProxyInfo != null)
                {
                    proxyPswd = target.ConnectionSettings.WebProxyInfo.Credential.GetPasswordStringCopy();
                }

                WebProxyInfo proxyInfo = proxyHost != null
                    ? new WebProxyInfo(proxyHost, proxyPort, Credential.Create(proxyUser, proxyPswd))
                    : null;
                var conSet = new ConnectionSettings(target.ConnectionSettings.Host,
                    target.ConnectionSettings.Port,
                    proxyInfo, Credential.Create(target.ConnectionSettings.Credential.Username,
                        target.ConnectionSettings.Credential.GetPasswordStringCopy()));

                target.SetConnectionSettings(conSet);
                // The refresh runs while the write lock is held, so other access to the state
                // waits for it.
                target.RefreshData(tmout);
                ((ITargetManagerAppView)state).SetTargetAvailable(target);
                state.Save();
            }
            NTrace.post(Severity.DEBUG, TID, "SetProxySettings leave.");
        }

        [ProviderMethod(MethodName = "TestSshConnection", Static = true)]
        public string TestSshConnection(
            [ProviderMethodParameter("hostName")] string hostName,
            [ProviderMethodParameter("port")] int port,
            [ProviderMethodParameter("user")] string userName,
            [ProviderMethodParameter("pswd")] string password)
        {
            NTrace.post(Severity.DEBUG, TID,
                $"{nameof(TestSshConnection)} enter, Args: [{string.Join(", ", new[] { hostName, port.ToString(), userName })}]");

            string retVal = string.Empty;
            NTrace.post(Severity.DEBUG, TID, $"{nameof(TestSshConnection)} leave.");

            return retVal;
        }



        /// <summary>
        /// Builds a new target on VirtualizationPlatform.vCenter, loads its data with the
        /// configured connection timeout, and then assigns a freshly built ConnectionSettings with
        /// the same values. A null password becomes empty. A failure in RefreshData propagates, so
        /// none of the callers stores the target.
        /// </summary>
        private Target ConnectTarget(string hostName, int port, string userName, string password, WebProxyInfo proxyInfo = null)
        {
            Assert.ArgumentNotNullEmptyOrWhiteSpace(hostName, nameof(hostName));
            if (userName == null) throw new ArgumentNullException(nameof(userName));

            int timeout = SettingsUtil.GetTargetConnectionTimeoutMs(State);
            var target = new Target(VirtualizationPlatform.vCenter, new ConnectionSettings(hostName, port, proxyInfo, Credential.Create(userName, password ?? string.Empty)));

            target.RefreshData(timeout);
            target.SetConnectionSettings(new ConnectionSettings(hostName, port, proxyInfo, Credential.Create(userName, password ?? string.Empty)));

            return target;
        }

        /// <summary>
        /// Exposed to clients although private. Unregisters, removes and saves the one stored
        /// target whose host matches, ignoring case; an unknown host raises not found.
        /// </summary>
        [ProviderMethod(MethodName = "RemoveTarget", Static = true)]
        private void RemoveTarget([ProviderMethodParameter("hostName")] string hostName)
        {
            Assert.ArgumentNotNullOrEmpty(hostName, nameof(hostName));

            NTrace.post(Severity.DEBUG, TID, $"{nameof(RemoveTarget)} enter, Args: [{hostName}]");
            using (var lockGuard = State.ReadWriteLock.AcquireWriteLock(MIN_TIMEOUT_MS))
            {
                Target target = null;
                target = State.Targets.FirstOrDefault(t => t.ConnectionSettings.Host.Equals(hostName, StringComparison.OrdinalIgnoreCase));

                if (target != null)
                {
                    State.TargetManager.Unregister(target);
                    State.Targets.Remove(target);
                    State.Save();
                }
                else
                {
                    ThrowHelper.ThrowClApiMonitoringTargetInstanceNotFound(hostName);
                }
            }
            NTrace.post(Severity.DEBUG, TID, $"{nameof(RemoveTarget)} leave.");
        }

        /// <summary>
        /// Rebalances the host-type elements of one stored target and saves. The not-found case is
        /// thrown directly as ClApiException&lt;InstanceNotFound&gt;.
        /// </summary>
        [ProviderMethod(MethodName = "BalanceMonitoringTarget", Static = true)]
        public void BalanceMonitoringTarget([ProviderMethodParameter("hostName")] string hostName)
        {
            Assert.ArgumentNotNullEmptyOrWhiteSpace(hostName, nameof(hostName));

            NTrace.post(Severity.DEBUG, TID, $"{nameof(BalanceMonitoringTarget)} enter, Args: hostName[" + hostName + "]");
            using (var lockGuard = State.ReadWriteLock.AcquireWriteLock(MIN_TIMEOUT_MS))
            {
                Target target = null;

                target = State.Targets.FirstOrDefault(t => t.ConnectionSettings.Host.Equals(hostName, StringComparison.OrdinalIgnoreCase));

                if (target == null)
                {
                    throw new ClApiException<InstanceNotFound>(new InstanceNotFound(hostName), "Target not found.");
                }

                State.Balance(target.Topology.GetAllTopologyElements().Where(topoEl => topoEl.GetDataType() == DataType.Host));
                State.Save();
            }
            NTrace.post(Severity.DEBUG, TID, $"{nameof(BalanceMonitoringTarget)} leave.");
        }

        /// <summary>
        /// Exposed as SetMonitoringTargetDescription; stores the description in the target's Notes,
        /// with null stored as an empty string, and saves.
        /// </summary>
        [ProviderMethod(MethodName = "SetMonitoringTargetDescription", Static = true)]
        public void SetMonitoringTargetProperties(
                                        [ProviderMethodParameter("host")] string hostName,
                                        [ProviderMethodParameter("description")] string description)
        {
            Assert.ArgumentNotNullEmptyOrWhiteSpace(hostName, nameof(hostName));

            NTrace.post(Severity.DEBUG, TID, $"SetMonitoringTargetDescription enter, Args: [{string.Join(", ", new[] { hostName, description ?? string.Empty }) }]");
            using (var lockGuard = State.ReadWriteLock.AcquireWriteLock(MIN_TIMEOUT_MS))
            {
                Target target = null;

                target = State.Targets.FirstOrDefault(t => t.ConnectionSettings.Host.Equals(hostName, StringComparison.OrdinalIgnoreCase));

                if (target == null)
                {
                    throw new ClApiException<InstanceNotFound>(new InstanceNotFound(hostName), "Target not found.");
                }

                target.Notes = description ?? string.Empty;

                State.Save();
            }
            NTrace.post(Severity.DEBUG, TID, "SetMonitoringTargetDescription leave.");
        }

        /// <summary>
        /// Updates the group and the auto-balance flag of a stored target, and saves only if a
        /// value changed. A null monitoringGroup leaves the group alone. An enabled value above 0
        /// turns AutoBalance on, 0 turns it off, and a negative value leaves it as it is; for
        /// example, -3 with the current group changes nothing and skips the save.
        /// </summary>
        [ProviderMethod(MethodName = "SetNewJobPlaceholder", Static = true)]
        public void SetNewJobPlaceholder([ProviderMethodParameter("hostName")] string hostName,
                                        [ProviderMethodParameter("monitoringGroup")] string monitoringGroup,
                                        [ProviderMethodParameter("enabled")] int enabled)
        {
            Assert.ArgumentNotNullEmptyOrWhiteSpace(hostName, nameof(hostName));
            if (monitoringGroup != null)
            {
                // A group name, when given, must also contain non-space text.
                Assert.ArgumentNotNullEmptyOrWhiteSpace(monitoringGroup, nameof(monitoringGroup));
            }

            NTrace.post(Severity.DEBUG, TID, $@"{nameof(SetNewJobPlaceholder)} enter, Args: [{
                string.Join(", ", new[] {hostName, monitoringGroup, enabled.ToString()})
            }]");
            using (var lg = State.ReadWriteLock.AcquireWriteLock(MIN_TIMEOUT_MS))
            {
                Target target =
                    State.Targets.FirstOrDefault(
                        targ => targ.ConnectionSettings.Host.Equals(hostName, StringComparison.OrdinalIgnoreCase));
                if (target == null)
                {
                    ThrowHelper.ThrowClApiMonitoringTargetInstanceNotFound(hostName);
                }

                MonitoringGroup monGroup = null;
                if (monitoringGroup != null)
                {
                    monGroup =
                        State.MonitoringGroups.FirstOrDefault(
                            mg => mg.Name.Equals(monitoringGroup, StringComparison.OrdinalIgnoreCase));
                    if (monGroup == null)
                    {
                        ThrowHelper.ThrowClApiMonGroupInstanceNotFound(monitoringGroup);
                    }
                }

                bool needSave = false;
                // Reference comparison; the lookup returns the stored group instance, so naming
                // the current group changes nothing.
                if (monGroup != null && target.MonitoringGroup != monGroup)
                {
                    target.MonitoringGroup = monGroup;
                    needSave = true;
                }

                if (enabled > 0 && !target.AutoBalance)
                {
                    target.AutoBalance = true;
                    needSave = true;
                }
                else if(enabled == 0 && target.AutoBalance)
                {
                    target.AutoBalance = false;
                    needSave = true;
                }

                if (needSave)
                    State.Save();
            }
            NTrace.post(Severity.DEBUG, TID, $"{nameof(SetNewJobPlaceholder)} leave.");
        }

        /// <summary>
        /// Creates one test-connection job per name, in the same order; a name that matches no
        /// stored target (ignoring case) gives a null entry. Jobs are created under the read lock
        /// and started only after the lock is released.
        /// </summary>
        [ProviderMethod(MethodName = "CreateTestConnectionJob", Static = true)]
        public IClApiJob[] CreateTestConnectionJob([ProviderMethodParameter("targets")] string[] targets)
        {
            Assert.ArgumentNotNullOrEmpty(targets, nameof(targets));

            var ptask = m_session.JobService;
            NTrace.post(Severity.DEBUG, TID, $"{nameof(CreateTestConnectionJob)} enter, Args: targets[{targets.Length}]");
            NTrace.post(Severity.DETAIL, TID, delegate
            {
                return "Arguments:[" + string.Join(", ", targets) + "]";
            });

            var state = State;
            var jobs = new IClApiJob[targets.Length];
            try
            {
                using (var read = state.ReadWriteLock.AcquireReadLock(MIN_TIMEOUT_MS))
                {
                    for (var i = 0; i < targets.Length; ++i)
                    {
                        var targ = state.Targets.FirstOrDefault(t =>
                            targets[i].Equals(t.ConnectionSettings.Host, StringComparison.OrdinalIgnoreCase));

                        if (targ == null)
                        {
                            // The null placeholder keeps jobs[i] aligned with targets[i].
                            jobs[i] = null;
                            continue;                            
                        }
                        
                        var job = ptask.CreateJob<TargetTestConnectionJob>(m_session);
                        job.SetArguments(targ);
                        jobs[i] = job;
                    }
                }
            }
            catch (InvalidOperationException ex)
            {
                // Every job created before the exception is closed, so none is left behind
                // unstarted.
                for (var i = 0; i < jobs.Length; i++)
                {
                    if (jobs[i] != null)
                    {
                        jobs[i].Close();
                    }
                }

                // An exception raised inside UniqueNumberGenerator.MagicNumber is reported as the
                // too-many-targets method fault instead; any other InvalidOperationException is
                // rethrown unchanged.
                if (ex.TargetSite.DeclaringType == typeof(UniqueNumberGenerator.MagicNumber))
                {
                    ThrowHelper.ThrowClApiMethodFault(nameof(CreateTestConnectionJob), Resources.TestConnectionJobTooManyTargets, 1000);
                }
                throw;
            }

            for (var i = 0; i < jobs.Length; i++)
            {
                if (jobs[i] != null)
                {
                    // The job returned by ActivateAndRun replaces the created one in the array
                    // handed back.
                    jobs[i] = ptask.ActivateAndRun((TargetTestConnectionJob)jobs[i]);
                }
            }
            NTrace.post(Severity.DEBUG, TID, $"{nameof(CreateTestConnectionJob)} leave.");
            return jobs;
        }

        /// <summary>
        /// Reads the certificate at hostName:port through CertificateValidator and returns it as a
        /// TargetCertificate data contract; nothing is stored.
        /// </summary>
        [ProviderMethod(MethodName = "ValidateSslCertificate", Static = true)]
        public ManagementData<TargetCertificateContract> ValidateSslCertificate(
            [ProviderMethodParameter("hostName")] string hostName, [ProviderMethodParameter("port")] int port)
        {
            NTrace.post(Severity.DEBUG, TID, $"{nameof(ValidateSslCertificate)} enter, Args: hostName[{hostName}], port[{port}]");
            var certValidator = new CertificateValidator(hostName, port, string.Empty);
            var certInfo = certValidator.Validate();

            NTrace.post(Severity.DEBUG, TID, $"{nameof(ValidateSslCertificate)} leave.");

            return new ManagementData<TargetCertificateContract>(new TargetCertificate(certInfo));
        }

        /// <summary>
        /// A copy of a certificate contract whose properties are redeclared with new and a binding
        /// attribute, so the data contract layer reads these bound properties. The constructor
        /// copies all ten values from the validator's result.
        /// </summary>
        [DataContractProvider(typeof(TargetCertificateContract))]
        private class TargetCertificate : TargetCertificateContract
        {
            static public readonly string id = "RALVOVEL TargetCertificate";


            public TargetCertificate(TargetCertificateContract cert)
            {
                SerialNumber = cert.SerialNumber;
                Version = cert.Version;
                Subject = cert.Subject;
                Issuer = cert.Issuer;
                NotBefore = cert.NotBefore;
                NotAfter = cert.NotAfter;
                Thumbprint = cert.Thumbprint;
                Algorithm = cert.Algorithm;
                IsTrusted = cert.IsTrusted;
                IsRevoked = cert.IsRevoked;
            }

            [DataContractPropertyBinding("SerialNumber")]
            public new string SerialNumber { get; set; }

            [DataContractPropertyBinding("Version")]
            public new string Version { get; set; }

            [DataContractPropertyBinding("Subject")]
            public new string Subject { get; set; }

            [DataContractPropertyBinding("Issuer")]
            public new string Issuer { get; set; }

            [DataContractPropertyBinding("NotBefore")]
            public new string NotBefore { get; set; }

            [DataContractPropertyBinding("NotAfter")]
            public new string NotAfter { get; set; }

            [DataContractPropertyBinding("Thumbprint")]
            public new string Thumbprint { get; set; }

            [DataContractPropertyBinding("Algorithm")]
            public new string Algorithm { get; set; }

            [DataContractPropertyBinding("IsTrusted")]
            public new bool IsTrusted { get; set; }

            [DataContractPropertyBinding("IsRevoked")]
            public new bool IsRevoked { get; set; }
        }

        [ProviderMethod(MethodName = "AddTrustedCertificate", Static = true)]
        public void AddTrustedCertificate([ProviderMethodParameter("hostName")] string hostName,
                                [ProviderMethodParameter("port")] int port,
                                [ProviderMethodParameter("thumbprint")] string thumbprint)
        {
            NTrace.post(Severity.DEBUG, TID, $"{nameof(AddTrustedCertificate)} enter, Args: hostName[{hostName}], port[{port}], thumbprint[{thumbprint}]");

            NTrace.post(Severity.DEBUG, TID, $"{nameof(AddTrustedCertificate)} leave.");
        }

        /// <summary>
        /// Exposed to clients although private. Removes several stored targets under one write lock
        /// and saves once. The first unknown id raises not found at that point, so the Save at the
        /// end is not reached.
        /// </summary>
        [ProviderMethod(MethodName = "RemoveMonitoringTarget", Static = true)]
        private void RemoveMonitoringTarget([ProviderMethodParameter("monitoringTargetId")] string[] monitoringTargetId)
        {
            // A null array is rejected; an empty one just saves the unchanged state.
            if (monitoringTargetId == null)
                throw new ArgumentException(nameof(monitoringTargetId));

            NTrace.post(Severity.DEBUG, TID, $"{nameof(RemoveMonitoringTarget)} enter, Args: [{string.Join(";", monitoringTargetId)}]");
            using (var lockGuard = this.m_state.ReadWriteLock.AcquireWriteLock(MIN_TIMEOUT_MS))
            {
                // Hosts are keyed ignoring case; if two stored targets share a host in that sense,
                // Dictionary.Add throws an ArgumentException.
                var dict = new Dictionary<string, Target>(StringComparer.OrdinalIgnoreCase);
                foreach (var target in State.Targets)
                {
                    dict.Add(target.ConnectionSettings.Host, target);
                }

                for (var i = 0; i < monitoringTargetId.Length; i++)
                {
                    Target target = null;
                    if (dict.TryGetValue(monitoringTargetId[i], out target) && target != null)
                    {
                        State.TargetManager.Unregister(target);
                        State.Targets.Remove(target);
                    }
                    else
                    {
                        ThrowHelper.ThrowClApiMonitoringTargetInstanceNotFound(monitoringTargetId[i]);
                    }

                }
                State.Save();
            }
            NTrace.post(Severity.DETAIL, TID, $"{nameof(RemoveMonitoringTarget)} leave.");
        }
    }
}

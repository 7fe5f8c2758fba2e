/*
 * Holds one monitored server's connection settings and its topology tree, and links each back to
 * the target when it is assigned. Connector calls (CheckConnection, GetTopologyAsync) make a
 * connector per call and dispose it when the task ends, while RefreshData blocks on a data-access
 * fill with a timeout and then merges the result into the current tree. Bind must come before
 * LicMap, MapLicense and counter publishing: it queues PublishPerfCounterData on the working
 * state, and UnBind frees licence entries and destroys the counter instance named after the host.
 * Equality and hashing use only the connection host, compared case-insensitively, so
 * ConnectionSettings must be set before a target is compared or hashed. The private data-contract
 * members expose these fields to clients under their binding names.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using Cyleno.EMS.ClientAPI;
using Cyleno.EMS.Common.Logging;
using Cyleno.EMS.Common.Utils;
using Cyleno.EMS.Core.Data.Repository;
using Cyleno.EMS.Core.Helpers;
using Cyleno.EMS.Core.Licensing;
using Cyleno.EMS.Core.SelfManagement;

namespace Cyleno.EMS.Core.Data.Model
{
    /// <summary>
    /// A vCenter or ESX server whose topology is monitored; targets are equal when their hosts
    /// are equal (case-insensitive).
    /// </summary>
    [DataContractProvider(typeof(TargetDataContract))]
    public sealed class Target : EntityBase, IEquatable<Target>
    {
        private static readonly string TID = "TRG";

        private ConnectionSettings m_connectionSettings;
        private Topology m_topology;
        private Collector m_collector;
        /// <summary>
        /// Read only while m_collector is null; setting a collector does not update this stored id.
        /// </summary>
        private int? m_collectorDbId;

        /// <summary>
        /// For the repository, which sets the fields one by one.
        /// </summary>
        public Target()
        {
            Notes = string.Empty;
            Version = string.Empty;
            // Assigned through the property so the new topology's Target points back here.
            Topology = new Topology();
        }

        /// <summary>
        /// No null check on connectionSettings; the property setter skips the back link for null.
        /// </summary>
        public Target(VirtualizationPlatform platform, ConnectionSettings connectionSettings)
            : this()
        {
            Platform = platform;
            ConnectionSettings = connectionSettings;
        }

        /// <summary>
        /// A target not yet connected; the connection tells whether it is a vCenter or an ESX.
        /// </summary>
        public Target(string host, int port, string user, string password, WebProxyInfo proxy)
            : this(VirtualizationPlatform.vCenter, new ConnectionSettings(host, port, proxy, Credential.Create(user, password)))
        {
        }

        public VirtualizationPlatform Platform { get; set; }

        public bool AutoBalance { get; set; }

        public bool Available { get; set; }

        public string Notes { get; set; }

        /// <summary>
        /// API version the server reported, e.g. "6.7".
        /// </summary>
        public string Version { get; set; }

        public MonitoringGroup MonitoringGroup { get; set; }

        public Collector Collector
        {
            get { return m_collector; }
            set { m_collector = value; }
        }

        /// <summary>
        /// The collector's id, or the stored one while no collector is set.
        /// </summary>
        public int? CollectorDbId
        {
            // For example, a collector with DbId 5 gives 5 even when 3 was restored into
            // m_collectorDbId.
            get { return m_collector == null ? m_collectorDbId : (int?)m_collector.DbId; }
            set { m_collectorDbId = value; }
        }

        public ConnectionSettings ConnectionSettings
        {
            get { return m_connectionSettings; }
            set
            {
                m_connectionSettings = value;
                // A null value is stored without a back link.
                if (value != null)
                    value.Target = this;
            }
        }

        public Topology Topology
        {
            get { return m_topology; }
            set
            {
                m_topology = value;
                // Linking back lets the container take the host as its name and lets elements
                // reach this target and its working state.
                value.Target = this;
            }
        }

        public DatastoreContainer DatastoreContainer
        {
            // Only direct children of the container are searched; the result is null when there is
            // no datastore container.
            get { return Topology.Container.Children.OfType<DatastoreContainer>().FirstOrDefault(); }
        }

        /// <summary>
        /// True while any cluster or host of the target is monitored.
        /// </summary>
        public bool Enabled
        {
            get
            {
                return Topology.GetTopologyElements(true)
                    .Any(el => el.GetDataType() != DataType.DatastoreContainer && el.Collector != null);
            }
        }

        internal WorkingState WorkingState { get; private set; }

        /// <summary>
        /// Null while the target is not bound to a working state.
        /// </summary>
        internal ILicenseMap LicMap
        {
            get { return WorkingState == null ? null : WorkingState.GetLicenseMap(); }
        }

        public bool IsBinded
        {
            get { return WorkingState != null; }
        }

        public void Bind(WorkingState state)
        {
            // A second Bind throws, so the publishing task is never queued twice.
            if (IsBinded) throw new InvalidOperationException();
            WorkingState = state;
            // The queue later calls PublishPerfCounterData with the lock provider it passes in.
            WorkingState.PerfCountersPublishQueue.AddTask(PublishPerfCounterData);
        }

        /// <summary>
        /// Frees the licences of the target's hosts and its counters.
        /// </summary>
        public void UnBind()
        {
            if (!IsBinded)
                return;
            // Every element implementing ISocketBasedLicensedObject is removed, which includes the
            // datastore container, not only the checked hosts that MapLicense added.
            foreach (var host in Topology.GetTopologyElements(true).OfType<ISocketBasedLicensedObject>())
                LicMap.RemoveEntry(host);
            try
            {
                // A counter failure is only traced, so WorkingState is still cleared below.
                ServiceLocator.GetService<IPerfCountersProvider>()
                    .Destroy(TargetsCategory.CategoryName, TargetsCategory.TOTAL_OBJECTS, ConnectionSettings.Host);
            }
            catch (PerfCounterException e)
            {
                NTrace.post(NTrace.level1, TID, "Failed to remove perfcounter. Error: " + e);
            }
            // Cleared last because LicMap above reads through WorkingState.
            WorkingState = null;
        }

        public void SetAvailable()
        {
            Available = true;
        }

        public void SetUnavailable(Exception cause = null)
        {
            Available = false;
            if (cause != null)
                NTrace.post(NTrace.level1, TID, StringExt.SaveConcat(this, " is unavailable: ", cause.Message));
        }

        /// <summary>
        /// Registers every monitored host with the licence map.
        /// </summary>
        public void MapLicense()
        {
            // Needs a bound target, since LicMap is null otherwise; unchecked hosts get no entry.
            foreach (var host in Topology.GetTopologyElements(true).OfType<Host>())
            {
                if (host.Checked)
                    LicMap.CreateEntry(host);
            }
        }

        public Task<ConnectorResult<int>> CheckConnection(CancellationToken ct)
        {
            return CallConnector(c => c.CheckConnectionAvailable(ct));
        }

        public Task<ConnectorResult<Topology>> GetTopologyAsync(CancellationToken ct)
        {
            return CallConnector(c => c.GetTopologyAsync(ct));
        }

        private Task<T> CallConnector<T>(Func<IVIConnector, Task<T>> call)
        {
            // A new connector is made for every call and owned by that call.
            var connector = ViDataAccessFactory.NewConnector(this);
            Task<T> task;
            try
            {
                // If the call throws before returning a task, the connector is disposed here and
                // the exception rethrown.
                task = call(connector);
            }
            catch
            {
                connector.Dispose();
                throw;
            }
            // The continuation runs once the task completes, faults or is cancelled, so the
            // connector is disposed in each case; the original task is returned, so callers still
            // see its result or exception.
            task.ContinueWith(t => connector.Dispose(), TaskContinuationOptions.ExecuteSynchronously);
            return task;
        }

        /// <summary>
        /// Takes platform, version and topology from a connector's answer; a bound target merges
        /// the topology through its working state, a new one takes it as it is.
        /// </summary>
        public void SetConnectorResult(ConnectorResult<Topology> result)
        {
            object value;
            if (result.Properties != null)
            {
                // Missing or null properties leave the current platform and version unchanged;
                // Platform is parsed by enum name.
                if (result.Properties.TryGetValue("Platform", out value) && value != null)
                    Platform = EnumExt.Parse<VirtualizationPlatform>(value.ToString());
                if (result.Properties.TryGetValue("ApiVersion", out value) && value != null)
                    Version = value.ToString();
            }

            // A bound target merges through the working state; an unbound one swaps the tree
            // through the setter, which links it back.
            if (IsBinded)
                ((ITargetManagerAppView)WorkingState).UpdateTopologyToActual(this, result.Result);
            else
                Topology = result.Result;
        }

        /// <summary>
        /// Reads the topology through the data access layer and merges it into the target's;
        /// throws TimeoutException when that takes longer than timeoutMs.
        /// </summary>
        public void RefreshData(int timeoutMs)
        {
            var actual = new Topology();
            // The settings reference is taken before the task starts, so the task keeps using it
            // even if ConnectionSettings is reassigned meanwhile.
            var settings = ConnectionSettings;
            var task = Task.Run(() =>
            {
                using (var access = ViDataAccessFactory.CreateFor(Platform, settings))
                {
                    access.Connect();
                    access.Fill(actual.Container);
                    string version;
                    // version stays null when the key is absent; it becomes an empty string below.
                    access.ConnectionInfo.TryGetValue("ServiceApiVersion", out version);
                    return Tuple.Create(access.Platform, version);
                }
            });
            try
            {
                // On timeout the background task keeps running and its result is never read.
                if (!task.Wait(timeoutMs))
                    throw ThrowHelper.TargetConnectionTimeout(timeoutMs);
            }
            catch (AggregateException ex)
            {
                // A faulted task surfaces as AggregateException from Wait; its inner exception is
                // rethrown with its original stack trace.
                ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
            }

            // Reached only after the fill completed, so platform and version are set before the
            // topology merge.
            Platform = task.Result.Item1;
            Version = task.Result.Item2 ?? string.Empty;
            RefreshTopologyData(actual);
        }

        /// <summary>
        /// Brings actual into the target's topology: new elements are added, gone ones removed and
        /// attributes updated; the kept elements keep their names and collectors.
        /// </summary>
        public void RefreshTopologyData(Topology actual)
        {
            new TopologyMerge(Topology.Container, actual.Container).Merge();
        }

        /// <summary>
        /// Replaces the connection settings; the stored row is kept.
        /// </summary>
        public void SetConnectionSettings(ConnectionSettings settings)
        {
            // Carrying the old DbId over keeps the repository on the same row; settings must not
            // be null here.
            if (m_connectionSettings != null)
                settings.DbId = m_connectionSettings.DbId;
            ConnectionSettings = settings;
        }

        /// <summary>
        /// Connects with the new settings and keeps them only if that succeeds.
        /// </summary>
        public void TryConnectionSettings(ConnectionSettings settings)
        {
            // Kept so the old settings, with the same DbId, can be restored if connecting fails.
            var previous = ConnectionSettings;
            SetConnectionSettings(settings);
            try
            {
                // A bound target reads the timeout from its working state's settings; an unbound
                // one uses the default constant.
                RefreshData(IsBinded ? SettingsUtil.GetTargetConnectionTimeoutMs(WorkingState) : TargetManager.DEFAULT_TARGET_CONNETION_TIMEOUT);
            }
            catch
            {
                SetConnectionSettings(previous);
                throw;
            }
        }

        /// <summary>
        /// A topology with nothing in it, for a target added before it is reached.
        /// </summary>
        public void CreateEmptyEsxTopology()
        {
            Platform = VirtualizationPlatform.ESX;
            // The setter links the fresh topology back to this target.
            Topology = new Topology();
        }

        internal void PublishPerfCounterData(IReadWriteAccessProvider locker)
        {
            int clusters = 0, hosts = 0, vms = 0, total = 0;
            // Counts are gathered under the read lock, and publishing happens after it is
            // released.
            using (locker.AcquireReadLock())
            {
                // The target may have been unbound after the task was queued; then nothing is
                // published.
                if (!IsBinded)
                    return;
                foreach (var el in Topology.GetTopologyElements(true))
                {
                    // Only clusters marked Real are counted. For example, 1 real cluster and 2
                    // hosts with 10 and 5 VMs give clusters 1, hosts 2, vms 15, total 18.
                    if (el.GetDataType() == DataType.Cluster && ((Cluster)el).Real)
                        clusters++;
                    else if (el.GetDataType() == DataType.Host)
                    {
                        hosts++;
                        vms += ((Host)el).GetObjectCountSnapshot().VMs;
                    }
                }
                total = clusters + hosts + vms;
            }
            PublishCounter(TargetsCategory.TOTAL_OBJECTS, total);
            PublishCounter(TargetsCategory.Clusters, clusters);
            PublishCounter(TargetsCategory.Hosts, hosts);
            PublishCounter(TargetsCategory.VMs, vms);
        }

        private void PublishCounter(string counterName, int value)
        {
            try
            {
                // The counter instance is named after the host, the same name UnBind destroys.
                ServiceLocator.GetService<IPerfCountersProvider>()
                    .Publish(TargetsCategory.CategoryName, counterName, ConnectionSettings.Host, c => c.RawValue = value);
            }
            catch (PerfCounterException e)
            {
                NTrace.post(NTrace.level1, TID, "Failed to publish perfcounter. Error: " + e);
            }
        }

        public override string ToString()
        {
            return "[Target:" + (ConnectionSettings == null ? "<NULL>" : ConnectionSettings.Host) + "]";
        }

        public bool Equals(Target other)
        {
            // For example, hosts "ESX01" and "esx01" make equal targets.
            return !ReferenceEquals(other, null)
                && string.Equals(ConnectionSettings.Host, other.ConnectionSettings.Host, StringComparison.OrdinalIgnoreCase);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as Target);
        }

        public override int GetHashCode()
        {
            // Uses the same comparison as Equals, so equal targets hash alike.
            return StringComparer.OrdinalIgnoreCase.GetHashCode(ConnectionSettings.Host);
        }

        #region Data contract

        [DataContractPropertyBinding("HostName")]
        private string _HostName { get { return ConnectionSettings.Host; } }

        [DataContractPropertyBinding("Available")]
        private bool _Available { get { return Available; } }

        /// <summary>
        /// Null from the client is stored as an empty string.
        /// </summary>
        [DataContractPropertyBinding("Notes")]
        private string _Notes { get { return Notes; } set { Notes = value ?? string.Empty; } }

        [DataContractPropertyBinding("MonitoringGroup")]
        private string _MonitoringGroup
        {
            get { return MonitoringGroup != null ? MonitoringGroup.Name : string.Empty; }
            // Needs a bound target; the name is resolved through the working state's monitoring
            // groups.
            set { MonitoringGroup = WorkingState.MonitoringGroups.GetMonitoringGroup(value); }
        }

        /// <summary>
        /// Whether metrics of the target are collected, i.e. it is monitored.
        /// </summary>
        [DataContractPropertyBinding("Metric")]
        private bool _Metric { get { return Enabled; } }

        [DataContractPropertyBinding("Platform")]
        private string _Platform { get { return Platform.GetName(); } }

        [DataContractPropertyBinding("AutoBalance")]
        private bool _AutoBalance { get { return AutoBalance; } set { AutoBalance = value; } }

        [DataContractPropertyBinding("User")]
        private string _User { get { return ConnectionSettings.Credential.Username; } }

        /// <summary>
        /// Returns a plain-string copy of the password.
        /// </summary>
        [DataContractPropertyBinding("Password")]
        private string _Password { get { return ConnectionSettings.Credential.GetPasswordStringCopy(); } }

        [DataContractPropertyBinding("Port")]
        private int _Port { get { return ConnectionSettings.Port; } }

        /// <summary>
        /// With no proxy, the proxy fields read as empty strings and the port as 0.
        /// </summary>
        [DataContractPropertyBinding("ProxyServer")]
        private string _ProxyServer { get { return Proxy == null ? string.Empty : Proxy.Host; } }

        [DataContractPropertyBinding("ProxyUser")]
        private string _ProxyUser { get { return Proxy == null || Proxy.Credential == null ? string.Empty : Proxy.Credential.Username; } }

        [DataContractPropertyBinding("ProxyPassword")]
        private string _ProxyPassword { get { return Proxy == null || Proxy.Credential == null ? string.Empty : Proxy.Credential.GetPasswordStringCopy(); } }

        [DataContractPropertyBinding("ProxyPort")]
        private int _ProxyPort { get { return Proxy == null ? 0 : Proxy.Port; } }

        private WebProxyInfo Proxy { get { return ConnectionSettings.WebProxyInfo; } }

        /// <summary>
        /// Puts the target, its clusters and its datastores into the named group.
        /// </summary>
        [DataContractMethodBinding("AssignMonitoringGroup")]
        private void _AssignMonitoringGroup(string monGroupName)
        {
            var group = WorkingState.MonitoringGroups.GetMonitoringGroup(monGroupName);
            MonitoringGroup = group;
            // Only the container's direct children are set; each element's MonitoringGroup setter
            // spreads the group further down its subtree.
            foreach (var el in Topology.GetTopologyElements(false))
                el.MonitoringGroup = group;
        }

        #endregion
    }
}

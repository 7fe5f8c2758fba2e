using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using Cyleno.EMS.Common.Logging;
using Cyleno.EMS.Core;
using Cyleno.EMS.Core.Config;
using Cyleno.EMS.Core.Data.Model;
using Cyleno.EMS.Core.EventLogProcessing;
using Cyleno.EMS.Core.Licensing;
using Cyleno.LicenseServer;
using LandaRia;
using LsCommon;

namespace Cyleno.EMS.CollectorManager
{
    /// <summary>
    /// The EM's side of its collectors, published by LicenseServer: registers collectors in the
    /// working state, answers their polls with the jobs of the topology balanced onto them and the
    /// commands waiting for them, and answers their licence questions from the EM's licence.
    /// </summary>
    public sealed class CollectorsManager
    {
        private const string TID = "CM";
        private const int LOCK_TIMEOUT_MS = 60000;

        private readonly WorkingState m_state;
        private readonly ILicenseDispatcher m_licenseDispatcher;
        // The effective settings each collector was last answered with, to tell it when they change.
        private readonly Dictionary<string, string> m_answeredSettings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly object m_numberLock = new object();

        private CollectorsManager(WorkingState state, ILicenseDispatcher licenseDispatcher)
        {
            m_state = state;
            m_licenseDispatcher = licenseDispatcher;
        }

        public static CollectorsManager Instance(WorkingState state, ILicenseDispatcher licenseDispatcher)
        {
            Common.Utils.Assert.ArgumentNotNull(state, "state");
            Common.Utils.Assert.ArgumentNotNull(licenseDispatcher, "licenseDispatcher");
            var manager = new CollectorsManager(state, licenseDispatcher);
            LicenseServer.registerInterface(manager);
            return manager;
        }

        /// <summary>
        /// A collector known by a number instead of a GUID: the number, as text, is its key; a
        /// negative number asks for a new one.
        /// </summary>
        public int register(string name, string version, string parameters, int id)
        {
            lock (m_numberLock)
            {
                if (id < 0)
                {
                    int number;
                    id = 1 + m_state.Query<Collector>()
                        .Select(c => int.TryParse(c.Guid, NumberStyles.None, CultureInfo.InvariantCulture, out number) ? number : 0)
                        .DefaultIfEmpty(0).Max();
                }
                register(name, version, parameters, id.ToString(CultureInfo.InvariantCulture), string.Empty);
            }
            return id;
        }

        public void register(string name, string version, string parameters, string guid, int id)
        {
            register(name, version, parameters, guid, string.Empty);
        }

        /// <summary>
        /// Adds the collector to the working state (into the monitoring group named, else the
        /// default group) or, when known, takes its name, version and install folder (parameters)
        /// and marks it available.
        /// </summary>
        public void register(string name, string version, string parameters, string guid, string monitoringGroup)
        {
            Common.Utils.Assert.ArgumentNotNullOrEmpty(guid, "guid");
            NTrace.post(3, TID, "register: " + name + " " + version + " {" + guid + "}");
            using (m_state.ReadWriteLock.AcquireWriteLock(LOCK_TIMEOUT_MS))
            {
                var collector = m_state.Collectors.FindCollector(guid);
                if (collector == null)
                {
                    var group = (string.IsNullOrEmpty(monitoringGroup) ? null : m_state.MonitoringGroups.FindMonitoringGroup(monitoringGroup))
                        ?? m_state.MonitoringGroups.DefaultMonitoringGroup;
                    collector = new Collector(name, guid, group, true, version, parameters);
                    m_state.Collectors.Add(collector);
                    Log.Write(EventId.COLLECTOR_WAS_REGISTERED, EventLogEntryType.Information, name, guid, group.Name);
                }
                else
                {
                    collector.Name = name;
                    collector.Version = version;
                    collector.InstallDir = parameters;
                    collector.Available = true;
                }
                collector.AssignOrphanedDatastoreJobs();
                m_state.Save();
            }
        }

        /// <summary>
        /// Removes the collector from the working state, as the client API's Unregister does: its
        /// topology goes to the other collectors of its group, or the removal is refused.
        /// </summary>
        public void unregister(string guid)
        {
            using (m_state.ReadWriteLock.AcquireWriteLock(LOCK_TIMEOUT_MS))
            {
                var collector = m_state.Collectors.FindCollector(guid);
                if (collector == null)
                    throw new LsException("Collector {0} is not registered.", guid);
                m_state.Collectors.Remove(collector);
                m_state.Save();
            }
            lock (m_answeredSettings)
                m_answeredSettings.Remove(guid);
        }

        public IPollResult[] poll(int id)
        {
            return poll(id.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// One Job for each job of the working state that is balanced onto this collector, then
        /// UPDATE_COLLECTOR_SETTINGS when its effective settings changed since its last poll.
        /// </summary>
        public IPollResult[] poll(string guid)
        {
            var results = new List<IPollResult>();
            using (m_state.ReadWriteLock.AcquireReadLock(LOCK_TIMEOUT_MS))
            {
                var collector = m_state.Collectors.FindCollector(guid);
                if (collector == null)
                    throw new LsException("Collector {0} is not registered.", guid);

                var settings = collector.GetEffectiveSettings().OrderBy(s => s.Name, StringComparer.Ordinal).ToList();
                var options = new CollectorOptions();
                foreach (var setting in settings)
                    options.Add(setting.Name, Convert.ToString(setting.Value, CultureInfo.InvariantCulture));
                var filter = new DataFilter(m_state.CollectionSettings.ToDictionary(s => s.Name, s => s.Enabled ? s.Value : 0));

                foreach (var job in collector.GetAssignedJobs())
                    results.Add(MakeJob(job, collector, options, filter));

                string answered = string.Join(";", options.Select(o => o.Name + "=" + o.Value));
                lock (m_answeredSettings)
                {
                    string previous;
                    if (m_answeredSettings.TryGetValue(guid, out previous) && previous != answered)
                        results.Add(new Command(CommandCode.UPDATE_COLLECTOR_SETTINGS));
                    m_answeredSettings[guid] = answered;
                }
            }
            NTrace.post(3, TID, "poll {" + guid + "}: " + results.Count + " results");
            return results.ToArray();
        }

        /// <summary>
        /// The job's cluster (the standalone host's compute resource, the split host's cluster, or
        /// the datastore container) names it: its MOR is the collector's key for the cluster, its
        /// id carries the cluster's type. The hosts of the job are its objects, monitored when
        /// licensed; the licensed hosts are those of the whole target.
        /// </summary>
        private static Job MakeJob(CollectorJob job, Collector collector, CollectorOptions options, DataFilter filter)
        {
            var first = job.TopologyElements[0];
            var target = first.Target;
            var cluster = first.GetDataType() == DataType.Host ? first.Parent : first;
            string clusterType = cluster is Cluster ? ((Cluster)cluster).MORType : cluster.ID;
            var objects = job.TopologyElements.OfType<Host>()
                .Select(host => new EsxObject(host.Path, host.ID, host.Monitored, SshSpec(host)))
                .ToArray();
            var licensedHosts = target.Topology.GetAllTopologyElements().OfType<Host>()
                .Where(host => host.Monitored)
                .Select(host => host.ID)
                .ToArray();

            var connection = target.ConnectionSettings;
            var credential = connection.Credential;
            var proxy = connection.WebProxyInfo;
            HostConnSpec spec = proxy == null
                ? new HostConnSpec(credential.Username, credential.GetPasswordStringCopy(), connection.Port)
                : new ProxifiedConnSpec(credential.Username, credential.GetPasswordStringCopy(), connection.Port,
                    proxy.Host, proxy.Port, proxy.Credential == null ? null : proxy.Credential.Username,
                    proxy.Credential == null ? null : proxy.Credential.GetPasswordStringCopy());
            var datastoreCollector = target.DatastoreContainer == null ? null : target.DatastoreContainer.Collector;
            var host = new MonitoringHost(connection.Host,
                target.Platform == VirtualizationPlatform.vCenter ? HostType.VC : (HostType)Enum.Parse(typeof(HostType), target.Platform.ToString()),
                ApiString(target), spec, true, true, target.AutoBalance, collector.MonitoringGroup.ID, objects,
                datastoreCollector == collector, datastoreCollector == null ? string.Empty : datastoreCollector.Name);

            return new Job(clusterType + ":" + job.JobName, options, filter, host, ((IBusinessView)first).Monitored,
                cluster.ID, licensedHosts);
        }

        private static HostConnSpec SshSpec(Host host)
        {
            string user = SchemaV1.Host.Attributes.SshUser.Get(host, null);
            if (string.IsNullOrEmpty(user))
                return null;
            string password = SchemaV1.Host.Attributes.SshPasw.Get(host, null);
            return new HostConnSpec(user, string.IsNullOrEmpty(password) ? password : Security.Decrypt(password),
                SchemaV1.Host.Attributes.SshPort.Get(host, 0));
        }

        /// <summary>The server's kind and API level as the collector names them, e.g. "VC:api6".</summary>
        private static string ApiString(Target target)
        {
            Version version;
            string api = !Version.TryParse(target.Version, out version) ? "2"
                : version.Major == 2 && version.Minor == 5 ? "25"
                : Math.Min(version.Major, 7).ToString(CultureInfo.InvariantCulture);
            return (target.Platform == VirtualizationPlatform.vCenter ? "VC" : "ESXi") + ":api" + api;
        }

        /// <summary>
        /// Answers from the EM's licence: the capability mask (a valid licence grants every
        /// capability), its edition, type and days left; an expired licence is refused with the
        /// collector's licence exceptions.
        /// </summary>
        public string getLicenseField(string name)
        {
            var license = m_licenseDispatcher.ActualLicense;
            if (license == null || license.Disposed)
                throw new LsException(Properties.Resources.LicenseEmpty);
            try
            {
                if (license.Expired)
                {
                    if (license.IsFullLicense)
                        throw new ExpirationDateElapsedException();
                    throw new EvaliationFinishedException();
                }
                switch (name)
                {
                    case "Capabilities":
                        return "FFFFFF";
                    case "ShortMessage":
                        return license.Edition;
                    case "License Type":
                        return license.LicenseTypeStr;
                    case "DaysLeft":
                        return ((int)(license.ExpirationDate - DateTime.Now).TotalDays).ToString(CultureInfo.InvariantCulture);
                }
                return null;
            }
            catch (LicenseException ex)
            {
                throw new LsException(ex, Properties.Resources.LicenseInvalid);
            }
        }

        /// <summary>The collector settings' defaults of the EM's configuration.</summary>
        public CollectorOptions getDefaultCollectorOptions()
        {
            var options = new CollectorOptions();
            foreach (SettingInfo info in VemConfig.Instance.CollectorSettings)
                options.Add((string)info.Name, (string)info.DefaultValue);
            return options;
        }
    }
}

/*
 * Exposes the registered collectors of the shared WorkingState through the client API. Instances
 * can be read, filtered and saved, and a set of named provider methods can be called through
 * ProviderMethod attributes. Every read of State goes through State.ReadWriteLock: queries take
 * the read lock, while saves, unregistering, job moves and monitoring-group changes take the write
 * lock and then call State.Save(). The service-control methods find the collector under the lock
 * and then drive its Windows service with ServiceController after the lock is released. The job
 * methods build job lists from State.Targets through JobDataAggregator and honour split-cluster
 * mode. Moves that would split a cluster's jobs across collectors are turned down, and so are
 * monitoring-group changes that would do the same.
 */
using System;
using System.Linq;
using System.ServiceProcess;
using Cyleno.Dev.ADT;
using Cyleno.EMS.ClientAPI;
using Cyleno.EMS.ClientAPI.Utils;
using Cyleno.EMS.Common.Logging;
using Cyleno.EMS.Common.Utils;
using Cyleno.EMS.Core.Config;
using Cyleno.EMS.Core.Data.Model;

namespace Cyleno.EMS.Core.ClientAPI {
    internal sealed class CollectorDataProvider : ContractProvider<CollectorDataContract, CollectorDataProvider>, IDataProvider, IProviderMeta, IProviderMethods {
        /// <summary>
        /// Trace identifier with the tag "CDP", passed to every NTrace.post call here. Level 3
        /// marks enter and leave messages, and level 1 logs caught exceptions.
        /// </summary>
        public static readonly Tid TID = new Tid(typeof(CollectorDataProvider), "CDP");
        /// <summary>
        /// Upper bound for each single WaitForStatus call. A restart of a running service waits
        /// twice, so it can take up to 60 seconds before a timeout exception surfaces.
        /// </summary>
        readonly TimeSpan VicServiceStatusChangeTimeout = TimeSpan.FromSeconds(30);
        /// <summary>
        /// Service name used when the collector's version has a major number of 6 or higher.
        /// GetCollectorServiceName chooses between this constant and the next one.
        /// </summary>
        const string VicServiceShortName = "LandaRia";
        /// <summary>
        /// Service name used when the collector's version has a major number below 6.
        /// </summary>
        const string VicServiceShortNameOld = "lorbetiaVIC";

        /// <summary>
        /// Holds the collectors, settings, targets, monitoring groups and the reader/writer lock
        /// that every provider method here reads or changes.
        /// </summary>
        private WorkingState m_state;
        private string m_dataContractName;
        /// <summary>
        /// Supplies the job service and file sharing used by log export, and is passed as the owner
        /// when a job is created.
        /// </summary>
        private ClientSessionImpl m_session;

        public CollectorDataProvider(WorkingState state, ClientSessionImpl session, IProxyFactory proxyFactory) : base(proxyFactory) {
            // A null state fails here, before any field is assigned.
            Assert.ArgumentNotNull(state, "state");
            m_state = state;
            m_dataContractName = ReflexIL.GetAttribute<DataContractClassAttribute>(DataContract).ContractName;
            m_session = session;
        }

        /// <summary>
        /// Read from the session on each access; it is not cached.
        /// </summary>
        private IJobService JobService {
            get { return m_session.JobService; }
        }

        #region ContractProvider Members

        /// <summary>
        /// Hands this same instance to the ContractProvider base as its IDataProvider.
        /// </summary>
        protected override IDataProvider Provider {
            get { return this; }
        }

        #endregion ContractProvider Members

        #region IDataProvider Members

        public ManagementClass GetInstance(ManagementClass inst) {
            // MakeProxy views the incoming instance as a CollectorDataContract so that its Guid
            // can be read. The stored collector with that Guid is then wrapped in a new
            // ManagementData; the passed-in object is not returned.
            CollectorDataContract dataContract = MakeProxy(inst);
            using (State.ReadWriteLock.AcquireWriteLock(MIN_TIMEOUT_MS)) {
                return new ManagementData<CollectorDataContract>(State.Collectors.GetCollector(dataContract.Guid));
            }
        }

        public ManagementClass SaveInstance(ManagementClass dataInstance) {
            // The write lock is held for the whole of SaveInstanceInternal, so readers using the
            // read lock never see a partly applied save. The caller gets back the same object it
            // passed in.
            using (m_state.ReadWriteLock.AcquireWriteLock(MIN_TIMEOUT_MS)) {
                SaveInstanceInternal(dataInstance);
                return dataInstance;
            }
        }

        /// <summary>
        /// Creating collectors through this interface is rejected. Collectors here are only read,
        /// saved, moved between groups or unregistered.
        /// </summary>
        public ManagementClass CrateInstance(params object[] args) {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Deleting through this interface is rejected as well; the Unregister provider method
        /// removes a collector instead.
        /// </summary>
        public void DeleteInstance(ManagementClass instance) {
            throw new NotSupportedException();
        }

        public System.Collections.Generic.IEnumerable<ManagementClass> Enumerate(string filterExprStr) {
            // The filter text is parsed and compiled once, then evaluated against each collector
            // in turn.
            var parser = new ExpressionParser(filterExprStr);
            var compiledFilter = new ExpressionExcecutor(parser.Parse());
            // A single GenericRecord is reused for every collector. Its ManagedObject is swapped
            // before each evaluation, so the filter always sees the current collector.
            var genRecord = new GenericRecord<CollectorDataContract>();
            // Because this method is an iterator, the read lock taken here stays held until the
            // caller finishes enumerating or disposes the enumerator. This overload uses an
            // explicit 60000 ms timeout rather than MIN_TIMEOUT_MS.
            using (State.ReadWriteLock.AcquireReadLock(60000)) {                
                foreach (var collector in State.Collectors) {
                    genRecord.ManagedObject = collector;
                    if (compiledFilter.Evaluate(genRecord)) {
                        yield return new ManagementData<CollectorDataContract>(collector);
                    }
                }
            }
        }

        public System.Collections.Generic.IEnumerable<ManagementClass> Enumerate() {
            // Same lazy locking as the filtered overload, and every collector is yielded.
            using (State.ReadWriteLock.AcquireReadLock(60000)) {
                foreach (var collector in State.Collectors) {
                    yield return new ManagementData<CollectorDataContract>(collector);
                }
            }
        }

        private WorkingState State {
            get { return m_state; }
        }

        #endregion IDataProvider Members

        // Static method
        [ProviderMethod(MethodName = "GetWorkflowData", Static = true)]
        public int[] GetWorkflowData([ProviderMethodParameter("collectorId")] string collectorId) {
            // Returns a two-element array: index 0 is the collector's current workflow count and
            // index 1 is its workflow limit. The collector is found by an ordinal, case-sensitive
            // match on Guid.
            Assert.ArgumentNotNullOrEmpty(collectorId, "collectorId");

            NTrace.post(3, TID, "GetWorkflowData enter" +
                ", Args: collectorId[" + collectorId + "]"
                );

            int workflowCount = 0;
            int workflowMaxCount = 0;
            using (State.ReadWriteLock.AcquireReadLock(MIN_TIMEOUT_MS)) {                
                var collectors = State.Collectors;
                var collector = collectors.FirstOrDefault(c => collectorId.Equals(c.Guid));
                if (collector == null) {
                    ThrowHelper.ThrowClApiCollectorInstanceNotFound(collectorId);
                }

                workflowCount = collector.GetWorkflowCount();

                // The limit comes from the collector's effective WorkflowsPerCollector setting
                // when one exists; otherwise the configured default is used. For example, 3
                // workflows and a setting value of "10" give [3, 10]. A value that isn't numeric
                // makes Convert.ToInt32 throw.
                var setting = collector.GetEffectiveSettings().FirstOrDefault(s => "WorkflowsPerCollector".Equals(s.Name));
                if (setting != null) {
                    workflowMaxCount = Convert.ToInt32(setting.Value);
                } else {
                    workflowMaxCount = Convert.ToInt32(VemConfig.Instance.CollectorSettings.GetByName("WorkflowsPerCollector").DefaultValue);
                }
            }
            NTrace.post(3, TID, "GetWorkflowData leave.");
            return new[] { workflowCount, workflowMaxCount };
        }


        [ProviderMethod(MethodName = "ExportLogs", Static = true)]
        public IClApiJob GetLogs([ProviderMethodParameter("collectors")] ManagementClass[] collectors) {
            // A null or empty array is rejected. Each ManagementClass is turned into a
            // CollectorDataContract proxy and passed, with the session's file sharing, to a new
            // export job. The job is then activated and run, and its handle is returned. The
            // "leave" trace is written before the job starts.
            Assert.ArgumentNotNullOrEmpty(collectors, "collectors");

            NTrace.post(3, TID, "ExportLogs enter" +
                ", Args: collectors[" + collectors.Length + "]"
                );

            var exportLogsJob = JobService.CreateJob<ExportCollectorsLogJob>(m_session);
            exportLogsJob.SetArguments(collectors.Select(c => MakeProxy(c)).ToArray(), m_session.FileSharing);
            NTrace.post(3, TID, "ExportLogs leave.");

            return JobService.ActivateAndRun(exportLogsJob);
        }

        // Method on instance
        [ProviderMethod(MethodName = "GetSettings", Static = false)]
        private ManagementData<ObjectSettingDataContract>[] GetSettingsRoutine(ManagementClass self) {
            // Returns only the settings stored on this collector itself, found by its
            // ManagementKey. Manager-level and monitoring-group values are left out here;
            // GetEffectiveSetting merges all three levels.
            NTrace.post(3, TID, "GetSettings enter. " + self.ManagementKey);

            Collector collector;
            using (State.ReadWriteLock.AcquireReadLock(MIN_TIMEOUT_MS)) {
                collector = State.Collectors.FindCollector(self.ManagementKey);
                NTrace.post(3, TID, "GetSettings leave.");

                return collector.CollectorSettings.Select(s => new ManagementData<ObjectSettingDataContract>(s)).ToArray();
            }
        }

        // Static method
        [ProviderMethod(MethodName = "GetEffectiveSetting", Static = true)]
        public ManagementData<ObjectSettingDataContract>[] GetEffectiveSetting2([ProviderMethodParameter("collectorId")] string collectorId) {
            // Builds the merged view of settings across the manager, monitoring-group and
            // collector levels. Each result carries the level name and the owner of the value that
            // won.
            NTrace.post(3, TID, "GetEffectiveSetting enter. " + collectorId);

            System.Collections.Generic.IEnumerable<CSWrapper> efficientSetsDefault = null;
            System.Collections.Generic.IEnumerable<CSWrapper> efficientSetsMonGroup = null;
            System.Collections.Generic.IEnumerable<CSWrapper> efficientSetsCollector = null;
            // All three lists are copied with ToList while the read lock is held, so the merge
            // below works on snapshots after the lock is released.
            using (State.ReadWriteLock.AcquireReadLock(MIN_TIMEOUT_MS)) {
                var collector = State.Collectors.Where(c => string.Equals(c.Guid, collectorId)).FirstOrDefault();

                if (collector == null) {
                    ThrowHelper.ThrowClApiCollectorInstanceNotFound(collectorId);
                }
                // Each wrapped setting is tagged with its level name and an owner. The owner is
                // empty at manager level, the group name at group level and the collector id at
                // collector level.
                string managerSettingsLevel = SettingsLevelNames.GetName(SettingsLevel.EnterpriseManager);
                string monGroupSettingsLevel = SettingsLevelNames.GetName(SettingsLevel.MonitoringGroup);
                string collectorSettingsLevel = SettingsLevelNames.GetName(SettingsLevel.Collector);
                string monGroupName = collector.MonitoringGroup.Name;
                efficientSetsDefault = State.CollectorSettings
                        .Select(s => new CSWrapper(s, managerSettingsLevel, string.Empty))
                        .ToList();
                efficientSetsMonGroup = collector.MonitoringGroup.CollectorSettings
                        .Select(s => new CSWrapper(s, monGroupSettingsLevel, monGroupName))
                        .ToList();
                efficientSetsCollector = collector.CollectorSettings
                        .Select(s => new CSWrapper(s, collectorSettingsLevel, collectorId))
                        .ToList();
            }
            // Settings are matched by Name, and the lists are passed from the least specific level
            // to the most specific. For a pair (x, y), the lambda keeps y only when y's setting is
            // flagged Overriden. For example, with group value 12 marked overridden and collector
            // value 15 not overridden, the lambda returns the group entry, so 12 is reported with
            // the group level and the group name as owner.
            System.Collections.Generic.IEnumerable<CSWrapper> effSets = MultiJoin.DropdownJoin(
                (x, y) => !y.CollectorSetting.Overriden ? x : y,
                (x) => x.CollectorSetting.Name,
                CSWrapper.Comparer,
                efficientSetsDefault, efficientSetsMonGroup, efficientSetsCollector);

            // The array is sized from effSets.Count() and then filled in enumeration order. Each
            // entry gets Owner and Level properties added on top of the setting's own values.
            ManagementData<ObjectSettingDataContract>[] efficientSets = new ManagementData<ObjectSettingDataContract>[effSets.Count()];
            int count = 0;
            foreach (var es in effSets) {
                var setting = new ManagementData<ObjectSettingDataContract>(es.CollectorSetting);
                setting["Owner"] = es.Owner;
                setting["Level"] = es.Level;
                efficientSets[count++] = setting;
            }
            NTrace.post(3, TID, "GetEffectiveSetting leave.");
            return efficientSets;
        }

        [ProviderMethod(MethodName = "StartCollectorService", Static = true)]
        public bool StartCollectorService([ProviderMethodParameter("collectorGuid")] string collectorGuid) {
            // The lookup uses SingleOrDefault, so two collectors sharing a Guid make it throw
            // InvalidOperationException. The lock is released before the service is touched, so
            // the waits below never hold the state lock.
            Assert.ArgumentNotNullOrEmpty(collectorGuid, "collectorGuid");

            NTrace.post(3, TID, "StartCollectorService enter" +
                ". Args: collectorGuid[" + collectorGuid + "]"
                );

            Collector collector = null;
            using (State.ReadWriteLock.AcquireReadLock(MIN_TIMEOUT_MS)) {
                collector = State.Collectors.Where(c => string.Equals(c.Guid, collectorGuid)).SingleOrDefault();
            }

            if (collector == null) {
                ThrowHelper.ThrowClApiCollectorInstanceNotFound(collectorGuid);
            }

            bool result = false;
            try {
                // ServiceController targets the service on the machine named by collector.Name,
                // with the service name chosen from the collector's version. A version string that
                // new Version cannot parse throws here, inside the try.
                using (ServiceController sc = new ServiceController(
                    GetCollectorServiceName(new Version(collector.Version)), collector.Name)) {
                    var status = sc.Status;
                    // Only Stopped (start) and Paused (continue) lead to an action and a true
                    // result. Running, or any pending state, returns false and leaves the service
                    // as it is.
                    switch (status) {
                        case ServiceControllerStatus.Stopped:
                            NTrace.post(3, TID, "Service status Stopped. Perform service to start.");
                            sc.Start();
                            sc.WaitForStatus(ServiceControllerStatus.Running, VicServiceStatusChangeTimeout);
                            result = true;
                            break;
                        case ServiceControllerStatus.Paused:
                            NTrace.post(3, TID, "Service status Paused. Perform service to continue.");
                            sc.Continue();
                            sc.WaitForStatus(ServiceControllerStatus.Running, VicServiceStatusChangeTimeout);
                            result = true;
                            break;
                        default:
                            NTrace.post(3, TID, String.Format("Service status {0}. Exit.", status));
                            break;
                    }
                }
                NTrace.post(3, TID, "StartCollectorService leave.");
                return result;
            } catch (Exception ex) {
                NTrace.post(1, TID, ex.ToString());
                ThrowHelper.ThrowClApiMethodFault("StartCollectorService", ex, 0);
                throw;
            }
        }

        private string GetCollectorServiceName(Version version) {
            // The choice depends only on the major number. For example, "5.5.1" gives the older
            // name and "6.0" gives the newer one.
            if (version.Major < 6) {
                return VicServiceShortNameOld;
            }
            return VicServiceShortName;
        }

        [ProviderMethod(MethodName = "StopCollectorService", Static = true)]
        public bool StopCollectorService([ProviderMethodParameter("collectorGuid")] string collectorGuid) {
            // Same lookup and error handling as StartCollectorService. Only a Running service is
            // stopped and reported as true; Paused, Stopped or pending states return false.
            Assert.ArgumentNotNullOrEmpty(collectorGuid, "collectorGuid");

            NTrace.post(3, TID, "StopCollectorService enter" +
                ". Args: collectorGuid[" + collectorGuid + "]"
                );

            Collector collector = null;
            using (State.ReadWriteLock.AcquireReadLock(MIN_TIMEOUT_MS)) {
                collector = State.Collectors.Where(c => string.Equals(c.Guid, collectorGuid)).SingleOrDefault();
            }

            if (collector == null) {
                ThrowHelper.ThrowClApiCollectorInstanceNotFound(collectorGuid);
            }

            bool result = false;
            try {
                using (ServiceController sc = new ServiceController(
                    GetCollectorServiceName(new Version(collector.Version)), collector.Name)) {
                    var status = sc.Status;
                    if (status == ServiceControllerStatus.Running) {
                        NTrace.post(3, TID, "Service status Running. Perform service to stop.");
                        sc.Stop();
                        sc.WaitForStatus(ServiceControllerStatus.Stopped, VicServiceStatusChangeTimeout);
                        result = true;
                    } else {
                        NTrace.post(3, TID, String.Format("Service status {0}. Exit.", status));
                    }
                }
                NTrace.post(3, TID, "StopCollectorService leave.");
                return result;
            } catch (Exception ex) {
                NTrace.post(1, TID, ex.ToString());
                ThrowHelper.ThrowClApiMethodFault("StopCollectorService", ex, 0);
                throw;
            }
        }

        [ProviderMethod(MethodName = "RestartCollectorService", Static = true)]
        public bool RestartCollectorService([ProviderMethodParameter("collectorGuid")] string collectorGuid) {
            // Same lookup and error handling as StartCollectorService, but with a state-dependent
            // path to reach Running.
            Assert.ArgumentNotNullOrEmpty(collectorGuid, "collectorGuid");

            NTrace.post(3, TID, "RestartCollectorService enter" +
                ". Args: collectorGuid[" + collectorGuid + "]"
                );
            Collector collector = null;
            using (State.ReadWriteLock.AcquireReadLock(MIN_TIMEOUT_MS)) {
                collector = State.Collectors.Where(c => string.Equals(c.Guid, collectorGuid)).SingleOrDefault();
            }

            if (collector == null) {
                ThrowHelper.ThrowClApiCollectorInstanceNotFound(collectorGuid);
            }

            bool result = false;
            try {
                using (ServiceController sc = new ServiceController(
                    GetCollectorServiceName(new Version(collector.Version)), collector.Name)) {
                    var status = sc.Status;
                    // A running service is stopped and then started, so this path may use two full
                    // timeouts. Stopped and Paused behave as in StartCollectorService, and pending
                    // states return false.
                    switch (status) {
                        case ServiceControllerStatus.Running:
                            NTrace.post(3, TID, "Service status Running. Perform service to stop.");
                            sc.Stop();
                            sc.WaitForStatus(ServiceControllerStatus.Stopped, VicServiceStatusChangeTimeout);
                            NTrace.post(3, TID, "Perform service to start.");
                            sc.Start();
                            sc.WaitForStatus(ServiceControllerStatus.Running, VicServiceStatusChangeTimeout);
                            result = true;
                            break;
                        case ServiceControllerStatus.Stopped:
                            NTrace.post(3, TID, "Service status Stopped. Perform service to start.");
                            sc.Start();
                            sc.WaitForStatus(ServiceControllerStatus.Running, VicServiceStatusChangeTimeout);
                            result = true;
                            break;
                        case ServiceControllerStatus.Paused:
                            NTrace.post(3, TID, "Service status Paused. Perform service to continue.");
                            sc.Continue();
                            sc.WaitForStatus(ServiceControllerStatus.Running, VicServiceStatusChangeTimeout);
                            result = true;
                            break;
                        default:
                            NTrace.post(3, TID, String.Format("Service status {0}. Exit.", status));
                            break;
                    }
                }
                NTrace.post(3, TID, "RestartCollectorService leave.");
                return result;
            } catch (Exception ex) {
                NTrace.post(1, TID, ex.ToString());
                ThrowHelper.ThrowClApiMethodFault("RestartCollectorService", ex, 0);
                throw;
            }
        }

        // Static method
        [ProviderMethod(MethodName = "Unregister", Static = true)]
        private void Unregister([ProviderMethodParameter("collectorGuid")] string collectorGuid) {
            // The collector is found under the read lock. Removal and Save then happen together
            // under the write lock, so the persisted state matches the in-memory list. Failures
            // are logged and rethrown unchanged, without the ThrowClApiMethodFault wrapping used
            // by the service methods.
            Assert.ArgumentNotNullOrEmpty(collectorGuid, "collectorGuid");

            NTrace.post(3, TID, "Unregister enter" +
                ". Args: collectorGuid[" + collectorGuid + "]"
                );

            Collector collector = null;
            using (State.ReadWriteLock.AcquireReadLock(MIN_TIMEOUT_MS)) {
                collector = State.Collectors.Where(c => string.Equals(c.Guid, collectorGuid)).SingleOrDefault();
            }

            if (collector == null) {
                ThrowHelper.ThrowClApiCollectorInstanceNotFound(collectorGuid);
            }

            try {
                using (State.ReadWriteLock.AcquireWriteLock(MIN_TIMEOUT_MS)) {
                    State.Collectors.Remove(collector);
                    State.Save();
                }
                NTrace.post(3, TID, "Unregister leave.");
            } catch (Exception ex) {
                NTrace.post(1, TID, ex.ToString());
                throw;
            }
        }

        // Static method
        [ProviderMethod(MethodName = "GetCollectorJobs", Static = true)]
        public CompositeObject[] GetCollectorJobs(
            [ProviderMethodParameter("collectorId")] string collectorId
            ) {
            // Builds one CompositeObject per monitoring job assigned to this collector. The
            // SplitClusters setting decides how jobs are aggregated, and the (bool) cast throws if
            // that setting's value isn't a bool.
            Assert.ArgumentNotNullOrEmpty(collectorId, "collectorId");

            NTrace.post(3, TID, "GetCollectorJobs enter" +
                ", Args: collectorId[" + collectorId + "]"
                );

            CompositeObject[] results = null;

            using (State.ReadWriteLock.AcquireReadLock(MIN_TIMEOUT_MS)) {
                var collectors = State.Collectors;
                var collector = collectors.FirstOrDefault(c => collectorId.Equals(c.Guid));
                if (collector == null) {
                    ThrowHelper.ThrowClApiCollectorInstanceNotFound(collectorId);
                }

                bool splitModeOn = (bool)State.EMSettings.Get("SplitClusters").Value;
                var monJoblist = JobDataAggregator.GetJobs(State.Targets, splitModeOn, new[] { collector });
                results = new CompositeObject[monJoblist.Count];
                for (int i = 0; i < results.Length; i++) {
                    var job = monJoblist[i];
                    var res = new CompositeObject("Cyleno.Ves.Collector.Job");
                    res.AddStringEntry("JobFullName", job.JobName.ToString());
                    // Each count is summed or counted over the job's topology elements, and a
                    // missing attribute counts as 0. For example, a cluster element without
                    // NumCpuPackages plus host elements with 2 and 4 packages gives Sockets = 6.
                    res.AddIntEntry("Sockets", job.TopologyElements.Sum(el => SchemaV1.Host.Attributes.NumCpuPackages.Get(el, 0)));
                    res.AddIntEntry("MonitoredObjects/Clusters", job.TopologyElements.Count(el => el.GetDataType() == DataType.Cluster));
                    res.AddIntEntry("MonitoredObjects/Hosts", job.TopologyElements.Count(el => el.GetDataType() == DataType.Host));
                    res.AddIntEntry("MonitoredObjects/VMs", job.TopologyElements.Sum(el => SchemaV1.Host.Attributes.VmCount.Get(el, 0)));
                    res.AddIntEntry("MonitoredObjects/Datastores", job.TopologyElements.Sum(el => SchemaV1.DatastoreInfo.Attributes.DatastoreCount.Get(el, 0)));
                    // Elements are written under indexed keys, followed by a count. For example,
                    // two elements give TopologyElements/0/Target, TopologyElements/0/Id,
                    // TopologyElements/1/... and TopologyElements/Count = 2.
                    for (int j = 0; j < job.TopologyElements.Length; j++) {
                        var el = job.TopologyElements[j];
                        var prefix = "TopologyElements/" + j;
                        res.AddStringEntry(prefix + "/Target", el.Target.ConnectionSettings.Host);
                        res.AddStringEntry(prefix + "/Id", el.ID);
                    }
                    res.AddIntEntry("TopologyElements/Count", job.TopologyElements.Length);
                    res.AddStringEntry("Collector/Id", collector.Guid);
                    res.AddStringEntry("Collector/Name", collector.Name);
                    res.AddStringEntry("Collector/MonitoringGroup", collector.MonitoringGroup.Name);
                    results[i] = res;
                }
            }

            NTrace.post(3, TID, "GetCollectorJobs leave.");
            return results ?? EmptyArray<CompositeObject>.Instance;
        }

        // Static method
        [ProviderMethod(MethodName = "MoveMonitoringJobs", Static = true)]
        public int MoveMonitoringJobs(
        [ProviderMethodParameter("destCollector")] string destCollector,
        [ProviderMethodParameter("jobs")] string[] jobs) {
            // The whole move runs under the write lock. It fails for an unknown or unavailable
            // destination and builds the job list for all collectors (null filter). The return
            // value counts topology elements, not jobs: moving two jobs with 1 and 3 elements
            // returns 4.
            Assert.ArgumentNotNullOrEmpty(destCollector, "destCollector");

            NTrace.post(3, TID, "MoveMonitoringJobs enter" +
                ", Args: destCollector[" + destCollector + "]"
                );

            int movedTopologyElementsTotalCount = 0;
            using (State.ReadWriteLock.AcquireWriteLock(MIN_TIMEOUT_MS)) {
                var collectors = State.Collectors;
                var collector = collectors.FirstOrDefault(c => destCollector.Equals(c.Guid));
                if (collector == null) {
                    ThrowHelper.ThrowClApiCollectorInstanceNotFound(destCollector);
                }                

                if (!collector.Available) {
                    ThrowHelper.ThrowClApiMethodFault("MoveMonitoringJobs", Resources.ClApiCollectorMoveMonitoringJobsCollectorNotAvailable, 0);
                }

                bool splitModeOn = (bool)State.EMSettings.Get("SplitClusters").Value;
                var allMonJobs = JobDataAggregator.GetJobs(State.Targets, splitModeOn, null);
                var jobsToMove = SelectJobsByName(jobs, allMonJobs);
                // Validation runs before any element is reassigned, so a move that is turned down
                // leaves every element on its previous collector.
                ValidateJobMoveOperation(jobsToMove, allMonJobs, collector, splitModeOn);

                for (int i = 0; i < jobsToMove.Count; i++) {
                    var monJob = jobsToMove[i];
                    for (int j = 0; j < monJob.TopologyElements.Length; j++) {
                        monJob.TopologyElements[j].Collector = collector;
                        movedTopologyElementsTotalCount++;
                    }
                }
                // State is saved once, after every element of every selected job has been
                // reassigned.
                State.Save();
            }
            NTrace.post(3, TID, "MoveMonitoringJobs leave.");
            return movedTopologyElementsTotalCount;
        }

        private System.Collections.Generic.List<CollectorJob> SelectJobsByName(string[] jobs, System.Collections.Generic.List<CollectorJob> allMonJobs) {
            // Names are matched case-insensitively, and ToDictionary throws ArgumentException if
            // two jobs have names that differ only in case. Names that aren't found are skipped
            // silently. A name given twice selects its job twice, and the result keeps the order
            // of the requested names.
            var allMonJobsDict = allMonJobs.ToDictionary((CollectorJob job) => job.JobName.ToString(), StringComparer.OrdinalIgnoreCase);
            var resultJobs = new System.Collections.Generic.List<CollectorJob>(jobs.Length);
            for (int j = 0; j < jobs.Length; j++) {
                CollectorJob mj;
                if (allMonJobsDict.TryGetValue(jobs[j], out mj)) {
                    resultJobs.Add(mj);
                }
            }
            return resultJobs;
        }


        private void ValidateJobMoveOperation(System.Collections.Generic.List<CollectorJob> jobsToMove, System.Collections.Generic.List<CollectorJob> allMonJobsList, Collector destCollector, bool splitModeOn) {
            // A destination below version 6.0 cannot take Datastores jobs. For example, version
            // "5.9" with any Datastores job in the move leads to a method fault.
            var destCollectorVersion = new Version(destCollector.Version);
            Func<CollectorJob, bool> isDataStoreJob = (job) => job.JobType == JobType.Datastores;
            if (destCollectorVersion < new Version(6, 0)) {
                if (jobsToMove.Where(isDataStoreJob).ToList().Count > 0) {
                    ThrowHelper.ThrowClApiMethodFault("MoveMonitoringJobs", Resources.ClApiCollectorVersionNotSupportDatastoreJobs, 0);
                    return;
                }
            }

            // In split mode, SplittedHost and SplittedCluster jobs are grouped by target name plus
            // the second part of the job name. For each group touched by the move, the jobs of
            // that group left behind must already target the destination. For example, moving only
            // host job H1 to D while cluster job C and host job H2 stay on E faults; if C and H2
            // are already on D, the move passes.
            if (splitModeOn) {
                Func<CollectorJob, bool> clusterOrHostPredicate = (CollectorJob job) =>
                    job.JobType == JobType.SplittedHost ||
                    job.JobType == JobType.SplittedCluster;
                Func<CollectorJob, string> grouppingByClusterName = (CollectorJob job) =>
                    job.JobName.TargetName + "/" + job.JobName.Parts[1];
                var hostToClusterUnion = jobsToMove.Where(clusterOrHostPredicate).GroupBy(grouppingByClusterName, StringComparer.OrdinalIgnoreCase);
                var existingClusterToHostUnions = allMonJobsList.Where(clusterOrHostPredicate).GroupBy(grouppingByClusterName, StringComparer.OrdinalIgnoreCase);
                
                foreach (var clusterUnion in hostToClusterUnion) {
                    var existingUnion = existingClusterToHostUnions.First(x => x.Key == clusterUnion.Key);
                    var exceptClusterUnion = existingUnion
                                            .Except(clusterUnion, CollectorJob.Comparer);

                    if (exceptClusterUnion.Any(v => v.TargetCollector != destCollector)) {
                        ThrowHelper.ThrowClApiMethodFault("MoveMonitoringJobs",
                            Resources.ClApiCollectorCannotSplitHostJobs, 0);
                    }
                }
            }
        }

        // Static method
        [ProviderMethod(MethodName = "SetCollectorMonGroup", Static = true)]
        public CompositeObject SetCollectorMonGroup(
            [ProviderMethodParameter("collectorId")] string collectorId, 
            [ProviderMethodParameter("monGroup")] string monGroup) {

            // Each empty or null argument throws ArgumentException with the parameter name as its
            // message.
            if (String.IsNullOrEmpty(collectorId)) {
                throw new ArgumentException("collectorId");
            }
            if (String.IsNullOrEmpty(monGroup)) {
                throw new ArgumentException("monGroup");
            }

            NTrace.post(3, TID, "SetCollectorMonGroup enter" +
                ", Args: collectorId=" + collectorId + ", monGroup=" + monGroup
                );


            // The result carries "__Meta/MethodName" plus "__ReturnValue" entries. Its type is
            // "None" when the change was applied, or "Array" with a Length and one restriction
            // item per blocking cluster.
            CompositeObject result = new CompositeObject("MethodReturn");
            result.AddStringEntry("__Meta/MethodName", "SetCollectorMonGroup");

            using (State.ReadWriteLock.AcquireWriteLock(MIN_TIMEOUT_MS)) {
                var monitoringGroup = State.MonitoringGroups
                        .FirstOrDefault(mg => monGroup.Equals(mg.Name, StringComparison.OrdinalIgnoreCase));
                if (monitoringGroup == null) {
                    throw new ClApiException<InstanceNotFound>(new InstanceNotFound(monGroup), "MonitoringGroup not found.");
                }

                var collectors = State.Collectors;
                var collector = collectors.FirstOrDefault(c => collectorId.Equals(c.Guid));
                if (collector == null) {
                    throw new ClApiException<InstanceNotFound>(new InstanceNotFound(collectorId), "Collector not found.");
                }

                bool splitModeOn = State.SplitClustersMode;
                int clusterIndex = 0;
                if (splitModeOn) {
                    var allMonJobs = JobDataAggregator.GetJobs(State.Targets, splitModeOn, null);
                    // The group join pairs each split cluster job with the host jobs whose first
                    // topology element has the cluster job's first element as its Parent. A
                    // cluster with no host jobs still appears, with an empty HostJobs.
                    var clusterVsHostJobJoin = 
                        from outer in allMonJobs.Where(job => job.JobType == JobType.SplittedCluster)
                        join inner in allMonJobs.Where(job => job.JobType == JobType.SplittedHost)
                        on outer.TopologyElements[0] equals inner.TopologyElements[0].Parent into hostJobs
                        select new { ClusterJob = outer, HostJobs = hostJobs };

                    foreach (var pair in clusterVsHostJobJoin) {
                        var allJobList = pair.HostJobs.Prepend(pair.ClusterJob);
                        // A cluster's job set blocks the change when some, but not all, of its
                        // jobs target this collector. For example, with a cluster job plus 2 host
                        // jobs and only the cluster job here (1 of 3), an item is written at
                        // __ReturnValue/0 listing the 2 host jobs, with Jobs/Count = 2. With 0 of
                        // 3 or 3 of 3, no item is written.
                        var includedInCurrentCollector = allJobList.Count(job => job.TargetCollector == collector);
                        if (includedInCurrentCollector != 0 && includedInCurrentCollector != allJobList.Count()) {
                            var clusterJob = pair.ClusterJob;
                            var clusterNode = clusterJob.TopologyElements[0];
                            var targetName = clusterNode.Target.ConnectionSettings.Host;
                            var itemPrefix = "__ReturnValue/" + clusterIndex;
                            result.AddStringEntry(itemPrefix + "/__Type", "ClusterJobsSplitAcrossMonitoringGroupsRestriction");
                            result.AddStringEntry(itemPrefix + "/NodeName", clusterNode.Name);
                            result.AddStringEntry(itemPrefix + "/NodeId", clusterNode.ID);
                            result.AddStringEntry(itemPrefix + "/TargetName", targetName);

                            int jobIndex = 0;
                            // Only jobs on other collectors are listed. Each is written with its
                            // name parts, type and collector, plus every topology node with its
                            // own collector and monitoring group.
                            foreach (var job in allJobList.Where(job => job.TargetCollector != collector)) {
                                var jobPrefix = itemPrefix + "/Jobs/" + jobIndex;
                                result.AddArrayEntry(jobPrefix + "/FullName", job.JobName.Parts);
                                result.AddStringEntry(jobPrefix + "/Type", job.JobType.ToString());
                                result.AddStringEntry(jobPrefix + "/CollectorId", job.TargetCollector.Guid);
                                result.AddStringEntry(jobPrefix + "/CollectorName", job.TargetCollector.Name);
                                result.AddIntEntry(jobPrefix + "/TopologyNodeCount", job.TopologyElements.Length);
                                for (int j = 0; j < job.TopologyElements.Length; j++) {
                                    var nodePrefix = jobPrefix + "/TopologyNode/" + j;
                                    result.AddStringEntry(nodePrefix + "/Id", job.TopologyElements[j].ID);
                                    result.AddStringEntry(nodePrefix + "/Name", job.TopologyElements[j].Name);
                                    result.AddStringEntry(nodePrefix + "/Type", DataTypeString.ToString(job.TopologyElements[j].GetDataType()));
                                    result.AddStringEntry(nodePrefix + "/CollectorId", job.TopologyElements[j].Collector.Guid);
                                    result.AddStringEntry(nodePrefix + "/CollectorName", job.TopologyElements[j].Collector.Name);
                                    result.AddStringEntry(nodePrefix + "/MonGroupName", job.TopologyElements[j].MonitoringGroup.Name);
                                }
                                jobIndex++;
                            }
                            result.AddIntEntry(itemPrefix + "/Jobs/Count", jobIndex);
                            clusterIndex++;
                        }
                    }

                    if (clusterIndex != 0) {
                        result.AddStringEntry("__ReturnValue/Type", "Array");
                        result.AddIntEntry("__ReturnValue/Length", clusterIndex);
                    } else {
                        result.AddStringEntry("__ReturnValue/Type", "None");
                    }
                } else {
                    result.AddStringEntry("__ReturnValue/Type", "None");
                }

                // The group is changed only when no restriction was recorded, which is always the
                // case when split mode is off. Reassigning orphaned datastore jobs and saving
                // happen under the same write lock as the checks.
                if (clusterIndex == 0) {
                    collector.MonitoringGroup = monitoringGroup;
                    collector.AssignOrphanedDatastoreJobs();
                    State.Save();
                }
            }
            NTrace.post(3, TID, "SetCollectorMonGroup leave.");
            return result;
        }
    }
}

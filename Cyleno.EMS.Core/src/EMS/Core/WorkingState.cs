/*
 * Keeps the in-memory working copy of the EM configuration: targets, collectors, monitoring groups
 * and settings loaded from the database, all guarded by one shared read/write lock. Restore loads
 * everything from the repository under the write lock and then installs the settings observers and
 * the target-removal hook. Save writes the in-memory collections back, deletes repository rows
 * whose DbId has no in-memory match, and commits the context. The target manager calls back
 * through the ITargetManagerAppView members, where a nested merge inspector folds freshly
 * discovered topology into the stored tree and the new elements are balanced per monitoring group
 * before license health is re-evaluated. Setting changes arrive through a config observer and are
 * applied on thread-pool work items.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Cyleno.EMS.Common.Utils;
using Cyleno.EMS.Core.Data.Repository;
using Cyleno.EMS.Core.Data.Model;
using Cyleno.EMS.Core.Licensing;
using Cyleno.EMS.Core.HealthManagement;
using Cyleno.EMS.Core.Helpers;

using Cyleno.EMS.Common.ADT;
using Cyleno.EMS.Common.ADT.Tools;
using Cyleno.EMS.Common.Logging;
using Target = Cyleno.EMS.Core.Data.Model.Target;


namespace Cyleno.EMS.Core
{
   /// <summary>
   /// Serves two roles: target-manager callbacks (availability and topology merge) and snapshot
   /// queries through Query&lt;T&gt;.
   /// </summary>
   public class WorkingState : ITargetManagerAppView, IQueryableSet
   {
      /// <summary>
      /// Assigned once in the constructor through the Context property; every RepositoryFacade and
      /// every commit in this class goes through it.
      /// </summary>
      private Data.Repository.IDbContext _dbContext;

      /// <summary>
      /// These three settings objects stay null until Restore loads them; the matching properties
      /// return null before that.
      /// </summary>
      private CollectorSettings _collectorSettings;
      private CollectionSettings _collectionSettings;
      private EMSettings _emSettings;
      /// <summary>
      /// Cache for the ScomGateway property, filled on first read and replaced by the setter.
      /// </summary>
      private ScomGateway _scomGateway;
      
      /// <summary>
      /// The three collections are created empty in the constructor with this instance as owner,
      /// and Restore clears and refills them.
      /// </summary>
      private readonly TargetCollection _targetCollection;
      private readonly CollectorCollection _collectorCollection;
      private readonly MonitoringGroupCollection _monitoringGroupCollection;
      /// <summary>
      /// Set from outside; while it is null the refresh-period and connection-timeout handlers do
      /// nothing.
      /// </summary>
      private TargetManager _targetManager;
      /// <summary>
      /// Replaced on each SetConfigurationHooks call and disposed by CleanUp.
      /// </summary>
      private ConfigObserver _configObserver;

      /// <summary>
      /// Publishing tasks queued here are held until EnablePerfCountersPublishing switches the
      /// queue on.
      /// </summary>
      private PerfCountersPublishQ m_perfCountersPublishQ;

      private HealthManagement.IHealthReporter m_healthReporter;
      /// <summary>
      /// Holds 0 or 1 and is changed only with Interlocked, so at most one refresh-period apply is
      /// in flight at a time.
      /// </summary>
      private int _isApplyInProgressFlag;

      /// <summary>
      /// The single lock for all working state; it is also handed to the perf-counter queue and to
      /// collectors publishing object counts.
      /// </summary>
      public readonly IReadWriteAccessProvider ReadWriteLock = new ReadWriteLockWrapper();
      private readonly LicenseMap LicenseMap = new LicenseMap();

      private static readonly string TID = "State";

      internal PerfCountersPublishQ PerfCountersPublishQueue => m_perfCountersPublishQ;

      /// <summary>
      /// Receives callbacks from TopologyTools.InspectMerge while the actual topology is merged
      /// into the stored one, and edits the stored tree and the license map as it goes.
      /// </summary>
      private class MergeInspector : IMergeInspector
      {
         /// <summary>
         /// Collects the copies inserted into the stored tree, in callback order;
         /// UpdateTopologyToActual reads it after the merge.
         /// </summary>
         private List<Data.Model.TopologyElement> m_added = new List<Data.Model.TopologyElement>();
         private LicenseMap _licMap;
         
         public MergeInspector(LicenseMap licMap)
         {
            _licMap = licMap;
         }
         public List<Data.Model.TopologyElement> GetNewElements() { return m_added; }

         /// <summary>
         /// Records the copy made by TopologyTools.Copy under the parent, not newElem itself. Only
         /// hosts, clusters and datastore containers are accepted; any other type throws, which
         /// aborts the merge and makes UpdateTopologyToActual reject the pending context changes.
         /// </summary>
         public void ElementAppended(Data.Model.TopologyElement parentElem, Data.Model.TopologyElement newElem)
         {
            var added = Helpers.TopologyTools.Copy(parentElem, newElem);
            switch (added.GetDataType())
            {
               case Data.Model.DataType.Host:
                  var newHost = added as Data.Model.Host;
                  m_added.Add(newHost);
                  break;

               case Data.Model.DataType.Cluster:
                  var newCluster = added as Data.Model.Cluster;
                  m_added.Add(newCluster);
                  break;
               
               case Data.Model.DataType.DatastoreContainer:
                  var dsContainer = added as Data.Model.DatastoreContainer;
                  m_added.Add(dsContainer);
                  break;
               
               default:
                  throw new InvalidOperationException(added.GetDataType().GetName());
            }
         }

         /// <summary>
         /// Hosts and clusters are detached from their collector first; other types keep theirs.
         /// License entries are released before the element leaves the tree.
         /// </summary>
         public void ElementObsolete(Data.Model.TopologyElement obsoleteElem)
         {
            var type = obsoleteElem.GetDataType();
            switch (type)
            {
               case Data.Model.DataType.Host:
                  var host = (obsoleteElem as Data.Model.Host);
                  host.Collector = null;
                  break;
               
               case Data.Model.DataType.Cluster:
                  var cluster = (obsoleteElem as Data.Model.Cluster);
                  cluster.Collector = null;
                  break;
            }
            
            // Prepend puts the element itself ahead of its Children, so its own socket-based
            // license entry is removed along with theirs; elements that are not
            // ISocketBasedLicensedObject are skipped.
            foreach (var elem in obsoleteElem.Children.Prepend(obsoleteElem))
            {
               (elem as ISocketBasedLicensedObject)
                  .IfNotNull(_licMap.RemoveEntry);
            }
            
            obsoleteElem.Remove();
         }

         /// <summary>
         /// Names are synced only for clusters and hosts, using a case-sensitive comparison. If the
         /// rename throws ArgumentException, the old name stays and the attributes are synced
         /// anyway.
         /// </summary>
         public void ElementAreEqual(
            Data.Model.TopologyElement lElem,
            Data.Model.TopologyElement rElem)
         {
            if (lElem.GetDataType() == Data.Model.DataType.Cluster
               || lElem.GetDataType() == Data.Model.DataType.Host)
            {
               if (string.Compare(lElem.Name, rElem.Name) != 0)
               {
                  NTrace.post(TraceLevel.Debug, "MRGI",
                     "Topology merge. Element name change. " +
                     lElem + "->" + rElem);
                  try
                  {
                     lElem.Name = rElem.Name;
                  }
                  catch (ArgumentException ex)
                  {
                     NTrace.post(TraceLevel.Debug, "MRGI", ex.ToString());
                  }
               }
            }

            new UpdateAttribytes(lElem, rElem).Update();
         }
         
         /// <summary>
         /// Makes the stored node's attributes follow the discovered node's: the base DoCompare
         /// pairs the two attribute sets and calls AttrCompareProcess for each pair with a status.
         /// </summary>
         private class UpdateAttribytes: AttributeCompareHelper<Data.Model.TopologyElement>
         {
            private Data.Model.TopologyElement leftNode;
            private Data.Model.TopologyElement rightNode;
            
            /// <summary>
            /// The base comparer works on arrays built by ToArray, so edits to leftNode.Attributes
            /// during DoCompare do not change the sets being compared.
            /// </summary>
            public UpdateAttribytes(Data.Model.TopologyElement left, Data.Model.TopologyElement right)
               : base(left.Attributes.ToArray(), right.Attributes.ToArray())
            {
               this.leftNode = left;
               this.rightNode = right;
            }

            public void Update()
            {
               DoCompare();
            }

            /// <summary>
            /// For Left, the stored value is overwritten with the discovered value. For Right, the
            /// discovered attribute is added to the stored node. For Both, the stored attribute is
            /// removed unless its name matches, ordinally, one of the SSH attribute names, so those
            /// SSH attributes survive. Any other status throws.
            /// </summary>
            protected override void AttrCompareProcess(
               NodeAttribute<Data.Model.TopologyElement> lAttr,
               NodeAttribute<Data.Model.TopologyElement> rAttr,
               AttributeStatus status)
            {
               switch (status)
               {
                  case AttributeStatus.Left:
                     leftNode.Attributes[lAttr.Name] = rAttr.Value;
                     break;
                  
                  case AttributeStatus.Right:
                     leftNode.Attributes.Add(rAttr.Name, rAttr.Value);
                     break;
                  
                  case AttributeStatus.Both:
                     var sshAttributes = Data.Model.SchemaV1.Host.SshAttribytes;
                     if (!Array.Exists(sshAttributes, 
                        (attr) => attr.Name.Equals(lAttr.Name, StringComparison.Ordinal)))
                     {
                        leftNode.Attributes.Remove(lAttr);
                     }
                     break;
                  
                  default:
                     throw new InvalidOperationException(status.GetName());
               }
            }

            /// <summary>
            /// Two boxed ints compare numerically; every other pair compares by ToString. For
            /// example, int 5 and the string "5" are treated as equal.
            /// </summary>
            protected override bool IsAttrValueEqual(
               NodeAttribute<Data.Model.TopologyElement> lAttr,
               NodeAttribute<Data.Model.TopologyElement> rAttr)
            {
               if (lAttr.Value.GetType() == typeof(int)
                   && rAttr.Value.GetType() == typeof(int))
               {
                  return (int) lAttr.Value == (int) rAttr.Value;
               }
                  
               return string.Equals(lAttr.Value.ToString(), rAttr.Value.ToString());
            }
         }
      }

      /// <summary>
      /// A null context is rejected. The settings stay null until Restore runs, and the
      /// perf-counter queue shares ReadWriteLock with this instance.
      /// </summary>
      public WorkingState(Data.Repository.IDbContext databaseContext)
      {
         Assert.ArgumentNotNull(databaseContext, "databaseContext");

         Context = databaseContext;
         _targetCollection = new TargetCollection(this);
         _collectorCollection = new CollectorCollection(this);
         _monitoringGroupCollection = new MonitoringGroupCollection(this);
         
         m_perfCountersPublishQ = new PerfCountersPublishQ(this.ReadWriteLock);
      }

      public TargetCollection Targets => _targetCollection;

      public CollectorCollection Collectors => _collectorCollection;

      public CollectorSettings CollectorSettings => _collectorSettings;
      public CollectionSettings CollectionSettings => _collectionSettings;

      public EMSettings EMSettings => _emSettings;

      public ScomGateway ScomGateway
      {
         get
         {
            // The gateway is loaded lazily. A null result is not cached, so the next read queries
            // the repository again.
            if (_scomGateway == null)
            {
               _scomGateway = new ScomGatewayRepository(Context).GetGateway();
            }

            return _scomGateway;
         }
         set
         {
            new ScomGatewayRepository(Context).SetGateway(value);
            _scomGateway = value;
            
            // AcceptChanges and Save commit every pending change in the context, not just the
            // gateway, under the context's own lock.
            lock (Context.Lock)
            {
               Context.AcceptChanges();
               Context.Save();
            }
         }
      }

      public MonitoringGroupCollection MonitoringGroups => _monitoringGroupCollection;

      public ILicenseMap GetLicenseMap()
      {
         return this.LicenseMap;
      }

      private IDbContext Context
      {
         get => _dbContext;
         set => _dbContext = value;
      }

      public TargetManager TargetManager { get => _targetManager; set => _targetManager = value; }

      public IHealthReporter HealthReporter
      {
         get => m_healthReporter;
         set
         {
            Assert.ArgumentNotNull(value, "HealthReporter");
            m_healthReporter = value;
            // Forwarded so the license map reports its health through the same reporter.
            LicenseMap.HealthReporter = m_healthReporter;
         }
      }

      /// <summary>
      /// Unboxes the stored value directly, so EMSettings must already be loaded by Restore and the
      /// value must be a bool.
      /// </summary>
      internal bool SplitClustersMode =>
         (bool)EMSettings.Get("SplitClusters").Value;

      /// <summary>
      ///    Enables perf. counters publishing after XX seconds
      ///    This needed to let other EM components start up.
      /// </summary>
      /// <param name="secDelay">Delay in seconds</param>
      public void EnablePerfCountersPublishing(int secDelay)
      {
         // Each call queues its own work item, and the sleep blocks a thread-pool thread; for
         // example, 30 sleeps 30000 ms before the queue is enabled.
         Assert.ArgumentGreaterOrEqualZero(secDelay, "secDelay");

         ThreadPoolHelper.QueueUserWorkItem(() =>
         {
            System.Threading.Thread.Sleep(secDelay * 1000);
            PerfCountersPublishQueue.Enabled = true;
         });
      }

      /// <summary>
      /// Use for HotSwap license file feature only (after renewal).
      /// </summary>
      public void DistributeLicense()
      {
         // Waits up to 60000 ms for the write lock. It remaps targets only when a license is
         // already attached to the map.
         using (ReadWriteLock.AcquireWriteLock(60000))
         {
            if (LicenseMap.IsLicenseAttached)
            {
               foreach (var target in Targets)
               {
                  target.MapLicense();
               }
            }
         }
      }
      
      /// <summary>
      /// Attaches the new license, remaps every target, and only then re-evaluates health, so
      /// health reflects the fully remapped state.
      /// </summary>
      public void DistributeLicense(Licensing.License lic)
      {
         using (ReadWriteLock.AcquireWriteLock(60000))
         {
            LicenseMap.AttachLicense(lic);

            foreach (var target in Targets)
            {
               target.MapLicense();
            }
            
            LicenseMap.EvaluateHealthState();
         }
      }

      /// <summary>
      /// The license is attached first and settings are loaded next. Monitoring groups and
      /// collectors are filled before targets because RepositoryReadTargets resolves collector
      /// references against the in-memory Collectors.
      /// </summary>
      public void Restore(License license)
      {
         using (ReadWriteLock.AcquireWriteLock(60000))
         {
            LicenseMap.AttachLicense(license);

            var Repository = new RepositoryFacade(Context);

            // The as casts yield null when the repository returns a different collection type.
            _collectorSettings = Repository.GetAll<ICollectorSetting>() as CollectorSettings;
            _collectionSettings = Repository.GetAll<ICollectionSetting>() as CollectionSettings;
            _emSettings = Repository.GetAll<IEMSetting>() as EMSettings;
            
            // Clearing before refilling lets a repeated Restore replace the state rather than
            // append to it.
            MonitoringGroups.Clear();
            foreach (var monitoringGroup in Repository.GetAll<MonitoringGroup>())
            {
               MonitoringGroups.Add(monitoringGroup);
            }

            Collectors.Clear();
            foreach (var collector in Repository.GetAll<Data.Model.Collector>())
               Collectors.Add(collector);

            Targets.Clear();
            foreach (var target in RepositoryReadTargets(Repository))
            {
               Targets.Add(target);
            }

            // The hooks are installed last, after EMSettings and Targets are loaded;
            // SetConfigurationHooks needs EMSettings.
            SetConfigurationHooks();
            SetTargetHooks();
         }
      }

      public void Save()
      {
         try
         {
            // Holds the read lock, so the in-memory collections cannot change while they are
            // written out.
            using (ReadWriteLock.AcquireReadLock(60000))
            {
               var Repository = new RepositoryFacade(Context);
               
               // Repository targets are read through RepositoryReadTargets, and each GetByDbId
               // lookup decides whether a stored row still exists in memory.
               this.Save(Repository, RepositoryReadTargets(Repository), Targets, Targets.GetByDbId);
               this.Save(Repository, Repository.GetAll<Collector>(), Collectors, Collectors.GetByDbId);
               this.Save(Repository, Repository.GetAll<MonitoringGroup>(), MonitoringGroups, MonitoringGroups.GetByDbId);

               Repository.Save(_collectorSettings);
               Repository.Save(_collectionSettings);
               Repository.Save(_emSettings);
               
               lock (Context.Lock)
               {
                  Context.AcceptChanges();
                  Context.Save();
               }
            }
         }
         catch (Exception)
         {
            // On any failure, pending context changes are discarded and the exception propagates
            // to the caller.
            Context.RejectChanges();
            throw;
         }
      }

      public void CleanUp()
      {
         DisposeHelper.NullSafeDispose(ref _configObserver);
      }

      /// <summary>
      /// These overloads take no timeout, and the caller must dispose the returned lock.
      /// </summary>
      public ILock ReadLock() => ReadWriteLock.AcquireReadLock();
      public ILock WriteLock() => ReadWriteLock.AcquireWriteLock();

      private delegate T GetById<T>(int dbid);
      
      /// <summary>
      /// Deletions are collected before anything is saved and applied after all saves. For example,
      /// if the repository holds DbIds 1, 2 and 3 and memory holds 1, 3 and a new entity, all three
      /// in-memory entities are saved and 2 is deleted.
      /// </summary>
      private void Save<T>(Data.Repository.RepositoryFacade Repository,
         IEnumerable<T> repositoryEnumerator,
         IEnumerable<T> stateEnumerator,
         GetById<T> GetById) where T: Data.Repository.IDataEntity
      {
         var deleted = new List<T>();
         foreach (var repoEntity in repositoryEnumerator)
         {
            var state = GetById(repoEntity.DbId);
            if (state == null)
               deleted.Add(repoEntity);
         }

         foreach (var entity in stateEnumerator)
            Repository.Save(entity);

         foreach (var entity in deleted)
            Repository.Delete(entity);
      }

      /// <summary>
      /// This is a lazy iterator: collector lookups run only during enumeration and use whatever
      /// Collectors holds at that moment. A null or unknown CollectorDbId leaves the element or
      /// target without a collector.
      /// </summary>
      private IEnumerable<Data.Model.Target> RepositoryReadTargets(Data.Repository.RepositoryFacade Repository)
      {
         var targets = Repository.GetAll<Data.Model.Target>();
         foreach (var target in targets)
         {
            var topo = target.Topology.GetAllTopologyElements();
            foreach (var elem in topo)
               elem.EntityInstanceSetCollector(GetCollectorByDbId(elem.CollectorDbId));

            target.Collector = GetCollectorByDbId(target.CollectorDbId);
            yield return target;
         }
      }

      /// <summary>
      /// Scans the collection linearly; a null id or no match returns null.
      /// </summary>
      private Data.Model.MonitoringGroup GetMonitoringGroupByDbId(int? id)
      {
         if (!id.HasValue)
            return null;

         foreach (var item in MonitoringGroups)
         {
            if (item.DbId == id && id.HasValue)
               return item;
         }

         return null;
      }

      /// <summary>
      /// Same linear lookup as above, over Collectors.
      /// </summary>
      private Data.Model.Collector GetCollectorByDbId(int? id)
      {
         if (!id.HasValue)
            return null;

         foreach (var item in Collectors)
         {
            if (item.DbId == id && id.HasValue)
               return item;
         }

         return null;
      }

      /// <summary>
      ///    Runs BalanceTopology MaintenanceJobs and removes them from Db
      /// </summary>
      public void ExcecuteMaintenanceJobs()
      {
         // Waits only 1000 ms for the write lock.
         using (ReadWriteLock.AcquireWriteLock(1000))
         {
            // ToArray takes a snapshot of the matching rows, so deleting them inside the loop does
            // not disturb the iteration.
            var balanceJobs = Context.DataSet.MaintenanceJobs
               .Where(row => "BalanceTopology".Equals(row.Action))
               .ToArray();

            if (balanceJobs.Length > 0)
            {
               for (var i = 0; i < balanceJobs.Length; ++i)
               {
                  NTrace.post(TraceLevel.Info, TID, "Perform to run Db maintenance job BalanceTopology");
                  var row = balanceJobs[i];
                  NTrace.post(TraceLevel.Info, TID, "Job arguments: " + row.CommandLine);

                  try
                  {
                     // A null command line becomes an empty string and yields no ints. Tokens that
                     // do not parse are dropped, so "12 abc 7" gives [12, 7].
                     var args = (row.CommandLine ?? string.Empty).Split(' ');
                     var ints = args
                        .Where(a => int.TryParse(a, out var p))
                        .Select(int.Parse)
                        .ToArray();

                     DbMaintenanceExcecuteBalance(ints);
                  }
                  catch (Exception ex)
                  {
                     NTrace.post(TraceLevel.Error, TID, ex.ToString());
                  }
                  finally
                  {
                     // The row is deleted even when balancing fails, so a failed job is logged and
                     // not retried.
                     row.Delete();
                  }
               }

               // Commits once, after all jobs have run, and only when at least one job existed.
               Context.Save();
            }
         }
      }

      private void DbMaintenanceExcecuteBalance(int[] nodes)
      {
         if (nodes != null || nodes.Length > 0)
         {
            // Container elements are excluded, and the rest are matched by DbId; for example,
            // nodes [12, 7] balances the elements with DbId 12 or 7 across all targets.
            var elems = Targets
               .SelectMany(targ => targ.Topology.GetAllTopologyElements()
                  .Where(el => !(el.GetDataType() == DataType.TopologyContainer)));

            Balance(elems.Where(elem => nodes.Any(dbid => dbid == elem.DbId)));
         }
      }

      //events

      private void UpdateTargetRefreshPeriod(IEMSetting setting, object state)
      {
         if (TargetManager != null)
         {
            if (!(setting.Value is int))
            {
               NTrace.Error(TID, "Cannot apply IntervalFrequency. Type mismatch.");
               return;
            }
            else
            {
               var value = (int)setting.Value;
               if (Interlocked.CompareExchange(ref _isApplyInProgressFlag, 1, 0) == 0)
               {
                  ThreadPoolHelper.QueueUserWorkItem<int>((timeout) =>
                  {
                     try
                     {
                        var milliseconds = timeout * 1000; //NOTE: Convert sec to ms
                        TargetManager.IntervalFrequency = milliseconds;
                     }
                     catch (Exception e)
                     {
                        NTrace.Error(TID, "Failed apply new IntervalFrequency value. Error: " + e);
                     }
                     finally
                     {
                        Interlocked.Decrement(ref _isApplyInProgressFlag);
                     }
                  }, value);
               }
               else
               {
                  NTrace.post(TraceLevel.Warning, TID,
                     "Skip applying IntervalFrequency for TargetManager. " +
                     "Reason: previous configuration has been not applied yet. " +
                     "Value: " + (setting.Value.ToString() ?? "<NULL>"));
               }
            }
         }
      }
      
      /// <summary>
      /// No in-flight guard here: every change queues its own work item. The value is converted to
      /// milliseconds before queueing, so 30 becomes 30000.
      /// </summary>
      private void UpdateTargetConnectionTimeout(IEMSetting setting, object state)
      {
         if (this.TargetManager != null)
         {
            if (!(setting.Value is int))
            {
               NTrace.Error(TID, "Cannot apply TargetConnectionTimeout. Type mismatch.");
               return;
            }
            else
            {
               var value = (int)setting.Value;
               ThreadPoolHelper.QueueUserWorkItem<int>((timeoutMs) =>
               {
                  try
                  {
                     this.TargetManager.TargetConnectionTimeoutMs = timeoutMs;
                  }
                  catch (Exception e)
                  {
                     NTrace.Error(TID, "Failed apply new TargetConnectionTimeout value. Error: " + e);
                  }
               }, value * 1000);
            }
         }
      }

      /// <summary>
      /// The string is handed unchanged to NTrace.ChangeTraceLevel; non-string values are logged
      /// and ignored.
      /// </summary>
      private void ChangeTraceLevel(IEMSetting setting, object state)
      {
         if (!(setting.Value is string))
         {
            NTrace.Error(TID, "Cannot apply configuration. Type mismatch.");
            return;
         }
         else
         {
            NTrace.ChangeTraceLevel((string)setting.Value);
         }
      }

      /// <summary>
      /// The new value is only type-checked; RebalanceAll recomputes collector assignments and Save
      /// then persists them.
      /// </summary>
      private void ChangeSplitClusters(IEMSetting setting, object state)
      {
         if (!(setting.Value is bool))
         {
            NTrace.Error(TID, "Cannot apply configuration. Type mismatch.");
            return;
         }

         RebalanceAll();
         Save();
      }

      /// <summary>
      /// Copies each collection under the read lock, so callers can enumerate the result after the
      /// lock is released. Only Collector, Target and MonitoringGroup are supported; any other type
      /// throws with its full name.
      /// </summary>
      public IEnumerable<T> Query<T>() where T : class
      {
         using (ReadWriteLock.AcquireReadLock(5000))
         {
            Type typeOf = typeof(T);

            if (typeOf == typeof(Data.Model.Collector))
               return Collectors.CopyToList().Cast<T>();

            if (typeOf == typeof(Data.Model.Target))
               return Targets.CopyToList().Cast<T>();

            if (typeOf == typeof(Data.Model.MonitoringGroup))
               return MonitoringGroups.CopyToList().Cast<T>();

            throw new ArgumentException(typeOf.FullName);
         }
      }

      void ITargetManagerAppView.SetTargetAvailable(Target target)
      {
         // Both availability updates run under the write lock through Locked, with a 60000 ms
         // wait.
         Locked(target.SetAvailable);
      }

      void ITargetManagerAppView.SetTargetUnavailable(Target target, Exception cause)
      {
         Locked(target.SetUnavailable, cause);
      }

      /// <summary>
      /// Only bound targets are merged. New hosts take their parent's monitoring group and are
      /// balanced only if that cluster is Checked. New clusters and datastore containers take the
      /// target's group and are balanced only when the target auto-balances. Afterwards,
      /// perf-counter publishing is queued for the target and for each collector's object count.
      /// </summary>
      void ITargetManagerAppView.UpdateTopologyToActual(Target target, Data.Model.Topology actual)
      {
         try
         {
            using (ReadWriteLock.AcquireWriteLock(60000))
            {
               if (target.IsBinded)
               {
                  try
                  {
                     var insp = new MergeInspector(LicenseMap);
                     Helpers.TopologyTools.InspectMerge(target.Topology, actual, insp);
                     
                     var newElements = insp.GetNewElements();

                     var needBalance = new List<Data.Model.TopologyElement>();
                     foreach (var el in newElements)
                     {
                        switch (el.GetDataType())
                        {
                           case Data.Model.DataType.Host:
                              var newHost = el as Data.Model.Host;
                              // The cast assumes every new host sits directly under a cluster.
                              if ((newHost.Parent as Data.Model.Cluster).Checked)
                              {
                                 needBalance.Add(newHost);
                              }

                              newHost.MonitoringGroup = newHost.Parent.MonitoringGroup;
                              NTrace.Info(TID,
                                 $"New host {newHost.Name} added to the monitoring group {newHost.MonitoringGroup.Name}");
                              break;
                           
                           case Data.Model.DataType.Cluster:
                              var cluster = el as Data.Model.Cluster;
                              if (target.AutoBalance)
                              {
                                 needBalance.Add(cluster);
                                 // A new cluster is balanced together with its hosts.
                                 needBalance.AddRange(cluster.Children);
                              }

                              cluster.MonitoringGroup = target.MonitoringGroup;
                              NTrace.Info(TID,
                                 $"New cluster {cluster.Name} added to the monitoring group {cluster.MonitoringGroup.Name}");
                              break;
                           
                           case Data.Model.DataType.DatastoreContainer:
                              var dsContainer = el as Data.Model.DatastoreContainer;
                              if (target.AutoBalance)
                              {
                                 needBalance.Add(dsContainer);
                              }

                              dsContainer.MonitoringGroup = target.MonitoringGroup;
                              NTrace.Info(TID,
                                 $"New datastore container for VC {target.ConnectionSettings.Host} " +
                                 $"added to the monitoring group {dsContainer.MonitoringGroup.Name}");
                              break;
                           
                           default:
                              throw new InvalidOperationException(el.GetDataType().GetName());
                        }
                     }
                     
                     Balance(needBalance);

                     PerfCountersPublishQueue.AddTask(target.PublishPerfCounterData);

                     foreach (var collector in Collectors)
                     {
                        PerfCountersPublishQueue.AddTask(collector.PublishObjectCount);
                     }
                  }
                  catch (Exception)
                  {
                     // A failed merge or balance discards pending context changes before
                     // rethrowing.
                     Context.RejectChanges();
                     throw;
                  }
               }
            }
         }
         catch (LockTimeoutException timeoutEx)
         {
            // If the write lock cannot be taken, this topology update is only logged as a warning.
            NTrace.Warn(TID, "UpdateTopologyToActual failed. Reason: " + timeoutEx.Message);
         }
      }

      void ITargetManagerAppView.SaveChanges()
      {
         Save();
      }

      private void SetTargetHooks()
      {
         this.Targets.ItemRemoved += TargetRemoveEventHandler;
      }

      /// <summary>
      /// After a target is removed, each collector republishes its object count; failures are
      /// logged so they do not propagate into the removal.
      /// </summary>
      private void TargetRemoveEventHandler(Target target)
      {
         try
         {
            foreach (var item in Collectors)
            {
               item.PublishObjectCount(ReadWriteLock);
            }
         }
         catch (Exception ex)
         {
            NTrace.post(TraceLevel.Error, TID, ex.ToString());
         }
      }
      
      private void SetConfigurationHooks()
      {
         // The previous observer is disposed first, so a repeated Restore does not keep the old
         // handlers registered.
         DisposeHelper.NullSafeDispose(ref _configObserver);
         _configObserver = new ConfigObserver(EMSettings);

         _configObserver.AddHandler("TargetRefreshPeriod", UpdateTargetRefreshPeriod, null);
         _configObserver.AddHandler("TargetConnectionTimeout", UpdateTargetConnectionTimeout, null);
         _configObserver.AddHandler("TraceLevel", ChangeTraceLevel, null);
         _configObserver.AddHandler("SplitClusters", ChangeSplitClusters, null);
      }

      /// <summary>
      /// Both overloads run the action under the write lock with a 60000 ms wait.
      /// </summary>
      private void Locked(Action action)
      {
         using (ReadWriteLock.AcquireWriteLock(60000))
         {
            action.Invoke();
         }
      }

      private void Locked<T>(Action<T> action, T arg)
      {
         using (ReadWriteLock.AcquireWriteLock(60000))
         {
            action.Invoke(arg);
         }
      }

      /// <summary>
      /// Clears the collector of each element, then re-evaluates license health once.
      /// </summary>
      internal void UnBalance(IEnumerable<TopologyElement> elements)
      {
         foreach (var element in elements)
         {
            element.Collector = null;
         }
         this.LicenseMap.EvaluateHealthState();
      }

      public void Balance(TopologyElement element)
      {
         // Wraps a single element so it follows the same grouping path as a batch.
         Balance(Enumerable.Empty<TopologyElement>().Prepend(element));
      }

      /// <summary>
      /// Groups the elements by monitoring group and adds related elements. A host's parent joins
      /// when that parent is unchecked or not split, and a target's unchecked datastore container
      /// joins for any non-container element. Each group then balances its list once, and health is
      /// re-evaluated. For example, host H in cluster C with Split false, both in group G, results
      /// in G.Balance([H, C]), plus the container if it is unchecked.
      /// </summary>
      public void Balance(IEnumerable<TopologyElement> elements)
      {
         var groups_elements = new Dictionary<MonitoringGroup, List<TopologyElement>>();

         foreach (var element in elements)
         {
            AddElementToBalance(groups_elements, element);
            if (element.GetDataType() == DataType.Host
	             && (!(element.Parent as IBusinessView).Checked
                  || !(element.Parent as IBusinessView).Split))
            {
               AddElementToBalance(groups_elements, element.Parent);
            }

            if (element.GetDataType() != DataType.DatastoreContainer
                && element.Target.DatastoreContainer != null
                && !element.Target.DatastoreContainer.Checked)
            {
               AddElementToBalance(groups_elements, element.Target.DatastoreContainer);
            }
         }

         foreach (var pair in groups_elements)
         {
            pair.Key.Balance(pair.Value);
         }

         this.LicenseMap.EvaluateHealthState();
      }

      private void AddElementToBalance(Dictionary<MonitoringGroup, List<TopologyElement>> groups_elements, TopologyElement element)
      {
         // The element's monitoring group is the dictionary key, so it must not be null; the
         // Contains check keeps each element at most once per list.
         var group = element.MonitoringGroup;
         if (!groups_elements.ContainsKey(group))
         {
            groups_elements.Add(group, new List<TopologyElement>());
         }

         if (!groups_elements[group].Contains(element))
         {
            groups_elements[group].Add(element);
         }
      }

      /// <summary>
      /// Delegates to each group's own Rebalance, one group at a time.
      /// </summary>
      internal void RebalanceAll()
      {
         foreach (var monitoringGroup in MonitoringGroups)
         {
            monitoringGroup.Rebalance();
         }
      }
   }
}

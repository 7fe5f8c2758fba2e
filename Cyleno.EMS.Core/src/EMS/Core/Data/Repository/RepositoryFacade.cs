/*
 * Routes reads, saves and deletes of model objects to per-table repositories, putting composite
 * objects together on read and taking them apart on write. GetAll picks a branch by the exact
 * generic type and, for targets, collectors and monitoring groups, attaches connection settings,
 * topology or collector settings loaded from their own repositories. Save and Delete dispatch on
 * the object's runtime type to private handlers that walk its child objects. Each handler ends in
 * SaveEntity or DeleteEntity, which call a method named Save or Delete on the repository that
 * RepositoryProvider returns. One MonitoringGroupRepository lives as long as the facade and is
 * passed as the monitoring-group resolver to the target, collector and topology repositories that
 * GetAll builds.
 */
using Cyleno.EMS.Common.ADT;
using Cyleno.EMS.Common.Reflection;
using Cyleno.EMS.Common.Utils;
using Cyleno.EMS.Core.Data.Model;

namespace Cyleno.EMS.Core.Data.Repository
{
    public class RepositoryFacade : IRepositoryFacade
    {
        IDbContext _context;
        /// <summary>
        /// Built once over the same context; SaveEntity and DeleteEntity look up the per-entity
        /// repository through it.
        /// </summary>
        RepositoryProvider _repoProvider;

        /// <summary>
        /// Shared resolver for monitoring-group ids, so every read in GetAll resolves groups
        /// through one instance.
        /// </summary>
        MonitoringGroupRepository _mgRepo;

        public RepositoryFacade(IDbContext context)
        {
            _context = context;
            _repoProvider = new RepositoryProvider(_context);

            _mgRepo = new MonitoringGroupRepository(_context);
        }

        /// <summary>
        /// Forwards to the shared monitoring group repository, the same instance GetAll hands to
        /// its repositories.
        /// </summary>
        public void ClearCahe()
        {
            _mgRepo.ClearCashe();
        }

        /// <summary>
        /// Returns a fully loaded list for the seven supported types and throws ArgumentException
        /// with the type's full name for any other T.
        /// </summary>
        public System.Collections.Generic.IEnumerable<T> GetAll<T>()
        {
            // Exact type equality, not assignability: GetAll of a derived or implementing type
            // falls through to the exception.
            if (TypeIsEquals<T, Target>())
            {
                var targetRepo = new TargetRepository(DbContext, _mgRepo);
                var list = targetRepo.GetAll();

                var connRepo = new ConnectionSettingsRepository(DbContext);
                var topoRepo = new TopologyRepository(DbContext, _mgRepo);

                // Each target gets its connection settings and topology from two further lookups
                // by its DbId.
                foreach (var target in list)
                {
                    target.ConnectionSettings = connRepo.GetByTargetId(target.DbId);
                    var topo = topoRepo.GetByTargetId(target.DbId);
                    target.Topology = topo;
                }

                // The branch has already matched T, so this cast yields the loaded list and not
                // null.
                return list as System.Collections.Generic.IEnumerable<T>;
            }
            if (TypeIsEquals<T, ConnectionSettings>())
            {
                return new ConnectionSettingsRepository(DbContext).GetAll() as System.Collections.Generic.IEnumerable<T>;
            }
            if (TypeIsEquals<T, Collector>())
            {
                var list = new CollectorRepository(DbContext, _mgRepo).GetAll();

                foreach (var element in list)
                {
                    // A new settings repository is built per collector, reading the
                    // Collector-level settings keyed by that collector's DbId.
                    element.CollectorSettings = new CollectorSettingRepository(DbContext)
                                                        .GetSettings( SettingsLevel.Collector, element.DbId);
                }

                return list as System.Collections.Generic.IEnumerable<T>;
            }
            if (TypeIsEquals<T, Model.MonitoringGroup>())
            {
                var list = _mgRepo.GetAll();

                foreach (var element in list)
                {
                    element.CollectorSettings = new CollectorSettingRepository(DbContext).GetSettings(SettingsLevel.MonitoringGroup, element.DbId);
                }

                return list as System.Collections.Generic.IEnumerable<T>;
            }
            // Enterprise-wide settings use object id 0, the same level and id that the
            // one-argument save overloads write.
            if (TypeIsEquals<T, Model.ICollectorSetting>())
            {
                return new CollectorSettingRepository(DbContext).GetSettings(SettingsLevel.EnterpriseManager, 0) as System.Collections.Generic.IEnumerable<T>;
            }
            if (TypeIsEquals<T, ICollectionSetting>())
            {
                return new CollectionSettingRepository(DbContext).GetSettings(SettingsLevel.EnterpriseManager, 0) as System.Collections.Generic.IEnumerable<T>;
            }
            if (TypeIsEquals<T, IEMSetting>())
            {
                return new EMSettingRepository(DbContext).GetSettings() as System.Collections.Generic.IEnumerable<T>;
            }
            throw new System.ArgumentException( typeof(T).FullName );
        }

        /// <summary>
        /// Throws on null; for a known type, runs the handler that saves the object and its
        /// children, and otherwise hands the object to RaiseHandlerNotFound.
        /// </summary>
        public void Save(object entity)
        {
            Assert.ArgumentNotNull(entity, "entity");
            new TypeMatching(entity)
                .Match<Target                >(SaveTarget)
                .Match<TopologyElement       >(SaveTopology)
                .Match<TopologyAttribute     >(SaveEntity)
                .Match<ConnectionSettings    >(SaveConnectionSettings)
                .Match<Collector             >(SaveCollector)
                .Match<MonitoringGroup       >(SaveMonitoringGroup)
                .Match<CollectorSettings     >(SaveCollectorSettings)
                .Match<CollectionSettings    >(SaveCollectionSettings)
                .Match<EMSettings            >(SaveEMSettings)
                .Match<ScomGateway           >(SaveScomGateway)
                .MatchNotFound(RaiseHandlerNotFound);
        }

        /// <summary>
        /// Has fewer handlers than Save: ConnectionSettings, the settings collections and
        /// ScomGateway have none in this chain.
        /// </summary>
        public void Delete(object entity)
        {
            Assert.ArgumentNotNull(entity, "entity");
            new TypeMatching(entity)
                .Match<Target            >(DeleteTarget)
                .Match<TopologyElement   >(DeleteTopology)
                .Match<TopologyAttribute >(DeleteEntity)
                .Match<Collector         >(DeleteCollector)
                .Match<MonitoringGroup   >(DeleteMonitoringGroup)
                .MatchNotFound(RaiseHandlerNotFound);
        }

        /// <summary>
        /// The target row is written first, then its connection settings, then its topology; the
        /// topology step removes deleted elements only when the topology's target has a DbId above
        /// -1.
        /// </summary>
        private void SaveTarget(Target target)
        {
            SaveEntity(target);
            SaveConnectionSettings(target.ConnectionSettings);
            SaveTopology(target.Topology);
        }

        /// <summary>
        /// Saves every typed node of the tree and brings each node's stored attributes in line with
        /// its in-memory list.
        /// </summary>
        private void SaveTopology(TopologyElement topologyElement)
        {
            foreach (var node in BaseTreeTraversal<TopologyElement>.Traverse(topologyElement))
            {
                // Nodes whose data type is Undefined are skipped, so neither they nor their
                // attributes are written.
                if (node.GetDataType() != DataType.Undefined)
                {
                    SaveEntity(node);

                    var topoAttrRepo = new TopologyAttributeRepository(DbContext);
                    // Each in-memory attribute must be a TopologyAttribute, or the cast throws
                    // InvalidCastException.
                    var topoNodeAttrIDs = node.Attributes.ConvertAll(delegate(NodeAttribute<TopologyElement> topoAttr)
                                            {
                                                return ((TopologyAttribute)topoAttr).DbId;
                                            });
                    // Stored attributes whose ids are missing from the node are gathered before
                    // any save, so attributes inserted in this pass never land in this list.
                    var removedAttributes = new System.Collections.Generic.List<TopologyAttribute>();

                    foreach (var dbAttr in topoAttrRepo.GetAttributesByNodeId(node.DbId))
                    {
                        if (topoNodeAttrIDs.Contains(dbAttr.DbId) == false)
                        {
                            removedAttributes.Add(dbAttr);
                        }
                    }

                    foreach (TopologyAttribute topoAttr in node.Attributes)
                    {
                        SaveEntity(topoAttr);
                    }

                    foreach (var removedAttr in removedAttributes)
                    {
                        DeleteEntity(removedAttr);
                    }
                }
            }
        }

        /// <summary>
        /// With a saved target, elements present in the stored topology but missing from this one
        /// are deleted first; the remaining tree is saved either way.
        /// </summary>
        private void SaveTopology(Topology topology)
        {
            if (topology.Target != null &&
                topology.Target.DbId > -1) // target is saved in the repository
            {
                var topoRepo = new TopologyRepository(DbContext);
                var dbTopology = topoRepo.GetByTargetId(topology.Target.DbId);

                // Example: stored elements with ids 4, 7 and 9 and in-memory ids 4 and 9 lead to
                // DeleteTopology on element 7 and its subtree.
                var topology_itemsList = topology.GetTopologyElements(true);

                foreach (var dbElement in dbTopology.GetTopologyElements(true))
                {
                    var res = FindDataEntityByID(topology_itemsList, dbElement.DbId);
                    if (res == null)
                    {
                        //element is removed from the database
                        DeleteTopology(dbElement);
                    }
                }
            }
            // Runs even when the target is null or unsaved; only the pruning above depends on the
            // target.
            SaveTopology(topology.Container as TopologyElement);
        }

        private void SaveConnectionSettings(ConnectionSettings connectionSettings)
        {
            SaveEntity(connectionSettings);
        }

        /// <summary>
        /// Dependent rows go first, then the target row: topology nodes with their attributes, then
        /// connection settings.
        /// </summary>
        private void DeleteTarget(Target target)
        {
            DeleteTopology(target.Topology.Container);
            DeleteEntity(target.ConnectionSettings);
            DeleteEntity(target);
        }

        /// <summary>
        /// Within each node, its attributes are deleted before the node itself.
        /// </summary>
        private void DeleteTopology(TopologyElement topologyElement)
        {
            foreach (var node in BaseTreeTraversal<TopologyElement>.Traverse(topologyElement))
            {
                foreach (TopologyAttribute topoAttr in node.Attributes)
                {
                    DeleteEntity(topoAttr);
                }
                DeleteEntity(node);
            }
        }

        /// <summary>
        /// The collector is saved before its settings, which are tagged with its DbId at Collector
        /// level.
        /// </summary>
        private void SaveCollector(Collector collector)
        {
            SaveEntity(collector);
            SaveCollectorSettings(collector.CollectorSettings, SettingsLevel.Collector, collector.DbId);
        }

        private void DeleteCollector(Collector collector)
        {
            DeleteCollectorSettings(collector.CollectorSettings);
            DeleteEntity(collector);
        }

        private void SaveMonitoringGroup(MonitoringGroup monitoringGroup)
        {
            SaveEntity(monitoringGroup);
            SaveCollectorSettings(monitoringGroup.CollectorSettings, SettingsLevel.MonitoringGroup, monitoringGroup.DbId);
        }

        private void DeleteMonitoringGroup(MonitoringGroup monitoringGroup)
        {
            DeleteCollectorSettings(monitoringGroup.CollectorSettings);
            DeleteEntity(monitoringGroup);
        }

        private void SaveCollectorSettings(CollectorSettings settings)
        {
            SaveCollectorSettings(settings, SettingsLevel.EnterpriseManager, 0);
        }

        /// <summary>
        /// Stamps every kept setting with the given level and owner id before writing it.
        /// </summary>
        private void SaveCollectorSettings(CollectorSettings settings, SettingsLevel level, int object_ID)
        {
            foreach (var setting in settings)
            {
                // A setting that holds its default value and is not marked as overridden gets its
                // row deleted rather than saved, so only non-default or overridden values stay
                // stored.
                if(setting.IsDefaultValue && !setting.Overriden)
                {
                    DeleteEntity(setting);
                    continue;
                }

                setting.Level = level;
                setting.Object_ID = object_ID;
                SaveEntity(setting);
            }
        }

        private void DeleteCollectorSettings(CollectorSettings settings)
        {
            foreach (var setting in settings)
            {
                DeleteEntity(setting);
            }
        }

        private void SaveCollectionSettings(CollectionSettings settings)
        {
            SaveCollectionSettings(settings, SettingsLevel.EnterpriseManager, 0);
        }

        /// <summary>
        /// Writes all given settings, then deletes stored rows for the same level and owner whose
        /// names are no longer in the collection.
        /// </summary>
        private void SaveCollectionSettings(CollectionSettings settings, SettingsLevel level, int object_ID)
        {
            foreach(var setting in settings)
            {
                setting.Level = level;
                setting.Object_ID = object_ID;
                SaveEntity(setting);
            }

            //remove old settings
            var repo = new CollectionSettingRepository(DbContext);
            // Read after the saves above, so it also returns the rows just written; those match by
            // name and are kept.
            var oldSettings = repo.GetSettings(level, object_ID);
            foreach(var oldSetting in oldSettings)
            {
                // Example: stored A and B, new settings A and C; A and C are saved, the query
                // returns A, B and C, and only B is deleted.
                if(settings.Contains(oldSetting.Name) == false)
                {
                    DeleteEntity(oldSetting);
                }
            }
        }

        private void DeleteCollectionSettings(CollectionSettings settings)
        {
            foreach(var setting in settings)
            {
                DeleteEntity(setting);
            }
        }

        /// <summary>
        /// Unlike collector settings, any item at its default value is deleted, with no overridden
        /// check and no level or owner id.
        /// </summary>
        private void SaveEMSettings(EMSettings settings)
        {
            foreach(var item in settings)
            {
                if(item.IsDefaultValue)
                {
                    DeleteEntity(item);
                    continue;
                }
                SaveEntity(item);
            }
        }

        private void SaveScomGateway(ScomGateway gateway)
        {
            SaveEntity(gateway);
        }

        /// <summary>
        /// Calls the repository's method named Save by reflection, so every repository
        /// RepositoryProvider returns needs a method of that name that accepts the entity.
        /// </summary>
        private void SaveEntity(IDataEntity entity)
        {
            TypeHelper.InvokeMethod(RepositoryProvider.GetRepositoryFor(entity), "Save", entity);
        }

        private void DeleteEntity(IDataEntity entity)
        {
            TypeHelper.InvokeMethod(RepositoryProvider.GetRepositoryFor(entity), "Delete", entity);
        }

        bool TypeIsEquals<Arg1, Arg2>()
        {
            return typeof(Arg1).Equals(typeof(Arg2));
        }

        /// <summary>
        /// Reached from the MatchNotFound step of Save and Delete; the exception message is the
        /// entity's full type name.
        /// </summary>
        void RaiseHandlerNotFound(object entityObj)
        {
            throw new System.ArgumentException( entityObj.GetType().FullName );
        }

        RepositoryProvider RepositoryProvider
        {
            get { return _repoProvider; }
        }

        /// <summary>
        /// Linear search by DbId; returns default (null for reference types) when nothing matches,
        /// which SaveTopology takes to mean the element was removed.
        /// </summary>
        T FindDataEntityByID<T>(System.Collections.Generic.List<T> list, int dbID) where T : IDataEntity
        {
            foreach (var item in list)
            {
                if (item.DbId == dbID)
                {
                    return item;
                }
            }
            return default(T);
        }

        IDbContext DbContext
        {
            get { return _context; }
        }
    }
}

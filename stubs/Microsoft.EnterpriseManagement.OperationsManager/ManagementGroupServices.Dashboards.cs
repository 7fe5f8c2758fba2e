// Stand-in for the Operations Manager SDK (dashboard data providers, 021): class and object
// queries of the dashboards (classes by id, related objects, monitor states), the monitoring
// service (monitors, their hierarchy, rules) and the operational data service (performance data
// read from the management group's performance samples).
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EnterpriseManagement.Common;
using Microsoft.EnterpriseManagement.Configuration;
using Microsoft.EnterpriseManagement.Monitoring;

namespace Microsoft.EnterpriseManagement
{
    public sealed partial class EntityTypeManagement
    {
        public IList<ManagementPackClass> GetClasses()
        {
            lock (_group.Store)
                return _group.Store.Packs.SelectMany(p => p.Elements).OfType<ManagementPackClass>().ToList();
        }

        /// <summary>The classes of those ids (each once, unknown ids left out).</summary>
        public IList<ManagementPackClass> GetClasses(IList<Guid> ids)
        {
            var classes = GetClasses();
            return ids.Distinct().Select(id => classes.FirstOrDefault(c => c.Id == id)).Where(c => c != null).ToList();
        }

        public IList<ManagementPackRelationship> GetRelationshipClasses(ManagementPackRelationshipCriteria criteria)
        {
            lock (_group.Store)
                return _group.Store.Packs.SelectMany(p => p.Elements).OfType<ManagementPackRelationship>().Where(criteria.Match).ToList();
        }
    }

    public sealed partial class EntityObjectManagement
    {
        /// <summary>The objects of those ids, in their order; unknown ids are left out.</summary>
        public IObjectReader<T> GetObjectReader<T>(IList<Guid> ids, ObjectQueryOptions queryOptions) where T : EnterpriseManagementObject
        {
            var found = _group.Read<T>(r => ids.Contains(r.Id));
            return new ObjectReader<T>(ids.Distinct().Select(id => found.FirstOrDefault(o => o.Id == id)).Where(o => o != null));
        }

        public IList<T> GetRelatedObjects<T>(Guid id, TraversalDepth traversalDepth, ObjectQueryOptions queryOptions) where T : EnterpriseManagementObject
        {
            return Related<T>(id, null, null, traversalDepth);
        }

        /// <summary>The related objects of the class (or of classes derived from it).</summary>
        public IList<T> GetRelatedObjects<T>(Guid id, ManagementPackClass managementPackClass, TraversalDepth traversalDepth, ObjectQueryOptions queryOptions)
            where T : EnterpriseManagementObject
        {
            return Related<T>(id, null, managementPackClass, traversalDepth);
        }

        /// <summary>The objects related through relationships of the class (or of classes derived from it).</summary>
        public IList<T> GetRelatedObjects<T>(Guid id, ManagementPackRelationship relationshipClass, TraversalDepth traversalDepth, ObjectQueryOptions queryOptions)
            where T : EnterpriseManagementObject
        {
            return Related<T>(id, relationshipClass, null, traversalDepth);
        }

        /// <summary>For each object, its related objects that meet the criteria.</summary>
        public Dictionary<Guid, IList<MonitoringObject>> GetRelatedObjects(IList<Guid> ids, MonitoringObjectCriteria criteria, TraversalDepth traversalDepth, ObjectQueryOptions queryOptions)
        {
            return ids.Distinct().ToDictionary(id => id, id => (IList<MonitoringObject>)Related<MonitoringObject>(id, null, criteria.ManagementPackClass, traversalDepth)
                .Where(criteria.Match).ToList());
        }

        List<T> Related<T>(Guid id, ManagementPackRelationship relationshipClass, ManagementPackClass managementPackClass, TraversalDepth traversalDepth)
            where T : EnterpriseManagementObject
        {
            var store = _group.Store;
            lock (store)
                return store.Related(id, relationshipClass, traversalDepth == TraversalDepth.Recursive)
                    .Where(r => managementPackClass == null || r.Class.IsA(managementPackClass.Id)).Select(_group.Read<T>).ToList();
        }

        /// <summary>For each object, its state now for each of the monitors, in their order.</summary>
        public Dictionary<PartialMonitoringObject, IList<MonitoringState>> GetStateForObjects(IEnumerable<PartialMonitoringObject> objects, IEnumerable<ManagementPackMonitor> monitors)
        {
            var now = DateTime.UtcNow;
            var result = new Dictionary<PartialMonitoringObject, IList<MonitoringState>>();
            lock (_group.Store)
                foreach (var o in objects)
                    result[o] = monitors.Select(m => new MonitoringState(o.Id, m.Id, (HealthState)_group.Store.StateAt(o.Id, m.Id, now))).ToList();
            return result;
        }
    }

    public sealed partial class MonitoringManagement
    {
        readonly EnterpriseManagementGroup _group;

        internal MonitoringManagement(EnterpriseManagementGroup group)
        {
            _group = group;
        }

        IEnumerable<ManagementPackMonitor> Monitors
        {
            get { return _group.Store.Packs.SelectMany(p => p.MonitoringElements).OfType<ManagementPackMonitor>().ToList(); }
        }

        public IList<ManagementPackMonitor> GetMonitors(ManagementPackMonitorCriteria criteria)
        {
            lock (_group.Store)
                return Monitors.Where(criteria.Match).ToList();
        }

        /// <summary>
        /// The monitors that apply to the class (they target it or a class it derives from), as a
        /// tree under the one of them that has no parent among them.
        /// </summary>
        public HierarchyNode<ManagementPackMonitor> GetMonitorHierarchy(ManagementPackClass managementPackClass)
        {
            List<ManagementPackMonitor> monitors;
            lock (_group.Store)
                monitors = Monitors.Where(m => m.Target != null && managementPackClass.IsA(m.Target.Id)).ToList();
            var root = monitors.FirstOrDefault(m => !monitors.Contains(m.ParentMonitor))
                       ?? throw new ObjectNotFoundException("No monitor applies to the class " + managementPackClass.Name + ".");
            return Hierarchy(root, monitors);
        }

        static HierarchyNode<ManagementPackMonitor> Hierarchy(ManagementPackMonitor monitor, List<ManagementPackMonitor> monitors)
        {
            return new HierarchyNode<ManagementPackMonitor>(monitor, monitors.Where(m => m.ParentMonitor == monitor).Select(m => Hierarchy(m, monitors)).ToList());
        }

        /// <summary>The rules that target the class (recursive: or a class it derives from) and meet the criteria.</summary>
        public IList<ManagementPackRule> GetRules(ManagementPackClass managementPackClass, ManagementPackRuleCriteria criteria, BaseClassTraversalDepth traversalDepth)
        {
            lock (_group.Store)
                return _group.Store.Packs.SelectMany(p => p.MonitoringElements).OfType<ManagementPackRule>()
                    .Where(r => r.Target != null && (traversalDepth == BaseClassTraversalDepth.Recursive ? managementPackClass.IsA(r.Target.Id) : r.Target == managementPackClass))
                    .Where(criteria.Match).ToList();
        }
    }

    public sealed class OperationalDataManagement
    {
        readonly EnterpriseManagementGroup _group;

        internal OperationalDataManagement(EnterpriseManagementGroup group)
        {
            _group = group;
        }

        /// <summary>The performance data (one per object, rule and counter instance) that meet the criteria.</summary>
        public MonitoringPerformanceDataReader GetMonitoringPerformanceDataReader(MonitoringPerformanceDataCriteria criteria)
        {
            var store = _group.Store;
            lock (store)
                return new MonitoringPerformanceDataReader(store.PerformanceSamples
                    .GroupBy(s => new { s.ObjectId, s.Rule, s.ObjectName, s.CounterName, s.InstanceName })
                    .Select(g => new MonitoringPerformanceData((ManagementGroup)_group, store.Get(g.Key.ObjectId), store.RuleOf(g.Key.Rule), g.Key.Rule,
                        g.Key.ObjectName, g.Key.CounterName, g.Key.InstanceName, g.OrderBy(s => s.Time).ToList()))
                    .Where(criteria.Match).ToList());
        }
    }
}

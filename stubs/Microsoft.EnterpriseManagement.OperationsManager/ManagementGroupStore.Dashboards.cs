// Stand-in for the Operations Manager management server (dashboard data providers, 021): monitor
// state changes and maintenance windows of the management group's objects, read from the same
// data file as the rest (ManagementGroupStore.cs):
//   <StateChange Object="object" Monitor="monitor" OldState="1" NewState="3" Time="2024-01-01T00:00:00Z" />
//   <MaintenanceMode Object="object" Start="2024-01-01T00:00:00Z" [End="2024-01-01T01:00:00Z"] />
// States are health states: 0 uninitialized, 1 success, 2 warning, 3 error. A monitor is named
// by its ID (or "<pack>!<ID>"). Also the objects related to an object, through relationships
// whose source it is.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Microsoft.EnterpriseManagement.Configuration;

namespace Microsoft.EnterpriseManagement
{
    internal sealed partial class ManagementGroupStore
    {
        internal sealed class StateChangeRecord
        {
            internal Guid ObjectId, MonitorId;
            internal byte OldState, NewState;
            internal DateTime Time;
        }

        internal sealed class MaintenanceRecord
        {
            internal Guid ObjectId;
            internal DateTime Start;
            internal DateTime? End;
        }

        List<StateChangeRecord> _stateChanges;
        List<MaintenanceRecord> _maintenance;

        internal List<StateChangeRecord> StateChanges
        {
            get
            {
                LoadDashboardData();
                return _stateChanges;
            }
        }

        internal List<MaintenanceRecord> Maintenance
        {
            get
            {
                LoadDashboardData();
                return _maintenance;
            }
        }

        void LoadDashboardData()
        {
            lock (this)
            {
                if (_stateChanges != null)
                    return;
                string path;
                lock (Stores)
                    path = Stores.First(s => s.Value == this).Key;
                var data = XElement.Load(path);
                _stateChanges = data.Elements("StateChange").Select(e => new StateChangeRecord
                {
                    ObjectId = Required(Find((string)e.Attribute("Object")), e).Id,
                    MonitorId = Required(FindMonitor((string)e.Attribute("Monitor")), e).Id,
                    OldState = (byte)(int)e.Attribute("OldState"),
                    NewState = (byte)(int)e.Attribute("NewState"),
                    Time = ((DateTime)e.Attribute("Time")).ToUniversalTime()
                }).OrderBy(c => c.Time).ToList();
                _maintenance = data.Elements("MaintenanceMode").Select(e => new MaintenanceRecord
                {
                    ObjectId = Required(Find((string)e.Attribute("Object")), e).Id,
                    Start = ((DateTime)e.Attribute("Start")).ToUniversalTime(),
                    End = e.Attribute("End") == null ? (DateTime?)null : ((DateTime)e.Attribute("End")).ToUniversalTime()
                }).ToList();
            }
        }

        internal ManagementPackMonitor FindMonitor(string name)
        {
            var parts = (name ?? "").Split('!');
            return Packs.Where(p => parts.Length == 1 || p.Name == parts[0]).SelectMany(p => p.MonitoringElements)
                .OfType<ManagementPackMonitor>().FirstOrDefault(m => m.Name == parts[parts.Length - 1]);
        }

        /// <summary>The rule of that name (or "&lt;pack&gt;!&lt;ID&gt;"); null when no pack has it.</summary>
        internal ManagementPackRule RuleOf(string name)
        {
            var parts = (name ?? "").Split('!');
            return Packs.Where(p => parts.Length == 1 || p.Name == parts[0]).SelectMany(p => p.MonitoringElements)
                .OfType<ManagementPackRule>().FirstOrDefault(r => r.Name == parts[parts.Length - 1]);
        }

        /// <summary>The object's state for the monitor at the time: the last change before it.</summary>
        internal byte StateAt(Guid objectId, Guid? monitorId, DateTime time)
        {
            var change = StateChanges.LastOrDefault(c => c.ObjectId == objectId && (monitorId == null || c.MonitorId == monitorId) && c.Time <= time);
            return change == null ? (byte)0 : change.NewState;
        }

        internal bool InMaintenance(Guid objectId, DateTime time)
        {
            return Maintenance.Any(m => m.ObjectId == objectId && m.Start <= time && (m.End == null || m.End > time));
        }

        /// <summary>
        /// The objects reached from the object through relationships whose source it is (of the
        /// relationship class or ones derived from it, where one is given); recursive: and from
        /// those on. Each object once, the object itself not.
        /// </summary>
        internal List<ObjectRecord> Related(Guid objectId, ManagementPackRelationship relationshipClass, bool recursive)
        {
            var result = new List<ObjectRecord>();
            var seen = new HashSet<Guid> { objectId };
            var sources = new Queue<Guid>(new[] { objectId });
            lock (this)
                while (sources.Count > 0)
                {
                    var source = sources.Dequeue();
                    foreach (var r in Relationships.Where(r => r.SourceId == source && (relationshipClass == null || r.Class.IsA(relationshipClass.Id))))
                        if (seen.Add(r.TargetId) && Get(r.TargetId) != null)
                        {
                            result.Add(Get(r.TargetId));
                            if (recursive)
                                sources.Enqueue(r.TargetId);
                        }
                }
            return result;
        }
    }
}

/*
 * Keeps the monitoring groups of a WorkingState and guards which groups may join or leave. Add
 * rejects a name that is already in use, then links the group to the state. Remove refuses the
 * default group (the one with ID 0) and any group still referenced by a target or collector, then
 * unlinks it. Lookups come in pairs: the Find methods return null on a miss and the Get methods
 * throw ArgumentException.
 */
using System;
using Cyleno.EMS.Core.Data.Model;
using System.Linq;

namespace Cyleno.EMS.Core
{
    public sealed class MonitoringGroupCollection : SyncCollection<Data.Model.MonitoringGroup>
    {
        public MonitoringGroupCollection(WorkingState state) : base(state)
        {

        }

        #region AddRemove

        /// <summary> default monitoring group cannot be added</summary>
        public override void Add(MonitoringGroup group)
        {
            // Names are compared ordinal ignore-case, so adding "prod" fails when "Prod" exists.
            // This check runs before base.Add takes the write lock.
            if (this.FindMonitoringGroup(group.Name) != null)
            {
                throw new StateGuardException(string.Format(Resources.StateMonitoringGroupWithNameExist, group.Name));
            }
            base.Add(group);

            // The state is attached only after the group is in the list, so a group rejected as a
            // duplicate is left unbound.
            group.WorkingState = State;
        }

        /// <summary> default monitoring group cannot be removed</summary>
        public override void Remove(MonitoringGroup mg)
        {
            // Reading DefaultMonitoringGroup throws ArgumentException when no group has ID 0, so
            // in that case Remove fails here before any reference check.
            if (mg == DefaultMonitoringGroup)
            {
                throw new InvalidOperationException(Resources.StateDefaultGroupCannotBeRemoved);
            }
            // References are matched by DbId, not by instance, so a target that holds a different
            // object with the same DbId still blocks removal.
            var target = this.State.Targets.FirstOrDefault(t => t.MonitoringGroup != null && t.MonitoringGroup.DbId == mg.DbId);
            if (target != null)
            {
                throw new StateGuardException(string.Format(Resources.StateMonGroupCannotRemoveHasCollectorReferences, mg.ToString(), target.ToString()));
            }
            var collector = this.State.Collectors.FirstOrDefault(c => c.MonitoringGroup != null && c.MonitoringGroup.DbId == mg.DbId);
            if (collector != null)
            {
                throw new StateGuardException(string.Format(Resources.StateMonGroupCannotRemoveHasCollectorReferences, mg.ToString(), collector.Name));
            }
            base.Remove(mg);
            // WorkingState is cleared only after a successful removal, so any exception above
            // leaves the group fully attached.
            mg.WorkingState = null;
        }

        #endregion

        /// <summary>
        /// Walks this collection's enumerator, which holds the read lock; returning early disposes
        /// the enumerator and releases the lock.
        /// </summary>
        public MonitoringGroup GetByDbId(int dbid)
        {
            foreach (MonitoringGroup mg in this)
            {
                if (mg.DbId == dbid)
                {
                    return mg;
                }
            }
            return null;
        }

        /// <summary>
        /// Matches on ID, not DbId, and scans State.MonitoringGroups rather than this instance.
        /// </summary>
        public MonitoringGroup FindMonitoringGroup(int id)
        {
            foreach (var mg in State.MonitoringGroups)
            {
                if (mg.ID == id)
                {
                    return mg;
                }
            }
            return null;
        }

        public MonitoringGroup GetMonitoringGroup(int id)
        {
            var group = FindMonitoringGroup(id);
            if (group == null)
                throw new ArgumentException(string.Format(Resources.StateMonitoringGroupNotFoundById, id));
            return group;
        }

        public MonitoringGroup DefaultMonitoringGroup
        {
            get
            {
                var mg = FindMonitoringGroup(0);
                if (mg == null)
                {
                    throw new ArgumentException(Resources.StateDefaultMonitoringGroupMissing);
                }
                return mg;
            }
        }

        /// <summary> thread safe, returns null if group with given name is not found </summary>
        public MonitoringGroup FindMonitoringGroup(string name)
        {
            foreach (var group in State.MonitoringGroups)
            {
                if (String.Equals(name, group.Name, StringComparison.OrdinalIgnoreCase))
                {
                    return group;
                }
            }
            return null;
        }

        /// <summary> thread safe, throws if group with given name is not found </summary>
        public MonitoringGroup GetMonitoringGroup(string name)
        {
            var group = FindMonitoringGroup(name);
            if (group == null)
            {
                throw new ArgumentException(string.Format(Resources.StateMonitoringGroupNotFound, name));
            }
            return group;
        }
    }
}

/*
 * Holds the monitoring targets of a WorkingState and answers lookups over them and over their
 * topologies. Add refuses a target equal to one already present, binds it to the state and inserts
 * it; Remove unbinds the target before removing it. The topology queries walk
 * target.Topology.GetTopologyElements(true) under the read lock and pick elements by their data
 * type.
 */
using System;
using System.Collections.Generic;

namespace Cyleno.EMS.Core
{
    /// <summary>
    /// Collection to perform synhronized operations for basic collection of targets (Targets)
    /// </summary>
    public sealed class TargetCollection : SyncCollection<Data.Model.Target>
    {
        public TargetCollection(WorkingState state) : base(state)
        {
        }

        #region AddRemove

        /// <summary> thread safe</summary>
        public override void Add(Data.Model.Target targetToAdd)
        {
            // Enumerating holds the read lock during the duplicate scan and releases it before
            // base.Add takes the write lock. Equality comes from the target's own Equals.
            foreach (var t in this)
            {
                if (t.Equals(targetToAdd))
                {
                    throw new StateGuardException(Resources.StateMonitoringTargetAlreadyExist);
                }
            }
            // Bind runs only after the duplicate scan passes, so a rejected target is never bound.
            targetToAdd.Bind(State);
            base.Add(targetToAdd);
        }


        /// <summary> thread safe</summary>
        public override void Remove(Data.Model.Target target)
        {
            // Unbinding comes before removal, the reverse of the order used in Add.
            target.UnBind();
            base.Remove(target);
        }

        #endregion

        public Data.Model.Target GetByDbId(int dbid)
        {
            foreach (Data.Model.Target t in this)
            {
                if (t.DbId == dbid)
                {
                    return t;
                }
            }
            return null;
        }

        /// <summary> returns NULL if there is no target with specified host name</summary>
        public Data.Model.Target FindTarget(string hostName)
        {
            // Matches the connection host name ordinal ignore-case, so "ESX01" finds a target
            // stored as "esx01"; the first match is returned.
            foreach (var t in State.Targets)
            {
                if (String.Equals(t.ConnectionSettings.Host, hostName, StringComparison.OrdinalIgnoreCase))
                {
                    return t;
                }
            }
            return null;
        }
        /// <summary> throws if there is no target with specified host name</summary>
        public Data.Model.Target GetTarget(string name)
        {
            // Turns a null result from FindTarget into an ArgumentException that names the
            // requested host.
            Data.Model.Target target = FindTarget(name);
            if (target == null)
            {
                throw new ArgumentException(string.Format(Resources.StateMonitoringTargetNotFound, name));
            }
            return target;
        }

        public List<Data.Model.Host> GetHosts(Data.Model.Target target)
        {
            var res = new List<Data.Model.Host>();
            using (var lck = State.ReadLock())
            {
                // Each element is cast according to its data type, so an element reporting Host
                // must be a Host object or the cast throws.
                foreach (Data.Model.TopologyElement elem in target.Topology.GetTopologyElements(true))
                {
                    if (elem.GetDataType() == Data.Model.DataType.Host)
                    {
                        res.Add((Data.Model.Host)elem);
                    }
                }
                return res;
            }
        } 

        public List<Data.Model.Cluster> GetClusters(Data.Model.Target target)
        {
            var res = new List<Data.Model.Cluster>();
            using (var lck = State.ReadLock())
            {
                foreach (Data.Model.TopologyElement elem in target.Topology.GetTopologyElements(true))
                {
                    if (elem.GetDataType() == Data.Model.DataType.Cluster)
                    {
                        res.Add((Data.Model.Cluster)elem);
                    }
                }
                return res;
            }
        }

        public Data.Model.Cluster GetCluster(Data.Model.Target target, string id)
        {
            using (var lck = State.ReadLock())
            {
                // Both the kind and the ID must match, and the first such cluster is returned.
                foreach (Data.Model.TopologyElement elem in target.Topology.GetTopologyElements(true))
                {
                    if (elem.GetDataType() == Data.Model.DataType.Cluster && elem.ID == id)
                    {
                        return (Data.Model.Cluster)elem;
                    }
                }
                // Thrown inside the using block, so the read lock is released as the exception
                // leaves.
                throw new ArgumentException(string.Format(Resources.StateCannotFindClusterWithId, id, target.ConnectionSettings.Host));
            }
        }
    }
}

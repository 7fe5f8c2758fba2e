using System;
using Cyleno.EMS.Core.Data.Model;
using Cyleno.EMS.Core.EventLogProcessing;
using System.Linq;

namespace Cyleno.EMS.Core
{
    /// <summary>
    /// Collection to perform synchronized operation for basic collection of Collectors
    /// </summary>
    public sealed class CollectorCollection : SyncCollection<Data.Model.Collector>
    {
        public CollectorCollection(WorkingState state) : base(state)
        {
        }

        #region AddRemove

        /// <summary> thread safe</summary>
        public override void Add(Collector collector)
        {
            // Bound before insertion so the collector already sees State when it becomes visible.
            collector.Bind(State);
            base.Add(collector);
        }

        /// <summary> thread safe</summary>
        public override void Remove(Collector collector)
        {
            // Each removed collector must be checked for empty state of topology elements acquired with it
            ValidateCollectorBeforeRemove(collector);
            base.Remove(collector);

            // The collector is unbound only after the removal event is logged.
            EMS.Core.EventLogProcessing.Log.Write(1073743029L, System.Diagnostics.EventLogEntryType.Information, collector.Name, collector.Guid);

            collector.WorkingState = null;
            collector.UnBind();
        }

        /// <summary> thread safe, returns null when there is no collector with such guid</summary>
        public Collector GetByDbId(int dbid)
        {
            foreach (Collector coll in this)
            {
                if (coll.DbId == dbid)
                {
                    return coll;
                }
            }
            return null;
        }
        /// <summary>
        /// Rebalances the collector's elements onto others and throws if any remain assigned;
        /// availability is always restored.
        /// </summary>
        private void ValidateCollectorBeforeRemove(Collector collector)
        {
            var priorAvailability = collector.Available;
            try
            {
                var topoElements = collector.TopologyElements;

                // FeatureShedule includes FO. Prevent [shed] some TopologyElement to this collector before removing collector.
                if (priorAvailability)
                {
                    // Marked unavailable during balancing so the balancer does not hand elements
                    // back to this collector.
                    collector.Available = false;
                }

                State.Balance(topoElements);

                topoElements = collector.TopologyElements;
                // Anything still assigned after balancing means no other collector accepted it, so
                // removal is refused.
                if (topoElements.Count > 0)
                {
                    // Null elements are skipped when building the message list.
                    var list = string.Join(", ", topoElements.Where(e => e != null).Select(e => e.ToString()).ToArray());
                    throw new CoreException<CollectorError>(new CollectorError(StateDataCollectorErrors.COLLECTOR_IS_ACTIVE),
                        string.Format(Resources.StateCannotUnregisterCollectorHasJobs, collector.Name));
                }
            }
            finally { collector.Available = priorAvailability; }
        }


        #endregion

        /// <summary> thread safe, returns null if guid is not found </summary>
        public Collector FindCollector(string guid)
        {
            foreach (var c in State.Collectors)
            {
                if (c.Guid == guid)
                {
                    return c;
                }
            }
            return null;
        }

        /// <summary> thread safe, throws if guid is not found </summary>
        public Collector GetCollector(string guid)
        {
            var coll = FindCollector(guid);
            if (coll == null)
                throw new ArgumentException(string.Format(Resources.StateCannotFindCollectorById, guid));
            return coll;
        }
    }
}

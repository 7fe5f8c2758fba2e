using System;
using System.Collections.Generic;

using Cyleno.EMS.ClientAPI;

namespace Cyleno.Psves
{
    /// <summary>
    /// This represents VMware server.
    /// </summary>
    public sealed class VMwareServer : DCWrapper<TargetDataContract>
    {
        private Topology _topology;

        /// <summary>
        /// Builds the topology and the summary from the given elements. Topology keeps a reference
        /// back to this server.
        /// </summary>
        internal VMwareServer(TargetDataContract target, IList<TopologyElementDataContract> flatTopology)
            : base(target)
        {
            if (flatTopology == null)
            { throw new ArgumentNullException("flatTopology"); }

            _topology = new Topology(flatTopology, this);
            SummaryInfo = new TargetSummaryInfo(this);
        }

        /// <remark>
        /// represents all information that need to show in summary table.
        /// </remark>
        public TargetSummaryInfo SummaryInfo { get; private set; }

        public Topology Topology
        { get { return _topology; } }

        /// <summary>
        /// Recalculate information in all collection items in this Wrapper.
        /// may be useful for get fresh data.
        /// </summary>
        public void Refresh(PipelineExecutionContext executionContext)
        {
            var targets = executionContext.ClApiInterface.GetInstances<TargetDataContract>();
            foreach (var target in targets)
            {
                // The host name is compared with ==, so the match is exact and case-sensitive.
                // Every target that matches replaces the data, topology and summary.
                if (target.HostName == GetData().HostName)
                {
                    RefreshData(target);
                    // The query uses the same escaping as GetVMwareServer, so both load the same
                    // set of topology elements.
                    _topology = new Topology(new List<TopologyElementDataContract>(executionContext.ClApiConnection.GetConnector<TopologyElementDataContract>().Enumerate(string.Format("TargetId='{0}'", (target.HostName ?? string.Empty).Replace("\\", "\\\\").Replace("'", "\\'")))), this);
                    SummaryInfo = new TargetSummaryInfo(this);
                }
            }
        }
        public override string ToString()
        {
            return GetData().HostName;
        }
    }
}

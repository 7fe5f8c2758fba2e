/*
 * Wraps a target contract and builds its TargetTopology from the topology elements whose TargetId
 * equals the target's HostName. Bind moves the wrapper, its topology connector and every topology
 * node to another session. Update refreshes the target contract and then each node in the flat
 * topology list. Both Bind and Update read Topology, which runs the build factory if it has not
 * run yet.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Cyleno.EMS.ClientAPI;
using Cyleno.EMS.ClientAPI.Framework;


namespace Cyleno.EMS.ClientApi.Ext.View
{
    /// <summary>
    /// First RalvovelClientApi object model typing on target data contract
    /// </summary>
    public sealed class RalvovelTarget : TargetContractWrapper
    {
        private ProviderConnector<TopologyElementDataContract> _topologyConnector;
        private LazyNotThreadSafe<TargetTopology> _topology;

        internal RalvovelTarget(ConnectionSession session, TargetDataContract targetData)
                :base(session, targetData)
        {
            // The factory uses _topologyConnector and Session as they are when it runs, so a
            // topology first built after Bind queries through the new session.
            _topology = new LazyNotThreadSafe<TargetTopology>(
                () => { return new TargetTopology(this.Session, GetTopologyNodes(), this); });

            _topologyConnector = session.GetConnector<TopologyElementDataContract>();
        }

        public void Bind(ConnectionSession session)
        {
            if (session == null)
                throw new ArgumentNullException("session");

            // Session and connector are replaced before Topology is read, so a topology built at
            // this point already uses the new session before its nodes are rebound.
            base.Session = session;
            _topologyConnector = session.GetConnector<TopologyElementDataContract>();
            Topology.Bind(session);
        }

        public void Update()
        {
            UpdateInstance();

            // FlowTopology holds every element, not just the top-level ones, so each node's data
            // is refreshed.
            foreach(var node in Topology.FlowTopology)
            {
                node.NodeData.Update();
            }
        }

        public TargetTopology Topology
        {
            get { return _topology.Value; }
        }

        private IList<TopologyElementWrapper> GetTopologyNodes()
        {
            // ToList runs the query once and keeps the wrappers in the order returned.
            return _topologyConnector.Enumerate("TargetId='" + StringLiteralEncoder.Encode(this.Contract.HostName) + "'")
                    .Select( nodeData => { return new TopologyElementWrapper(this.Session, nodeData); }).ToList();
        }
    }
}

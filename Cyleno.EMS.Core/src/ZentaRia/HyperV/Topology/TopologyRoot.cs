namespace Cyleno.ZentaRia.HyperV.Topology
{
    /// <summary>
    /// The management group's node under the infrastructure: VMM servers, clusters and hosts
    /// without either hang under it.
    /// </summary>
    public sealed class TopologyRoot : TopologyNode
    {
        internal TopologyRoot(string managementGroupId, HVInfrastructure infrastructure)
            : base(managementGroupId, infrastructure)
        {
        }

        public override HVNodeType NodeType => HVNodeType.Topology;
    }

    /// <summary>A VMM server, named by the hosts it manages.</summary>
    public sealed class VMMServer : TopologyNode
    {
        internal VMMServer(HVManagementStub stub, TopologyRoot topologyRoot)
            : base(stub.VMMName, topologyRoot)
        {
        }

        public override HVNodeType NodeType => HVNodeType.VMMServer;
    }

    /// <summary>A Hyper-V cluster, named by its member hosts, under a VMM server or the root.</summary>
    public sealed class HyperVCluster : TopologyNode
    {
        internal HyperVCluster(HVManagementStub stub, TopologyRoot topologyRoot)
            : base(stub.ClusterName, topologyRoot)
        {
        }

        internal HyperVCluster(HVManagementStub stub, VMMServer vmmServer)
            : base(stub.ClusterName, vmmServer)
        {
        }

        public override HVNodeType NodeType => HVNodeType.HyperVCluster;
    }
}

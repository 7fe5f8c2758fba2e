namespace Cyleno.ZentaRia.HyperV.Topology
{
    /// <summary>
    /// It is simplified version of HVInfrastructureEntity type. Currently is used for presentation only.
    /// </summary>
    public enum HVNodeType
    {
        /// <summary>
        /// SC VMM server entity
        /// </summary>
        VMMServer,
        /// <summary>
        /// HyperV server entity
        /// </summary>
        HyperVServer,
        /// <summary>
        /// HyperV Cluster entity
        /// </summary>
        HyperVCluster,
        /// <summary>
        /// Root node, e.g. the parent for all kind of entities
        /// </summary>
        Root,
        /// <summary>
        /// Topology node
        /// </summary>
        Topology,
    }
}

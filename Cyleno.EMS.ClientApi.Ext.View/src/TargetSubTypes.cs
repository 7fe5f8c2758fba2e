/*
 * Declares the shared shapes of topology wrappers: ITopologyNode for identity, element data,
 * owning target and properties, plus counter interfaces for clusters, hosts and datastore
 * containers.
 */
namespace Cyleno.EMS.ClientApi.Ext.View
{
    public interface ITopologyNode
    {
        string ID { get; }
        string Name { get; }
        TopologyElementWrapper Node { get; }
        RalvovelTarget Target { get; }
        TopologyNodeProperties Properties { get; }
    }

    public interface IClusterCounters
    {
        int ResourcePools { get; }
        int VirtualApps { get; }
    }

    public interface IHostCounters
    {
        int CpuPackages { get; }
        int Nets { get; }
        int VMs { get; }
    }

    public interface IDatastoreContainerCounters
    {
        int Count { get; }
        int DistrVSwitchCount { get; }
        int StoragePodCount { get; }
    }
}

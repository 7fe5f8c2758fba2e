/*
 * Builds a host's display path and reads its object count from the topology node.
 */
namespace Cyleno.Ves.UI.Utils
{
  using EMS.ClientApi.Ext.View;

  public static class HostExt
  {
    /// <summary>
    /// A host in a real cluster gets target/cluster/host, e.g. "vc1/Prod/esx01"; under a virtual
    /// cluster it gets "vc1/esx01".
    /// </summary>
    public static string Path(this Host host)
    {
      if (!host.ParentCluster.IsVirtual)
      {
        return $"{host.ParentCluster.Path()}/{host.Name}";
      }

      // Standalone host
      return $"{host.Target.HostName}/{host.Name}";
    }

    public static int ObjectCount(this Host host)
    {
      return host.TopologyNode.Contract.Counters[0];
    }
  }
}

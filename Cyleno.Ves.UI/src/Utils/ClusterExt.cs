/*
 * Extension methods that derive a cluster's display path, monitoring state, license state and
 * object count from the cluster's hosts and topology node.
 */
namespace Cyleno.Ves.UI.Utils
{
  using EMS.ClientApi.Ext.View;

  public static class ClusterExt
  {
    public static string Path(this Cluster cluster)
    {
      return $"{cluster.Target.HostName}/{cluster.Name}";
    }

    /// <summary>
    /// Any single monitored host makes the cluster monitored, so a cluster with no hosts returns
    /// false.
    /// </summary>
    public static bool Monitored(this Cluster cluster)
    {
      foreach (var host in cluster.Hosts)
      {
        if (host.Monitored)
        {
          return true;
        }
      }

      return false;
    }

    /// <summary>
    /// Every host must be licensed; a cluster with no hosts returns true.
    /// </summary>
    public static bool Licensed(this Cluster cluster)
    {
      foreach (var host in cluster.Hosts)
      {
        if (!host.Licensed)
        {
          return false;
        }
      }

      return true;
    }

    /// <summary>
    /// Reads the first counter of the topology node contract.
    /// </summary>
    public static int ObjectCount(this Cluster cluster)
    {
      return cluster.TopologyNode.Contract.Counters[0];
    }
  }
}

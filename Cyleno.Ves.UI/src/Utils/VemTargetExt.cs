namespace Cyleno.Ves.UI.Utils
{
  using System.Collections.Generic;
  using System.Linq;
  using EMS.ClientApi.Ext;
  using EMS.ClientApi.Ext.View;

  public static class VemTargetExt
  {
    /// <summary>
    /// Exact, case-sensitive match on the platform string.
    /// </summary>
    public static bool IsVC(this VemTarget target)
    {
      return target.Platform == "vCenter";
    }

    /// <summary>
    /// Flattens hosts of all clusters, including the virtual cluster that holds standalone hosts.
    /// </summary>
    public static IList<Host> GetHosts(this VemTarget target)
    {
      List<Host> hosts = new List<Host>();

      foreach(Cluster cluster in target.Topology.Clusters)
      {
        hosts.AddRange(cluster.Hosts);
      }

      return hosts;
    }

    /// <summary>
    /// Gets reference to topology node by its guid.
    /// </summary>
    /// <param name="target">Node</param>
    /// <param name="id">Guid of the requested node.</param>
    /// <returns>ITopologyNode object (throws ObjectNotFoundException if there is no node with such guid).</returns>
    public static ITopologyNode GetTopologyNode(this VemTarget target, string id)
    {
      // The datastores node is checked first, then each cluster, then its hosts; the first ID
      // match wins.
      if (target.Topology.Datastores.ID == id)
      {
        return target.Topology.Datastores;
      }
      foreach (Cluster cluster in target.Topology.Clusters)
      {
        // IDs are compared with ordinal, case-sensitive string equality.
        if (cluster.ID == id)
          return cluster;

        foreach (Host host in cluster.Hosts)
        {
          if (host.ID == id)
            return host;
        }
      }

      // Never returns null; callers must catch ObjectNotFoundException for an unknown ID.
      throw new ObjectNotFoundException(string.Format("There is no Topology Node with ID: \"{0}\" in {1}.", id, target.HostName));
    }

    /// <summary>
    /// Gets reference to the cluster with specified guid (Throws ObjectNotFoundException exception if such cluster is not found)
    /// </summary>
    /// <param name="id">Guid of the requested cluster.</param>
    /// <returns>Cluster object.</returns>
    public static Cluster GetCluster(this VemTarget target, string id)
    {
      foreach (Cluster cluster in target.Topology.Clusters)
      {
        if (cluster.ID == id)
          return cluster;
      }

      throw new ObjectNotFoundException(string.Format("There is no Cluster with ID: \"{0}\" in {1}.", id, target.HostName));
    }

    /// <summary>
    /// Gets reference to the host with specified guid (Throws ObjectNotFoundException exception if such host is not found)
    /// </summary>
    /// <param name="id">Guid of the requested host.</param>
    /// <returns>Host object.</returns>
    public static Host GetHost(this VemTarget target, string id)
    {
      foreach (Cluster cluster in target.Topology.Clusters)
      {
        foreach (Host host in cluster.Hosts)
        {
          if (host.ID == id)
            return host;
        }
      }

      throw new ObjectNotFoundException(string.Format("There is no Host with ID: \"{0}\" in {1}.", id, target.HostName));
    }

    /// <summary>
    /// Get reference to the host with the specified name.
    /// (On name case insencetive comparison will be used)
    /// </summary>
    public static Host GetHostByName(this VemTarget target, string name)
    {
      foreach (Cluster cluster in target.Topology.Clusters)
      {
        foreach (Host host in cluster.Hosts) 
        {
          // Case-insensitive under the current culture; the first match in cluster order is
          // returned even if names repeat.
          if (string.Compare(host.Name, name, true) == 0)
            return host;
        }
      }

      throw new ObjectNotFoundException(
        string.Format("There is no Host with name: \"{0}\" in {1}.", name, target.HostName));
    }

    /// <summary>
    /// False when the target has no clusters.
    /// </summary>
    public static bool Monitored(this VemTarget target)
    {
      foreach (Cluster cluster in target.Topology.Clusters)
      {
        if (cluster.Monitored())
        {
          return true;
        }
      }

      return false;
    }

    /// <summary>
    /// A vCenter counts as failed only when it is unreachable and no host under it is enabled; any
    /// enabled host keeps it out of this state.
    /// </summary>
    public static bool FailedVc(this VemTarget target)
    {
      return target.IsVC() && !target.Available && !target.GetHosts().Any(h => h.Enabled);
    }
  }
}

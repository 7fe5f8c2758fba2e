/*
 * Extension methods that compute a datastore node's path, enabled state, monitoring state, license
 * state and object count. Monitoring and licensing are derived from the clusters of the
 * datastore's target, not from the datastore itself.
 */
namespace Cyleno.Ves.UI.Utils
{
  using EMS.ClientApi.Ext.View;

  public static class DatastoresExt
  {
    public static string Path(this Datastores datastore)
    {
      return $"{datastore.Target.HostName}/{datastore.Name}";
    }

    /// <summary>
    /// Monitored only when a collector is assigned and at least one cluster on the same target has
    /// a monitored host.
    /// </summary>
    public static bool Monitored(this Datastores datastore)
    {
      if (!datastore.Enabled())
      {
        return false;
      }

      foreach(Cluster cluster in datastore.Target.Topology.Clusters)
      {
        if (cluster.Monitored())
        {
          return true;
        }
      }

      return false;
    }

    public static bool Enabled(this Datastores datastore)
    {
      // A null or empty CollectorGuid means no collector is assigned.
      return !string.IsNullOrEmpty(datastore.CollectorGuid);
    }

    /// <summary>
    /// Unlike Monitored, this ignores Enabled. It returns true with no clusters, and otherwise true
    /// when at least one cluster has all of its hosts licensed.
    /// </summary>
    public static bool Licensed(this Datastores datastore)
    {     
      if (datastore.Target.Topology.Clusters.Count == 0)
      {
        return true;
      }

      foreach (Cluster cluster in datastore.Target.Topology.Clusters)
      {
        if (cluster.Licensed())
        {
          return true;
        }
      }

      return false;
    }

    public static int ObjectCount(this Datastores datastore)
    {
      return datastore.TopologyNode.Contract.Counters[0];
    }
  }
}

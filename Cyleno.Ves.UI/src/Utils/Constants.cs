/*
 * Enums for collector, item, monitoring-group and topology-node states, plus the product names and
 * the Web UI client identifier shared across the UI.
 */
namespace Cyleno.Ves.UI.Utils
{
  public enum CollectorStatus
  {
    /// <summary>
    /// An unset field of any of these enums reads as its first member, here Active.
    /// </summary>
    Active,
    Free,
    Unavailable
  }

  public enum ItemType
  {
    Root,
    Target,
    Cluster,
    Host,
    Datastore,
    MonitoringGroup,
    Collector,
    NewJob,
    HypervVmm,
    HypervCluster,
    HypervServer
  }

  public enum MonGroupStatus
  {
    Offline,
    Inactive,
    Active
  }

  public enum TopologyNodeStatus
  {
    Monitored,
    Unmonitored,
    Unreachable
  }

  public static class Constants
  {
    #region Product names
    public const string PRODUCT_NAME = "Cyleno Management Pack";
    public const string PRODUCT_SERVER_NAME = "Cyleno Virtualization Extensions";
    public const string PRODUCT_LONG_NAME = "Cyleno Management Pack for System Center";
    #endregion

    #region Webui client uuid
    /// <summary>
    /// Fixed identifier for the Web UI client.
    /// </summary>
    internal const string ClApiWebUiClientUUid = "{C4BB87C9-D5FE-4DEC-AB9E-4C4904F345F5}";
    #endregion
  }
}

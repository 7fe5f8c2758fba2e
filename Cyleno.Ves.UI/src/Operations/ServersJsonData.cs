/*
 * Plain data structures that carry server, cluster, host, collector, monitoring-group, Hyper-V and
 * job information between the UI operations and the JSON layer, plus two enums for operation
 * results and monitoring status. The structs hold no logic. Larger ones nest smaller ones:
 * JsonCounter monitored/total pairs inside counter groups, row lists inside detail records, and a
 * JsonCompareTrees value describing tree changes. Status fields reuse the Utils enums, so the
 * integer behind each status follows the member order of those enums.
 */
namespace Cyleno.Ves.UI.Operations
{
  using System;
  using System.Collections.Generic;
  using Utils;

  /// <summary>
  /// Required for the JSON serialization.
  /// </summary>
  public struct JsonHypervServersTableRow
  {
    /// <summary>
    /// One row per Hyper-V server, used as the element type of the servers lists in
    /// JsonHypervObjectData and JsonHypervServersData.
    /// </summary>
    public string name;
    public bool monitored;
    public int socketCount;
  }

  public struct JsonClusterData
  {
    public string name;
    public bool monitored;
    /// <summary>
    /// Hosts and vms are monitored/total pairs, while socketCount is a single number.
    /// </summary>
    public JsonCounter hosts;
    public JsonCounter vms;
    public int socketCount;
    /// <summary>
    /// Because these are structs, a default instance has hostTable, strings and other reference
    /// fields set to null, so readers must allow for a missing table.
    /// </summary>
    public List<JsonHostsTableRow> hostTable;
    public JsonCompareTrees treeChanges;
  }

  public struct JsonCollectorData
  {
    public string name;
    public string version;
    /// <summary>
    /// An unset CollectorStatus field reads as Active, because Active is the first enum member and
    /// therefore the default value.
    /// </summary>
    public CollectorStatus status;
    public string obsolete;
    public int hosts;
    public int vms;
    public int clusters;
    public int datastores;
    public int socketCount;
    public List<JsonCollectorsTableRow> collectorsTable;
    public JsonCompareTrees treeChanges;
  }

  public struct JsonCollectorsData
  {
    public string version;
    public int monGroups;
    public int collectors;
    public int colInterval;
    public bool vmData;
    public int hosts;
    public int vms;
    public int clusters;
    public int datastores;
    public int sockets;
    public List<JsonCollectorsTableRow> collectorsTable;
    public JsonCompareTrees treeChanges;
    public string resourcePool;
  }

  public struct JsonCollectorsState
  {
    /// <summary>
    /// Describes the collector setup as a whole rather than any one collector.
    /// </summary>
    public bool splitClusters;
    public bool hasLiveCollectors;
    public int collectorHeartbeatTimeout;
    public bool isSplitSupport;
  }

  public struct JsonCollectorsTableRow
  {
    /// <summary>
    /// Row shared by the collector, collectors and monitoring-group records, pairing a host or job
    /// target with the collector assigned to it. jobType uses ItemType, so a row can describe any
    /// item kind.
    /// </summary>
    public string host;
    public ItemType jobType;
    public string target;
    public string collector;
    public CollectorStatus collectorStatus;
    public string collectorObsolete;
    public TopologyNodeStatus targetStatus;
    public bool vc;
    public bool licensed;
    public TopologyNodeStatus jobStatus;
  }

  public struct JsonCounter
  {
    /// <summary>
    /// Pair of counts used throughout; for example, 3 of 5 hosts monitored gives monitored 3 and
    /// total 5. Nothing here enforces monitored &lt;= total.
    /// </summary>
    public int monitored;
    public int total;
  }

  public struct JsonCounters
  {
    /// <summary>
    /// Groups the per-kind monitored/total pairs for VMware objects, including sockets.
    /// </summary>
    public JsonCounter hosts;
    public JsonCounter clusters;
    public JsonCounter vms;
    public JsonCounter datastores;
    public JsonCounter sockets;
  }

  public struct JsonGateway
  { 
    /// <summary>
    /// Gateway connection settings: a switch plus host name and credentials held as plain strings.
    /// </summary>
    public bool enabled;
    public string hostname;
    public string user;
    public string password;
  }

  public struct JsonHostData
  {
    public string name;
    public bool monitored;
    public JsonCounter vms;
    public int socketCount;
    public JsonCompareTrees treeChanges;
  }

  public struct JsonHostsTableRow
  {
    public string name;
    public bool monitored;
    public int socketCount;
    public string collector;
    public CollectorStatus collectorStatus;
    public string collectorObsolete;
    public TopologyNodeStatus hostStatus;
    public bool licensed;
  }

  public struct JsonHypervCounters
  {
    /// <summary>
    /// Hyper-V counterpart of JsonCounters, with VMM servers in place of datastores and vms.
    /// </summary>
    public JsonCounter vmms;
    public JsonCounter clusters;
    public JsonCounter hosts;
    public JsonCounter sockets;
  }

  public struct JsonHypervObjectData
  {
    public string name;
    public bool monitored;
    public JsonHypervCounters counters;
    public List<JsonHypervServersTableRow> servers;
    public JsonCompareTrees treeChanges;
  }

  public struct JsonHypervServersData
  {
    public JsonHypervCounters counters;
    public JsonLicenseSockets license;
    public List<JsonHypervServersTableRow> servers;
    public JsonCompareTrees treeChanges;
  }

  public struct JsonItem
  {
    /// <summary>
    /// Identifies one tree item by id and kind; JsonMoveItems carries an array of these together
    /// with the destination id.
    /// </summary>
    public string id;
    public ItemType itemType;
  }

  public struct JsonJobsTableRow
  {
    public string jobName;
    public ItemType jobType;
    public string group;
    public int socketCount;
    public bool showSockets;
    public bool licensed;
    public TopologyNodeStatus jobStatus;
  }

  public struct JsonMonGroupData
  {
    public string name;
    public bool isDefault;
    public int availableCollectors;
    public int hosts;
    public int vms;
    public int clusters;
    public int datastores;
    public int socketCount;
    public int colInterval;
    public bool vmData;
    public List<JsonCollectorsTableRow> collectorsTable;
    public JsonCompareTrees treeChanges;
  }

  public struct JsonMoveItems
  {
    /// <summary>
    /// Because items is an array, a default JsonMoveItems has it null rather than empty.
    /// </summary>
    public JsonItem[] items;
    public string targetId;
  }

  public struct JsonNewJobData
  {
    public string server;
    public TopologyNodeStatus serverStatus;
    public string group;
    public MonGroupStatus groupStatus;
    public bool autoBalance;
    public bool isVC;
    public JsonCompareTrees treeChanges;
  }

  public struct JsonServersData
  {
    public bool expired;
    public int total;
    public int used;
    public JsonCounter serverCount;
    public JsonCounter hosts;
    public JsonCounter clusters;
    public JsonCounter vms;
    public int socketCount;
    public List<JsonServersTableRow> servers;
    public JsonCompareTrees treeChanges;
  }

  public struct JsonServersTableRow
  {
    public string name;
    public bool available;
    public int hostCount;
    public int socketCount;
  }

  public struct JsonTargetData
  {
    public string name;
    public bool available;
    public bool autoBalance;
    public JsonCounter hosts;
    public JsonCounter clusters;
    public JsonCounter vms;
    public string monGroup;
    public string notes;
    public bool isPluginExist;
    public List<JsonJobsTableRow> jobs;
    public bool isESX;
    public JsonCompareTrees treeChanges;
  }

  public struct JsonTestResult
  {
    public string server;
    /// <summary>
    /// success and complete are separate flags, so a result reports whether the test finished
    /// independently of whether it passed.
    /// </summary>
    public bool success;
    public bool complete;
    public string message;
  }

  public struct JsonWizardMonGroup
  {
    public string name;
    public int objectCount;
    /// <summary>
    /// Capacity figures used to size monitoring groups and collectors; isDatastoreSupport matches
    /// the collector version check in VemCollectorExt.
    /// </summary>
    public int objectsPerMonGroup;
    public int availableCollectors;
    public int objectsPerCollector;
    public MonGroupStatus mgStatus;
    public bool isDatastoreSupport;
  }

  /// <summary>
  /// For operations results
  /// </summary>
  public enum OpResult
  {
    /// <summary>
    /// Explicit numbers keep each result's integer value fixed even if the members are reordered.
    /// </summary>
    OperationSuccess = 0,
    ErrorUnknownFault = 1,
    ErrorObjectNotFound = 2,
    ErrorOperationAborted = 3
  }

  /// <summary>
  /// Monitoring status
  /// </summary>
  [Flags]
  public enum MonitoringStatus
  {
    None = 0,
    Monitored = 1,
    NotMonitored = 2,
    Exceeded = 3,
    Expired = 4
  }
}

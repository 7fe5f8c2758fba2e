/*
 * Provides shared helpers for operation classes that build and keep in sync an ExtTreeNodeView
 * tree of clusters, hosts and datastores under targets. Tree node ids join a target host name and
 * a topology ID with ID_SEPARATOR, and the Get* lookups split them again to reach objects through
 * VemApi. CompareTrees diffs two node lists into added and removed entries. GetTreeChanges uses it
 * for one replaced node and also patches the cached tree in place. Other helpers count totals and
 * monitored items, check collector versions and cache the manager version in SessionData.
 */
using Cyleno.EMS.ClientAPI;
using Cyleno.EMS.ClientApi.Ext.View;
using Cyleno.Ves.UI.Utils;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Cyleno.Ves.UI.Operations
{
  public class WebServerOperations
  {
    private VemApi _vemApi = new VemApi();
    protected VemApi VemApi
    {
      get { return _vemApi; }
    }
    protected VemClientSession VemClientSession
    {
      get { return VemApi.VemClientSession; }
    }
    protected SessionData SessionData
    {
      get { return Cyleno.Ves.UI.SessionData.Current; }
    }

    /// <summary>
    /// Joins the two parts of a tree node id. For example, "hostA", then char 1, then "42" is split
    /// back into TargetName "hostA" and ID "42" by TopologyNodeId.
    /// </summary>
    protected const char ID_SEPARATOR = (char)1;
    protected string PASSWORD_MASK = new string('•', 5);
    protected const string NEW_JOB_NAME = "New Job Placeholder";

    /// <summary>
    /// Uses culture-sensitive string.Compare on the display text; null texts sort before non-null
    /// ones.
    /// </summary>
    protected int CompareTreeNodes(ExtTreeNodeView x, ExtTreeNodeView y)
    {
      return string.Compare(x.text, y.text);
    }
    /// <summary>
    /// Sorts in place, depth first, so every level of the tree ends up ordered by the same
    /// comparison.
    /// </summary>
    protected void SortTreeNodes(List<ExtTreeNodeView> nodes, Comparison<ExtTreeNodeView> comparison)
    {
      nodes.Sort(comparison);
      foreach(var node in nodes)
        if (node.children != null)
        {
          SortTreeNodes(node.children, comparison);
        }
    }




    /// <summary>
    /// Each new node missing from the old list is reported as added under parentID. A node whose
    /// own fields differ is reported as removed and then added, so its whole subtree is resent.
    /// Unchanged nodes are only recursed into. Old nodes absent from the new list are removed, and
    /// their descendants are listed too by recursing against an empty list.
    /// </summary>
    protected JsonCompareTrees CompareTrees(List<ExtTreeNodeView> oldNodes, List<ExtTreeNodeView> newNodes, string parentID)
    {
      var result = new JsonCompareTrees();

      foreach (var newNode in newNodes)
      {
        var oldNode = FindNode(oldNodes, newNode.id);

        if (oldNode == null)
        {
          result.added.Add(new JsonTreeNode(parentID, newNode, newNodes));
        }
        else if (!EqualTreeNodes(newNode, oldNode))
        {
          result.removed.Add(newNode.id);
          result.added.Add(new JsonTreeNode(parentID, newNode, newNodes));
        }
        else if (newNode.children != null || oldNode.children != null)
        {
          // Null children lists are treated as empty, so a node gaining or losing all children
          // still yields add or remove entries.
          result.Add(CompareTrees(oldNode.children != null ? oldNode.children : new List<ExtTreeNodeView>(), newNode.children != null ? newNode.children : new List<ExtTreeNodeView>(), newNode.id));
        }
      }

      foreach (var oldNode in oldNodes)
      {
        if (FindNode(newNodes, oldNode.id) == null)
        {
          result.removed.Add(oldNode.id);
          if (oldNode.children != null)
            result.Add(CompareTrees(oldNode.children, new List<ExtTreeNodeView>(), oldNode.id));
        }
      }

      return result;
    }

    /// <summary>
    /// Linear search that returns the first match. With deep set, each node is checked before its
    /// children, depth first.
    /// </summary>
    private ExtTreeNodeView FindNode(List<ExtTreeNodeView> nodes, string id, bool deep = false)
    {
      for(var c = 0; c < nodes.Count; c++)
      {
        var node = nodes[c];

        if (node.id == id)
        {
          return node;
        }

        if (deep && node.children != null)
        {
          var found = FindNode(node.children, id, deep);
          if (found != null)
            return found;
        }
      }

      return null;
    }
    /// <summary>
    /// Returns the node whose direct children contain nodeId, checking those children before
    /// descending. Top-level nodes have no parent, so null is returned for them.
    /// </summary>
    private ExtTreeNodeView FindParentNode(List<ExtTreeNodeView> nodes, string nodeId)
    {
      foreach (var node in nodes)
      {
        if (node.children != null)
        {
          var f = FindNode(node.children, nodeId);
          if (f != null)
            return node;

          var ff = FindParentNode(node.children, nodeId);
          if (ff != null)
            return ff;
        }
      }

      return null;
    }

    /// <summary>
    /// Children and id are not compared here; child differences are found by CompareTrees
    /// recursing.
    /// </summary>
    private bool EqualTreeNodes(ExtTreeNodeView node1, ExtTreeNodeView node2)
    {
      if (node1.text != node2.text ||
          node1.type != node2.type ||
          node1.Checked != node2.Checked ||
          node1.Grayed != node2.Grayed ||
          node1.topologyNodeStatus != node2.topologyNodeStatus ||
          node1.splitted != node2.splitted ||
          node1.fgStatus != node2.fgStatus ||
          node1.collectorStatus != node2.collectorStatus ||
          node1.licensed != node2.licensed ||
          node1.obsolete != node2.obsolete)
        return false;

      return true;
    }

    protected string GetTreeNodeId(ITopologyNode topologyNode)
    {
      // The cast throws InvalidCastException if the node's Target is not a TargetContractWrapper.
      return string.Format("{0}{1}{2}", ((TargetContractWrapper)topologyNode.Target).HostName, ID_SEPARATOR, topologyNode.ID);
    }


    class TopologyNodeId
    {
      /// <summary>
      /// Only the first two parts are used. An id without a separator makes arr[1] throw
      /// IndexOutOfRangeException.
      /// </summary>
      public TopologyNodeId(string treeNodeId)
      {
        var arr = treeNodeId.Split(ID_SEPARATOR);

        TargetName = arr[0];
        ID = arr[1];
      }
      public string TargetName { get; private set; }
      public string ID { get; private set; }
    }

    protected ITopologyNode GetTopologyNode(string treeNodeId)
    {
      var topologyId = new TopologyNodeId(treeNodeId);

      return VemApi.GetTarget(topologyId.TargetName).GetTopologyNode(topologyId.ID);
    }

    protected Cluster GetCluster(string treeNodeId)
    {
      var topologyId = new TopologyNodeId(treeNodeId);

      return VemApi.GetTarget(topologyId.TargetName).GetCluster(topologyId.ID);
    }
    protected Host GetHost(string treeNodeId)
    {
      var topologyId = new TopologyNodeId(treeNodeId);

      return VemApi.GetTarget(topologyId.TargetName).GetHost(topologyId.ID);
    }
    protected Datastores GetDatastore(string treeNodeId)
    {
      var topologyId = new TopologyNodeId(treeNodeId);

      // Only the target part of the id is used; the whole Datastores collection of that target is
      // returned.
      return VemApi.GetTarget(topologyId.TargetName).Topology.Datastores;
    }

    protected VemTarget GetNewJob(string treeNodeId)
    {
      var topologyId = new TopologyNodeId(treeNodeId);

      return VemApi.GetTarget(topologyId.TargetName);
    }


    /// <summary>
    /// When newNode is null, only oldNodeId itself is listed as removed, not its descendants.
    /// Otherwise both nodes go into single-element lists, so CompareTrees reports them under
    /// parentNodeId. An old node that is not found in the cache makes the new node appear as added.
    /// </summary>
    protected JsonCompareTrees GetTreeChanges(string oldNodeId, ExtTreeNodeView newNode, string parentNodeId, List<ExtTreeNodeView> currentTree)
    {
      JsonCompareTrees result = new JsonCompareTrees();

      ExtTreeNodeView currentNode = FindNode(currentTree, oldNodeId, true);

      if (newNode == null)
      {
        result.removed = new List<string>();
        result.removed.Add(oldNodeId);
      }
      else
      {
        var evtOldNodes = new List<ExtTreeNodeView>();
        if (currentNode != null)
          evtOldNodes.Add(currentNode);

        var evtNewNodes = (new ExtTreeNodeView[] { newNode }).ToList();

        result = CompareTrees(evtOldNodes, evtNewNodes, parentNodeId);
      }

      // A node that is itself reported removed or changed is answered as found, and the cached
      // tree below is updated to the new node.



      ExtTreeNodeView parentNode = null;
      // Stays 0 when the old node was not found, so the new node is inserted at the front of its
      // list.
      int currentIndex = 0;

      if (currentNode != null)
      {
        List<ExtTreeNodeView> l = null;
        if (parentNodeId == ItemType.Root.ToString())
          l = currentTree;
        else
        {
          // The parent is located by the old node's id rather than by parentNodeId, so it is the
          // list the node actually sat in.
          parentNode = FindParentNode(currentTree, oldNodeId);

          if (parentNode != null)
            l = parentNode.children;
        }

        if (l != null)
        {
          currentIndex = l.IndexOf(currentNode);
          l.Remove(currentNode);
        }
      }

      if (newNode != null)
      {
        List<ExtTreeNodeView> l = null;
        if (parentNodeId == ItemType.Root.ToString())
          l = currentTree;
        else
        {
          // Falls back to parentNodeId when the old node was absent. If that parent is not in the
          // cache either, the tree is left unchanged but the diff is still returned.
          if (parentNode == null)
            parentNode = FindNode(currentTree, parentNodeId, true);
          if (parentNode != null)
            l = parentNode.children;
        }

        if (l != null)
          l.Insert(currentIndex, newNode);
      }

      return result;
    }

    /// <summary>
    /// Nodes whose target FailedVc are skipped. Virtual clusters are not counted. Any node that is
    /// not a Cluster, Host or Datastores throws.
    /// </summary>
    protected JsonCounters GetCounters(List<ITopologyNode> nodes)
    {
      Dictionary<string, bool> vmDiscoveryCache = new Dictionary<string, bool>();

      var counters = new JsonCounters();

      foreach (var node in nodes)
      {
        
        if (node.Target.FailedVc()) continue;

        Cluster cluster = null;
        Host host = null;
        Datastores datastore = null;

        if ((cluster = node as Cluster) != null)
        {
          if (!cluster.IsVirtual)
          {
            counters.clusters.total++;
            if (cluster.Monitored())
              counters.clusters.monitored++;
          }
        }
        else if ((host = node as Host) != null)
        {
          counters.hosts.total++;

          // Example: a monitored host with 2 CPU packages and 10 VMs in a group whose VM discovery
          // setting is false adds 2 to both socket counts, 10 to the VM total and 0 to monitored
          // VMs.
          counters.sockets.total += host.Counters.CpuPackages;
          counters.vms.total += host.Counters.VMs;

          if (host.Monitored)
          {
            counters.hosts.monitored++;
            counters.sockets.monitored += host.Counters.CpuPackages;

            bool vmDiscovery;
            // The setting is fetched once per monitoring group and reused from the cache for later
            // hosts in that group.
            if (!vmDiscoveryCache.TryGetValue(host.MonitoringGroup, out vmDiscovery))
            {
              vmDiscovery = VemApi.GetSettingValueOfMonGroupLevel<bool>("EnableVMDiscovery", host.MonitoringGroup, true);
              vmDiscoveryCache.Add(host.MonitoringGroup, vmDiscovery);
            }

            if (vmDiscovery)
              counters.vms.monitored += host.Counters.VMs;
          }
        }
        else if ((datastore = node as Datastores) != null)
        {
          // A Datastores node adds its Counters.Count rather than 1.
          counters.datastores.total += datastore.Counters.Count;
          if(datastore.Monitored())
            counters.datastores.monitored += datastore.Counters.Count;
        }
        else
          throw new Exception(String.Format("Unknone job type {0}", node.GetType()));
      }

      return counters;
    }

    protected bool IsTopologyNode(ItemType type)
    {
      return type == ItemType.Cluster || type == ItemType.Host || type == ItemType.Datastore;
    }

    /// <summary>
    /// Sums CPU packages of enabled hosts across all targets, regardless of the Monitored flag used
    /// in GetCounters.
    /// </summary>
    protected int GetCheckedSockets()
    {
      int sockets = 0;

      foreach (var target in VemApi.Targets)
        foreach (var host in target.GetHosts())
          if (host.Enabled)
            sockets += host.Counters.CpuPackages;

      return sockets;
    }

    /// <summary>
    /// Returns false as soon as one collector's version is below 5.7, and returns true when there
    /// are no collectors. A version string that cannot be parsed makes the Version constructor
    /// throw.
    /// </summary>
    protected bool CanSplit()
    {
      var min = new Version("5.7");

      foreach (var collector in VemApi.Collectors)
      {
        var v = new Version(collector.Version);
        if (v.CompareTo(min) < 0)
          return false;
      }

      return true;
    }

    /// <summary>
    /// Built with ID_SEPARATOR so TopologyNodeId parses it back into this target and the ID
    /// "NewJob".
    /// </summary>
    protected string GetNewJobId(string target)
    {
      return String.Format("{0}{1}{2}", target, ID_SEPARATOR, "NewJob");
    }

    protected string GetNewJobPath(string target)
    {
      return String.Format("{0}/{1}", target, NEW_JOB_NAME);
    }

    /// <summary>
    /// Returns "Warning" when CompareToWithoutRevision reports the collector as older. It returns
    /// "Info" when only the full comparison does, and "False" otherwise.
    /// </summary>
    public string IsCollectorObsolete(VemCollector collector)
    {
      var current = new Version(GetVemVersion());

      var collectorVersion = new Version(collector.Version);

      if (collectorVersion.CompareToWithoutRevision(current) < 0)
        return "Warning";
      else if (collectorVersion.CompareTo(current) < 0)
        return "Info";
      else
        return "False";
    }

    protected string GetVemVersion()
    {
      // The first call queries the manager and stores the result in the session. Single throws
      // unless exactly one ManagerDataContract is enumerated.
      if (SessionData.VemVersion == null)
        SessionData.VemVersion = VemClientSession.GetConnector<ManagerDataContract>().Enumerate().Single().Version;

      return SessionData.VemVersion;
    }


    
  }
}

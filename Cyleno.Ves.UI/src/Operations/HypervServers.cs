/*
 * Drives the Hyper-V servers view. It groups servers from VemApi into a tree of VMM, cluster and
 * server nodes, and reports each change to the client as a diff against the tree kept in
 * SessionData.HypervServersTree. For the selected node it builds counters, a license summary and a
 * servers table. It also switches monitoring on or off, starts discovery, tests the connection and
 * reads or saves the gateway settings. Every tree-change path diffs against the same session tree.
 * GetHypervServersTreeChanges is the only method here that replaces that tree, so the next diff
 * starts from what it last built.
 */
using System.Collections.Generic;
using System.Linq;

using Cyleno.EMS.ClientAPI;
using Cyleno.EMS.ClientApi.Ext.View;

using Cyleno.Ves.UI.Utils;

using Vem = Cyleno.EMS.ClientAPI;

namespace Cyleno.Ves.UI.Operations
{
   public class HypervServers : WebServerOperations
   {
      /// <summary>
      /// Fault reason codes that TestConnection ignores, so these two discovery failures still
      /// count as a successful connection test.
      /// </summary>
      const int ErrorDiscoveryClassNotFound = 2;
      const int ErrorManagementPackNotFound = 3;

      public JsonCompareTrees GetHypervServersTreeChanges()
      {
         // newTree holds the tree stored in the session by the previous call, and oldTree is built
         // fresh from current data. The fresh tree is stored before comparing, so the next call
         // diffs against it.
         List<ExtTreeNodeView> newTree = SessionData.HypervServersTree;
         List<ExtTreeNodeView> oldTree = GetTree(VemApi.HypervServers);
         SessionData.HypervServersTree = oldTree;
         return CompareTrees(newTree, oldTree, ItemType.Root.ToString());
      }

      public JsonObjectListChanges AddToMonitoring(JsonCheckedData data)
      {
         string[] ids = data.ids;
         JsonObjectListChanges result = new JsonObjectListChanges();
         string errorMessage = "";
         // With no ids, nodes and errorMessage keep their defaults, but selectedNodeData is still
         // filled in below.
         if (ids.Length > 0)
         {
            var provider = new DynamicInvoker<HyperVServerDataContract>(VemClientSession);
            // Each returned int packs two values for one id. Bits 16 to 31 hold an OpResult, and
            // the low 8 bits hold a MonitoringStatus; bits 8 to 15 are dropped. For example,
            // 0x00050001 yields OpResult value 5 and MonitoringStatus value 1.
            int[] states = (int[])provider.Scripting.SetMonitoringState(ids, true);
            var opRes = states.Select(item => (OpResult)((item >> 16) & 0xFFFF));
            var monStatus = states.Select(item => (MonitoringStatus)(item & 0xFF));
            // Only one message is reported, checked in order: aborted, then expired, then
            // exceeded. The tree is refreshed in every case, so ids that did succeed still show up
            // as changed.
            if (opRes.Any(res => res == OpResult.ErrorOperationAborted))
            {
               errorMessage = "Cannot enable monitoring. Object is being monitored by other VES.";
            }
            else if (monStatus.Any(res => res == MonitoringStatus.Expired))
            {
               errorMessage = "Cannot enable monitoring. License is expired.";
            }
            else if (monStatus.Any(res => res == MonitoringStatus.Exceeded))
            {
               errorMessage = "You have exceeded your license socket count.";
            }

            // Clear runs before the tree is rebuilt from VemApi.HypervServers.
            VemApi.Clear();
            result.nodes = GetHypervServersTreeChanges();
            result.errorMessage = errorMessage;
         }

         // This runs after the tree refresh. For a Root node, GetServersData diffs once more
         // against the session tree that was just replaced.
         result.selectedNodeData = GetItemData(data.selectedNode);

         return result;
      }

      public JsonObjectListChanges RemoveFromMonitoring(JsonCheckedData data)
      {
         string[] ids = data.ids;
         JsonObjectListChanges result = new JsonObjectListChanges();
         string errorMessage = "";
         if (ids.Length > 0)
         {
            var provider = new DynamicInvoker<HyperVServerDataContract>(VemClientSession);
            // The per-id states returned here are not inspected, so errorMessage is always empty
            // for removal.
            provider.Scripting.SetMonitoringState(ids, false);

            VemApi.Clear();
            result.nodes = GetHypervServersTreeChanges();
            result.errorMessage = errorMessage;
         }

         result.selectedNodeData = GetItemData(data.selectedNode);

         return result;
      }

      /// <summary>
      /// Picks the data builder by node type. Any other type returns null. The node id must match
      /// the format that type's builder parses.
      /// </summary>
      private object GetItemData(ExtTreeNodeView node)
      {
         switch (node.type)
         {
            case ItemType.Root:
               return GetServersData();
            case ItemType.HypervVmm:
               return GetVmmData(node.id);
            case ItemType.HypervCluster:
               return GetClusterData(node.id);
            case ItemType.HypervServer:
               return GetHostData(node.id);
         }
         return null;
      }

      public JsonHypervServersData GetServersData()
      {
         var connector = VemClientSession.GetConnector<LicenseDataContract>();
         // Single throws unless the license connector returns exactly one license.
         LicenseDataContract license = connector.Enumerate().Single();

         return new JsonHypervServersData()
                {
                  counters = GetCounters(VemApi.HypervServers),
                  license = new JsonLicenseSockets()
                  {
                     expired = license.Expired,
                     total = license.HypervCpuNumber,
                     used = license.HypervUsedCPUs
                  },
                  servers = GetServersTable(VemApi.HypervServers),
                  treeChanges = GetHypervServersTreeChanges()
                };
      }

      struct ServerPath
      {
         public string Vmm { get; set; }
         public string Cluster { get; set; }

         public ServerPath(string clusterId)
         {
            string[] parts = clusterId.Split('\u0001');
            Vmm = parts[0];
            Cluster = parts[1];
         }
      }

      public JsonHypervObjectData GetClusterData(string nodeId)
      {
         var path = new ServerPath(nodeId);

         // Standalone clusters arrive here with an empty VMM name.
         List<VemHypervServer> servers = VemApi.GetHypervServers(path.Vmm, path.Cluster);

         return new JsonHypervObjectData()
         {
            name = path.Cluster,
            monitored = servers.Any(s => s.Monitored),
            counters = GetCounters(servers),
            servers = GetServersTable(servers),
            treeChanges = GetClusterTreeChanges(nodeId, servers),
         };
      }

      /// <summary>
      /// GetTree returns top-level nodes. When the servers have a VMM, the first node is the VMM
      /// node, so the code steps down to its first child, the cluster. That node is then attached
      /// under the VMM node id instead of Root. This relies on every server sharing the same VMM
      /// and cluster; an empty list makes First throw.
      /// </summary>
      private JsonCompareTrees GetClusterTreeChanges(string id, IList<VemHypervServer> servers)
      {
         var newNode = GetTree(servers).First();
         string newParentNodeId;

         string vmmName = servers.First().Vmm;
         if (string.IsNullOrEmpty(vmmName))
         {
            newParentNodeId = ItemType.Root.ToString();
         }
         else
         {
            newParentNodeId = GetVmmTreeNodeId(vmmName);
            newNode = newNode.children.First();
         }

         return GetTreeChanges(id, newNode, newParentNodeId);
      }

      public JsonHypervObjectData GetVmmData(string nodeId)
      {
         string vmmName = GetVmmName(nodeId);
         List<VemHypervServer> servers = VemApi.GetHypervServers(vmmName);
         return new JsonHypervObjectData()
         {
            name = vmmName,
            monitored = servers.Any(s => s.Monitored),
            counters = GetCounters(servers),
            servers = GetServersTable(servers),
            treeChanges = GetVmmTreeChanges(nodeId, servers),
         };
      }

      /// <summary>
      /// VMM nodes are always top-level, so the parent is always Root.
      /// </summary>
      private JsonCompareTrees GetVmmTreeChanges(string id, IList<VemHypervServer> servers)
      {
         var newNode = GetTree(servers).First();
         return GetTreeChanges(id, newNode, ItemType.Root.ToString());
      }

      /// <summary>
      /// A host gets only a sockets total. The host and cluster counts and the servers table are
      /// left unset.
      /// </summary>
      public JsonHypervObjectData GetHostData(string nodeId)
      {
         VemHypervServer server = VemApi.GetHypervServer(nodeId);
         return new JsonHypervObjectData()
         {
            name = server.Name,
            monitored = server.Monitored,
            counters = new JsonHypervCounters()
            {
               sockets = new JsonCounter()
               {
                  total = server.Sockets,
               }
            },
            treeChanges = GetHostTreeChanges(nodeId, server),
         };
      }

      /// <summary>
      /// The parent is chosen in the same order GetTree uses to place servers: cluster node if a
      /// cluster is set, then VMM node, otherwise Root. This keeps the diff pointing at the same
      /// parent the tree builder would use.
      /// </summary>
      private JsonCompareTrees GetHostTreeChanges(string id, VemHypervServer server)
      {
         ExtTreeNodeView newNode = CreateServerNode(server);
         string newParentNodeId;
         if (!string.IsNullOrEmpty(server.Cluster))
         {
            newParentNodeId = GetClusterTreeNodeId(server);
         }
         else if (!string.IsNullOrEmpty(server.Vmm))
         {
            newParentNodeId = GetVmmTreeNodeId(server.Vmm);
         }
         else
         {
            newParentNodeId = ItemType.Root.ToString();
         }
         return GetTreeChanges(id, newNode, newParentNodeId);
      }

      public void Discover()
      {
         var provider = new DynamicInvoker<HyperVServerDataContract>(VemClientSession);
         provider.Scripting.DiscoverHyperVData(true, 0);
      }

      /// <summary>
      /// Returns null on success or on the two tolerated fault codes, otherwise the fault message.
      /// Exceptions other than ClApiException&lt;MethodFault&gt; propagate.
      /// </summary>
      public string TestConnection()
      {
         string result = null;

         try
         {
            var provider = new DynamicInvoker<HyperVServerDataContract>(VemClientSession);
            provider.Scripting.DiscoverHyperVData(false, 0);
         }
         catch (ClApiException<MethodFault> ex)
         {
            if (ex.Args.FaultReasonCode != ErrorDiscoveryClassNotFound && ex.Args.FaultReasonCode != ErrorManagementPackNotFound)
            {
               result = ex.Message;
            }
         }

         return result;
      }

      public JsonGateway GetGateway()
      {
         var provider = new DynamicInvoker<HyperVServerDataContract>(VemClientSession);
         // The stored password is never returned. The client gets PASSWORD_MASK in its place,
         // which SaveGateway recognises later.
         ScomGatewayContract gateway = provider.Scripting.GetScomGateway();

         return new JsonGateway()
                {
                   enabled = gateway.Enabled,
                   hostname = gateway.Host,
                   user = gateway.User,
                   password = PASSWORD_MASK,
                };
      }

      public void SaveGateway(JsonGateway p)
      {
         try
         {
            // If the client sends the mask back unchanged, null is passed on instead, so the mask
            // text is never saved as a password.
            if (p.password == PASSWORD_MASK)
            {
               p.password = null;
            }

            var provider = new DynamicInvoker<HyperVServerDataContract>(VemClientSession);
            provider.Scripting.SaveScomGateway(p.enabled, p.hostname, p.user, p.password);
         }
         catch (System.Exception ex)
         {
            // Unwraps one level so the caller sees the inner exception, if there is one, instead
            // of the wrapper.
            if (ex.InnerException != null)
               throw ex.InnerException;
            throw ex;
         }
      }

      private JsonCompareTrees GetTreeChanges(string oldNodeId, ExtTreeNodeView newNode, string parentNodeId)
      {
         // The node is wrapped in a one-item list because SortTreeNodes takes a list. This applies
         // the CompareTreeNodes ordering before the node is diffed against the session tree.
         var siblings = new List<ExtTreeNodeView>(1);
         siblings.Add(newNode);
         SortTreeNodes(siblings, CompareTreeNodes);

         return GetTreeChanges(oldNodeId, newNode, parentNodeId, SessionData.HypervServersTree);
      }

      #region Tree helpers

      /// <summary>
      /// Each VMM name and each cluster id gets exactly one node, found through the two
      /// dictionaries. Cluster ids carry the VMM prefix, so the same cluster name under two VMMs
      /// gives two nodes. For servers A (VMM V, cluster C), B (VMM V only) and D (neither), the
      /// result is [V{C{A}, B}, D], before sorting.
      /// </summary>
      private List<ExtTreeNodeView> GetTree(IList<VemHypervServer> servers)
      {
         var result = new List<ExtTreeNodeView>();
         var vmmNodes = new Dictionary<string, ExtTreeNodeView>();
         var clusterNodes = new Dictionary<string, ExtTreeNodeView>();

         foreach (var server in servers)
         {
            ExtTreeNodeView vmmNode = null;
            if (!string.IsNullOrEmpty(server.Vmm))
            {
               vmmNodes.TryGetValue(server.Vmm, out vmmNode);
               if (vmmNode == null)
               {
                  vmmNode = CreateVmmNode(server.Vmm);
                  vmmNodes.Add(server.Vmm, vmmNode);
                  result.Add(vmmNode);
               }
            }

            ExtTreeNodeView clusterNode = null;
            if (!string.IsNullOrEmpty(server.Cluster))
            {
               string clusterNodeId = GetClusterTreeNodeId(server);
               clusterNodes.TryGetValue(clusterNodeId, out clusterNode);
               if (clusterNode == null)
               {
                  clusterNode = CreateClusterNode(clusterNodeId, server.Cluster);
                  clusterNodes.Add(clusterNodeId, clusterNode);
                  // A cluster with no VMM becomes top-level. Otherwise it is added to the VMM node
                  // only when first created, so it is never added twice.
                  if (vmmNode == null)
                  {
                     result.Add(clusterNode);
                  }
                  else
                  {
                     vmmNode.children.Add(clusterNode);
                  }
               }
            }

            var serverNode = CreateServerNode(server);
            if (clusterNode != null)
            {
               clusterNode.children.Add(serverNode);
            }
            else if (vmmNode != null)
            {
               vmmNode.children.Add(serverNode);
            }
            else
            {
               result.Add(serverNode);
            }
         }

         // Checked and grayed states are computed bottom-up from the leaf Monitored flags before
         // the top level is sorted.
         foreach (ExtTreeNodeView node in result)
         {
            UpdateIsChecked(node);
         }

         SortTreeNodes(result, CompareTreeNodes);

         return result;
      }

      private ExtTreeNodeView CreateVmmNode(string name)
      {
         return new ExtTreeNodeView()
                {
                   id = GetVmmTreeNodeId(name),
                   text = name,
                   type = ItemType.HypervVmm,
                   children = new List<ExtTreeNodeView>(),
                };
      }

      private ExtTreeNodeView CreateClusterNode(string id, string name)
      {
         return new ExtTreeNodeView()
                {
                   id = id,
                   text = name,
                   type = ItemType.HypervCluster,
                   children = new List<ExtTreeNodeView>(),
                };
      }

      private ExtTreeNodeView CreateServerNode(VemHypervServer server)
      {
         return new ExtTreeNodeView()
                {
                   id = server.Id,
                   text = server.Name,
                   type = ItemType.HypervServer,
                   Checked = server.Monitored,
                   leaf = true,
                   isHostOnThisVes = IsHostOnThisVes(server),
                };
      }

      private string GetClusterTreeNodeId(VemHypervServer server)
      {
         string vmmPrefix = server.Vmm ?? string.Empty;
         return vmmPrefix + '\u0001' + server.Cluster;
      }

      private string GetVmmTreeNodeId(string vmmName)
      {
         return ItemType.HypervVmm.ToString() + '\u0001' + vmmName;
      }

      /// <summary>
      /// Assumes the id starts with the prefix. A shorter id makes Substring throw.
      /// </summary>
      private string GetVmmName(string treeNodeId)
      {
         string prefix = ItemType.HypervVmm.ToString() + '\u0001';
         return treeNodeId.Substring(prefix.Length);
      }

      /// <summary>
      /// A parent is Checked when any child is checked. It is Grayed when some child is unchecked
      /// or grayed, but only if at least one child is checked. Children checked and unchecked give
      /// Checked and Grayed. All checked and ungrayed gives Checked only. None checked, or no
      /// children, gives neither. Leaves keep their own Checked value.
      /// </summary>
      private void UpdateIsChecked(ExtTreeNodeView node)
      {
         if (!node.leaf)
         {
            bool updateCheck = false, updateGray = false;
            foreach (var child in node.children)
            {
               UpdateIsChecked(child);
               if (child.Checked)
                  updateCheck = true;
               if (!child.Checked || child.Grayed)
                  updateGray = true;
            }
            if (!updateCheck)
               updateGray = false;
            node.Checked = updateCheck;
            node.Grayed = updateGray;
         }
      }

      #endregion

      /// <summary>
      /// Hosts and sockets are summed over all servers. VMMs and clusters are counted once per
      /// distinct name and count as monitored when any of their servers is. Clusters are keyed by
      /// name alone, unlike the tree, so the same name under two VMMs counts once. A cluster with
      /// one unmonitored and one monitored server gives total 1 and monitored 1.
      /// </summary>
      protected JsonHypervCounters GetCounters(IList<VemHypervServer> servers)
      {
         var result = new JsonHypervCounters();
         var vmms = new Dictionary<string, bool>(); // vmm vs monitored
         var clusters = new Dictionary<string, bool>(); // cluster vs monitored
         foreach (var server in servers)
         {
            result.hosts.total++;
            result.sockets.total += server.Sockets;
            if (server.Monitored)
               result.hosts.monitored++;

            if (!string.IsNullOrEmpty(server.Vmm))
            {
               bool vmmMonitored = false;
               // A missing key is added as false. The flag only ever turns on, so the order of
               // servers does not change the result.
               if (!vmms.TryGetValue(server.Vmm, out vmmMonitored))
               {
                  vmms.Add(server.Vmm, vmmMonitored);
               }
               if (server.Monitored && !vmmMonitored)
               {
                  vmms[server.Vmm] = true;
               }
            }

            if (!string.IsNullOrEmpty(server.Cluster))
            {
               bool clusterMonitored = false;
               if (!clusters.TryGetValue(server.Cluster, out clusterMonitored))
               {
                  clusters.Add(server.Cluster, clusterMonitored);
               }
               if (server.Monitored && !clusterMonitored)
               {
                  clusters[server.Cluster] = true;
               }
            }
         }

         result.clusters.total = clusters.Count;
         result.clusters.monitored = clusters.Count(item => item.Value);

         result.vmms.total = vmms.Count;
         result.vmms.monitored = vmms.Count(item => item.Value);

         return result;
      }

      private List<JsonHypervServersTableRow> GetServersTable(IList<VemHypervServer> servers)
      {
         var result = new List<JsonHypervServersTableRow>();
         foreach (var server in servers)
         {
            result.Add(new JsonHypervServersTableRow()
                       {
                          name = server.Name,
                          monitored = server.Monitored,
                          socketCount = server.Sockets,
                       });
         }
         return result;
      }

      /// <summary>
      /// Element 0 of the ownership token, fetched on first use and cached for the life of this
      /// instance.
      /// </summary>
      private string _vesName = null;
      private string VesName
      {
         get
         {
            if (_vesName == null)
            {
               var provider = new DynamicInvoker<LicenseDataContract>(VemClientSession);
               string[] token = provider.Scripting.GetOwnershipToken();
               _vesName = token[0];
            }
            return _vesName;
         }
      }

      /// <summary>
      /// Element 1 of the ownership token, cached the same way. It is fetched by its own
      /// GetOwnershipToken call, separate from VesName.
      /// </summary>
      private string _licenseSignature = null;
      private string LicenseSignature
      {
         get
         {
            if (_licenseSignature == null)
            {
               var provider = new DynamicInvoker<LicenseDataContract>(VemClientSession);
               string[] token = provider.Scripting.GetOwnershipToken();
               _licenseSignature = token[1];
            }
            return _licenseSignature;
         }
      }

      /// <summary>
      /// The host belongs to this VES only when VEServer matches VesName ignoring case and LSig
      /// matches LicenseSignature with a case-sensitive comparison.
      /// </summary>
      private bool IsHostOnThisVes(VemHypervServer host)
      {
         return string.Compare(host.VEServer, VesName, ignoreCase: true) == 0 &&
            string.Compare(host.LSig, LicenseSignature) == 0;
      }
   }
}

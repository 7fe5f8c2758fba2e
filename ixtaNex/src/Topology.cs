/*
 * Holds a tree of TopologyNode objects together with an index from node id to node, and keeps the
 * two in step: setting Root, AddChild, RemoveChild and DeleteNode all update the index, and
 * indexing also resets each child's Parent link. Enumeration walks the tree depth-first in
 * pre-order, and most queries build on it. Clone and ServiceClone create new trees through
 * cloneTree, with ServiceClone renaming nodes to their service ids, while AddTopology merges
 * another tree by id. CompareAndNotify compares the tree with an older topology, using the
 * TopologyBufferAttribute tags in Property to decide which property changes count as moves.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Serialization;

namespace ixtaNex
{
    /// <summary>
    /// The collector's inventory tree: the nodes of all targets under one root, with an index of
    /// the nodes by id. Nodes keep their MOR in Payload; Save and Load keep ids, names, types and
    /// properties.
    /// </summary>
    public class Topology : IEnumerable<TopologyNode>
    {
        /// <summary>
        /// Trace source id for the change count that CompareAndNotify posts at level 4.
        /// </summary>
        private const string TID = "TOPO";

        /// <summary>
        /// Why a topology is published: at start, every full rebuild, on request of the management
        /// model, at a scheduled resend, or as an increment.
        /// </summary>
        public enum Timeline
        {
            starting,
            FULL_TOPOLOGY,
            INCREMENTAL,
            MODEL_REQUEST,
            SCHEDULED
        }

        /// <summary>
        /// The catalogue of node properties. The attributes tag the node types a property is
        /// buffered for: a TopologyBufferAttribute property moves its node (CompareAndNotify reports
        /// it as a topology change), Service and Firewall properties are the settings of a host
        /// security profile.
        /// </summary>
        public static class Property
        {
            /// <summary>
            /// Each entry's string must equal its C# member name. GetTopologyBufferList returns the
            /// member names, and compare looks those names up among the names of the stored node
            /// properties, so a member whose string differs would stop counting as a move.
            /// </summary>
            public static SpecProperty HTT { get; } = new SpecProperty("HTT");
            public static SpecProperty IOControl { get; } = new SpecProperty("IOControl");
            public static SpecProperty SDRS { get; } = new SpecProperty("SDRS");
            public static SpecProperty SIOC { get; } = new SpecProperty("SIOC");
            public static SpecProperty StoragePod { get; } = new SpecProperty("StoragePod");
            public static SpecProperty adapter { get; } = new SpecProperty("adapter");
            public static SpecProperty assetTag { get; } = new SpecProperty("assetTag");
            public static SpecProperty automationLevel { get; } = new SpecProperty("automationLevel");
            public static SpecProperty capacity { get; } = new SpecProperty("capacity");
            public static SpecProperty clusterName { get; } = new SpecProperty("clusterName");
            public static SpecProperty connectionState { get; } = new SpecProperty("connectionState");
            public static SpecProperty containersCount { get; } = new SpecProperty("containersCount");
            public static SpecProperty cpuAllocation { get; } = new SpecProperty("cpuAllocation");
            public static SpecProperty cpuCores { get; } = new SpecProperty("cpuCores");
            public static SpecProperty cpuCount { get; } = new SpecProperty("cpuCount");
            public static SpecProperty cpuGHz { get; } = new SpecProperty("cpuGHz");
            public static SpecProperty cpuLimit { get; } = new SpecProperty("cpuLimit");
            public static SpecProperty cpuModel { get; } = new SpecProperty("cpuModel");
            public static SpecProperty cpuPkgs { get; } = new SpecProperty("cpuPkgs");
            public static SpecProperty cpuReservation { get; } = new SpecProperty("cpuReservation");
            public static SpecProperty cpuShares { get; } = new SpecProperty("cpuShares");
            public static SpecProperty cpuSockets { get; } = new SpecProperty("cpuSockets");
            public static SpecProperty cpuThreads { get; } = new SpecProperty("cpuThreads");
            public static SpecProperty cpuTotal { get; } = new SpecProperty("cpuTotal");
            public static SpecProperty custom1 { get; } = new SpecProperty("custom1");
            public static SpecProperty custom2 { get; } = new SpecProperty("custom2");
            public static SpecProperty custom3 { get; } = new SpecProperty("custom3");
            public static SpecProperty datacenterName { get; } = new SpecProperty("datacenterName");
            public static SpecProperty datastoreCollector { get; } = new SpecProperty("datastoreCollector");
            public static SpecProperty datastoreId { get; } = new SpecProperty("datastoreId");
            public static SpecProperty datastoreName { get; } = new SpecProperty("datastoreName");
            public static SpecProperty datastoreServiceId { get; } = new SpecProperty("datastoreServiceId");
            public static SpecProperty datastoreURL { get; } = new SpecProperty("datastoreURL");
            public static SpecProperty directPathIO { get; } = new SpecProperty("directPathIO");
            public static SpecProperty diskAllocation { get; } = new SpecProperty("diskAllocation");
            public static SpecProperty diskIOPSLimit { get; } = new SpecProperty("diskIOPSLimit");
            public static SpecProperty diskShares { get; } = new SpecProperty("diskShares");
            public static SpecProperty diskUsed { get; } = new SpecProperty("diskUsed");
            public static SpecProperty drsStatus { get; } = new SpecProperty("drsStatus");
            public static SpecProperty duplex { get; } = new SpecProperty("duplex");
            public static SpecProperty faultToleranceLogging { get; } = new SpecProperty("faultToleranceLogging");
            public static SpecProperty fstype { get; } = new SpecProperty("fstype");
            public static SpecProperty fullName { get; } = new SpecProperty("fullName");
            public static SpecProperty guestFamily { get; } = new SpecProperty("guestFamily");
            public static SpecProperty guestHostName { get; } = new SpecProperty("guestHostName");
            public static SpecProperty guestOSFullName { get; } = new SpecProperty("guestOSFullName");
            public static SpecProperty haProtection { get; } = new SpecProperty("haProtection");
            public static SpecProperty haState { get; } = new SpecProperty("haState");
            public static SpecProperty haStatus { get; } = new SpecProperty("haStatus");
            public static SpecProperty hasIndependentDisks { get; } = new SpecProperty("hasIndependentDisks");
            public static SpecProperty hbaKey { get; } = new SpecProperty("hbaKey");
            /// <summary>
            /// Tagging host, resourcePoolId and vAppId for VirtualMachine makes a change of any of
            /// them on a VM rank 2 in compare. CompareAndNotify then reports SV103 at both the old
            /// and the new host, and ServiceClone rewrites these same three properties to service
            /// ids.
            /// </summary>
            [TopologyBufferAttribute(NodeType = new[] { TopologyNode.NodeTypeEnum.VirtualMachine })]
            public static SpecProperty host { get; } = new SpecProperty("host");
            public static SpecProperty hostSecondary { get; } = new SpecProperty("hostSecondary");
            public static SpecProperty ipAddress { get; } = new SpecProperty("ipAddress");
            public static SpecProperty isTemplate { get; } = new SpecProperty("isTemplate");
            public static SpecProperty lockdownMode { get; } = new SpecProperty("lockdownMode");
            public static SpecProperty macAddress { get; } = new SpecProperty("macAddress");
            public static SpecProperty maintenanceModeEnabled { get; } = new SpecProperty("maintenanceModeEnabled");
            public static SpecProperty management { get; } = new SpecProperty("management");
            public static SpecProperty managementControllerIp { get; } = new SpecProperty("managementControllerIp");
            public static SpecProperty manufacturer { get; } = new SpecProperty("manufacturer");
            public static SpecProperty memoryAllocReservation { get; } = new SpecProperty("memoryAllocReservation");
            public static SpecProperty memoryAllocation { get; } = new SpecProperty("memoryAllocation");
            public static SpecProperty memoryLimit { get; } = new SpecProperty("memoryLimit");
            public static SpecProperty memoryReservation { get; } = new SpecProperty("memoryReservation");
            public static SpecProperty memoryShares { get; } = new SpecProperty("memoryShares");
            public static SpecProperty memoryTotalMem { get; } = new SpecProperty("memoryTotalMem");
            public static SpecProperty model { get; } = new SpecProperty("model");
            public static SpecProperty monitoringGroup { get; } = new SpecProperty("monitoringGroup");
            public static SpecProperty mountpoint { get; } = new SpecProperty("mountpoint");
            public static SpecProperty numHosts { get; } = new SpecProperty("numHosts");
            public static SpecProperty numPorts { get; } = new SpecProperty("numPorts");
            public static SpecProperty originalDiskName { get; } = new SpecProperty("originalDiskName");
            public static SpecProperty overallStatus { get; } = new SpecProperty("overallStatus");
            public static SpecProperty pci { get; } = new SpecProperty("pci");
            public static SpecProperty powerState { get; } = new SpecProperty("powerState");
            public static SpecProperty replicaSource { get; } = new SpecProperty("replicaSource");
            [TopologyBufferAttribute(NodeType = new[] { TopologyNode.NodeTypeEnum.VirtualMachine })]
            public static SpecProperty resourcePoolId { get; } = new SpecProperty("resourcePoolId");
            public static SpecProperty scsiBusSharing { get; } = new SpecProperty("scsiBusSharing");
            public static SpecProperty serviceId { get; } = new SpecProperty("serviceId");
            public static SpecProperty speed { get; } = new SpecProperty("speed");
            public static SpecProperty switchId { get; } = new SpecProperty("switchId");
            public static SpecProperty switchName { get; } = new SpecProperty("switchName");
            public static SpecProperty syslogPortNumber { get; } = new SpecProperty("syslogPortNumber");
            public static SpecProperty systemBIOS { get; } = new SpecProperty("systemBIOS");
            public static SpecProperty systemManufacturer { get; } = new SpecProperty("systemManufacturer");
            public static SpecProperty systemModel { get; } = new SpecProperty("systemModel");
            public static SpecProperty systemSN { get; } = new SpecProperty("systemSN");
            public static SpecProperty target { get; } = new SpecProperty("target");
            public static SpecProperty targetPort { get; } = new SpecProperty("targetPort");
            public static SpecProperty targetType { get; } = new SpecProperty("targetType");
            public static SpecProperty toolsVersion { get; } = new SpecProperty("toolsVersion");
            public static SpecProperty totalCpu { get; } = new SpecProperty("totalCpu");
            public static SpecProperty totalMemory { get; } = new SpecProperty("totalMemory");
            public static SpecProperty totalStorage { get; } = new SpecProperty("totalStorage");
            public static SpecProperty transparent { get; } = new SpecProperty("transparent");
            public static SpecProperty type { get; } = new SpecProperty("type");
            public static SpecProperty typeId { get; } = new SpecProperty("typeId");
            public static SpecProperty uplinkNumPorts { get; } = new SpecProperty("uplinkNumPorts");
            public static SpecProperty usedBy { get; } = new SpecProperty("usedBy");
            public static SpecProperty uuId { get; } = new SpecProperty("uuId");
            [TopologyBufferAttribute(NodeType = new[] { TopologyNode.NodeTypeEnum.VirtualMachine })]
            public static SpecProperty vAppId { get; } = new SpecProperty("vAppId");
            public static SpecProperty vCenterName { get; } = new SpecProperty("vCenterName");
            public static SpecProperty vSocketsNumber { get; } = new SpecProperty("vSocketsNumber");
            public static SpecProperty vcsa { get; } = new SpecProperty("vcsa");
            public static SpecProperty vcsaVersion { get; } = new SpecProperty("vcsaVersion");
            public static SpecProperty vem { get; } = new SpecProperty("vem");
            public static SpecProperty vemFQDN { get; } = new SpecProperty("vemFQDN");
            public static SpecProperty version { get; } = new SpecProperty("version");
            public static SpecProperty vmState { get; } = new SpecProperty("vmState");
            public static SpecProperty vmotion { get; } = new SpecProperty("vmotion");
            public static SpecProperty vmversion { get; } = new SpecProperty("vmversion");
            public static SpecProperty vmwareId { get; } = new SpecProperty("vmwareId");
            public static SpecProperty vmwareVersion { get; } = new SpecProperty("vmwareVersion");

            // The host services of a security profile node (service keys without dashes).
            [ServiceAttribute(NodeType = new[] { TopologyNode.NodeTypeEnum.SecurityProfile })]
            public static SpecProperty DCUI { get; } = new SpecProperty("DCUI");
            [ServiceAttribute(NodeType = new[] { TopologyNode.NodeTypeEnum.SecurityProfile })]
            public static SpecProperty TSM { get; } = new SpecProperty("TSM");
            [ServiceAttribute(NodeType = new[] { TopologyNode.NodeTypeEnum.SecurityProfile })]
            public static SpecProperty TSMSSH { get; } = new SpecProperty("TSMSSH");
            [ServiceAttribute(NodeType = new[] { TopologyNode.NodeTypeEnum.SecurityProfile })]
            public static SpecProperty lbtd { get; } = new SpecProperty("lbtd");
            [ServiceAttribute(NodeType = new[] { TopologyNode.NodeTypeEnum.SecurityProfile })]
            public static SpecProperty lwsmd { get; } = new SpecProperty("lwsmd");
            [ServiceAttribute(NodeType = new[] { TopologyNode.NodeTypeEnum.SecurityProfile })]
            public static SpecProperty ntpd { get; } = new SpecProperty("ntpd");
            [ServiceAttribute(NodeType = new[] { TopologyNode.NodeTypeEnum.SecurityProfile })]
            public static SpecProperty pcscd { get; } = new SpecProperty("pcscd");
            [ServiceAttribute(NodeType = new[] { TopologyNode.NodeTypeEnum.SecurityProfile })]
            public static SpecProperty sfcbdwatchdog { get; } = new SpecProperty("sfcbdwatchdog");
            [ServiceAttribute(NodeType = new[] { TopologyNode.NodeTypeEnum.SecurityProfile })]
            public static SpecProperty snmpd { get; } = new SpecProperty("snmpd");
            [ServiceAttribute(NodeType = new[] { TopologyNode.NodeTypeEnum.SecurityProfile })]
            public static SpecProperty vmsyslogd { get; } = new SpecProperty("vmsyslogd");
            [ServiceAttribute(NodeType = new[] { TopologyNode.NodeTypeEnum.SecurityProfile })]
            public static SpecProperty vprobed { get; } = new SpecProperty("vprobed");
            [ServiceAttribute(NodeType = new[] { TopologyNode.NodeTypeEnum.SecurityProfile })]
            public static SpecProperty vpxa { get; } = new SpecProperty("vpxa");
            [ServiceAttribute(NodeType = new[] { TopologyNode.NodeTypeEnum.SecurityProfile })]
            public static SpecProperty xorg { get; } = new SpecProperty("xorg");

            // The firewall rule sets of a security profile node (rule set keys without dashes).
            [FirewallAttribute(NodeType = new[] { TopologyNode.NodeTypeEnum.SecurityProfile })]
            public static SpecProperty CIMHttpServer { get; } = new SpecProperty("CIMHttpServer");
            [FirewallAttribute(NodeType = new[] { TopologyNode.NodeTypeEnum.SecurityProfile })]
            public static SpecProperty CIMHttpsServer { get; } = new SpecProperty("CIMHttpsServer");
            [FirewallAttribute(NodeType = new[] { TopologyNode.NodeTypeEnum.SecurityProfile })]
            public static SpecProperty CIMSLP { get; } = new SpecProperty("CIMSLP");
            [FirewallAttribute(NodeType = new[] { TopologyNode.NodeTypeEnum.SecurityProfile })]
            public static SpecProperty DHCPv6 { get; } = new SpecProperty("DHCPv6");
            [FirewallAttribute(NodeType = new[] { TopologyNode.NodeTypeEnum.SecurityProfile })]
            public static SpecProperty DVFilter { get; } = new SpecProperty("DVFilter");
            [FirewallAttribute(NodeType = new[] { TopologyNode.NodeTypeEnum.SecurityProfile })]
            public static SpecProperty DVSSync { get; } = new SpecProperty("DVSSync");
            [FirewallAttribute(NodeType = new[] { TopologyNode.NodeTypeEnum.SecurityProfile })]
            public static SpecProperty HBR { get; } = new SpecProperty("HBR");
            [FirewallAttribute(NodeType = new[] { TopologyNode.NodeTypeEnum.SecurityProfile })]
            public static SpecProperty NFC { get; } = new SpecProperty("NFC");
            [FirewallAttribute(NodeType = new[] { TopologyNode.NodeTypeEnum.SecurityProfile })]
            public static SpecProperty WOL { get; } = new SpecProperty("WOL");
            [FirewallAttribute(NodeType = new[] { TopologyNode.NodeTypeEnum.SecurityProfile })]
            public static SpecProperty activeDirectoryAll { get; } = new SpecProperty("activeDirectoryAll");
            [FirewallAttribute(NodeType = new[] { TopologyNode.NodeTypeEnum.SecurityProfile })]
            public static SpecProperty dhcp { get; } = new SpecProperty("dhcp");
            [FirewallAttribute(NodeType = new[] { TopologyNode.NodeTypeEnum.SecurityProfile })]
            public static SpecProperty dns { get; } = new SpecProperty("dns");
            [FirewallAttribute(NodeType = new[] { TopologyNode.NodeTypeEnum.SecurityProfile })]
            public static SpecProperty faultTolerance { get; } = new SpecProperty("faultTolerance");
            [FirewallAttribute(NodeType = new[] { TopologyNode.NodeTypeEnum.SecurityProfile })]
            public static SpecProperty ftpClient { get; } = new SpecProperty("ftpClient");
            [FirewallAttribute(NodeType = new[] { TopologyNode.NodeTypeEnum.SecurityProfile })]
            public static SpecProperty httpClient { get; } = new SpecProperty("httpClient");
            [FirewallAttribute(NodeType = new[] { TopologyNode.NodeTypeEnum.SecurityProfile })]
            public static SpecProperty iSCSI { get; } = new SpecProperty("iSCSI");
            [FirewallAttribute(NodeType = new[] { TopologyNode.NodeTypeEnum.SecurityProfile })]
            public static SpecProperty nfsClient { get; } = new SpecProperty("nfsClient");
            [FirewallAttribute(NodeType = new[] { TopologyNode.NodeTypeEnum.SecurityProfile })]
            public static SpecProperty ntpClient { get; } = new SpecProperty("ntpClient");
            [FirewallAttribute(NodeType = new[] { TopologyNode.NodeTypeEnum.SecurityProfile })]
            public static SpecProperty remoteSerialPort { get; } = new SpecProperty("remoteSerialPort");
            [FirewallAttribute(NodeType = new[] { TopologyNode.NodeTypeEnum.SecurityProfile })]
            public static SpecProperty snmp { get; } = new SpecProperty("snmp");
            [FirewallAttribute(NodeType = new[] { TopologyNode.NodeTypeEnum.SecurityProfile })]
            public static SpecProperty sshClient { get; } = new SpecProperty("sshClient");
            [FirewallAttribute(NodeType = new[] { TopologyNode.NodeTypeEnum.SecurityProfile })]
            public static SpecProperty sshServer { get; } = new SpecProperty("sshServer");
            [FirewallAttribute(NodeType = new[] { TopologyNode.NodeTypeEnum.SecurityProfile })]
            public static SpecProperty syslog { get; } = new SpecProperty("syslog");
            [FirewallAttribute(NodeType = new[] { TopologyNode.NodeTypeEnum.SecurityProfile })]
            public static SpecProperty updateManager { get; } = new SpecProperty("updateManager");
            [FirewallAttribute(NodeType = new[] { TopologyNode.NodeTypeEnum.SecurityProfile })]
            public static SpecProperty vMotion { get; } = new SpecProperty("vMotion");
            [FirewallAttribute(NodeType = new[] { TopologyNode.NodeTypeEnum.SecurityProfile })]
            public static SpecProperty vSphereClient { get; } = new SpecProperty("vSphereClient");
            [FirewallAttribute(NodeType = new[] { TopologyNode.NodeTypeEnum.SecurityProfile })]
            public static SpecProperty vpxHeartbeats { get; } = new SpecProperty("vpxHeartbeats");
            [FirewallAttribute(NodeType = new[] { TopologyNode.NodeTypeEnum.SecurityProfile })]
            public static SpecProperty webAccess { get; } = new SpecProperty("webAccess");

            /// <summary>
            /// The names of the properties tagged with TAttr for the node type; an attribute without
            /// a node-type list applies to every type.
            /// </summary>
            public static List<string> GetTopologyBufferList<TAttr>(TopologyNode.NodeTypeEnum nodeType) where TAttr : BufferAttribute
            {
                // Reflection runs on every call, and compare calls this once per node it compares.
                // Example: GetTopologyBufferList<TopologyBufferAttribute>(VirtualMachine) gives
                // host, resourcePoolId and vAppId, while HostSystem gives an empty list, because
                // those three attributes list VirtualMachine only.
                List<string> names = new List<string>();
                foreach (PropertyInfo info in typeof(Property).GetProperties(BindingFlags.Public | BindingFlags.Static))
                {
                    // GetCustomAttributes with a type also returns attributes derived from it, so
                    // asking for BufferAttribute itself would collect names tagged with any of its
                    // subclasses.
                    foreach (TAttr attribute in info.GetCustomAttributes(typeof(TAttr), false))
                    {
                        if (attribute.NodeType == null || Array.IndexOf(attribute.NodeType, nodeType) >= 0)
                        {
                            names.Add(info.Name);
                        }
                    }
                }
                return names;
            }
        }

        /// <summary>
        /// The node index; reading an unknown id gives null.
        /// </summary>
        public class NodeDictionary : Dictionary<string, TopologyNode>
        {
            /// <summary>
            /// The new indexer hides the Dictionary one only when it is called through a
            /// NodeDictionary reference; through the base type, an unknown id still throws
            /// KeyNotFoundException. A null id reads as null here, which lets GetNode take property
            /// values that may be unset, while setting with a null id still throws.
            /// </summary>
            public new TopologyNode this[string id]
            {
                get
                {
                    TopologyNode node;
                    return (id != null && TryGetValue(id, out node)) ? node : null;
                }
                set { base[id] = value; }
            }
        }

        /// <summary>
        /// _root and _nodeTable together keep one rule: every node reachable from _root is in
        /// _nodeTable under its Id. Code that links nodes directly through TopologyNode must call
        /// UpdateNodeDictionary afterwards.
        /// </summary>
        private TopologyNode _root;
        private readonly NodeDictionary _nodeTable = new NodeDictionary();

        /// <summary>
        /// Set when some targets could not be reached and their part of the tree is a placeholder.
        /// </summary>
        public bool IsConnectionLost { get; set; }

        public TopologyNode Root
        {
            get { return _root; }
            // Assigning a tree reindexes it at once, so GetNode works right after Root is set,
            // including after Load. Assigning null just empties the index.
            set
            {
                _root = value;
                UpdateNodeDictionary();
            }
        }

        public NodeDictionary NodeTable
        {
            get { return _nodeTable; }
        }

        /// <summary>
        /// Never throws for an unknown or null id and returns null instead, which DeleteNode, merge
        /// and ServiceClone rely on.
        /// </summary>
        public TopologyNode GetNode(string id)
        {
            return _nodeTable[id];
        }

        /// <summary>
        /// Rebuilds the index from the tree, for nodes that were linked with TopologyNode.AddChild.
        /// </summary>
        public void UpdateNodeDictionary()
        {
            // Clearing first drops the ids of nodes no longer in the tree, and a null root leaves
            // the index empty.
            _nodeTable.Clear();
            index(_root);
        }

        private void index(TopologyNode node)
        {
            if (node == null)
            {
                return;
            }
            // Ids are taken to be unique: a later node with the same id, in pre-order, replaces
            // the earlier one in the index.
            _nodeTable[node.Id] = node;
            if (node.Children != null)
            {
                foreach (TopologyNode child in node.Children)
                {
                    // Parent links are set from Children on the way down, so after Root is set or
                    // Load runs, DeleteNode, CompareAndNotify and report can walk upward even if
                    // whatever built the tree left Parent unset. The start node's own Parent is
                    // not touched.
                    child.Parent = node;
                    index(child);
                }
            }
        }

        private void unindex(TopologyNode node)
        {
            // Removing a missing id is a no-op, and Parent links inside the removed subtree stay
            // as they are.
            _nodeTable.Remove(node.Id);
            if (node.Children != null)
            {
                foreach (TopologyNode child in node.Children)
                {
                    unindex(child);
                }
            }
        }

        /// <summary>
        /// Hangs the child (with its subtree) under the parent. Without a parent the child becomes
        /// the root of an empty topology.
        /// </summary>
        public void AddChild(TopologyNode parent, TopologyNode child)
        {
            if (parent == null)
            {
                // Only an empty topology accepts a parentless node; a second root is rejected with
                // ArgumentException.
                if (_root != null)
                {
                    throw new ArgumentException("AddChild: no parent for " + child.Id);
                }
                Root = child;
                return;
            }
            parent.AddChild(child);
            // TopologyNode.AddChild links the child, and index then registers the child and its
            // whole subtree, so a subtree added in one call can be found by every id in it.
            index(child);
        }

        /// <summary>
        /// Adds the node of the tuple table with the given id, after its ancestors.
        /// </summary>
        public void AddRecursively(string id, Hashtable tuples)
        {
            // Example: tuples A (no parent), B (parent A) and C (parent B) in an empty topology.
            // AddRecursively("C") recurses to B and then to A, so A becomes the root, B hangs
            // under A and C under B. Ids already indexed stop the recursion, so calling this for
            // every id in the table adds each node once.
            if (_nodeTable.ContainsKey(id))
            {
                return;
            }
            // The tuple table is keyed by id and holds TopologyTuple values; a value of any other
            // type fails this cast.
            TopologyTuple tuple = (TopologyTuple)tuples[id];
            if (tuple == null)
            {
                // A parentId that names no tuple fails here, in the recursive call, before the
                // child is added.
                throw new ArgumentException("AddRecursively: unknown node " + id);
            }
            if (tuple.parentId != null && !_nodeTable.ContainsKey(tuple.parentId))
            {
                AddRecursively(tuple.parentId, tuples);
            }
            // A tuple with no parentId becomes the root; in a topology that already has one,
            // AddChild throws.
            AddChild(tuple.parentId == null ? null : _nodeTable[tuple.parentId], tuple.node);
        }

        public void RemoveChild(TopologyNode parent, TopologyNode child)
        {
            // The order matters: the child is detached by id, then unlinked, then the ids of its
            // subtree are dropped. parent must be non-null, and nodes inside the subtree keep
            // their own Parent links.
            parent.DeleteChild(child.Id);
            child.Parent = null;
            unindex(child);
        }

        /// <summary>
        /// Takes the node and its subtree out of the tree; an unknown id is ignored.
        /// </summary>
        public void DeleteNode(string id)
        {
            TopologyNode node = GetNode(id);
            if (node == null)
            {
                return;
            }
            // A node without a parent is treated as the root, so deleting it empties the whole
            // topology.
            if (node.Parent != null)
            {
                RemoveChild(node.Parent, node);
            }
            else
            {
                // Setting _root directly skips the Root setter, so the index is cleared by hand
                // just after.
                _root = null;
                _nodeTable.Clear();
            }
        }

        public void RemoveNodeByType(TopologyNode.NodeTypeEnum type)
        {
            // The ToList snapshot is taken before anything is deleted, because the enumerator
            // reads Children lazily while the tree changes. Nodes of this type inside a subtree
            // that was already deleted are no longer indexed, so DeleteNode ignores them.
            foreach (TopologyNode node in this.Where(n => n.Type == type).ToList())
            {
                DeleteNode(node.Id);
            }
        }

        /// <summary>
        /// The nodes of the type below the node: its children, or with recursive all its
        /// descendants. Never null.
        /// </summary>
        public List<TopologyNode> GetChildren(TopologyNode node, TopologyNode.NodeTypeEnum type, bool recursive = true)
        {
            // The start node itself is never included. Results come in pre-order, and a null node
            // or one without children gives an empty list.
            List<TopologyNode> found = new List<TopologyNode>();
            collect(node, type, recursive, found);
            return found;
        }

        private static void collect(TopologyNode node, TopologyNode.NodeTypeEnum type, bool recursive, List<TopologyNode> found)
        {
            if (node == null || node.Children == null)
            {
                return;
            }
            foreach (TopologyNode child in node.Children)
            {
                if (child.Type == type)
                {
                    found.Add(child);
                }
                // With recursive set, the walk continues below every child, whether it matches or
                // not, so a type nested under other types is still found.
                if (recursive)
                {
                    collect(child, type, true, found);
                }
            }
        }

        public List<TopologyNode> GetDirectChildren(TopologyNode node)
        {
            // Returns a copy, so callers such as merge can move nodes while looping over it.
            return (node == null || node.Children == null) ? new List<TopologyNode>() : new List<TopologyNode>(node.Children);
        }

        /// <summary>
        /// The first node of the type with the name (compared ignoring case), or null.
        /// </summary>
        public TopologyNode FindByName(string name, TopologyNode.NodeTypeEnum type)
        {
            // Walks in pre-order, so when names repeat the first node in pre-order wins; a null
            // name matches nodes whose Name is null.
            return this.FirstOrDefault(n => n.Type == type && string.Equals(n.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The virtual machines that run on the host, by their host property.
        /// </summary>
        public List<TopologyNode> GetVmFromHost(string hostId)
        {
            // hostId is compared by string equality with the VM's host property, which holds a
            // node id of this tree (a service id only in a ServiceClone copy).
            return this.Where(n => n.Type == TopologyNode.NodeTypeEnum.VirtualMachine && n.GetProperty(Property.host) == hostId).ToList();
        }

        /// <summary>
        /// Merges the other topology into this one by node id: nodes that this one lacks are moved
        /// over with their subtrees under the node of their parent's id.
        /// </summary>
        public void AddTopology(Topology other)
        {
            // Nothing happens for a missing or empty other. An empty topology takes other's root
            // object itself, not a copy.
            if (other == null || other.Root == null)
            {
                return;
            }
            if (_root == null)
            {
                Root = other.Root;
                return;
            }
            // The two roots are taken to match, whatever their ids: only their children are
            // merged, and the properties of matching nodes are not updated.
            merge(_root, other.Root);
        }

        private void merge(TopologyNode mine, TopologyNode theirs)
        {
            foreach (TopologyNode child in GetDirectChildren(theirs))
            {
                // The id is looked up anywhere in this tree, not only under mine, so a node found
                // elsewhere has its children merged at that place. Example: other has root R' with
                // child D1, and D1 has child H9. If this tree has D1 but no H9, H9 and its subtree
                // are hung under this tree's D1.
                TopologyNode existing = GetNode(child.Id);
                if (existing == null)
                {
                    // The node object from other is attached as it is, so the two topologies then
                    // share it. The loop runs over a copy of theirs' children, so this move does
                    // not disturb it.
                    AddChild(mine, child);
                }
                else
                {
                    merge(existing, child);
                }
            }
        }

        /// <summary>
        /// A deep copy with every property, custom attribute and payload.
        /// </summary>
        public Topology Clone()
        {
            // Payload and GetUID are assigned, not cloned, and the copy keeps the original ids and
            // the IsConnectionLost flag.
            Topology copy = new Topology();
            copy.IsConnectionLost = IsConnectionLost;
            copy.Root = copy.cloneTree(_root, false);
            return copy;
        }

        /// <summary>
        /// The copy handed to the service for publishing: the nodes with the catalogued properties
        /// only (TopologyNode.Clone), each under its service id where it has one (a host
        /// "VMHOST:name", so its guest containers are "VMHOST:name:GUESTCONTAINERn"), and the
        /// properties that name another node by the id that node has in the copy.
        /// </summary>
        public Topology ServiceClone()
        {
            Topology copy = new Topology();
            copy.IsConnectionLost = IsConnectionLost;
            // Setting Root indexes the copy under its new ids, which may be service ids. The
            // lookups below use GetNode of this topology, because the property values still hold
            // the original ids.
            copy.Root = copy.cloneTree(_root, true);
            foreach (TopologyNode node in copy)
            {
                foreach (SpecProperty reference in new[] { Property.host, Property.resourcePoolId, Property.vAppId })
                {
                    // Example: a VM with host "host-12", where node host-12 has serviceId
                    // "VMHOST:esx1", gets host "VMHOST:esx1" in the copy. Where the referenced
                    // node has no serviceId, the value stays the original id, which is also that
                    // node's id in the copy. An unknown or missing reference is left unchanged.
                    TopologyNode other = GetNode(node.GetProperty(reference));
                    if (other != null && other.GetProperty(Property.serviceId) != null)
                    {
                        node.SetProperty(reference, other.GetProperty(Property.serviceId));
                    }
                }
            }
            return copy;
        }

        private TopologyNode cloneTree(TopologyNode node, bool catalogued)
        {
            if (node == null)
            {
                return null;
            }
            TopologyNode copy;
            if (catalogued)
            {
                copy = node.Clone();
                // Nodes without a serviceId keep their id. Two nodes with the same serviceId share
                // one index entry in the copy, and the later one in pre-order wins.
                copy.Id = node.GetProperty(Property.serviceId) ?? node.Id;
            }
            else
            {
                copy = new TopologyNode(node.Id, node.Type, node.Name);
                copy.Payload = node.Payload;
                copy.GetUID = node.GetUID;
                // A null Properties collection is treated as empty.
                foreach (TopologyNodeProperty property in node.Properties ?? new TopologyNodePropertyCollection())
                {
                    copy.Properties[property.Name] = property.Value;
                }
                foreach (TopologyNodeProperty property in node.CustomAttributes)
                {
                    copy.CustomAttributes[property.Name] = property.Value;
                }
            }
            if (node.Children != null)
            {
                foreach (TopologyNode child in node.Children)
                {
                    // Children are copied recursively in the same mode and attached with
                    // TopologyNode.AddChild. The Topology index is built afterwards, when the
                    // caller sets Root.
                    copy.AddChild(cloneTree(child, catalogued));
                }
            }
            return copy;
        }

        /// <summary>
        /// Records the number of nodes of each type in the Tally report.
        /// </summary>
        public void UpdateStats()
        {
            // Makes one Tally call per type present; a type with no nodes gets no call. Example: 3
            // HostSystem and 40 VirtualMachine nodes give "Topology HostSystem" 3 and "Topology
            // VirtualMachine" 40, with the enum name coming from string concatenation.
            foreach (IGrouping<TopologyNode.NodeTypeEnum, TopologyNode> group in this.GroupBy(n => n.Type))
            {
                Tally.waterMark("Topology " + group.Key, group.Count());
            }
        }

        private static XmlSerializer serializer()
        {
            // The tree is written from the root node under an element named topology; neither
            // IsConnectionLost nor the index is part of the file.
            return new XmlSerializer(typeof(TopologyNode), new XmlRootAttribute("topology"));
        }

        public void Save(string path)
        {
            // With false, an existing file is overwritten rather than appended to.
            using (StreamWriter writer = new StreamWriter(path, false))
            {
                serializer().Serialize(writer, _root);
            }
        }

        public void Load(string path)
        {
            using (StreamReader reader = new StreamReader(path))
            {
                // Going through Root rebuilds the index and the Parent links from the loaded
                // Children.
                Root = (TopologyNode)serializer().Deserialize(reader);
            }
        }

        /// <summary>
        /// The changes from the old topology, as event id and argument: SV100 "new" when there is
        /// nothing to compare with; per host (by name) SV103 when a node below or on it was added,
        /// removed or moved, SV102 when only properties changed; SV104 "new" and SV104 "" for the
        /// same changes of nodes outside the hosts (folders, datacenters, clusters). A moved node
        /// is reported at its old place too.
        /// </summary>
        public List<string[]> CompareAndNotify(Topology old)
        {
            // Runs in two passes: first the nodes of this topology (new, moved or changed), then
            // the nodes of old that are missing here (removed). Example: a VM whose host property
            // goes from the node of host esx-a to that of esx-b ranks 2, so it gives SV103 esx-b
            // from this topology and SV103 esx-a from old, however each host is found.
            List<string[]> results = new List<string[]>();
            // With no old tree every node is new, so a single SV100 "new" stands in place of the
            // per-host events.
            if (old == null || old.Root == null)
            {
                results.Add(new string[] { "SV100", "new" });
                return results;
            }
            // Removes duplicates by event id and argument, so each host appears at most once per
            // event id, though one host can get both SV102 and SV103.
            HashSet<string> reported = new HashSet<string>();
            foreach (TopologyNode node in this)
            {
                TopologyNode before = old.GetNode(node.Id);
                // A node counts as moved when it is new or its parent id differs. Parent ids are
                // compared as strings, and two roots both have null. Only otherwise does compare
                // look at the name and properties.
                int change = (before == null || parentId(before) != parentId(node)) ? 2 : compare(before, node);
                if (change > 0)
                {
                    report(results, reported, change == 2, this, node);
                }
                // The old place is reported from old, so the host is looked up among the old
                // nodes.
                if (change == 2 && before != null)
                {
                    report(results, reported, true, old, before);
                }
            }
            foreach (TopologyNode node in old)
            {
                if (GetNode(node.Id) == null)
                {
                    // A removed node is reported as moved, giving SV103 at its old host or SV104
                    // "new" when it lies outside any host.
                    report(results, reported, true, old, node);
                }
            }
            NTrace.post(4, TID, "CompareAndNotify: " + results.Count + " changes");
            return results;
        }

        private static string parentId(TopologyNode node)
        {
            // Root nodes, and nodes detached without a parent, give null.
            return node.Parent == null ? null : node.Parent.Id;
        }

        /// <summary>
        /// 0 no change, 1 properties changed, 2 a property that moves the node changed.
        /// </summary>
        private static int compare(TopologyNode before, TopologyNode after)
        {
            // A renamed node ranks at least 1. Example: a VM whose powerState changes ranks 1
            // (SV102), and one whose resourcePoolId changes ranks 2 (SV103). For a host, a change
            // of its host property ranks only 1, because its moving list is empty.
            int change = before.Name == after.Name ? 0 : 1;
            List<string> moving = Property.GetTopologyBufferList<TopologyBufferAttribute>(after.Type);
            HashSet<string> names = new HashSet<string>();
            // Names from both sides are collected, so a property that was added or removed counts
            // as a change, just like one whose value differs.
            foreach (TopologyNodeProperty property in (before.Properties ?? new TopologyNodePropertyCollection()).Concat(after.Properties ?? new TopologyNodePropertyCollection()))
            {
                names.Add(property.Name);
            }
            foreach (string name in names)
            {
                if (before.GetProperty(name) != after.GetProperty(name))
                {
                    // Math.Max keeps the highest rank seen, so one move-tagged change outweighs
                    // any number of plain ones.
                    change = Math.Max(change, moving.Contains(name) ? 2 : 1);
                }
            }
            return change;
        }

        private static void report(List<string[]> results, HashSet<string> reported, bool moved, Topology topo, TopologyNode node)
        {
            TopologyNode host = null;
            // The walk starts at the node itself, so a host reports under its own name; it stops
            // at the first HostSystem up the Parent chain.
            for (TopologyNode n = node; n != null && host == null; n = n.Parent)
            {
                if (n.Type == TopologyNode.NodeTypeEnum.HostSystem)
                {
                    host = n;
                }
            }
            if (host == null)
            {
                // A node with no HostSystem above it falls back to its host property, resolved in
                // the topology it came from; a missing or unknown value leaves host null.
                host = topo.GetNode(node.GetProperty(Property.host));
            }
            // Without a host, the argument records only whether the change was a move, "new", or a
            // property change, "".
            string[] result = host != null ? new string[] { moved ? "SV103" : "SV102", host.Name } : new string[] { "SV104", moved ? "new" : "" };
            // A newline joins the two parts of the key, so no pair of event id and host name can
            // collide with another.
            if (reported.Add(result[0] + "\n" + result[1]))
            {
                results.Add(result);
            }
        }

        public IEnumerator<TopologyNode> GetEnumerator()
        {
            // An explicit stack gives a pre-order depth-first walk without recursion, and children
            // are pushed last to first so they come out in list order. Example: root R with
            // children A and B, where A has child C, yields R, A, C, B.
            Stack<TopologyNode> pending = new Stack<TopologyNode>();
            if (_root != null)
            {
                // An empty topology yields nothing.
                pending.Push(_root);
            }
            while (pending.Count > 0)
            {
                TopologyNode node = pending.Pop();
                yield return node;
                // A node's children are read only when the consumer asks for the next item, so
                // changing the tree during a foreach changes what is visited; RemoveNodeByType
                // takes a ToList first for that reason.
                if (node.Children != null)
                {
                    for (int i = node.Children.Count - 1; i >= 0; i--)
                    {
                        pending.Push(node.Children[i]);
                    }
                }
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}

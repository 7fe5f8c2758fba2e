using System;
using System.Collections.Generic;
using Cyleno.Ves.UI.Operations;
using Cyleno.Ves.UI.Utils;

namespace Cyleno.Ves.UI.Operations
{
    /// <summary>
    /// Wizard state exchanged with the client as JSON; public lowercase fields so member names
    /// match the client-side keys.
    /// </summary>
    public class JsonWizardData
    {
        public bool edit;
        public JsonConnection connection;
        public JsonConnection proxy;
        public string notes;
        public JsonWizardJob[] jobs;
        public JsonWizardMonGroup[] monGroups;
        public bool licenseExpired;
        public int totalSockets;
    }

    public class JsonConnection
    {
        public string server;
        public int port;
        public string userName;
        public string password;
    }

    public class JsonWizardJob
    {
        public string id;
        public ItemType type;
        public string name;
        public string monGroup;
        public int objectCount;
        public bool Checked;
        public bool grayed;
        public bool isNew;
        public string target;
        public TopologyNodeStatus topologyNodeStatus;
        public int sockets;
    }

    public class JsonGetCertificateParams
    {
        public string hostName;
        public int port;
    }

    /// <summary>
    /// ExtJS tree node view data.
    /// </summary>
    public class ExtTreeNodeView :Jayrock.Json.JsonObject
    {
        /// <summary>Node identifier.</summary>
        public string id
        {
            get { return this["id"] as string; }
            set { this["id"] = value; }
        }

        /// <summary>Node text.</summary>
        public string text
        {
            get { return this["text"] as string; }
            // Text is HTML-encoded on assignment, so reading it back returns the encoded form,
            // e.g. "a<b" becomes "a&lt;b"; do not encode again before display.
            set { this["text"] = System.Web.HttpUtility.HtmlEncode(value); }
        }

        /// <summary>Node type, defines an icon</summary>
        public ItemType type
        {
            get
            {
                // Holds an ItemType when set in code and a string when the object came from parsed
                // JSON; both forms are accepted. A missing key throws here.
                var t = this["type"];
                if (t.GetType() == typeof(ItemType))
                    return (ItemType)t;
                else
                    return (ItemType)System.Enum.Parse(typeof(ItemType), (string)t);
            }
            set { this["type"] = value; }
        }

        /// <summary>Is this a terminal node.</summary>
        public bool leaf
        {
            // Absent key reads as false; the same rule holds for checked, canRemove, splitted and
            // grayed.
            get { object isLeaf = this["leaf"]; return isLeaf != null && (bool)isLeaf; }
            set { this["leaf"] = value; }
        }

        /// <summary>List of child nodes.</summary>
        public List<ExtTreeNodeView> children
        {
            get { return this["children"] as List<ExtTreeNodeView>; }
            set { this["children"] = value; }
        }

        /// <summary>The node is checked itself.</summary>
        public bool Checked
        {
            get { object isChecked = this["checked"]; return isChecked != null && (bool)isChecked; }
            set { this["checked"] = value; }
        }

        /// <summary>Collector tree specific data</summary>
        public CollectorStatus collectorStatus
        {
            get { if (this["collectorStatus"] != null) return (CollectorStatus)this["collectorStatus"]; else return CollectorStatus.Active; }
            set { this["collectorStatus"] = value; }
        }

        /// <summary>Collector tree specific data</summary>
        public MonGroupStatus fgStatus
        {
            get { if (this["fgStatus"] != null) return (MonGroupStatus)this["fgStatus"]; else return MonGroupStatus.Active; }
            set { this["fgStatus"] = value; }
        }

        /// <summary>Collector tree specific data</summary>
        /// <remarks>Can we remove or disable (recursive)</remarks>
        public bool canRemove
        {
            get { object ret = (this["canRemove"]); return ret != null && (bool)ret; }
            set { this["canRemove"] = value; }
        }

        /// <summary>Versions of collector and backup server.</summary>
        public int versionStatus
        {
            // Absent key reads as 0.
            get { return (int)(this["versionStatus"] ?? 0); }
            set { this["versionStatus"] = value; }
        }

        /// <summary>Is ESX(i) server is in the HA/DRS cluster. Can be discovered by backup server.</summary>
        public bool splitted
        {
            get { object ret = this["splitted"]; return ret != null && (bool)ret; }
            set { this["splitted"] = value; }
        }

        /// <summary>Cluster identifier. Only for ESX(i) servers in the clusters.</summary>
        public string clusterID
        {
            get { return this["clusterID"] as string; }
            set { this["clusterID"] = value; }
        }

        /// <summary>Is datastore support turned on?</summary>
        public bool isDatastoreSupport
        {
            // Absent key reads as true, unlike most flags here; expanded, licensed, vc and
            // isHostOnThisVes follow the same rule.
            get { object _is = this["isDatastoreSupport"]; return _is == null || (bool)_is; }
            set { this["isDatastoreSupport"] = value; }
        }

        /// <summary>Server version is out of supported.</summary>
        public string obsolete
        {
            // Stored as a string flag, not a bool; absent reads as "False".
            get { object ret = this["obsolete"]; return ret == null ? "False" : (string)ret; }
            set { this["obsolete"] = value; }
        }

        public bool Grayed
        {
            get { object d = this["grayed"]; return d != null && (bool)d; }
            set { this["grayed"] = value; }
        }

        /// <summary>
        /// Is the node expanded
        /// </summary>
        public bool expanded
        {
            get { object d = this["expanded"]; return d == null || (bool)d; }
            set { this["expanded"] = value; }
        }

        public TopologyNodeStatus topologyNodeStatus
        {
            get { if (this["topologyNodeStatus"] != null) return (TopologyNodeStatus)this["topologyNodeStatus"]; else return TopologyNodeStatus.Monitored; }
            set { this["topologyNodeStatus"] = value; }
        }

        public bool licensed
        {
            get { object d = this["licensed"]; return d == null || (bool)d; }
            set { this["licensed"] = value; }
        }

        public bool vc
        {
            get { object d = this["vc"]; return d == null || (bool)d; }
            set { this["vc"] = value; }
        }

        public bool isHostOnThisVes
        {
            get { object d = this["isHostOnThisVes"]; return d == null || (bool)d; }
            set { this["isHostOnThisVes"] = value; }
        }
    }

    /// <summary>
    /// Contains differences between two trees.
    /// Maily used in updating Collectors:Monitored Servers and Filesystem Servers trees on plugin page.
    /// </summary>
    public class JsonCompareTrees
    {
        /// <summary>List of nodes ID which was removed.</summary>
        public List<string> removed = new List<string>();
        /// <summary>List of nodes which was added.</summary>
        public List<JsonTreeNode> added = new List<JsonTreeNode>();

        /// <summary>
        /// Appends the other diff's lists without removing duplicates.
        /// </summary>
        public void Add(JsonCompareTrees items)
        {
            removed.AddRange(items.removed);
            added.AddRange(items.added);
        }
    }

    /// <summary>
    /// Tree node addition data.
    /// </summary>
    public class JsonTreeNode
    {
        /// <summary>ID of node's parent. null for root node.</summary>
        public string parentID = null;
        public ExtTreeNodeView node;
        public string refNodeID;

        public JsonTreeNode() { }
        /// <summary>
        /// refNodeID is the id of the sibling that follows a_node in allNodes, or null when a_node
        /// is last. If a_node is not in allNodes, IndexOf gives -1 and the first node's id is
        /// taken, or null for an empty list.
        /// </summary>
        public JsonTreeNode(string a_parentID, ExtTreeNodeView a_node, List<ExtTreeNodeView> allNodes)
        {
            parentID = a_parentID;
            node = a_node;
            int i = allNodes.IndexOf(a_node);
            refNodeID = (i + 1 != allNodes.Count) ? allNodes[i + 1].id : null;
        }
    }

    /// <summary>
    /// Server tree changes.
    /// </summary>
    /// <remarks>
    /// For details @see Jayrock.Json.JsonObject
    /// </remarks>
    public class JsonObjectListChanges
    {
        public JsonCompareTrees nodes;
        public string errorMessage;
        public object selectedNodeData;
    }

    public class JsonLicenseSockets
    {
        public bool expired;
        public int total;
        public int used;
    }

    public class JsonCheckedData
    {
        public string[] ids;
        public ExtTreeNodeView selectedNode;
    }
}

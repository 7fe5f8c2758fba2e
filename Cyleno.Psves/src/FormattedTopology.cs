/*
 * Turns a Topology into an ordered list of display rows drawn as a text tree with box-drawing
 * branches. The constructor fills the list once: a server row first, then a depth-first walk of
 * the root nodes. During that walk, FormatNode and FormatIndent share the _indent builder as the
 * prefix for the current depth. Enumerating the object returns the rows in the order they were
 * added.
 */
using System;
using System.Text;
using System.Collections;
using System.Collections.Generic;

using Cyleno.EMS.ClientAPI;

namespace Cyleno.Psves
{
    /// <summary>
    /// Represents str representation of the topology tree
    /// </summary>
    public sealed class FormattedTopology : IEnumerable<FormattedTopologyNode>
    {
        private List<FormattedTopologyNode> _formattedTopology;
        /// <summary>
        /// Holds the prefix for the children of the node being formatted; FormatIndent grows it by
        /// two characters per level and FormatNode removes those two after the subtree, so it is
        /// back to empty after each root.
        /// </summary>
        private readonly StringBuilder _indent = new StringBuilder();
        internal FormattedTopology(Topology topology)
        {
            if (topology == null)
            { throw new ArgumentNullException("topology"); }
            _formattedTopology = new List<FormattedTopologyNode>(topology.TopologyTree.Count);
            FormatTopologyTree(topology);
        }

        private void FormatTopologyTree(Topology topology)
        {
            // print server
            _formattedTopology.Add(new FormattedTopologyNode(this, "VMwareServer", topology.VMwareServer.ToString(), null, string.Empty));

            List<TopologyNode> tree = topology.TopologyTree;
            // Finds the last root that is not a DatastoreContainer; only that root is drawn with
            // the closing branch.
            TopologyNode topologyNode = tree[tree.Count - 1];
            for (int i = tree.Count - 1; i >= 0; i--)
            {
                if (!tree[i].NodeTypeDatastores)
                {
                    topologyNode = tree[i];
                    break;
                }
            }

            //start processing child nodes, when node is virtual cluster, base node will not printed
            for (int i = 0; i < tree.Count; i++)
            {
                // Datastore containers are skipped together with their whole subtree.
                if (!tree[i].NodeTypeDatastores)
                {
                    bool bLastNode = (tree[i] == topologyNode);

                    // A virtual cluster gets no row of its own; its children are drawn at root
                    // level, and each one takes the cluster's last-root flag.
                    if (tree[i].NodeTypeVirtCluster)
                    { //if node is virtual cluster
                        //print its children
                        foreach (var virtClusterChildCluster in tree[i].GetNodes())
                        {
                            FormatNode(bLastNode, virtClusterChildCluster);
                        }
                    }
                    else
                    {
                        FormatNode(bLastNode, tree[i]);
                    }
                }
            }
        }
        /// <summary>
        /// Adds this node's row, recurses into its children with only the final child flagged as
        /// last, then trims the two characters that FormatIndent added.
        /// </summary>
        private void FormatNode(bool bLastNode, TopologyNode node)
        {
            //format indent
            string indent = FormatIndent(bLastNode);

            //save node
            _formattedTopology.Add(new FormattedTopologyNode(this, node.Data.Type, node.Data.Name, node, indent));

            if (node.Nodes.Count >= 1)
            {
                var lastChild = node.Nodes.Last;
                foreach (TopologyNode childNode in node.Nodes)
                {
                    FormatNode(childNode == lastChild, childNode);
                }
            }
            _indent.Length -= 2; //drop indent
        }
        /// <summary>
        /// Returns the current prefix plus a branch glyph and extends the prefix for the children:
        /// two spaces under a last node, a vertical bar and a space otherwise. Example: a last root
        /// gets "└─" and leaves "  ", so its non-last child gets "  ├─" and leaves "  │ ".
        /// </summary>
        private string FormatIndent(bool bLastNode)
        {
            string indent = null;
            if (bLastNode)
            {
                indent = _indent.ToString() + OpenLevel;
                _indent.Append("  ");
            }
            else
            {
                indent = _indent.ToString() + MidLevel;
                _indent.Append("│ ");
            }
            return indent;
        }

        #region Implements IEnumerable<FormattedTopologyNode>
        public IEnumerator<FormattedTopologyNode> GetEnumerator()
        {
            return _formattedTopology.GetEnumerator();
        }
        System.Collections.IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
        #endregion
        #region Private properties
        private const string OpenLevel = "└─";
        private const string MidLevel = "├─";
        #endregion
    }
}

/*
 * Holds the topology of one VMware server in two forms, both built once in the constructor. The
 * first is the root list produced by TopologyBuilder.BuildTree, and the second is a flat
 * depth-first list of every node reachable from those roots. Enumeration and FlatNodes read the
 * flat list, while TopologyTree hands out the roots for tree rendering.
 */
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;

using Cyleno.EMS.ClientAPI;
using Cyleno.Psves.Helpers;

namespace Cyleno.Psves
{
    /// <summary>
    /// Topology that contains monitored enviroment representation in the tree.
    /// </summary>
    public sealed class Topology : IEnumerable<TopologyNode>
    {
        #region Private fields
        private List<TopologyNode> m_topologyTree;
        private List<TopologyNode> m_flatTopology;
        #endregion
        internal Topology(IList<TopologyElementDataContract> flatTopology, VMwareServer vmwareServer)
        {
            if (flatTopology == null)
            { throw new System.ArgumentNullException("flatTopology"); }
            this.VMwareServer = vmwareServer;
            // The tree must exist before flattening, because the flat list is read from it.
            m_topologyTree = TopologyBuilder.BuildTree(flatTopology);

            // The input count only sizes the list up front; the list ends up holding exactly the
            // nodes reachable from the roots.
            m_flatTopology = new List<TopologyNode>(flatTopology.Count);
            GetFlatTopology(m_topologyTree, m_flatTopology);
        }

        /// <summary>
        /// Object reference to owner vmware server
        /// </summary>
        internal VMwareServer VMwareServer
        {get; private set;}
        /// <summary>
        /// Internal(module api only) list of topology tree roots
        /// </summary>
        internal List<TopologyNode> TopologyTree
        {
            get
            {
                return m_topologyTree;
            }
        }
        /// <summary>
        /// flat collection of topology nodes
        /// </summary>
        internal ReadOnlyCollection<TopologyNode> FlatNodes
        { get { return m_flatTopology.AsReadOnly(); } }

        #region Implement IEnumerable<TopologyNode>
        public IEnumerator<TopologyNode> GetEnumerator()
        {
            return m_flatTopology.GetEnumerator();
        }
        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
        #endregion

        /// <summary>
        /// Appends each root followed by all of its descendants in pre-order. Example: roots A and
        /// E, with A holding B (which holds C) and D, give A, B, C, D, E.
        /// </summary>
        private static List<TopologyNode> GetFlatTopology(List<TopologyNode> topologyTree, List<TopologyNode> flatTopology)
        {
            for (int idx = 0; idx < topologyTree.Count; idx++)
            {
                flatTopology.Add(topologyTree[idx]);
                foreach (var child in GetSubNodes(topologyTree[idx]))
                {
                    flatTopology.Add(child);
                }
            }
            return flatTopology;
        }

        /// <summary>
        /// A lazy recursive iterator that yields each child and then all of that child's
        /// descendants before moving to the next sibling; the cast requires every child to be a
        /// TopologyNode.
        /// </summary>
        private static IEnumerable<TopologyNode> GetSubNodes(TopologyNode node)
        {
            foreach (var childNode in node.Nodes)
            {
                var tNode = (TopologyNode)childNode;
                yield return tNode;
                foreach (var subNode in GetSubNodes(tNode))
                {
                    yield return subNode;
                }
            }
        }
    }
}

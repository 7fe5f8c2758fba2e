using System.Collections.Generic;

using Cyleno.EMS.ClientAPI;
using Cyleno.Psves.Helpers;

namespace Cyleno.Psves
{
    /// <summary>
    /// This represents node in a hierarchical topology.
    /// </summary>
    public sealed class TopologyNode : GNode<TopologyElementDataContract>
    {
        /// <summary>
        /// Nodes built with this root constructor get no counters object, so GetChildObjectCounters
        /// returns null for them.
        /// </summary>
        internal TopologyNode(TopologyElementDataContract data)
            : base(data, null)
        {
        }
        internal TopologyNode(TopologyElementDataContract data, TopologyNode parent)
            : base(data, parent)
        {
            m_countersAttr = new TopoNodeCountersAttr(this);
        }

        internal IEnumerable<TopologyNode> GetNodes()
        {
            foreach (var node in Nodes)
            {
                yield return node as TopologyNode;
            }
        }

        /// <summary>
        /// This method returns performance counters object
        /// </summary>
        /// <returns>initialized TopoNodeCountersAttr object</returns>
        public TopoNodeCountersAttr GetChildObjectCounters()
        {
            return m_countersAttr;
        }

        /// <summary>
        /// true if node type is "Cluster" and not virtual. 
        /// </summary>
        internal bool NodeTypeCluster
        {
            get { return "Cluster".Equals(Data.Type) && !VirtualCluster; }
        }
        /// <summary>
        /// true if node type is "Cluster" and virtual. 
        /// </summary>
        internal bool NodeTypeVirtCluster
        {
            get { return "Cluster".Equals(Data.Type) && VirtualCluster; }
        }
        /// <summary>
        /// true if node type is "Host". 
        /// </summary>
        internal bool NodeTypeHost
        {
            get { return "Host".Equals(Data.Type); }
        }
        /// <summary>
        /// true if node type is "DatastoreContainer".
        /// </summary>
        internal bool NodeTypeDatastores
        {
            get { return "DatastoreContainer".Equals(Data.Type); }
        }
        /// <summary>
        /// true if cluster is virtual drs lb cluster.
        /// </summary>
        internal bool VirtualCluster
        {
            // Flag bit 4 marks a virtual cluster.
            get { return (Data.Flags & 4) != 0; }
        }

        internal string Path
        {
            get
            {
                // The path is computed on first read and cached in m_path; later changes to the
                // name or parent are not picked up.
                return Expr.FuncIfNull(m_path,
                  new Func<string>(() =>
                  {
                      //not possible to build first non virtual cluster path, when current node host, but in drs cluster. this should be drs cluster if on top dahsboard not present virtual cluster.
                      bool isOutFromVirtualCluster = NodeTypeHost && !((TopologyNode)Parent).VirtualCluster;
                      if (NodeTypeCluster)
                      {
                          m_path = Data.Name;
                      }
                      else if (isOutFromVirtualCluster)
                      {
                          // For example, host "h1" under parent "c1" gives the path "c1/h1".
                          m_path = Parent.Data.Name + "/" + Data.Name;
                      }
                      else
                      {
                          m_path = Data.Name;
                      }
                      return m_path;
                  }));
            }
        }

        public override string ToString()
        {
            return Path;
        }
        /// <summary>
        /// The hash comes from Path, so it stays fixed once Path is cached.
        /// </summary>
        public override int GetHashCode()
        {
            return Path.GetHashCode();
        }

        /// <summary>
        /// Expects the elements in a flat order where a node's direct children follow it as one
        /// run, each with Parent set to this ElementId. hierarchySize is set to the number of
        /// descendants consumed.
        /// </summary>
        internal TopologyNode RecursiveBuildHierarchy(int beginOffset, IList<TopologyElementDataContract> flowTopology, out int hierarchySize)
        {
            hierarchySize = 0;

            var locSubNodes = new GNodeCollection<TopologyElementDataContract>();
            int beginOffset1 = beginOffset + 1;
            int end = beginOffset1;
            // Scans the run of direct children that starts just after beginOffset; the run ends at
            // the first element with a different parent.
            for (; end < flowTopology.Count; ++end)
            {
                if (!string.Equals(Data.ElementId, flowTopology[end].Parent))
                {
                    break;
                }
            }

            int spanInTopology = end - beginOffset1;
            // beginOffset moves past the child run, so each child's own subtree is read from after
            // all of its siblings.
            beginOffset += spanInTopology; //look ahead in tree, but not move token.

            for (; beginOffset1 < end; ++beginOffset1)
            {
                var node = new TopologyNode(flowTopology[beginOffset1], this);
                locSubNodes.AddLast(node);

                var hierarchyFlatSize = 0;
                node.RecursiveBuildHierarchy(beginOffset, flowTopology, out hierarchyFlatSize);
                // The next child's subtree starts after the elements just consumed by this child's
                // subtree.
                beginOffset += hierarchyFlatSize;

                hierarchySize += (hierarchyFlatSize + 1);
            }

            // The children replace any existing child collection as a whole.
            NodesInternal = locSubNodes;
            return this;
        }
        #region private fields
        private string m_path;
        private TopoNodeCountersAttr m_countersAttr;
        #endregion
    }
}

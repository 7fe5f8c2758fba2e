using System.Collections.Generic;

using Cyleno.EMS.ClientAPI;

namespace Cyleno.Psves
{
    /// <summary>
    /// Builds the topology tree from the server's flat list of elements, which comes in tree
    /// order (each element before its children).
    /// </summary>
    internal static class TopologyBuilder
    {
        /// <summary>
        /// The roots are the elements whose parent is not in the list. The list is laid out the way
        /// TopologyNode.RecursiveBuildHierarchy reads it: a node, the run of its children, then
        /// each child's own layout in turn.
        /// </summary>
        internal static List<TopologyNode> BuildTree(IList<TopologyElementDataContract> flatTopology)
        {
            var ids = new HashSet<string>();
            var children = new Dictionary<string, List<TopologyElementDataContract>>();
            foreach (var element in flatTopology)
            {
                ids.Add(element.ElementId);
                List<TopologyElementDataContract> siblings;
                if (!children.TryGetValue(element.Parent ?? string.Empty, out siblings))
                {
                    children.Add(element.Parent ?? string.Empty, siblings = new List<TopologyElementDataContract>());
                }
                siblings.Add(element);
            }

            var layout = new List<TopologyElementDataContract>(flatTopology.Count);
            foreach (var element in flatTopology)
            {
                if (!ids.Contains(element.Parent ?? string.Empty))
                {
                    layout.Add(element);
                    AddChildren(element, children, layout);
                }
            }

            var roots = new List<TopologyNode>();
            int size;
            for (int i = 0; i < layout.Count; i += size + 1)
            {
                roots.Add(new TopologyNode(layout[i]).RecursiveBuildHierarchy(i, layout, out size));
            }
            return roots;
        }

        private static void AddChildren(TopologyElementDataContract parent, Dictionary<string, List<TopologyElementDataContract>> children, List<TopologyElementDataContract> layout)
        {
            List<TopologyElementDataContract> nodes;
            if (children.TryGetValue(parent.ElementId, out nodes))
            {
                layout.AddRange(nodes);
                foreach (var node in nodes)
                {
                    AddChildren(node, children, layout);
                }
            }
        }
    }
}

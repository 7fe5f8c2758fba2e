using System;
using System.Collections.Generic;

namespace Cyleno.Dev.ADT.AbstractTree
{
    public enum TraversalType
    {
        DFS,
        BFS
    }

    public static class GNodeTraversal
    {
        /// <summary>
        /// Lazily yields this node and its descendants. Nothing runs until the result is
        /// enumerated.
        /// </summary>
        public static IEnumerable<TNode> Traverse<TNode>(this TNode node, TraversalType traversalType = TraversalType.DFS)
            where TNode : GNode<TNode>
        {
            switch (traversalType)
            {
                case TraversalType.DFS:
                    return DepthFirst(node);
                case TraversalType.BFS:
                    return BreadthFirst(node);
                default:
                    // Reached only by a value that is not one of the defined TraversalType
                    // members.
                    throw new ArgumentException("traversalType");
            }
        }

        /// <summary>
        /// Traverse current and descendant nodes in depth-first search.
        /// </summary>
        private static IEnumerable<TNode> DepthFirst<TNode>(TNode node)
           where TNode : GNode<TNode>
        {
            // Pre-order: a node comes before its children, and the children come in list order.
            // Nested iterators make the cost grow with depth.
            yield return node;
            foreach (var child in node.GNodeChildren)
                foreach (var descendant in DepthFirst(child))
                    yield return descendant;
        }

        /// <summary>
        /// Traverse current and descendant nodes in breadth-first search.
        /// </summary>
        private static IEnumerable<TNode> BreadthFirst<TNode>(TNode node)
           where TNode : GNode<TNode>
        {
            var queue = new Queue<TNode>();
            queue.Enqueue(node);
            while (queue.Count > 0)
            {
                node = queue.Dequeue();
                yield return node;
                // A parentless root with no children is not a leaf, but its empty child list
                // enqueues nothing anyway.
                if (!node.GNodeIsLeaf)
                    foreach (var child in node.GNodeChildren)
                        queue.Enqueue(child);
            }
        }
    }
}

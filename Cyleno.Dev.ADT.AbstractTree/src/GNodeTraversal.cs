/*
 * Extension method that lazily yields a node and its descendants in pre-order, post-order or level
 * order, picking the iterator by TraversalType.
 */
using System;
using System.Collections.Generic;

namespace Cyleno.Dev.ADT.AbstractTree
{
    /// <summary>
    /// Preorder and PreOrder are aliases of DFS with value 0; BFS is 1 and Postorder 2.
    /// </summary>
    public enum TraversalType
    {
        DFS,
        BFS,
        Preorder = DFS,
        PreOrder = DFS,
        Postorder = 2
    }

    public static class GNodeTraversal
    {
        public static IEnumerable<TNode> Traverse<TNode>(this TNode node, TraversalType traversalType = TraversalType.DFS)
            where TNode : GNode<TNode>
        {
            switch (traversalType)
            {
                case TraversalType.DFS:
                    return DepthFirst(node);
                case TraversalType.BFS:
                    return BreadthFirst(node);
                case TraversalType.Postorder:
                    return PostOrder(node);
                default:
                    // Reached only by a value cast from an int outside 0 to 2.
                    throw new ArgumentException("traversalType");
            }
        }

        /// <summary>
        /// Traverse current and descendant nodes in depth-first search.
        /// </summary>
        private static IEnumerable<TNode> DepthFirst<TNode>(TNode node)
           where TNode : GNode<TNode>
        {
            // The node comes before its children: for root R with children A and B, and A1 under
            // A, the order is R, A, A1, B.
            yield return node;
            foreach (var child in node.GNodeChildren)
                foreach (var descendant in DepthFirst(child))
                    yield return descendant;
        }

        /// <summary>
        /// Traverse descendant nodes, then the current one: a node comes after its children.
        /// </summary>
        private static IEnumerable<TNode> PostOrder<TNode>(TNode node)
           where TNode : GNode<TNode>
        {
            foreach (var child in node.GNodeChildren)
                foreach (var descendant in PostOrder(child))
                    yield return descendant;
            // The same tree gives A1, A, B, R.
            yield return node;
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
                // Level by level, the same tree gives R, A, B, A1.
                node = queue.Dequeue();
                yield return node;
                // Leaves have no children to queue; a childless root is not a leaf, but its empty
                // list adds nothing.
                if (!node.GNodeIsLeaf)
                    foreach (var child in node.GNodeChildren)
                        queue.Enqueue(child);
            }
        }
    }
}

/*
 * Walks a tree in pre-order with an explicit stack instead of recursion, yielding nodes lazily as
 * the caller enumerates. A strategy delegate decides for each node whether it is yielded and
 * whether its children are walked.
 */
using System.Collections.Generic;

namespace Cyleno.EMS.Common.ADT
{
    /// <summary>
    /// Pre-order walks of a tree: a node comes before its children.
    /// </summary>
    public static class BaseTreeTraversal<T> where T : BaseTreeNode<T>
    {
        /// <summary>
        /// The two outputs are independent: a node can be left out of the results while its
        /// children are still visited.
        /// </summary>
        public delegate void TraversalStrategy(T node, out bool includeInResultSet, out bool visitSubNodes);

        /// <summary>
        /// The node itself and all its descendants.
        /// </summary>
        public static IEnumerable<T> Traverse(T node)
        {
            return Traverse(node, (T n, out bool include, out bool visitSub) => { include = true; visitSub = true; });
        }

        public static IEnumerable<T> Traverse(T node, TraversalStrategy strategy)
        {
            var stack = new Stack<T>();
            stack.Push(node);
            while (stack.Count > 0)
            {
                var current = stack.Pop();
                bool include, visitSub;
                strategy(current, out include, out visitSub);
                if (include)
                    yield return current;
                if (!visitSub)
                    continue;
                var children = current.ChildNodes;
                // Children are pushed last to first so the first child pops next; children A, B, C
                // are pushed as C, B, A, so A is yielded first.
                for (int i = children.Count - 1; i >= 0; i--)
                    stack.Push(children[i]);
            }
        }
    }
}

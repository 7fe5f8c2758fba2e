/*
 * Builds a tree from data items in two phases: items and parent-child relations are registered on
 * the constructor, then Build walks the relations from the root depth-first and stores the items
 * in pre-order in an array, giving each child its depth. The resulting reader hands that sequence
 * to FlowGraphBuilder, which replays it through an IGraphFactory and finds each item's parent node
 * from its depth alone. SetGraphRoot must run before Build and before the root-only
 * AddGraphCompositionRelation overload, since both read the stored root.
 */
namespace Cyleno.EMS.Common.GenericFlowGraph
{
    using Cyleno.EMS.Common.Utils;

    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System;

    public class FlowGraphConstructor<TData, TNode>
    {
        /// <summary>
        /// Every item created by AddGraphItem, in creation order; its count sizes the array that
        /// Build fills.
        /// </summary>
        private List<FlowGraphItem> _graphItems = new List<FlowGraphItem>();
        /// <summary>
        /// Maps each parent to its children in the order the relations were added; Build reads it
        /// to walk the tree.
        /// </summary>
        private MultiValueDictionary<FlowGraphItem, FlowGraphItem> _compositiontTable = new MultiValueDictionary<FlowGraphItem, FlowGraphItem>();
        private FlowGraphItem _rootObj;

        public void SetGraphRoot(FlowGraphItem rootItem)
        {
            _rootObj = rootItem;
        }

        public FlowGraphItem AddGraphItem(TData item)
        {
            var graphItem = new FlowGraphItem(item);
            _graphItems.Add(graphItem);

            return graphItem;
        }

        /// <summary>
        /// parent item must be already added to graph via SetGraphRoot or AddGraphCompositionRelation with inner call or empty call
        /// </summary>
        public void AddGraphCompositionRelation(FlowGraphItem parent, FlowGraphItem child)
        {
            _compositiontTable.Add(parent, child);
        }

        /// <summary>
        /// parent object is the graph root
        /// </summary>
        public void AddGraphCompositionRelation(FlowGraphItem child)
        {
            // Uses the root held at call time; if SetGraphRoot has not run yet, the null key makes
            // the underlying Dictionary throw ArgumentNullException.
            _compositiontTable.Add(_rootObj, child);
        }

        public delegate bool Selector(FlowGraphItem selector);

        /// <summary>
        /// Linear scan in creation order; returns the first item the selector accepts, or null when
        /// none does.
        /// </summary>
        public FlowGraphItem Find(Selector selector)
        {
            foreach (var item in _graphItems)
            {
                if (selector(item))
                    return item;
            }

            return null;
        }

        public ReadOnlyCollection<FlowGraphItem> GetItems()
        {
            return _graphItems.AsReadOnly();
        }

        public class FlowGraphItem
        {
            public int m_level = 0;
            public readonly TData Data;

            public FlowGraphItem(TData data)
            {
                m_level = 0;
                Data = data;
            }

            public FlowGraphItem(int level, TData data)
            {
                Assert.ArgumentGreaterOrEqualZero(level, nameof(level));

                m_level = level;
                Data = data;
            }

            /// <summary>
            /// Depth below the root; Build overwrites it for every child it reaches, so a level
            /// given to the constructor only lasts on items Build never reaches as a child, such as
            /// the root.
            /// </summary>
            internal int Level
            {
                get { return m_level; }
                set { m_level = value; }
            }

            public override string ToString()
            {
                if (Data != null)
                    return Data.ToString();

                return "FlowGraphItem<NULL>";
            }
        }

        /// <summary>
        /// Iterative pre-order DFS: each popped item is appended to the array and its children are
        /// pushed with Level set to the parent's level plus one, so a parent is always stored
        /// before its descendants. For root R with children A and B, where A has child C, the pops
        /// are R, A, C, B, giving levels 0, 1, 2, 1. Slots beyond the reached items stay null.
        /// </summary>
        public IFlowGraphReader Build()
        {
            FlowGraphItem[] resultNodesArray = new FlowGraphItem[_graphItems.Count];

            var stack = new Stack<FlowGraphItem>();
            stack.Push(_rootObj);

            int addedItems = 0;
            
            while (stack.Count != 0)
            {
                var item = stack.Pop();

                var level = item.Level;

                resultNodesArray[addedItems++] = item;

                var children = _compositiontTable.TryGet(item);
                if (children != null)
                {
                    // DFS in reverse order, so push children from the last to first (more efficient iteration over 'children')
                    for (int i = children.Count - 1; i >= 0; --i)
                    {
                        children[i].Level = level + 1;
                        stack.Push(children[i]);
                    }
                }
            }

            return new FlowGraphReader(resultNodesArray);
        }

        internal class FlowGraphReader : IFlowGraphReader
        {
            FlowGraphItem[] m_flowGraphItemAray;

            public FlowGraphReader(FlowGraphItem[] flowGraphItemAray)
            {
                m_flowGraphItemAray = flowGraphItemAray;
            }

            /// <summary>
            /// Build stores the root first, so slot 0 holds the root.
            /// </summary>
            public FlowGraphItem ReadRoot()
            {
                return m_flowGraphItemAray[0];
            }

            public IEnumerable<FlowGraphItem> ReadGraph()
            {
                for (int i = 1; i < m_flowGraphItemAray.Length; ++i)
                {
                    yield return m_flowGraphItemAray[i];
                }
            }

            /// <summary>
            /// Yields every slot, root first; FlowGraphBuilder.Perform enumerates this and skips
            /// the null slots.
            /// </summary>
            public IEnumerator<FlowGraphItem> GetEnumerator()
            {
                foreach (var item in m_flowGraphItemAray)
                {
                    yield return item;
                }
            }

            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
            {
                return GetEnumerator();
            }
        }

        public class FlowGraphBuilder
        {
            private IGraphFactory _factory;
            private IFlowGraphReader _reader;
            /// <summary>
            /// Holds the created nodes along the current root-to-item path; the node at stack depth
            /// n was created for level n.
            /// </summary>
            private TopQ<TNode> _topQ;
            private int _createdNodesCount;

            public FlowGraphBuilder(IFlowGraphReader reader)
            {
                _reader = reader;
                _topQ = new TopQ<TNode>();
            }

            /// <summary>
            /// Creates one node per non-null item through the factory and returns how many were
            /// created. The finally block drops the factory and empties the path stack even when
            /// the factory throws, so Perform can run again.
            /// </summary>
            public int Perform(IGraphFactory factory)
            {
                if (factory == null)
                    throw new ArgumentNullException(nameof(factory));

                try
                {
                    _createdNodesCount = 0;
                    _factory = factory;

                    foreach (var item in _reader)
                    {
                        // Slots for items unreachable from the root are null and create no node.
                        if (item == null)
                            continue;

                        if (item.Level == 0)   // root node
                        {
                            _topQ.Push(_factory.CreateNode(item.Data));
                        }
                        else
                        {
                            // Pops nodes of finished branches until the stack holds exactly
                            // item.Level nodes, so its top is the node one level up, the parent.
                            var topOfPrevLevel = _topQ.LookUp(item.Level);
                            _topQ.Push(_factory.CreateNode(item.Data, topOfPrevLevel));
                        }

                        ++_createdNodesCount;
                    }
                }
                finally
                {
                    _factory = null;
                    _topQ.Clear();
                }

                return _createdNodesCount;
            }

            private class TopQ<T>
            {
                private Stack<T> _Q = new Stack<T>();

                public void Push(T treeItem)
                {
                    _Q.Push(treeItem);
                }

                /// <summary>
                /// With the order R(0), A(1), C(2), B(1), the stack for B is [R, A, C]: C and A are
                /// popped because 3-1 &gt;= 1 and 2-1 &gt;= 1, the loop stops at count 1, and R is
                /// returned.
                /// </summary>
                public T LookUp(int lookUpLevel)
                {
                    var top = _Q.Peek();
                    for (; _Q.Count - 1 >= lookUpLevel; )
                    {
                        _Q.Pop();
                        top = _Q.Peek();
                    }

                    return top;
                }

                public void Clear()
                {
                    _Q.Clear();
                }
            }
        }

        public interface IGraphFactory
        {
            TNode CreateNode(TData item);
            TNode CreateNode(TData item, TNode parent);
        }

        public interface IFlowGraphReader : IEnumerable<FlowGraphItem>
        {
            FlowGraphItem ReadRoot();

            IEnumerable<FlowGraphItem> ReadGraph();
        }
    }
}

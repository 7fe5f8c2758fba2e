/*
 * Ordered child list for tree nodes, wrapping a LinkedList so adding and removing at either end is
 * cheap, while positional access walks from the head. Removal takes a predicate, and one private
 * loop serves both removing the first match and removing every match.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Cyleno.Dev.ADT.AbstractTree
{
    public class GNodeCollection<TNode> : IGNodeCollection<TNode> where TNode : GNode<TNode>
    {
        private LinkedList<TNode> _nodesCollection;

        public GNodeCollection() {
            _nodesCollection = new LinkedList<TNode>();
        }

        public GNodeCollection(IEnumerable<TNode> items)
        {
            _nodesCollection = new LinkedList<TNode>(items);
        }

        /// <summary>
        /// Walks from the first node counting positions, so the lookup takes time in proportion to
        /// index.
        /// </summary>
        public TNode this[int index]
        {
            get
            {
                if (index < 0 || index > _nodesCollection.Count)
                    throw new ArgumentOutOfRangeException("index");

                TNode result = null;
                LinkedListNode<TNode> curNode = _nodesCollection.First;
                int curIndex = 0;
                while (curNode != null)
                {
                    if (index == curIndex)
                    {
                        result = curNode.Value;
                        break;
                    }
                    curIndex++;
                    curNode = curNode.Next;
                }

                return result;
            }
        }

        #region IGNodeCollection<TNode> members
        public int Count
        {
            get { return _nodesCollection.Count; }
        }

        public TNode First
        {
            // On an empty list First is null, so reading Value throws; Last behaves the same way.
            get { return _nodesCollection.First.Value; }
        }

        public TNode Last
        {
            get { return _nodesCollection.Last.Value; }
        }

        public void AddLast(TNode node)
        {
            _nodesCollection.AddLast(node);
        }

        public void AddFirst(TNode node)
        {
            _nodesCollection.AddFirst(node);
        }

        public bool Remove(Predicate<TNode> match)
        {
            return Remove(match, false) > 0;
        }

        public int RemoveAll(Predicate<TNode> match)
        {
            return Remove(match, true);
        }

        public void RemoveFirst()
        {
            // LinkedList throws InvalidOperationException here on an empty list, as it does in
            // RemoveLast.
            _nodesCollection.RemoveFirst();
        }

        public void RemoveLast()
        {
            _nodesCollection.RemoveLast();
        }

        public void Clear()
        {
            _nodesCollection.Clear();
        }

        private int Remove(Predicate<TNode> Match, bool continueIfMatch)
        {
            int removed = 0;
            LinkedListNode<TNode> curNode = _nodesCollection.First;
            LinkedListNode<TNode> nextNode = null;
            while (curNode != null)
            {
                // The next link is saved before a match is removed, because a removed
                // LinkedListNode no longer points into the list.
                nextNode = curNode.Next;
                // For values a, b, a and a match on a, Remove stops after the first a and returns
                // true, while RemoveAll takes both and returns 2.
                if (Match(curNode.Value))
                {
                    _nodesCollection.Remove(curNode);
                    removed++;

                    if (!continueIfMatch)
                        break;
                }
                curNode = nextNode;
            }

            return removed;
        }
        #endregion

        #region IEnumerable<TNode> members
        public IEnumerator<TNode> GetEnumerator()
        {
            // Enumerates in list order; changing the list during enumeration makes the LinkedList
            // enumerator throw.
            return _nodesCollection.GetEnumerator();
        }

        System.Collections.IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }
        #endregion
    }
}

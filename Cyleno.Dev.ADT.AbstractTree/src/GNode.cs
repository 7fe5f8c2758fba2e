/*
 * Self-typed tree node base: each node keeps a parent link and an ordered child list, and
 * subclasses supply GNodeThis so the base can pass itself out as TNode. Nodes join through the
 * constructor or GNodeAdd and leave through GNodeRemove, which set both sides of the link
 * together. The height, depth and root queries walk these links, and Accept drives a visitor
 * depth-first.
 */
using System;

namespace Cyleno.Dev.ADT.AbstractTree
{
    //  general-purpose abstract tree (supports both DFS & BFS)
    public abstract class GNode<TNode> : IGNodeVisitable<TNode> where TNode : GNode<TNode>
    {
        private TNode _parentNode = null;

        protected abstract TNode GNodeThis { get; }

        private GNodeCollection<TNode> _childNodes = new GNodeCollection<TNode>();

        /// <summary>
        /// A non-null parent appends the new node to its children through GNodeAdd.
        /// </summary>
        protected GNode(TNode parent) {
            if (parent != null)
                parent.GNodeAdd(this.GNodeThis);
        }

        protected internal TNode GNodeParent {
            get { return _parentNode; }
            private set { _parentNode = value; }
        }

        protected internal GNodeCollection<TNode> GNodeChildren {
            get { return _childNodes; }
        }

        /// <summary>
        /// Throws if the node is this one or already has a parent, so no node sits under two
        /// parents; detach it with GNodeRemove first.
        /// </summary>
        protected virtual TNode GNodeAdd(TNode nodeToAdd)
        {
            if (nodeToAdd == this || nodeToAdd._parentNode != null)
            {
                throw new InvalidOperationException();
            }
            _childNodes.AddLast(nodeToAdd);
            nodeToAdd._parentNode = GNodeThis;

            return nodeToAdd;
        }

        //protected work only
        protected virtual TNode GNodeRemove()
        {
            if (GNodeParent != null)
            {
                // The predicate matches by reference, so only this node is taken out.
                GNodeParent.GNodeChildren.Remove((node) => { return GNodeThis == node; });
                GNodeParent = null;

                return this.GNodeThis;
            }
            // A root has no parent to leave, so removing it throws.
            throw new InvalidOperationException();
        }

        protected TNode GNodeGetRoot()
        {
            TNode iNode = GNodeThis;
            while (true)
            {
                if (iNode == null)
                    break;
                if (iNode._parentNode == null)
                {
                    break;
                }
                iNode = iNode._parentNode;
            }
            return iNode;
        }

        protected TRoot GNodeGetRoot<TRoot>()
            where TRoot : TNode
        {
            // A root that is not a TRoot throws instead of returning null.
            var result = GNodeGetRoot() as TRoot;
            if (result == null)
                throw new InvalidCastException();
            return result;
        }

        //leaf = no children & has parent
        protected internal bool GNodeIsLeaf
        {
            get { return (GNodeChildren.Count == 0 && GNodeParent != null); }
        }

        //from this node to last leaf (including)
        protected internal int GNodeHeight
        {
            get
            {
                // Counts this node: a leaf gives 1 and its parent 2, so height is one more than
                // the tallest child's.
                int result = 1;
                var children = GNodeChildren;
                if (children.Count > 0)
                    result += MaxDepth(children);
                return result;
            }
        }

        //from this node up to the root (not including)
        protected internal int GNodeDepth
        {
            get
            {
                // The root is 0 and its children are 1.
                int depth = 0;
                var parent = GNodeParent;
                while (parent != null)
                {
                    ++depth;
                    parent = parent.GNodeParent;
                }

                return depth;
            }
        }
 
        private static int MaxDepth(System.Collections.Generic.IEnumerable<TNode> items)
        {
            int result = 0;
            int depth;
            foreach (var item in items)
            {
                depth = item.GNodeHeight;
                if (depth > result)
                    result = depth;
            }

            return result;
        }

        #region IGNodeVisitable<TNode> members

        //simplest one and a must for traversal algos
        public void Accept(IGNodeVisitor<TNode> visitor)
        {
            visitor.VisitNode(GNodeThis);

            // A childless root is not a leaf, but its empty list yields no calls.
            if (!GNodeIsLeaf)
                foreach (var child in _childNodes)
                    child.Accept(visitor);

            visitor.TerminateNode(GNodeThis);
        }
        #endregion

        /// <summary>
        /// Within GNode and its subclasses the simple name Func means this nested delegate, not
        /// System.Func.
        /// </summary>
        public delegate TResult Func<in T, out TResult>(T arg);
    }
}

using System.Collections.Generic;

namespace Cyleno.EMS.Common.ADT
{
    /// <summary>
    /// Node of an ordered tree whose nodes are all of type T; a node has at most one parent.
    /// </summary>
    public abstract class BaseTreeNode<T> where T : BaseTreeNode<T>
    {
        private readonly List<T> _children = new List<T>();
        private T _parent;

        public T Parent
        {
            get { return _parent; }
        }

        public IEnumerable<T> Children
        {
            get { return _children; }
        }

        /// <summary>
        /// The children in order; change them only through Add and RemoveNode.
        /// </summary>
        protected internal List<T> ChildNodes
        {
            get { return _children; }
        }

        /// <summary>
        /// Appends node as the last child; a node that already has a parent is moved.
        /// </summary>
        protected internal virtual T Add(T node)
        {
            if (node._parent != null)
                node.RemoveNode();
            node._parent = (T)this;
            _children.Add(node);
            return node;
        }

        /// <summary>
        /// Detaches this node, with its subtree, from its parent.
        /// </summary>
        public void RemoveNode()
        {
            if (_parent == null)
                return;
            _parent._children.Remove((T)this);
            _parent = null;
        }

        /// <summary>
        /// Whether anotherNode stands for the same item; trees are compared by this.
        /// </summary>
        protected internal virtual bool IsEquals(T anotherNode)
        {
            return ReferenceEquals(this, anotherNode);
        }
    }
}

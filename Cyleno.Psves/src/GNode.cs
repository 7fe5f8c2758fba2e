/*
 * A generic tree where each GNode holds a value, a link to its parent and an ordered collection of
 * child nodes. Outside code reads the children through the read-only Nodes view, while code in the
 * assembly or in derived classes adds them through NodesInternal, which is the same collection
 * instance. The constructor only records the parent, so a caller must also append the new node to
 * that parent's NodesInternal to link the two both ways.
 */
using System.Collections;
using System.Collections.Generic;

namespace Cyleno.Psves
{
    /// <summary>
    /// A node of a tree of T with its parent and its child nodes.
    /// </summary>
    public class GNode<T>
    {
        /// <summary>
        /// Each node starts with its own empty child collection; the read-only Nodes view and
        /// NodesInternal both return this one instance.
        /// </summary>
        private GNodeCollection<T> _nodes = new GNodeCollection<T>();

        public GNode(T data, GNode<T> parent)
        {
            Data = data;
            Parent = parent;
        }

        public T Data { get; private set; }

        public GNode<T> Parent { get; private set; }

        public IGNodeReadonlyCollection<T> Nodes
        {
            get { return _nodes; }
        }

        /// <summary>
        /// The setter replaces the whole child collection, so the Nodes view shows the new one at
        /// once; the replaced children keep their own Parent links.
        /// </summary>
        protected internal GNodeCollection<T> NodesInternal
        {
            get { return _nodes; }
            set { _nodes = value; }
        }
    }

    public class GNodeCollection<T> : IGNodeReadonlyCollection<T>
    {
        /// <summary>
        /// Children stay in the order they were added, so First is the earliest added child and
        /// Last the latest.
        /// </summary>
        private readonly List<GNode<T>> _nodes = new List<GNode<T>>();

        public void AddLast(GNode<T> node)
        {
            // Appends without checking for duplicates, so the same node added twice is listed and
            // enumerated twice.
            _nodes.Add(node);
        }

        public int Count
        {
            get { return _nodes.Count; }
        }

        /// <summary>
        /// Null when the collection is empty, as is Last.
        /// </summary>
        public GNode<T> First
        {
            get { return _nodes.Count > 0 ? _nodes[0] : null; }
        }

        public GNode<T> Last
        {
            get { return _nodes.Count > 0 ? _nodes[_nodes.Count - 1] : null; }
        }

        public IEnumerator<GNode<T>> GetEnumerator()
        {
            return _nodes.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}

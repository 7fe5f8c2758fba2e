using System;
using System.Collections.Generic;
using System.Linq;

namespace Cyleno.EMS.Common.ADT.Tools
{
    /// <summary>
    /// How an attribute of the left (current) set stands against the right (new) set.
    /// </summary>
    public enum AttributeStatus
    {
        /// <summary>In both sets with different values.</summary>
        Update = 0,
        /// <summary>Only in the right set.</summary>
        Add = 1,
        /// <summary>Only in the left set.</summary>
        None = 2,

        Left = Update,
        Right = Add,
        Both = None
    }

    /// <summary>
    /// How a node of the left (current) tree stands against the right (new) tree.
    /// </summary>
    public enum NodeCompareStatus
    {
        /// <summary>Only in the right tree: (left parent, right node).</summary>
        Add = 0,
        /// <summary>Only in the left tree: (left parent, left node).</summary>
        Remove = 1,
        /// <summary>In both trees: (left node, right node).</summary>
        Exists = 2
    }

    /// <summary>
    /// Matches two attribute sets by name and reports every attribute that is not equal in both.
    /// </summary>
    public abstract class AttributeCompareHelper<T>
    {
        private readonly NodeAttribute<T>[] _left;
        private readonly NodeAttribute<T>[] _right;

        protected AttributeCompareHelper(IEnumerable<NodeAttribute<T>> left, IEnumerable<NodeAttribute<T>> right)
        {
            _left = left.ToArray();
            _right = right.ToArray();
        }

        protected void DoCompare()
        {
            foreach (var lAttr in _left)
            {
                var rAttr = Array.Find(_right, r => string.Equals(r.Name, lAttr.Name, StringComparison.Ordinal));
                if (rAttr == null)
                    AttrCompareProcess(lAttr, null, AttributeStatus.None);
                else if (!IsAttrValueEqual(lAttr, rAttr))
                    AttrCompareProcess(lAttr, rAttr, AttributeStatus.Update);
            }
            foreach (var rAttr in _right)
            {
                if (!Array.Exists(_left, l => string.Equals(l.Name, rAttr.Name, StringComparison.Ordinal)))
                    AttrCompareProcess(null, rAttr, AttributeStatus.Add);
            }
        }

        protected abstract void AttrCompareProcess(NodeAttribute<T> lAttr, NodeAttribute<T> rAttr, AttributeStatus status);

        protected abstract bool IsAttrValueEqual(NodeAttribute<T> lAttr, NodeAttribute<T> rAttr);
    }

    /// <summary>
    /// Compares two trees from their roots down: matched nodes are reported as Exists and
    /// compared further, left children without a match as Remove, right children without a match
    /// as Add.
    /// </summary>
    public abstract class FullComare<T> where T : BaseTreeNode<T>
    {
        private readonly T _left;
        private readonly T _right;

        protected FullComare(T left, T right)
        {
            _left = left;
            _right = right;
        }

        protected void DoCompare()
        {
            Compare(_left, _right);
        }

        private void Compare(T left, T right)
        {
            NodeCompareProcess(left, right, NodeCompareStatus.Exists);

            var rightChildren = right.ChildNodes.ToList();
            // A snapshot: handlers may remove left children or add new ones.
            foreach (var lChild in left.ChildNodes.ToArray())
            {
                var rChild = rightChildren.FirstOrDefault(r => IsEquals(lChild, r));
                if (rChild == null)
                {
                    NodeCompareProcess(left, lChild, NodeCompareStatus.Remove);
                    continue;
                }
                rightChildren.Remove(rChild);
                Compare(lChild, rChild);
            }
            foreach (var rChild in rightChildren)
                NodeCompareProcess(left, rChild, NodeCompareStatus.Add);
        }

        protected virtual bool IsEquals(T leftNode, T rightNode)
        {
            return leftNode.IsEquals(rightNode);
        }

        protected abstract void NodeCompareProcess(T left, T right, NodeCompareStatus nodeStatus);
    }

    /// <summary>
    /// Copies a node with its whole subtree under a destination parent; CopyNode makes each single
    /// copy.
    /// </summary>
    public abstract class CopyNodeBase<T> where T : BaseTreeNode<T>
    {
        private readonly T _parentDest;
        private readonly T _nodeToCopy;

        protected CopyNodeBase(T parentDest, T nodeToCopy)
        {
            _parentDest = parentDest;
            _nodeToCopy = nodeToCopy;
        }

        /// <summary>
        /// Returns the copy of the node given to the constructor.
        /// </summary>
        public T Copy()
        {
            return Copy(_parentDest, _nodeToCopy);
        }

        private T Copy(T parent, T node)
        {
            var copy = CopyNode(parent, node);
            foreach (var child in node.ChildNodes)
                Copy(copy, child);
            return copy;
        }

        protected abstract T CopyNode(T parentNode, T nodeToClone);
    }
}

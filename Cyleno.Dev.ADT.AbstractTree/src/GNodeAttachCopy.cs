/*
 * Copies a subtree under an existing destination node by visiting the donor. A stack holds the
 * copy of the node being visited, so each CopyNode call receives its parent's copy, starting from
 * the destination.
 */
using System.Collections.Generic;

namespace Cyleno.Dev.ADT.AbstractTree
{
    public abstract class GNodeAttachCopy<TNode> : IGNodeVisitor<TNode> where TNode : GNode<TNode>
    {
        protected abstract TNode CopyNode(TNode parentNode, TNode nodeToClone);

        private Stack<TNode> m_processStack = new Stack<TNode>();
        private TNode m_destNode = null;
        private TNode m_donorNode = null;
        private TNode m_copyResult = null;

        public GNodeAttachCopy(TNode parentDest, TNode nodeToCopy) {
            m_destNode = parentDest;
            m_donorNode = nodeToCopy;
        }

        public TNode Copy() {
            m_processStack.Push(m_destNode);
            m_donorNode.Accept(this);
            return m_copyResult;
        }

        #region IGNodeVisitor<TNode> memebers

        void IGNodeVisitor<TNode>.VisitNode(TNode nodeToClone)
        {
            TNode parentNode = null;
            // A null on top of the stack is popped, so the parent chosen is the nearest non-null
            // entry.
            while((parentNode = m_processStack.Peek()) == null) {
                m_processStack.Pop();
            }
            
            m_processStack.Push(this.CopyNode(parentNode, nodeToClone));
        }

        void IGNodeVisitor<TNode>.TerminateNode(TNode node)
        {
            if (m_processStack.Count > 0) { 
                // The last pop comes after the donor itself ends, so it leaves the donor's copy as
                // the result.
                m_copyResult = m_processStack.Pop();
            }
        }
        #endregion
    }
}

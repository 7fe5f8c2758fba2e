/*
 * Builds a tree of another node type from a source subtree. Visiting a node pushes its clone and
 * ending a node pops it, so the parent passed to each CloneNode call is the clone on top of the
 * stack.
 */
using System.Collections.Generic;

namespace Cyleno.Dev.ADT.AbstractTree
{
    public abstract class GNodeClone<TNodeSource, TNodeDest> : IGNodeVisitor<TNodeSource> 
        where TNodeSource : GNode<TNodeSource>
        where TNodeDest   : GNode<TNodeDest>
    {
        protected abstract TNodeDest CloneNode(TNodeDest parentNode, TNodeSource nodeToClone);

        private Stack<TNodeDest> m_processStack = new Stack<TNodeDest>();
        private TNodeSource m_sourceNode = null;
        private TNodeDest m_clonedDest = null;

        public GNodeClone(TNodeSource sourceNode)
        {
            m_sourceNode = sourceNode;
        }

        public TNodeDest Clone() {
            m_sourceNode.Accept(this);
            return m_clonedDest;
        }

        #region IGNodeVisitor<TNodeSource> memebers

        void IGNodeVisitor<TNodeSource>.VisitNode(TNodeSource nodeToClone)
        {
            TNodeDest parentNode = null;
            // For the source root the stack is empty, so CloneNode receives a null parent.
            while (m_processStack.Count > 0 && (parentNode = m_processStack.Peek()) == null)
            {
                m_processStack.Pop();
            }

            m_processStack.Push(this.CloneNode(parentNode, nodeToClone));
        }

        void IGNodeVisitor<TNodeSource>.TerminateNode(TNodeSource node)
        {
            if (m_processStack.Count > 0)
            {
                // The root ends last, so its clone is what Clone returns.
                m_clonedDest = m_processStack.Pop();
            }
        }
        #endregion
    }
}

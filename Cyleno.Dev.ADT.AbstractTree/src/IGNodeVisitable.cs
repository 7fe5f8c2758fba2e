/*
 * GNode.Accept calls VisitNode on entering a node and TerminateNode on leaving it, after all of
 * that node's children.
 */
namespace Cyleno.Dev.ADT.AbstractTree
{
    public interface IGNodeVisitable<TNode> where TNode : GNode<TNode>
    {
        void Accept(IGNodeVisitor<TNode> visitor);
    }

    public interface IGNodeVisitor<TNode> where TNode : GNode<TNode>
    {
        void VisitNode(TNode node);
        void TerminateNode(TNode node);
    }
}

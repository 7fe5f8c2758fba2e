namespace Cyleno.EMS.Common.ADT
{
    /// <summary>
    /// Visits every node below the root: VisitNode before the node's children, TerminateNode after them.
    /// </summary>
    public interface ITreeNodeVisitor<T>
    {
        void VisitNode(T node);
        void TerminateNode(T node);
    }

    /// <summary>
    /// Visits a whole tree: VisitRoot first, TerminateRoot last.
    /// </summary>
    public interface ITreeVisitor<T> : ITreeNodeVisitor<T>
    {
        void VisitRoot(T root);
        void TerminateRoot(T root);
    }

    /// <summary>
    /// A tree of T nodes; a derived tree names its root.
    /// </summary>
    public abstract class BaseTree<T> where T : BaseTreeNode<T>
    {
        protected abstract T GetRootNode();

        public void Accept(ITreeVisitor<T> visitor)
        {
            var root = GetRootNode();
            visitor.VisitRoot(root);
            foreach (var child in root.ChildNodes.ToArray())
                Accept(child, visitor);
            visitor.TerminateRoot(root);
        }

        private static void Accept(T node, ITreeNodeVisitor<T> visitor)
        {
            visitor.VisitNode(node);
            foreach (var child in node.ChildNodes.ToArray())
                Accept(child, visitor);
            visitor.TerminateNode(node);
        }
    }
}

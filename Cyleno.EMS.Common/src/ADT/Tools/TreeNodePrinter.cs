using System.Text;

namespace Cyleno.EMS.Common.ADT.Tools
{
    /// <summary>
    /// Text of a tree, one node a line, indented by depth; ToString prints it.
    /// </summary>
    public class TreeNodePrinter<T> where T : BaseTreeNode<T>
    {
        private readonly StringBuilder m_text = new StringBuilder();
        private readonly T m_root;
        private bool m_printed;

        public TreeNodePrinter(T root)
        {
            m_root = root;
        }

        /// <summary>The indentation of the node being printed.</summary>
        protected string IndentSize { get; private set; }

        protected void PrintLine(string line)
        {
            m_text.AppendLine(line);
        }

        protected virtual void PrintNode(T node)
        {
            PrintLine(IndentSize + node);
        }

        public override string ToString()
        {
            if (!m_printed && m_root != null)
                Print(m_root, 0);
            m_printed = true;
            return m_text.ToString();
        }

        private void Print(T node, int depth)
        {
            IndentSize = new string(' ', depth * 2);
            PrintNode(node);
            foreach (var child in node.ChildNodes)
                Print(child, depth + 1);
        }
    }
}

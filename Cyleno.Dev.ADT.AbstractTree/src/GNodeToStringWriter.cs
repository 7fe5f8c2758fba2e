/*
 * Renders a tree as text, one line per node, indenting each level by IndentSize spaces. VisitNode
 * prints and deepens the indent, and TerminateNode takes it back.
 */
using System.Text;

namespace Cyleno.Dev.ADT.AbstractTree
{
    public class GNodeToStringWriter<TNode> : IGNodeVisitor<TNode> where TNode : GNode<TNode> {
        private readonly TNode TreeNode;
        private readonly StringBuilder Indent = new StringBuilder();
        private readonly StringBuilder PrintBuff = new StringBuilder();

        public GNodeToStringWriter(TNode rootNode) {
            TreeNode = rootNode;
        }

        protected virtual string NodeToString(TNode node) {
            return node.ToString();
        }

        public string PrintToString() {
            try {
                var traverser = TreeNode as IGNodeVisitable<TNode>;
                traverser.Accept(this);
                return PrintBuff.ToString();
            } finally {
                // Both buffers are cleared even after an exception, so the same writer can print
                // again.
                Indent.Length = PrintBuff.Length = 0;
            }
        }

        protected virtual void PrintNode(TNode node) {
            // For a root R with child C the output lines are R, then C preceded by two spaces.
            PrintBuff.AppendLine(Indent + NodeToString(node));
        }

        protected int IndentSize => 2;

        void IGNodeVisitor<TNode>.VisitNode(TNode node) {
            PrintNode(node);
            Indent.Append(' ', IndentSize);
        }

        void IGNodeVisitor<TNode>.TerminateNode(TNode node) {
            Indent.Length -= IndentSize;
        }

        public override string ToString() {
            return PrintToString();
        }
    }
}

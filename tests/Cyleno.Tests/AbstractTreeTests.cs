using System;
using System.Linq;
using Cyleno.Dev.ADT.AbstractTree;
using Xunit;

namespace Cyleno.Tests
{
    public class AbstractTreeTests
    {
        private sealed class Node : GNode<Node>
        {
            public readonly string Name;

            public Node(string name, Node parent = null) : base(parent) { Name = name; }

            protected override Node GNodeThis => this;

            public void Attach(Node child) => GNodeAdd(child);

            public override string ToString() => Name;
        }

        // root -> x -> y ; root -> z
        private static Node Tree(out Node x)
        {
            var root = new Node("root");
            x = new Node("x", root);
            new Node("y", x);
            new Node("z", root);
            return root;
        }

        private static string Order(Node root, TraversalType type) =>
            string.Join(",", root.Traverse(type).Select(n => n.Name));

        [Fact]
        public void TraversalOrders()
        {
            var root = Tree(out _);
            Assert.Equal("root,x,y,z", Order(root, TraversalType.PreOrder));
            Assert.Equal("root,x,y,z", Order(root, TraversalType.Preorder));
            Assert.Equal("y,x,z,root", Order(root, TraversalType.Postorder));
            Assert.Equal("root,x,z,y", Order(root, TraversalType.BFS));
        }

        [Fact]
        public void PrinterIndentsTwoSpacesPerLevel()
        {
            var root = Tree(out _);
            var nl = Environment.NewLine;
            Assert.Equal("root" + nl + "  x" + nl + "    y" + nl + "  z" + nl, new GNodeToStringWriter<Node>(root).PrintToString());
        }

        [Fact]
        public void NodeWithParentCannotBeAttachedAgain()
        {
            var root = Tree(out var x);
            Assert.Throws<InvalidOperationException>(() => new Node("other").Attach(x));
            Assert.Throws<InvalidOperationException>(() => root.Attach(root));
        }
    }
}

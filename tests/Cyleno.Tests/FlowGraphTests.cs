/*
 * Checks that FlowGraphConstructor turns items added flat, with composition relations between
 * them, into a tree. Build flattens the graph, and FlowGraphBuilder.Perform replays the result
 * into an IGraphFactory, whose calls show each node's parent. A second test checks that
 * FlowGraphItem refuses a negative level.
 */
using System.Collections.Generic;
using Cyleno.EMS.Common.GenericFlowGraph;
using Xunit;

namespace Cyleno.Tests
{
    public class FlowGraphTests
    {
        /// <summary>
        /// Records the parent each created node was given. The one-argument CreateNode marks a node
        /// with no parent (the root), and the two-argument one stores the parent handle. Because
        /// each item is returned as its own handle, later parents compare equal to plain strings.
        /// </summary>
        private sealed class TreeFactory : FlowGraphConstructor<string, string>.IGraphFactory
        {
            public readonly Dictionary<string, string> ParentOf = new Dictionary<string, string>();

            public string CreateNode(string item)
            {
                ParentOf[item] = null;
                return item;
            }

            public string CreateNode(string item, string parent)
            {
                ParentOf[item] = parent;
                return item;
            }
        }

        [Fact]
        public void BuildsTreeFromFlatRelations()
        {
            var graph = new FlowGraphConstructor<string, string>();
            var root = graph.AddGraphItem("root");
            graph.SetGraphRoot(root);
            var a = graph.AddGraphItem("a");
            var c = graph.AddGraphItem("c");
            var b = graph.AddGraphItem("b");
            // A relation with one argument hangs the item under the root, so a and c become
            // siblings. b goes under a even though it was added last.
            graph.AddGraphCompositionRelation(a);
            graph.AddGraphCompositionRelation(c);
            graph.AddGraphCompositionRelation(a, b);

            Assert.Same(b, graph.Find(item => item.Data == "b"));

            var factory = new TreeFactory();
            var created = new FlowGraphConstructor<string, string>.FlowGraphBuilder(graph.Build()).Perform(factory);

            Assert.Equal(4, created);
            Assert.Null(factory.ParentOf["root"]);
            Assert.Equal("root", factory.ParentOf["a"]);
            Assert.Equal("a", factory.ParentOf["b"]);
            // c comes after a's subtree, so its parent is found back up at level 0.
            Assert.Equal("root", factory.ParentOf["c"]);
        }

        [Fact]
        public void NegativeLevelIsRefused()
        {
            var e = Assert.Throws<System.ArgumentOutOfRangeException>(() => new FlowGraphConstructor<string, string>.FlowGraphItem(-1, "x"));
            Assert.Contains("must be greater or equal 0", e.Message);
        }
    }
}

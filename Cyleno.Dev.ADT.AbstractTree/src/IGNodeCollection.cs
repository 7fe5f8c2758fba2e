/*
 * Read-only view of a node list: its size, positional lookup and both ends.
 */
using System.Collections.Generic;

namespace Cyleno.Dev.ADT.AbstractTree
{
    public interface IGNodeCollection<TNode> : IEnumerable<TNode>
    {
        int Count { get; }
        TNode this[int index] { get; }
        TNode First { get; }
        TNode Last { get; }
    }
}

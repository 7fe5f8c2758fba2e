/*
 * Read-only enumerable sequence of graph nodes with count, first and last.
 */
using System.Collections.Generic;

namespace Cyleno.Psves
{
    public interface IGNodeReadonlyCollection<T> : IEnumerable<GNode<T>>
    {
        int Count { get; }
        GNode<T> First { get; }
        GNode<T> Last { get; }
    }
}

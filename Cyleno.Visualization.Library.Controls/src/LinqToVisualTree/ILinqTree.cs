/*
 * Declares a minimal tree shape: a node's children and its parent.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace LinqToVisualTree
{
    public interface ILinqTree<T>
    {
        IEnumerable<T> Children();
        T Parent { get; }
    }
}

using System.Collections.Generic;
using System.Linq;

namespace Cyleno.MP.Toolkit.Functional
{
    /// <summary>
    /// Sequence helpers of the monitoring-pack toolkit.
    /// </summary>
    public static partial class Functional
    {
        /// <summary>
        /// The item, then the items of the sequence.
        /// </summary>
        public static IEnumerable<T> Prepend<T>(IEnumerable<T> sequence, T item)
        {
            return Enumerable.Prepend(sequence, item);
        }
    }
}

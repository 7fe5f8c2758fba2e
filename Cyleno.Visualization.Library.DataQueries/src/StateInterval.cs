/*
 * Holds a start, an end and a State for one interval; the settable properties have no checks, so
 * End may precede Start.
 */
#nullable restore
#pragma warning disable

using System;

namespace Cyleno.Visualization.Library.DataQueries
{
    internal sealed class StateInterval : ITimeInterval
    {
        public DateTime Start { get; set; }
        public DateTime End { get; set; }
        public State State { get; set; }
    }
}

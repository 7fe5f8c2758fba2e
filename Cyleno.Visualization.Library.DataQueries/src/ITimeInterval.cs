/*
 * Contract for a settable time span given by start and end moments.
 */
namespace Cyleno.Visualization.Library.DataQueries
{
    using System;

    internal interface ITimeInterval
    {
        DateTime Start { get; set; }
        DateTime End { get; set; }
    }
}

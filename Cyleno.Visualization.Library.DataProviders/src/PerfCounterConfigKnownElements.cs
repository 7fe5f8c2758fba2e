namespace Cyleno.Visualization.Library.DataProviders
{
    /// <summary>
    /// Elements that are used to identify perf counters.Their enumeration used for parsing of properties that come as a single string
    /// </summary>
    enum PerfCounterConfigKnownElements
    {
        /// <summary>
        /// The values are spaced by two, not consecutive; parsing relies on these positions.
        /// </summary>
        CounterName = 0,
        InstanceName = 2,
        ObjectName = 4,
    }
}

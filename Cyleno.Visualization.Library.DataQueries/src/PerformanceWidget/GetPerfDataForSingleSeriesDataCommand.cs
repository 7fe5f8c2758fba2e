namespace Cyleno.Visualization.Library.DataQueries.PerformanceWidget
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using Microsoft.EnterpriseManagement.Presentation.DataAccess;

    /// <summary>
    /// Get performance data for a single series data command.
    /// </summary>
    public class GetPerfDataForSingleSeriesDataCommand : AsyncDataCommandScalar<IDataObject>
    {
        /// <summary>
        /// Performance Object Name
        /// </summary>
        private const string PerfObjectName = "%";

        /// <summary>
        /// Performance Counter Name.
        /// </summary>
        private const string PerfCounterName = "%";

        /// <summary>
        /// Performance Counter Instance Name.
        /// </summary>
        private const string PerfCounterInstanceName = "%";

        /// <summary>
        /// Parameter name of Performance Object.
        /// </summary>
        private const string ObjectNameParamName = "PerformanceObjectName";

        /// <summary>
        /// Parameter name of Performance counter.
        /// </summary>
        private const string CounterNameParamName = "PerformanceCounterName";

        /// <summary>
        /// Parameter name of Performance counter instance.
        /// </summary>
        private const string CounterInstanceNameParamName = "PerformanceCounterInstanceName";

        /// <summary>
        /// Data command name.
        /// </summary>
        private static string DataCommandName = "Cyleno.Visualization.Library.DataProviders!PerformanceDataProvider/GetPerformanceDataForASingleSeries";
    }
}

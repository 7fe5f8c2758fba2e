// Stand-in for the monitoring dashboards' data type names of performance data.
namespace Microsoft.EnterpriseManagement.Monitoring.DataProviders.Utilities
{
    public static class MPReferenceConstants
    {
        public const string SystemEntity = "mpinstance://System.Library!System.Entity";
        public const string ChartDataPointType = "xsd://Microsoft.SystemCenter.Visualization.Library!Microsoft.SystemCenter.Visualization.DataProvider/ChartDataPoint";
        public const string PerfCounterWithManagedEntityIdAndPerfRuleInstanceRowIdType = "xsd://Microsoft.SystemCenter.Visualization.Library!Microsoft.SystemCenter.Visualization.DataProvider/PerfCounterWithManagedEntityIdAndPerfRuleInstanceRowId";
        public const string PerformanceDataSeriesInfoType = "xsd://Microsoft.SystemCenter.Visualization.Library!Microsoft.SystemCenter.Visualization.DataProvider/PerformanceDataSeriesInfo";
        public const string ResolvedSeriesCollectionType = "xsd://Microsoft.SystemCenter.Visualization.Library!Microsoft.SystemCenter.Visualization.DataProvider/ResolvedSeriesCollection";
    }
}

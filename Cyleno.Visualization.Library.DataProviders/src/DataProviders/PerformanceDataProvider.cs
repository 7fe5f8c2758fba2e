/*
 * Exposes data commands that read performance counters and their time series through
 * PerformanceDataReader and reshape the rows into data-model objects for charts. Each command gets
 * a connection from ConnectionManager using the "Default" session ticket of DataContext, runs one
 * reader query, turns a null result into an exception and hands the rows to a private builder. The
 * builders register their data-model types on first use through GetOrCreateDataTypeByName, so each
 * type is defined once per data model and reused afterwards. ResolvePerformanceCounterSeries
 * chains the counter lookup once per requested series, and both injected properties must be set
 * before any command runs.
 */
using Microsoft.EnterpriseManagement.Monitoring.DataProviders.Utilities;
using Microsoft.EnterpriseManagement.Presentation.DataAccess;
using Microsoft.EnterpriseManagement.Presentation.Security;
using Unity;
using System;
using System.Collections.Generic;
using Microsoft.EnterpriseManagement.Common;

namespace Cyleno.Visualization.Library.DataProviders.DataProviders
{
    [global::Microsoft.EnterpriseManagement.Presentation.DataAccess.DataProvider(ExecutionStrategyType = typeof(global::Microsoft.EnterpriseManagement.Monitoring.DataProviders.RetryCommandExecutionStrategy), ExecutionStrategyParameters = new object[] {
        5,
        1500})]
    public class PerformanceDataProvider
    {
        // Property names used as keys on data objects; they must match the names registered for
        // each type in GetOrCreateDataTypeByName.
        private const string _PerfObjName = "PerformanceObjectName";
        private const string _PerfCounterName = "PerformanceCounterName";
        private const string _PerfInstanceName = "PerformanceCounterInstanceName";
        private const string _Id = "Id";
        private const string _ManagedEntityId = "ManagedEntityId";
        private const string _ManagedEntityIds = "ManagedEntityIds";
        private const string _PerformanceRuleInstanceRowId = "PerformanceRuleInstanceRowId";
        private const string _Path = "Path";
        private const string _DisplayName = "DisplayName";
        private const string _DataSet = "DataSet";
        private const string _IndependentValue = "IndependentValue";
        private const string _DependentValue = "DependentValue";
        private const string _DatapointReduction = "DatapointReduction";
        private const string _SeriesAggregation = "SeriesAggregation";
        private const string _ResolvedSeriesCollection = "ResolvedSeriesCollection";
        private const string _ObjectName = "ObjectName";
        private const string _CounterName = "CounterName";
        private const string _InstanceName = "InstanceName";
        private const string _DataStatistics = "DataStatistics";

        // Injected by Unity; supplies the data model used to create types, instances and
        // collections, and the session tickets used to open connections.
        [Dependency]
        public IDataCommandContext DataContext { get; set; }

        // Injected by Unity; turns a session ticket into the connection passed to
        // PerformanceDataReader.
        [Dependency]
        public IOMConnectionManager ConnectionManager { get; set; }

        // Builds one counter object per result row, reading columns by position: 0 to 2 are
        // object, counter and instance names, and in non-distinct mode 3 to 6 are rule instance
        // row id, managed entity id, path and display name. In distinct mode only the first three
        // columns are read, so the other properties stay unset; an empty result set yields an
        // empty collection.
        private IDataObjectCollection CreatePerfCounterCollectionFromResultSet(global::Microsoft.EnterpriseManagement.Common.ResultSet rs, bool getDistinctPerfCounters)
        {
            IDataObjectCollection ret = DataContext.DataModel.CreateCollection(MPReferenceConstants.PerfCounterWithManagedEntityIdAndPerfRuleInstanceRowIdType);
            foreach (Result res in rs.Results)
            {
                IDataObject obj = DataContext.DataModel.CreateInstance(GetOrCreateDataTypeByName(MPReferenceConstants.PerfCounterWithManagedEntityIdAndPerfRuleInstanceRowIdType));
                // The id joins the three names with double underscores, e.g. "Processor", "%
                // Processor Time" and "_Total" give "Processor__% Processor Time___Total"; the
                // string casts throw if a column holds another type, while a null name becomes an
                // empty segment.
                obj[_Id] = CreateIdString((string)res.Values[0], (string)res.Values[1], (string)res.Values[2]);
                obj[_PerfObjName] = res.Values[0];
                obj[_PerfCounterName] = res.Values[1];
                obj[_PerfInstanceName] = res.Values[2];
                if (!getDistinctPerfCounters)
                {
                    obj[_PerformanceRuleInstanceRowId] = res.Values[3];
                    obj[_ManagedEntityId] = res.Values[4];
                    obj[_Path] = res.Values[5];
                    obj[_DisplayName] = res.Values[6];
                }

                ret.Add(obj);
            }
            return ret;

        }

        private string CreateIdString(string objectName, string counterName, string instanceName)
        {
            return objectName + "__" + counterName + "__" + instanceName;
        }

        // getDistinctPerfCounters goes both to the reader and to the row builder, so the column
        // layout the builder reads follows the same flag as the query.
        [DataCommand]
        public IDataObjectCollection GetPerformanceCountersByObjectCounterInstanceManagedEntity(string perfObjectName, string perfCounterName, string perfCounterInstanceName, Guid[] managedEntityIds, DateTime startDateTime, bool getDistinctPerfCounters)
        {
            global::Microsoft.EnterpriseManagement.Common.ResultSet rs = null;


            var connection = ConnectionManager.GetConnection(DataContext.ConnectionSessionTickets["Default"]);

            try
            {
                rs = PerformanceDataReader.GetPerformanceCountersByObjectCounterInstanceManagedEntity(connection,perfObjectName, perfCounterName, perfCounterInstanceName, managedEntityIds, startDateTime, getDistinctPerfCounters);
            }
            catch (Exception)
            {
                // Reader exceptions reach the caller unchanged, with their original stack trace.
                throw;
            }
            // A null result set is reported as an exception with the message "NullResultSet", so
            // callers never receive null.
            if (rs == null)
            {
                throw new Exception("NullResultSet");
            }

            return CreatePerfCounterCollectionFromResultSet(rs, getDistinctPerfCounters);
        }

        // The info object carries the managed entity id and rule instance row id passed in, plus a
        // DataSet collection of chart points built from the rows, where column 0 is the timestamp
        // and column 1 the value. The name, path and display-name properties defined on this type
        // are not set here.
        private IDataObject CreatePerfDataObjectFromResultSet(global::Microsoft.EnterpriseManagement.Common.ResultSet rs, Guid managedEntityId, int performanceRuleInstanceRowId)
        {
            IDataObject ret = null;
            ret = DataContext.DataModel.CreateInstance(GetOrCreateDataTypeByName(MPReferenceConstants.PerformanceDataSeriesInfoType));
            ret[_ManagedEntityId] = managedEntityId;
            ret[_PerformanceRuleInstanceRowId] = performanceRuleInstanceRowId;

            IDataObjectCollection perfDataSet = DataContext.DataModel.CreateCollection(MPReferenceConstants.ChartDataPointType);
            ret[_DataSet] = perfDataSet;
            foreach (var result in rs.Results)
            {
                // Rows whose value is not a double, or is NaN, are skipped, so the point count can
                // be smaller than the row count; kept values are rounded to numDecimalPlaces.
                double perfValue = RoundPerformanceValue(result.Values[1]);
                if (!Double.IsNaN(perfValue))
                {
                    IDataObject dataPoint = DataContext.DataModel.CreateInstance(GetOrCreateDataTypeByName(MPReferenceConstants.ChartDataPointType));
                    // The timestamp cast throws InvalidCastException if column 0 is not a
                    // DateTime.
                    dataPoint[_IndependentValue] = (DateTime)result.Values[0];
                    dataPoint[_DependentValue] = perfValue;
                    perfDataSet.Add(dataPoint);
                }
            }
            return ret;
        }

        // numberOfDataPoints and the reduction method are passed on to the reader, the method only
        // after being parsed from its name.
        [DataCommand]
        public IDataObject GetPerformanceDataForASingleSeries(DateTime startDateTime, DateTime endDateTime, int numberOfDataPoints, Guid managedEntityId, int performanceRuleInstanceRowId, string dataPointReductionMethod)
        {
            // Equal start and end times pass, and zero data points passes the second check; only a
            // reversed range or a negative count is rejected.
            if (endDateTime < startDateTime)
            {
                throw new ArgumentException("endDateTime");
            }
            if (numberOfDataPoints < 0)
            {
                throw new ArgumentException("numberOfDataPoints");
            }

            global::Microsoft.EnterpriseManagement.Common.ResultSet rs = null;
            var connection = ConnectionManager.GetConnection(DataContext.ConnectionSessionTickets["Default"]);

            // Enum.Parse matches names case-sensitively and throws ArgumentException for an
            // unknown name or ArgumentNullException for null; the parse happens after a connection
            // is obtained but before any query.
            PerformanceDataReader.DataPointRequestType requestType = (PerformanceDataReader.DataPointRequestType)Enum.Parse(typeof(PerformanceDataReader.DataPointRequestType), dataPointReductionMethod);

            try
            {
                rs = PerformanceDataReader.GetPerformanceDataForASingleSeries(connection, startDateTime, endDateTime, numberOfDataPoints, managedEntityId, performanceRuleInstanceRowId, requestType);
            }
            catch (Exception)
            {
                throw;
            }
            if (rs == null)
            {
                throw new Exception("NullResultSet");
            }
            return CreatePerfDataObjectFromResultSet(rs, managedEntityId, performanceRuleInstanceRowId);
        }

        // Returns one resolved object per input series, in input order, carrying the input's
        // names, reduction and aggregation settings plus the matching counter rows. Each input
        // runs its own query, so n series cost n reader calls, and an empty input returns an empty
        // collection.
        [DataCommand]
        public IDataObjectCollection ResolvePerformanceCounterSeries(IDataObjectCollection performanceCounterArray, DateTime startDateTime){
            if (performanceCounterArray == null){
                throw new ArgumentNullException("performanceCounterArray");
            }

            IDataObjectCollection dataResolvedSeries = DataContext.DataModel.CreateCollection();
            IDataObjectCollection seriesCollection = DataContext.DataModel.CreateCollection();

            IDataObject resolvedSeries = null;

            foreach (IDataObject series in performanceCounterArray)
            {
                // Each input must hold its three names as non-null values and ManagedEntityIds as
                // a List<Guid>; a null name throws NullReferenceException and any other list type
                // throws InvalidCastException. Passing false makes each row carry entity id, rule
                // row id, path and display name.
                IDataObjectCollection resolvedSeriesResults = this.GetPerformanceCountersByObjectCounterInstanceManagedEntity(series[_PerfObjName].ToString(), series[_PerfCounterName].ToString(), series[_PerfInstanceName].ToString(), ((List<Guid>)series[_ManagedEntityIds]).ToArray(), startDateTime, false);
                resolvedSeries = DataContext.DataModel.CreateInstance(GetOrCreateDataTypeByName(MPReferenceConstants.ResolvedSeriesCollectionType));
                resolvedSeries[_PerfObjName] = series[_PerfObjName];
                resolvedSeries[_PerfCounterName] = series[_PerfCounterName];
                resolvedSeries[_PerfInstanceName] = series[_PerfInstanceName];
                resolvedSeries[_DatapointReduction] = series[_DatapointReduction];
                resolvedSeries[_SeriesAggregation] = series[_SeriesAggregation];
                // Results are copied into a fresh collection typed as counter rows before being
                // stored on the resolved series.
                IDataObjectCollection resolvedData = DataContext.DataModel.CreateCollection(MPReferenceConstants.PerfCounterWithManagedEntityIdAndPerfRuleInstanceRowIdType);
                foreach (IDataObject resolved in resolvedSeriesResults)
                { 
                    resolvedData.Add(resolved); 
                }
                resolvedSeries[_ResolvedSeriesCollection] = resolvedData;

                dataResolvedSeries.Add(resolvedSeries);
            }

            return dataResolvedSeries;
        }

        private byte numDecimalPlaces = 4;

        // Rounds to numDecimalPlaces (4), e.g. 12.345678 becomes 12.3457; Math.Round with no mode
        // rounds midpoints to even. Any non-double input, including null or a boxed float or int,
        // returns NaN, which the caller treats as a missing point.
        private Double RoundPerformanceValue(object perfValue)
        {
            Double ret = Double.NaN;
            if (perfValue is Double)
            {
                ret = Math.Round((Double)perfValue, (int)numDecimalPlaces);
            }
            return ret;
        }

        // Looks the type up by name in the data model and, only when it is missing, creates it
        // with its property schema, so the first call per model registers the type and later calls
        // reuse it. Only the four names checked below are known; any other name returns null.
        private IDataType GetOrCreateDataTypeByName(string dataTypeName)
        {
            IDataType ret;

            if (dataTypeName == MPReferenceConstants.ChartDataPointType)
            {
                IDataType performanceDataTypeChart;
                if ((performanceDataTypeChart = this.DataContext.DataModel.Types[MPReferenceConstants.ChartDataPointType]) == null)
                {
                    performanceDataTypeChart = this.DataContext.DataModel.Types.Create(MPReferenceConstants.ChartDataPointType);
                    // Chart points pair a DateTime independent value with a double dependent
                    // value, matching what CreatePerfDataObjectFromResultSet writes.
                    performanceDataTypeChart.Properties.Create(_IndependentValue, typeof(DateTime));
                    performanceDataTypeChart.Properties.Create(_DependentValue, typeof(Double));
                }
                ret = performanceDataTypeChart;
            }
            else if (dataTypeName == MPReferenceConstants.PerfCounterWithManagedEntityIdAndPerfRuleInstanceRowIdType)
            {
                IDataType perfCounter;
                if ((perfCounter = this.DataContext.DataModel.Types[MPReferenceConstants.PerfCounterWithManagedEntityIdAndPerfRuleInstanceRowIdType]) == null)
                {
                    perfCounter = this.DataContext.DataModel.Types.Create(MPReferenceConstants.PerfCounterWithManagedEntityIdAndPerfRuleInstanceRowIdType);
                    perfCounter.Properties.Create(_Id, typeof(string));
                    perfCounter.Properties.Create(_PerfObjName, typeof(string));
                    perfCounter.Properties.Create(_PerfCounterName, typeof(string));
                    perfCounter.Properties.Create(_PerfInstanceName, typeof(string));
                    perfCounter.Properties.Create(_ManagedEntityId, typeof(Guid));
                    perfCounter.Properties.Create(_PerformanceRuleInstanceRowId, typeof(int));
                    perfCounter.Properties.Create(_Path, typeof(string));
                    perfCounter.Properties.Create(_DisplayName, typeof(string));
                }
                ret = perfCounter;
            }
            else if (dataTypeName == MPReferenceConstants.PerformanceDataSeriesInfoType)
            {
                IDataType performanceDataSeriesInfo;
                if ((performanceDataSeriesInfo = this.DataContext.DataModel.Types[MPReferenceConstants.PerformanceDataSeriesInfoType]) == null)
                {
                    // This type names its counter properties ObjectName, CounterName and
                    // InstanceName, unlike the counter row type, so the two types do not share
                    // those keys.
                    performanceDataSeriesInfo = this.DataContext.DataModel.Types.Create(MPReferenceConstants.PerformanceDataSeriesInfoType);
                    performanceDataSeriesInfo.Properties.Create(_ObjectName, typeof(string));
                    performanceDataSeriesInfo.Properties.Create(_CounterName, typeof(string));
                    performanceDataSeriesInfo.Properties.Create(_InstanceName, typeof(string));
                    performanceDataSeriesInfo.Properties.Create(_ManagedEntityId, typeof(Guid));
                    performanceDataSeriesInfo.Properties.Create(_PerformanceRuleInstanceRowId, typeof(int));
                    performanceDataSeriesInfo.Properties.Create(_Path, typeof(string));
                    performanceDataSeriesInfo.Properties.Create(_DisplayName, typeof(string));
                    performanceDataSeriesInfo.Properties.Create(_DataSet, typeof(IDataObjectCollection));
                    performanceDataSeriesInfo.Properties.Create(_DataStatistics, typeof(IDataObject));
                }
                ret = performanceDataSeriesInfo;
            }
            else if (dataTypeName == MPReferenceConstants.ResolvedSeriesCollectionType)
            {
                IDataType resolvedSeriesCollection;
                if ((resolvedSeriesCollection = this.DataContext.DataModel.Types[MPReferenceConstants.ResolvedSeriesCollectionType]) == null)
                {
                    resolvedSeriesCollection = this.DataContext.DataModel.Types.Create(MPReferenceConstants.ResolvedSeriesCollectionType);
                    resolvedSeriesCollection.Properties.Create(_PerfObjName, typeof(string));
                    resolvedSeriesCollection.Properties.Create(_PerfCounterName, typeof(string));
                    resolvedSeriesCollection.Properties.Create(_PerfInstanceName, typeof(string));
                    // Reduction and aggregation are stored as strings and copied as-is from each
                    // input series.
                    resolvedSeriesCollection.Properties.Create(_DatapointReduction, typeof(string));
                    resolvedSeriesCollection.Properties.Create(_SeriesAggregation, typeof(string));
                    resolvedSeriesCollection.Properties.Create(_ResolvedSeriesCollection, typeof(IDataObjectCollection));
                }
                ret = resolvedSeriesCollection;
            }
            else
            {
                ret = null;
            }
            return ret;
        }


    }
}

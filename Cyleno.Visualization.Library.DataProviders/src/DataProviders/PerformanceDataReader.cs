using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;

using Microsoft.EnterpriseManagement;
using Microsoft.EnterpriseManagement.Common;
using Microsoft.EnterpriseManagement.Warehouse;

namespace Cyleno.Visualization.Library.DataProviders.DataProviders
{
    public static class PerformanceDataReader
    {
        #region Enumerations
        /// <summary>
        /// Numeric values are sent to the stored procedure as RequestedDataPointType, so Raw starts
        /// at 1 and the members that follow are 2 through 6; reordering or inserting members
        /// changes what the warehouse receives.
        /// </summary>
        public enum DataPointRequestType
        {
            Raw = 1,   //Requesting raw data points
            Hourly,    //Requesting data points rolled up on an hourly basis
            Daily,     //Requesting data points rolled up on a daily basis
            Average,   //Requesting the data points be averaged.
            MinMax,    //Requesting the data points dispalyed as an average of yxn Y datapoints according to a "MinMax" aggregation syle that gives adjacent min, max values and average points.
            EveryNth,  //Requesting every nth (last) data point.
        }

        /// <summary>
        /// Sent as the AggregationType parameter, so Average is 1 and Sum is 2; keep the order
        /// stable.
        /// </summary>
        public enum SeriesAggregationType
        {
            Average = 1,  //Aggregate as the average of all points at a given time instance (max length series trimmed)
            Sum       //Aggregate as the sum of all points at a given time instance (max length series trimmed)
        }
        #endregion
        #region Private Members
        /// <summary>
        /// Neither this name nor the one below is used by the counter-list query, which calls a
        /// different procedure by a literal name.
        /// </summary>
        private const string _spNameCounterListByManagedEntityType = "SDK.Microsoft_SystemCenter_Visualization_Library_PerformanceCounterListByManagedEntityTypeUsingContainerME";
        private const string _spNameCounterListByManagedEntity = "SDK.Microsoft_SystemCenter_Visualization_Library_PerformanceCounterListByManagedEntityUsingContainerME";
        private const string _spNameSinglePerformanceDataSeriesGet = "SDK.Microsoft_SystemCenter_Visualization_Library_SinglePerformanceDataSeriesGet";
        private const string _spNameAggregatedPerformanceDataSeriesGet = "SDK.Microsoft_SystemCenter_Visualization_Library_GetAggregatedPerformanceSeries";

        /// <summary>
        /// Element names for the XML documents built below; the stored procedures parse these
        /// names, so they must match on both sides.
        /// </summary>
        private const string _ManagedEntityId = "ManagedEntityId";
        private const string _ManagedEntityIds = "ManagedEntityIds";
        private const string _SeriesCollection = "SeriesCollection";
        private const string _Series = "Series";
        private const string _MEId = "MEId";
        private const string _PerfRuleInstanceRowId = "PerfRuleInstanceRowId";

        /// <summary>
        /// Parameter names must match the stored procedure declarations exactly, since parameters
        /// are bound by name.
        /// </summary>
        private const string _spParamNameManagementGroup = "ManagementGroup";
        private const string _spParamNameContainerManagedEntityXml = "ContainerManagedEntityXml";
        private const string _spParamNameObjectName = "ObjectNamePattern";
        private const string _spParamNameCounterName = "CounterNamePattern";
        private const string _spParamNameInstanceName = "InstanceNamePattern";
        private const string _spParamNameStartTime = "StartTime";
        private const string _spParamNameEndTime = "EndTime";

        //Get Series
        private const string _spParamNameSeriesCollectionXml = "SeriesCollectionXml";

        //Get Aggregated Series
        private const string _spParamNameAggregationType = "AggregationType";

        //Get Single Series
        private const string _spParamNameManagedEntityGuid = "ManagedEntityGuid";
        /// <summary>
        /// Same text as the PerfRuleInstanceRowId element name, but kept separate because one is a
        /// procedure parameter and the other an XML element.
        /// </summary>
        private const string _spParamNamePerfRuleInstanceRowId = "PerfRuleInstanceRowId";
        private const string _spParamNameNumberOfDataPoints = "NumberOfDataPoints";
        private const string _spParamNameRequestedDataPointType = "RequestedDataPointType";

        #endregion


        /// <summary>
        /// Get performance counters for the provided ManagedEntityIds by performance object, form,
        /// counter, and instance name.  
        /// 
        /// This method is a replacement for the DAM Policy-specific SDK data providers
        /// </summary>
        /// <param name="connection">Management Group connection</param>
        /// <param name="perfObjectName">Search for performance counters where perf obj name is "LIKE"</param>
        /// <param name="perfCounterName">Search for performance counters where perf counter name is "LIKE"</param>
        /// <param name="perfCounterInstanceName">Search for performance counters where perf instance name is "LIKE"</param>
        /// <param name="managedEntityIds">Search only for performance counters who's nearest container ManagedEntity matches this array.</param>
        /// <param name="startDateTime">The start time to get data, rounded to be within 60 seconds.</param>
        /// <param name="getDistinctPerfCounters">bool based on whether we want to get an rs showing distinct perf counters</param>
        /// <returns>
        /// ResultSet with Fields {CounterID, "PerformanceCounterID, "FullMEName", "ManagementGroupName","ObjectName","CounterName","InstanceName","DateTime"}
        /// </returns>
        /// <remarks>
        /// Stored Procedure Parameters:
        ///     @ManagementGroup uniqueidentifier,               --Management Group Id GUID
        ///     @ContainerManagedEntityXml nvarchar(max), --List of ManagedEntity GUObjectIdIDs to grab perf counter series for, with this class of the ManagedEntity as the nearest class in their containment.
        ///     @ObjectNamePattern nvarchar(max),         --LIKE string to compare to PerfObjectName, such as @ObjectName = "%cpu%"
        ///     @CounterNamePattern nvarchar(max),        --LIKE string to compare to PerfCounterName, such as @CounterName = "%process%"
        ///     @InstanceNamePattern nvarchar(max),       --LIKE string to compare to PerfInstanceName - it is okay to supply the empty string here to match all Instance names for other disambiguation by os name, etc.
        ///     @StartDateTime DateTime                   --Expected to be a Coordinated Universal Time.                                            
        ///
        /// Result Set Field List for Get Performance Counters:
        /// {"CounterID", "PerformanceCounterID, "FullMEName", "ManagementGroupName","ObjectName","CounterName","InstanceName","DateTime"}
        /// </remarks>
        public static ResultSet GetPerformanceCountersByObjectCounterInstanceManagedEntity(
            ManagementGroup connection,
            String perfObjectName,
            String perfCounterName,
            String perfCounterInstanceName,
            Guid[] managedEntityIds,
            DateTime startDateTime,
            bool getDistinctPerfCounters)
        {

            // The pattern strings are passed straight through as LIKE patterns, so an empty string
            // is allowed and matches all; only null is rejected.
            if (perfObjectName == null) { throw new ArgumentNullException("perfObjectName"); }
            if (perfCounterName == null) { throw new ArgumentNullException("perfCounterName"); }
            if (perfCounterInstanceName == null) { throw new ArgumentNullException("perfCounterInstanceName"); }
            // An empty array is accepted and yields an XML list with no ManagedEntityId children.
            if (managedEntityIds == null) { throw new ArgumentNullException("managedEntityIds"); }

            // Reconnect before touching Reporting, since the warehouse handle is taken from the
            // live connection.
            if (!connection.IsConnected)
            {
                connection.Reconnect();
            }

            DataWarehouse dataWarehouse = connection.Reporting.GetDataWarehouse();

            //Ship down the container ManagedEntities as an XML list:
            String managedEntityContainerXml =
                FormatManagedEntityIdsXml(connection, managedEntityIds);

            //Create the stored procedure input parameters
            StoredProcedureParameterCollection spParameters =
                new StoredProcedureParameterCollection();

            // Parameter order follows the procedure's declared list, though binding is by name.
            spParameters.Add(new StoredProcedureParameter(_spParamNameManagementGroup, connection.Id));
            spParameters.Add(new StoredProcedureParameter(_spParamNameContainerManagedEntityXml,managedEntityContainerXml));
            spParameters.Add(new StoredProcedureParameter(_spParamNameObjectName, perfObjectName));
            spParameters.Add(new StoredProcedureParameter(_spParamNameCounterName, perfCounterName));
            spParameters.Add(new StoredProcedureParameter(_spParamNameInstanceName, perfCounterInstanceName));
            // Named with a literal rather than a constant; the value is passed exactly as given,
            // with no conversion to UTC, unlike the series queries.
            spParameters.Add(new StoredProcedureParameter("StartDateTime", startDateTime));

            // Calls the procedure by literal name rather than through the constants above;
            // getDistinctPerfCounters never reaches the procedure.
            return dataWarehouse.GetDataWarehouseData("SDK.Cyleno_SystemCenter_Visualization_Library_PerformanceCounterListByManagedEntityUsingContainerME", spParameters);

        }


        /// <summary>
        /// Gets perf counter data for a given perf counter instance (identified by MEId and PerfRuleInstanceRowId) 
        /// and time window (identified by StartTime and EndTime) for a desired number of data points.  
        /// We return the what-if data point type to allow for the perf console to identify when it is returning raw perf data
        /// from a lower level table to show an incomplete hour or day of data.
        /// 
        /// This method is a replacement for the DAM Policy-specific SDK data providers
        /// </summary>
        /// <param name="connection">Management Group connection</param>
        /// <param name="startDateTime">Series start DateTime</param>
        /// <param name="endDateTime">Series end DateTime</param>
        /// <param name="numberOfDataPoints">Roughly the desired number of datapoints</param>
        /// <param name="managedEntityId">MEId of the desired perf counter series.</param>
        /// <param name="performanceRuleInstanceRowId">PerfRuleInstanceRowId of the desired perf counter series</param>
        /// <param name="datapointType">Requested data point type, should generally be Raw unless a "high-level" view
        /// of data is being shown for the console (usually when dealing with weeks of date)
        /// </param>
        /// <returns>ResultSet with format {"DateTime","CounterValue","DataPointType"}</returns>
        public static ResultSet GetPerformanceDataForASingleSeries(
            ManagementGroup connection,
            DateTime startDateTime,
            DateTime endDateTime,
            int numberOfDataPoints,
            Guid managedEntityId,
            int performanceRuleInstanceRowId,
            DataPointRequestType datapointType)
        {

            //Validate parameters
            if (endDateTime < startDateTime) { throw new ArgumentException("endDateTime"); }
            // Zero points is allowed here; only negative counts are rejected.
            if (numberOfDataPoints < 0) { throw new ArgumentException("numberOfDataPoints"); }
            // Guid.Empty is treated as a missing identifier and reported as a null argument.
            if (managedEntityId == Guid.Empty) { throw new ArgumentNullException("managedEntityId"); }


            // A dropped connection is reopened once; if Reconnect throws, the exception reaches
            // the caller.
            if (!connection.IsConnected)
            {
                connection.Reconnect();
            }

            DataWarehouse dataWarehouse = connection.Reporting.GetDataWarehouse();

            StoredProcedureParameterCollection spParameters =
                new StoredProcedureParameterCollection();

            //Convert to DateTimes to UTC - expecting all requests to be in UTC.  

            DateTime utcStartTime = startDateTime.ToUniversalTime();
            // ToUniversalTime treats Unspecified kinds as local time, so callers must pass Utc or
            // Local kinds for the window to be right.
            DateTime utcEndTime = endDateTime.ToUniversalTime();

            spParameters.Add(new StoredProcedureParameter(_spParamNameManagementGroup, connection.Id));
            spParameters.Add(new StoredProcedureParameter(_spParamNameStartTime, utcStartTime));
            spParameters.Add(new StoredProcedureParameter(_spParamNameEndTime, utcEndTime));
            spParameters.Add(new StoredProcedureParameter(_spParamNameManagedEntityGuid, managedEntityId));
            spParameters.Add(new StoredProcedureParameter(_spParamNamePerfRuleInstanceRowId, performanceRuleInstanceRowId));
            spParameters.Add(new StoredProcedureParameter(_spParamNameNumberOfDataPoints, numberOfDataPoints));
            // The enum is sent as its integer value, so Raw is sent as 1.
            spParameters.Add(new StoredProcedureParameter(_spParamNameRequestedDataPointType, (int)datapointType));

            // The returned rows carry DateTime, CounterValue and DataPointType, where the type can
            // differ from the one requested.
            return dataWarehouse.GetDataWarehouseData(_spNameSinglePerformanceDataSeriesGet, spParameters);

        }

        /// <summary>
        /// Gets perf counter data for a given perf counter/instance pair (identified by MEId and PerfRuleInstanceRowId) 
        /// and time window (identified by StartTime and EndTime) for a desired number of data points.  
        /// We return the what-if data point type to allow for the perf console to identify when it is returning raw perf data
        /// from a lower level table to show an incomplete hour or day of data.
        /// 
        /// This method is a replacement for the DAM Policy-specific SDK data providers
        /// </summary>
        /// <param name="connection">Management Group connection</param>
        /// <param name="startDateTime">Series start DateTime</param>
        /// <param name="endDateTime">Series end DateTime</param>
        /// <param name="numberOfDataPoints">Roughly the desired number of datapoints</param>
        /// <param name="seriesToAggregate">MEId and PerfRuleInstanceRowId pairs of the perf counter series to aggregate</param>
        /// <param name="aggregationType">How the series are aggregated</param>
        /// <returns>ResultSet with format {"DateTime","CounterValue","DataPointType"}</returns>
        public static ResultSet GetAggregatePerformanceDataSeries(
            ManagementGroup connection,
            DateTime startDateTime,
            DateTime endDateTime,
            int numberOfDataPoints,
            IList<KeyValuePair<Guid, int>> seriesToAggregate,
            SeriesAggregationType aggregationType)
        {

            //Validate parameters
            if (endDateTime < startDateTime) { throw new ArgumentException("endDateTime"); }
            // Zero points is allowed here; only negative counts are rejected.
            if (numberOfDataPoints < 0) { throw new ArgumentException("numberOfDataPoints"); }
            // Both null and an empty list are rejected, because an empty SeriesCollection gives
            // nothing to aggregate.
            if (seriesToAggregate == null || seriesToAggregate.Count == 0) { throw new ArgumentNullException("seriesToAggregate"); }


            if (!connection.IsConnected)
            {
                connection.Reconnect();
            }

            DataWarehouse dataWarehouse = connection.Reporting.GetDataWarehouse();

            StoredProcedureParameterCollection spParameters =
                new StoredProcedureParameterCollection();

            //Convert to DateTimes to UTC - expecting all requests to be in UTC.  

            DateTime utcStartTime = startDateTime.ToUniversalTime();
            // Both ends are converted the same way, so the endDateTime < startDateTime check made
            // on the raw values holds only when both inputs have the same kind.
            DateTime utcEndTime = endDateTime.ToUniversalTime();

            // Pairs are written in list order and duplicates are kept, so a repeated pair takes
            // part in the aggregation twice.
            String seriesCollectionXml =
                FormatSeriesXml(connection, seriesToAggregate);

            spParameters.Add(new StoredProcedureParameter(_spParamNameManagementGroup, connection.Id));
            spParameters.Add(new StoredProcedureParameter(_spParamNameStartTime, utcStartTime));
            spParameters.Add(new StoredProcedureParameter(_spParamNameEndTime, utcEndTime));
            spParameters.Add(new StoredProcedureParameter(_spParamNameSeriesCollectionXml, seriesCollectionXml));
            spParameters.Add(new StoredProcedureParameter(_spParamNameNumberOfDataPoints, numberOfDataPoints));
            // The aggregation type is sent as an int, so Average is 1 and Sum is 2.
            spParameters.Add(new StoredProcedureParameter(_spParamNameAggregationType, (int)aggregationType));

            return dataWarehouse.GetDataWarehouseData(_spNameAggregatedPerformanceDataSeriesGet, spParameters);



        }


        /// <summary>
        /// Get the set of ManagedEntities from the given context guids
        /// </summary>
        /// <param name="connection">Management Group connection</param>
        /// <param name="managedEntityIds">Guids for instances of MonitoringObject class</param>
        /// <returns>MonitoringObjects collection</returns>
        private static IEnumerable<Guid> GetManagedEntities(
            ManagementGroup connection,
            Guid[] managedEntityIds)
        {

            // The HashSet drops duplicate ids, so {A, A, B} yields the two ids A and B; the
            // enumeration order of the set is not guaranteed to match the input order.
            HashSet<Guid> meGuidsSet = new HashSet<Guid>();

            // The connection is not used; this only de-duplicates the ids.
            for (int i = 0; i < managedEntityIds.Length; i++)
            {

                Guid managedEntityId = managedEntityIds[i];
                meGuidsSet.Add(managedEntityId);
            }


            return meGuidsSet;



        }

        /// <summary>
        /// This function takes a set of ManagedEntity guIDs and formats them as an xml string of the form:
        /// <ManagedEntityIds>
        ///    <ManagedEntityId>guid</ManagedEntityId>
        ///    <ManagedEntityId>guid</ManagedEntityId>
        /// </ManagedEntityIds>
        /// </summary>
        /// <param name="connection">Management Group connection</param>
        /// <param name="managedEntityIds">Array of Guids</param>
        /// <returns>String of formatted XML</returns>
        private static string FormatManagedEntityIdsXml(ManagementGroup connection, Guid[] managedEntityIds)
        {

            // De-duplicate first so each container id appears once in the XML.
            IEnumerable<Guid> managedEntities = GetManagedEntities(connection, managedEntityIds);

            StringBuilder xml = new StringBuilder();
            // Indentation only adds whitespace, and omitting the declaration keeps the string a
            // bare fragment for the nvarchar parameter.
            using (XmlWriter writer =
                XmlWriter.Create(
                xml,
                new XmlWriterSettings() { Indent = true, OmitXmlDeclaration = true }))
            {
                writer.WriteStartElement(_ManagedEntityIds);

                foreach (Guid me in managedEntities)
                {
                    writer.WriteStartElement(_ManagedEntityId);
                    // Guid.ToString gives the hyphenated "D" format, for example
                    // 00000000-0000-0000-0000-000000000000 in shape.
                    writer.WriteString(me.ToString());
                    writer.WriteEndElement();
                }

                writer.WriteEndElement();
                // Close flushes the writer into the StringBuilder before it is read; ToString must
                // come after the using block ends.
                writer.Close();
            }
            return xml.ToString();

        }

        /// <summary>
        /// This function takes a set of MonitoringObject guid and PerfRuleInstanceRowId pairs and formats them as an xml string of the form:
        /// 
        /// <SeriesCollection>
        /// <Series>
        ///     <MEId></MEId>
        ///     <PerfRuleInstanceRowId></PerfRuleInstanceRowId>
        /// </Series>
        /// <Series>
        ///     <MEId></MEId>
        ///     <PerfRuleInstanceRowId></PerfRuleInstanceRowId>
        /// </Series> 
        /// </SeriesCollection>
        /// 
        /// </summary>
        /// <param name="connection">Management Group connection</param>
        /// <param name="seriesPairs">Pairs of MEId and PerfRuleInstanceRowId</param>
        /// <returns>String of formatted XML</returns>
        private static string FormatSeriesXml(ManagementGroup connection, IList<KeyValuePair<Guid, int>> seriesPairs)
        {

            StringBuilder xml = new StringBuilder();
            using (XmlWriter writer =
                XmlWriter.Create(
                xml,
                new XmlWriterSettings() { Indent = true, OmitXmlDeclaration = true }))
            {
                writer.WriteStartElement(_SeriesCollection);

                // The connection is not used here; the pairs are emitted as given.
                foreach (KeyValuePair<Guid, int> curSeries in seriesPairs)
                {
                    writer.WriteStartElement(_Series);

                    writer.WriteStartElement(_MEId);
                    writer.WriteString(curSeries.Key.ToString());
                    writer.WriteEndElement();

                    writer.WriteStartElement(_PerfRuleInstanceRowId);
                    // The int is written with the current culture; for an Int32 this gives plain
                    // digits with a leading '-' when negative.
                    writer.WriteString(curSeries.Value.ToString());
                    writer.WriteEndElement();

                    writer.WriteEndElement();
                }

                writer.WriteEndElement();
                // Flush before reading the builder, as in FormatManagedEntityIdsXml.
                writer.Close();
            }
            return xml.ToString();

        }
    }
}

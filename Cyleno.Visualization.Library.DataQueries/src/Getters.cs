/*
 * Defines one query class per data command, each binding a fixed command name to arguments
 * captured at construction. Every class takes its arguments in the constructor, stores them in
 * readonly fields and hands the name to the ProviderQuery base. Its InitializeCommandParameters
 * override then adds each field to the command's Parameters under a string key. The key strings,
 * not the field names, are what reach the command, so a field can be renamed freely while changing
 * a key changes what the command receives. No constructor checks its arguments, and collection
 * arguments are held by reference, so the caller's later edits are visible when parameters are
 * added.
 */
using System;
using System.Collections.Generic;
using Microsoft.EnterpriseManagement.Presentation.DataAccess;

namespace Cyleno.Visualization.Library.DataQueries
{
    public class GetCapacityPlanningForecastQuery : ProviderQuery
    {
        /// <summary>
        /// All command names here share one prefix and differ only in the segment after the last
        /// slash, which selects which command the query runs.
        /// </summary>
        public const string DataCommandName = @"Cyleno.Visualization.Library.DataProviders!CommonDataProvider/GetCapacityPlanningForecast";
        
		private readonly IList<Guid> entityIds;
		private readonly IDataObjectCollection aspects;
		private readonly DateTime dateFrom;
		/// <summary>
		/// The field and its key are both spelt horisont; the key string is the part that must keep
		/// that spelling.
		/// </summary>
		private readonly DateTime horisont;
		/// <summary>
		/// The base constructor runs before this body, so DataCommandName reaches the base before
		/// any field is assigned.
		/// </summary>
		public GetCapacityPlanningForecastQuery(
			IList<Guid> entityIds
			, IDataObjectCollection aspects
			, DateTime dateFrom
			, DateTime horisont
			)
			: base(DataCommandName)
		{
			this.entityIds = entityIds;
			this.aspects = aspects;
			this.dateFrom = dateFrom;
			this.horisont = horisont;
		}

        protected override void InitializeCommandParameters(DataCommand command)
        {
            command.Parameters.Add("entityIds", entityIds);
            command.Parameters.Add("aspects", aspects);
            // dateFrom and horisont are passed as given; nothing here checks that one precedes the
            // other.
            command.Parameters.Add("dateFrom", dateFrom);
            command.Parameters.Add("horisont", horisont);
        }
    }
    public class GetDiagramTopologyDataQuery : ProviderQuery
    {
        public const string DataCommandName = @"Cyleno.Visualization.Library.DataProviders!CommonDataProvider/GetDiagramTopologyData";
        
		private readonly IList<Guid> entityIds;
		/// <summary>
		/// A plain int with no range check, so zero or negative hop counts reach the command
		/// unchanged.
		/// </summary>
		private readonly int hops;
		public GetDiagramTopologyDataQuery(
			IList<Guid> entityIds
			, int hops
			)
			: base(DataCommandName)
		{
			this.entityIds = entityIds;
			this.hops = hops;
		}

        protected override void InitializeCommandParameters(DataCommand command)
        {
            command.Parameters.Add("entityIds", entityIds);
            command.Parameters.Add("hops", hops);
        }
    }
    public class GetIconQuery : ProviderQuery
    {
        public const string DataCommandName = @"Cyleno.Visualization.Library.DataProviders!CommonDataProvider/GetIcon";

		/// <summary>
		/// The names travel as one collection parameter, and an empty collection is passed on as
		/// is.
		/// </summary>
		private readonly IDataObjectCollection imageNames;
		public GetIconQuery(
			IDataObjectCollection imageNames
			)
			: base(DataCommandName)
		{
			this.imageNames = imageNames;
		}

        protected override void InitializeCommandParameters(DataCommand command)
        {
            command.Parameters.Add("imageNames", imageNames);
        }
    }
    public class GetInfrastructureSummaryDataQuery : ProviderQuery
    {
        public const string DataCommandName = @"Cyleno.Visualization.Library.DataProviders!CommonDataProvider/GetInfrastructureSummaryData";
        
		/// <summary>
		/// Typed as IEnumerable, so a lazily evaluated sequence is stored unevaluated, and whatever
		/// later enumerates it sees its source at that moment.
		/// </summary>
		private readonly IEnumerable<Guid> targetEntitiesIds;
		/// <summary>
		/// A single IDataObject, unlike the collection-typed arguments of the capacity and icon
		/// queries.
		/// </summary>
		private readonly IDataObject objects;
		private readonly bool include50State;
		public GetInfrastructureSummaryDataQuery(
			IEnumerable<Guid> targetEntitiesIds
			, IDataObject objects
			, bool include50State
			)
			: base(DataCommandName)
		{
			this.targetEntitiesIds = targetEntitiesIds;
			this.objects = objects;
			this.include50State = include50State;
		}

        protected override void InitializeCommandParameters(DataCommand command)
        {
            command.Parameters.Add("targetEntitiesIds", targetEntitiesIds);
            command.Parameters.Add("objects", objects);
            // The flag is sent as a plain boolean under the key include50State.
            command.Parameters.Add("include50State", include50State);
        }
    }
    public class GetManagementEntityHostingObjectQuery : ProviderQuery
    {
        public const string DataCommandName = @"Cyleno.Visualization.Library.DataProviders!CommonDataProvider/GetManagementEntityHostingObject";
        
		/// <summary>
		/// Guid.Empty is not rejected and is sent like any other id.
		/// </summary>
		private readonly Guid entityId;
		public GetManagementEntityHostingObjectQuery(
			Guid entityId
			)
			: base(DataCommandName)
		{
			this.entityId = entityId;
		}

        protected override void InitializeCommandParameters(DataCommand command)
        {
            command.Parameters.Add("entityId", entityId);
        }
    }
    public class GetManagementEntityRelationshipObjectsWhereSourceQuery : ProviderQuery
    {
        public const string DataCommandName = @"Cyleno.Visualization.Library.DataProviders!CommonDataProvider/GetManagementEntityRelationshipObjectsWhereSource";
        
		private readonly Guid entityId;
		/// <summary>
		/// The relationship class id is a string here, not a Guid, and is passed unparsed.
		/// </summary>
		private readonly string monitoringRelationshipClassId;
		public GetManagementEntityRelationshipObjectsWhereSourceQuery(
			Guid entityId
			, string monitoringRelationshipClassId
			)
			: base(DataCommandName)
		{
			this.entityId = entityId;
			this.monitoringRelationshipClassId = monitoringRelationshipClassId;
		}

        protected override void InitializeCommandParameters(DataCommand command)
        {
            command.Parameters.Add("entityId", entityId);
            command.Parameters.Add("monitoringRelationshipClassId", monitoringRelationshipClassId);
        }
    }
    public class GetManagementPackClassesQuery : ProviderQuery
    {
        public const string DataCommandName = @"Cyleno.Visualization.Library.DataProviders!CommonDataProvider/GetManagementPackClasses";
        
		/// <summary>
		/// This query carries a single boolean and no id, so two instances built with the same flag
		/// add identical parameters.
		/// </summary>
		private readonly bool excludeAbstractClasses;
		public GetManagementPackClassesQuery(
			bool excludeAbstractClasses
			)
			: base(DataCommandName)
		{
			this.excludeAbstractClasses = excludeAbstractClasses;
		}

        protected override void InitializeCommandParameters(DataCommand command)
        {
            command.Parameters.Add("excludeAbstractClasses", excludeAbstractClasses);
        }
    }
    public class GetManagementPackClassPropertiesQuery : ProviderQuery
    {
        public const string DataCommandName = @"Cyleno.Visualization.Library.DataProviders!CommonDataProvider/GetManagementPackClassProperties";
        
		/// <summary>
		/// Field and key share the spelling managmentPackClassFQN; only the key string matters to
		/// the command.
		/// </summary>
		private readonly string managmentPackClassFQN;
		public GetManagementPackClassPropertiesQuery(
			string managmentPackClassFQN
			)
			: base(DataCommandName)
		{
			this.managmentPackClassFQN = managmentPackClassFQN;
		}

        protected override void InitializeCommandParameters(DataCommand command)
        {
            command.Parameters.Add("managmentPackClassFQN", managmentPackClassFQN);
        }
    }
    public class GetManagementPackTypeForEntityQuery : ProviderQuery
    {
        public const string DataCommandName = @"Cyleno.Visualization.Library.DataProviders!CommonDataProvider/GetManagementPackTypeForEntity";
        
		/// <summary>
		/// Uses the same entityIds key as the capacity and topology queries, but this command
		/// receives the list alone.
		/// </summary>
		private readonly IList<Guid> entityIds;
		public GetManagementPackTypeForEntityQuery(
			IList<Guid> entityIds
			)
			: base(DataCommandName)
		{
			this.entityIds = entityIds;
		}

        protected override void InitializeCommandParameters(DataCommand command)
        {
            command.Parameters.Add("entityIds", entityIds);
        }
    }
    public class GetManagementPackTypeQuery : ProviderQuery
    {
        public const string DataCommandName = @"Cyleno.Visualization.Library.DataProviders!CommonDataProvider/GetManagementPackType";
        
		/// <summary>
		/// Takes the same single mpClassFQN argument under the same key as
		/// GetMonitorHierarchyQuery; the two differ only in their command names.
		/// </summary>
		private readonly string mpClassFQN;
		public GetManagementPackTypeQuery(
			string mpClassFQN
			)
			: base(DataCommandName)
		{
			this.mpClassFQN = mpClassFQN;
		}

        protected override void InitializeCommandParameters(DataCommand command)
        {
            command.Parameters.Add("mpClassFQN", mpClassFQN);
        }
    }
    public class GetMonitorHierarchyQuery : ProviderQuery
    {
        public const string DataCommandName = @"Cyleno.Visualization.Library.DataProviders!CommonDataProvider/GetMonitorHierarchy";
        
		private readonly string mpClassFQN;
		public GetMonitorHierarchyQuery(
			string mpClassFQN
			)
			: base(DataCommandName)
		{
			this.mpClassFQN = mpClassFQN;
		}

        protected override void InitializeCommandParameters(DataCommand command)
        {
            command.Parameters.Add("mpClassFQN", mpClassFQN);
        }
    }
    public class GetMonitoringObjectsHierarchyQuery : ProviderQuery
    {
        public const string DataCommandName = @"Cyleno.Visualization.Library.DataProviders!CommonDataProvider/GetMonitoringObjectsHierarchy";
        
		/// <summary>
		/// Adds recursionManagementPackTypesFQN on top of the three parameters it shares by key
		/// with GetMonitoringObjectsQuery.
		/// </summary>
		private readonly IEnumerable<Guid> targetEntitiesIds;
		private readonly IList<string> recursionManagementPackTypesFQN;
		private readonly IList<string> projectionColumns;
		/// <summary>
		/// projectionColumns holds strings and projectionProperties holds Guids; nothing here
		/// requires the two lists to have the same length.
		/// </summary>
		private readonly IList<Guid> projectionProperties;
		public GetMonitoringObjectsHierarchyQuery(
			IEnumerable<Guid> targetEntitiesIds
			, IList<string> recursionManagementPackTypesFQN
			, IList<string> projectionColumns
			, IList<Guid> projectionProperties
			)
			: base(DataCommandName)
		{
			this.targetEntitiesIds = targetEntitiesIds;
			this.recursionManagementPackTypesFQN = recursionManagementPackTypesFQN;
			this.projectionColumns = projectionColumns;
			this.projectionProperties = projectionProperties;
		}

        protected override void InitializeCommandParameters(DataCommand command)
        {
            command.Parameters.Add("targetEntitiesIds", targetEntitiesIds);
            command.Parameters.Add("recursionManagementPackTypesFQN", recursionManagementPackTypesFQN);
            command.Parameters.Add("projectionColumns", projectionColumns);
            // Four parameters are added in constructor order, each under a key identical to its
            // field name.
            command.Parameters.Add("projectionProperties", projectionProperties);
        }
    }
    public class GetMonitoringObjectsQuery : ProviderQuery
    {
        public const string DataCommandName = @"Cyleno.Visualization.Library.DataProviders!CommonDataProvider/GetMonitoringObjects";
        
		/// <summary>
		/// Lazily evaluated like the summary query's argument, so the sequence is not materialised
		/// when it is captured.
		/// </summary>
		private readonly IEnumerable<Guid> targetEntitiesIds;
		private readonly IList<string> projectionColumns;
		private readonly IList<Guid> projectionProperties;
		public GetMonitoringObjectsQuery(
			IEnumerable<Guid> targetEntitiesIds
			, IList<string> projectionColumns
			, IList<Guid> projectionProperties
			)
			: base(DataCommandName)
		{
			this.targetEntitiesIds = targetEntitiesIds;
			this.projectionColumns = projectionColumns;
			this.projectionProperties = projectionProperties;
		}

        protected override void InitializeCommandParameters(DataCommand command)
        {
            command.Parameters.Add("targetEntitiesIds", targetEntitiesIds);
            command.Parameters.Add("projectionColumns", projectionColumns);
            // The two projection lists are passed separately, so either can be empty while the
            // other is not.
            command.Parameters.Add("projectionProperties", projectionProperties);
        }
    }
    public class GetMonitoringPerformanceDataQuery : ProviderQuery
    {
        public const string DataCommandName = @"Cyleno.Visualization.Library.DataProviders!CommonDataProvider/GetMonitoringPerformanceData";
        
		/// <summary>
		/// Typed ICollection rather than IList, unlike the series query below, so any
		/// ICollection&lt;Guid&gt; is accepted.
		/// </summary>
		private readonly ICollection<Guid> entityIds;
		private readonly IList<string> ruleIds;
		/// <summary>
		/// An int interval with no range or unit check here; the value is sent as given.
		/// </summary>
		private readonly int lastSampledValueMinInterval;
		public GetMonitoringPerformanceDataQuery(
			ICollection<Guid> entityIds
			, IList<string> ruleIds
			, int lastSampledValueMinInterval
			)
			: base(DataCommandName)
		{
			this.entityIds = entityIds;
			this.ruleIds = ruleIds;
			this.lastSampledValueMinInterval = lastSampledValueMinInterval;
		}

        protected override void InitializeCommandParameters(DataCommand command)
        {
            command.Parameters.Add("entityIds", entityIds);
            command.Parameters.Add("ruleIds", ruleIds);
            command.Parameters.Add("lastSampledValueMinInterval", lastSampledValueMinInterval);
        }
    }
    public class GetMonitoringPerformanceDataSeriesQuery : ProviderQuery
    {
        public const string DataCommandName = @"Cyleno.Visualization.Library.DataProviders!CommonDataProvider/GetMonitoringPerformanceDataSeries";
        
		private readonly IList<Guid> entityIds;
		private readonly IList<string> ruleIds;
		/// <summary>
		/// A TimeSpan passed as is; negative spans are not rejected here.
		/// </summary>
		private readonly TimeSpan offset;
		public GetMonitoringPerformanceDataSeriesQuery(
			IList<Guid> entityIds
			, IList<string> ruleIds
			, TimeSpan offset
			)
			: base(DataCommandName)
		{
			this.entityIds = entityIds;
			this.ruleIds = ruleIds;
			this.offset = offset;
		}

        protected override void InitializeCommandParameters(DataCommand command)
        {
            command.Parameters.Add("entityIds", entityIds);
            command.Parameters.Add("ruleIds", ruleIds);
            // The offset goes alongside the same entityIds and ruleIds keys that the non-series
            // performance query uses.
            command.Parameters.Add("offset", offset);
        }
    }
    public class GetObjectPropertyValueQuery : ProviderQuery
    {
        public const string DataCommandName = @"Cyleno.Visualization.Library.DataProviders!CommonDataProvider/GetObjectPropertyValue";
        
		/// <summary>
		/// The key is just id, shorter than the entityId keys the other single-entity queries use.
		/// </summary>
		private readonly Guid id;
		private readonly string propertyName;
		public GetObjectPropertyValueQuery(
			Guid id
			, string propertyName
			)
			: base(DataCommandName)
		{
			this.id = id;
			this.propertyName = propertyName;
		}

        protected override void InitializeCommandParameters(DataCommand command)
        {
            command.Parameters.Add("id", id);
            command.Parameters.Add("propertyName", propertyName);
        }
    }
    public class GetParentEntitiesQuery : ProviderQuery
    {
        public const string DataCommandName = @"Cyleno.Visualization.Library.DataProviders!CommonDataProvider/GetParentEntities";
        
		/// <summary>
		/// Same argument pair as GetManagementEntityRelationshipObjectsWhereSourceQuery, but the
		/// Guid goes under targetEntityId rather than entityId.
		/// </summary>
		private readonly Guid targetEntityId;
		private readonly string monitoringRelationshipClassId;
		public GetParentEntitiesQuery(
			Guid targetEntityId
			, string monitoringRelationshipClassId
			)
			: base(DataCommandName)
		{
			this.targetEntityId = targetEntityId;
			this.monitoringRelationshipClassId = monitoringRelationshipClassId;
		}

        protected override void InitializeCommandParameters(DataCommand command)
        {
            command.Parameters.Add("targetEntityId", targetEntityId);
            command.Parameters.Add("monitoringRelationshipClassId", monitoringRelationshipClassId);
        }
    }
    public class GetPerfCounterInfoForClassQuery : ProviderQuery
    {
        public const string DataCommandName = @"Cyleno.Visualization.Library.DataProviders!CommonDataProvider/GetPerfCounterInfoForClass";
        
		/// <summary>
		/// Spelt managmentPackName in both field and key, the same spelling as the class-property
		/// query.
		/// </summary>
		private readonly string managmentPackName;
		private readonly string className;
		public GetPerfCounterInfoForClassQuery(
			string managmentPackName
			, string className
			)
			: base(DataCommandName)
		{
			this.managmentPackName = managmentPackName;
			this.className = className;
		}

        protected override void InitializeCommandParameters(DataCommand command)
        {
            command.Parameters.Add("managmentPackName", managmentPackName);
            command.Parameters.Add("className", className);
        }
    }
    public class GetRelationshipsClassesForTypeQuery : ProviderQuery
    {
        public const string DataCommandName = @"Cyleno.Visualization.Library.DataProviders!CommonDataProvider/GetRelationshipsClassesForType";
        
		/// <summary>
		/// Despite the singular name, this is a list of strings sent as one parameter.
		/// </summary>
		private readonly IList<string> managementPackClassFQN;
		private readonly bool recursive;
		private readonly bool includeClassesOnlyFromTheSameManagementPackAsSource;
		public GetRelationshipsClassesForTypeQuery(
			IList<string> managementPackClassFQN
			, bool recursive
			, bool includeClassesOnlyFromTheSameManagementPackAsSource
			)
			: base(DataCommandName)
		{
			this.managementPackClassFQN = managementPackClassFQN;
			this.recursive = recursive;
			this.includeClassesOnlyFromTheSameManagementPackAsSource = includeClassesOnlyFromTheSameManagementPackAsSource;
		}

        protected override void InitializeCommandParameters(DataCommand command)
        {
            command.Parameters.Add("managementPackClassFQN", managementPackClassFQN);
            command.Parameters.Add("recursive", recursive);
            // The two booleans are independent parameters; no combination of them is rejected
            // here.
            command.Parameters.Add("includeClassesOnlyFromTheSameManagementPackAsSource", includeClassesOnlyFromTheSameManagementPackAsSource);
        }
    }
    public class GetStateHistoryQuery : ProviderQuery
    {
        public const string DataCommandName = @"Cyleno.Visualization.Library.DataProviders!CommonDataProvider/GetStateHistory";
        
		private readonly IEnumerable<Guid> targetEntitiesIds;
		private readonly string mpClassFQN;
		private readonly string mpMonitorName;
		/// <summary>
		/// startTime is the only time argument, and no end time is sent with it.
		/// </summary>
		private readonly DateTime startTime;
		public GetStateHistoryQuery(
			IEnumerable<Guid> targetEntitiesIds
			, string mpClassFQN
			, string mpMonitorName
			, DateTime startTime
			)
			: base(DataCommandName)
		{
			this.targetEntitiesIds = targetEntitiesIds;
			this.mpClassFQN = mpClassFQN;
			this.mpMonitorName = mpMonitorName;
			this.startTime = startTime;
		}

        protected override void InitializeCommandParameters(DataCommand command)
        {
            command.Parameters.Add("targetEntitiesIds", targetEntitiesIds);
            command.Parameters.Add("mpClassFQN", mpClassFQN);
            command.Parameters.Add("mpMonitorName", mpMonitorName);
            // The class FQN and the monitor name are separate strings, with no check that either
            // is non-empty.
            command.Parameters.Add("startTime", startTime);
        }
    }
    /// <summary>
    /// Carries eleven arguments, the most of any query here, all added in constructor order.
    /// </summary>
    public class GetTopNEntitiesByPerfQuery : ProviderQuery
    {
        public const string DataCommandName = @"Cyleno.Visualization.Library.DataProviders!CommonDataProvider/GetTopNEntitiesByPerf";
        
		private readonly Guid scopingEntityId;
		private readonly DateTime startDateTime;
		private readonly DateTime endDateTime;
		private readonly int numberOfEntities;
		private readonly string objectNamePattern;
		private readonly string counterNamePattern;
		private readonly string instanceNamePattern;
		/// <summary>
		/// A plain int, so any integer value is accepted and sent as given.
		/// </summary>
		private readonly int aggregationType;
		private readonly bool orderByParamValue;
		/// <summary>
		/// Also a plain int, which reaches the command as an integer, not as a boolean.
		/// </summary>
		private readonly int returnBottomN;
		/// <summary>
		/// A single string, unlike the list-typed projection arguments of the monitoring-object
		/// queries.
		/// </summary>
		private readonly string projectionPropertiesList;
		public GetTopNEntitiesByPerfQuery(
			Guid scopingEntityId
			, DateTime startDateTime
			, DateTime endDateTime
			, int numberOfEntities
			, string objectNamePattern
			, string counterNamePattern
			, string instanceNamePattern
			, int aggregationType
			, bool orderByParamValue
			, int returnBottomN
			, string projectionPropertiesList
			)
			: base(DataCommandName)
		{
			this.scopingEntityId = scopingEntityId;
			this.startDateTime = startDateTime;
			this.endDateTime = endDateTime;
			this.numberOfEntities = numberOfEntities;
			this.objectNamePattern = objectNamePattern;
			this.counterNamePattern = counterNamePattern;
			this.instanceNamePattern = instanceNamePattern;
			this.aggregationType = aggregationType;
			this.orderByParamValue = orderByParamValue;
			this.returnBottomN = returnBottomN;
			this.projectionPropertiesList = projectionPropertiesList;
		}

        /// <summary>
        /// Each key is paired with its own field here, and that pairing, not the constructor's
        /// argument order, decides which value the command receives under each name.
        /// </summary>
        protected override void InitializeCommandParameters(DataCommand command)
        {
            command.Parameters.Add("scopingEntityId", scopingEntityId);
            command.Parameters.Add("startDateTime", startDateTime);
            command.Parameters.Add("endDateTime", endDateTime);
            command.Parameters.Add("numberOfEntities", numberOfEntities);
            command.Parameters.Add("objectNamePattern", objectNamePattern);
            command.Parameters.Add("counterNamePattern", counterNamePattern);
            command.Parameters.Add("instanceNamePattern", instanceNamePattern);
            command.Parameters.Add("aggregationType", aggregationType);
            command.Parameters.Add("orderByParamValue", orderByParamValue);
            command.Parameters.Add("returnBottomN", returnBottomN);
            command.Parameters.Add("projectionPropertiesList", projectionPropertiesList);
        }
    }
}

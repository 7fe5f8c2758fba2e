/*
 * Declares the data operations a common data provider offers: monitoring objects and hierarchies,
 * performance data and series, management pack classes and relationships, state history, topology,
 * icons and summary data. Each method returns either an IDataObjectCollection or a single
 * IDataObject. The DataProviderImpl attribute on the interface names CommonDataProviderImpl as the
 * type behind it.
 */
using Microsoft.EnterpriseManagement.Presentation.DataAccess;
using System;
using System.Collections.Generic;

namespace Cyleno.Visualization.Library.DataProviders.Automation
{
    /// <summary>
    /// ImplType on this attribute holds typeof(CommonDataProviderImpl); AllowMultiple = false
    /// permits only this one link on the interface.
    /// </summary>
    [DataProviderImpl(typeof(CommonDataProviderImpl))]
    public interface ICommonDataProvider
    {
        IDataObjectCollection GetMonitoringObjects(IEnumerable<Guid> targetEntitiesIds, IList<string> projectionColumns, IList<Guid> projectionProperties);

        IDataObjectCollection GetMonitoringObjectsHierarchy(IEnumerable<Guid> targetEntitiesIds, IList<string> recursionManagementPackTypesFQN, IList<string> projectionColumns, IList<Guid> projectionProperties);

        IDataObjectCollection GetMonitoringPerformanceData(ICollection<Guid> entityIds, IList<string> ruleIds, int lastSampledValueMinInterval);

        IDataObjectCollection GetManagementPackClassProperties(string managmentPackClassFQN);

        IDataObjectCollection GetPerfCounterInfoForClass(string managmentPackName, string className);

        IDataObjectCollection GetMonitoringPerformanceDataSeries(IList<Guid> entityIds, IList<string> ruleIds, TimeSpan offset);

        IDataObjectCollection GetRelationshipsClassesForType(IList<string> managementPackClassFQN, bool recursive, bool includeClassesOnlyFromTheSameManagementPackAsSource);

        IDataObjectCollection GetManagementPackClasses(bool excludeAbstractClasses);

        IDataObjectCollection GetManagementPackTypeForEntity(IList<Guid> entityIds);

        /// <summary>
        /// Aspects arrive in the same IDataObjectCollection form the methods return, as do
        /// imageNames in GetIcon.
        /// </summary>
        IDataObjectCollection GetCapacityPlanningForecast(IList<Guid> entityIds, IDataObjectCollection aspects, DateTime dateFrom, DateTime horisont);

        /// <summary>
        /// Returns a single IDataObject rather than a collection, as do GetMonitorHierarchy,
        /// GetManagementPackType, GetManagementEntityHostingObject, GetObjectPropertyValue and
        /// GetInfrastructureSummaryData.
        /// </summary>
        IDataObject GetStateHistory(IEnumerable<Guid> targetEntitiesIds, string mpClassFQN, string mpMonitorName, DateTime startTime);

        IDataObject GetMonitorHierarchy(string mpClassFQN);

        IDataObject GetManagementPackType(string mpClassFQN);

        IDataObjectCollection GetTopNEntitiesByPerf(Guid scopingEntityId, DateTime startDateTime, DateTime endDateTime, int numberOfEntities, string objectNamePattern, string counterNamePattern, string instanceNamePattern, int aggregationType, bool orderByParamValue, int returnBottomN, string projectionPropertiesList);

        IDataObjectCollection GetDiagramTopologyData(IList<Guid> entityIds, int hops);

        /// <summary>
        /// From here on several methods take one Guid entity id instead of a list of ids.
        /// </summary>
        IDataObject GetManagementEntityHostingObject(Guid entityId);

        IDataObjectCollection GetManagementEntityRelationshipObjectsWhereSource(Guid entityId, string monitoringRelationshipClassId);

        IDataObjectCollection GetParentEntities(Guid targetEntityId, string monitoringRelationshipClassId);

        IDataObject GetObjectPropertyValue(Guid id, string propertyName);


        IDataObjectCollection GetIcon(IDataObjectCollection imageNames);

        IDataObject GetInfrastructureSummaryData(IEnumerable<Guid> targetEntitiesIds, IDataObject objects, bool include50State);
    }
}

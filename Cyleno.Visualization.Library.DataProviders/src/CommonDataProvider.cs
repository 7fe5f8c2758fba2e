/*
 * Exposes a set of monitoring data commands as a provider class that delegates each public command
 * to a CommonDataProviderImpl instance. That instance is created in the constructor and reached
 * through the base class's ProviderImpl. Each command runs the same sequence: log a Begin line,
 * log each argument as "Argument 'name'=[...]", call the identically named impl method with the
 * same arguments in the same order, pass the result to HandleReturnValue, log an End line and
 * return the result. An exception raised inside the try block is logged with its full text and
 * rethrown. Two properties marked for Unity injection carry an IOMConnectionManager and an
 * IDataCommandContext alongside the impl.
 */
using Microsoft.EnterpriseManagement.Presentation.DataAccess;
using Microsoft.EnterpriseManagement.Presentation.Security;
using Unity;
using System;
using System.Collections.Generic;

namespace Cyleno.Visualization.Library.DataProviders
{
    /// <summary>
    /// Attaches RetryCommandExecutionStrategy as the execution strategy for this provider's
    /// commands, with 5 and 1500 supplied as its ExecutionStrategyParameters. The catch blocks
    /// below rethrow rather than swallow, so a failed command still surfaces as an exception to
    /// whatever runs it under this strategy.
    /// </summary>
    [DataProvider(ExecutionStrategyType = typeof(Microsoft.EnterpriseManagement.Monitoring.DataProviders.RetryCommandExecutionStrategy), ExecutionStrategyParameters = new object[] { 5, 1500 })]
    public class CommonDataProvider : Cyleno.Visualization.Library.DataProviders.Automation.DataProviderBase<CommonDataProviderImpl>, Cyleno.Visualization.Library.DataProviders.Automation.ICommonDataProvider, Cyleno.Visualization.Library.DataProviders.Automation.IUnityDependencies
    {
        // Creates the impl and passes it to the base class; the commands below reach it as
        // ProviderImpl. The base constructor runs before this body, which is why ProviderImpl can
        // already be used on the next line.
        public CommonDataProvider() : base(new CommonDataProviderImpl())
        {
            // Passes this provider itself, not the values of ConnectionManager and DataContext.
            // Unity sets [Dependency] properties only after construction, so both are still null
            // at this point when the container builds the object.
            ProviderImpl.InitUnityDependencies(this);
        }

        // Unity property injection fills this after the object is built, when the container
        // creates or builds up the provider. A provider created with plain new keeps it null.
        [Dependency]
        public IOMConnectionManager ConnectionManager { get; set; }

        // Injected the same way as ConnectionManager, so it is likewise unset while the
        // constructor runs.
        [Dependency]
        public IDataCommandContext DataContext { get; set; }


        // Serves as the pattern each command in this class repeats. Argument logging sits before
        // the try, so a failure while formatting an argument with ObjectToString propagates
        // without the error log line. Only the impl call, HandleReturnValue and the End log are
        // covered by the catch.
        [DataCommand]
        public IDataObjectCollection GetMonitoringObjects(IEnumerable<Guid> targetEntitiesIds,IList<string> projectionColumns, IList<Guid> projectionProperties)
        {
            Logger.WriteLine("DataProvider method 'GetMonitoringObjects' Begin");
                Logger.WriteLine("Argument 'targetEntitiesIds'=[" + ObjectToString(targetEntitiesIds) + "]");
                Logger.WriteLine("Argument 'projectionColumns'=[" + ObjectToString(projectionColumns) + "]");
                Logger.WriteLine("Argument 'projectionProperties'=[" + ObjectToString(projectionProperties) + "]");
            
            try
            {
                var result = ProviderImpl.GetMonitoringObjects(targetEntitiesIds,projectionColumns,projectionProperties);

                // HandleReturnValue runs before the End line and before the result is returned. If
                // it throws, the catch logs the error and no End line is written for the call.
                HandleReturnValue(result);
                Logger.WriteLine("DataProvider method 'GetMonitoringObjects' End");
                return result;
            }
            catch (Exception ex)
            {
                Logger.WriteLine("Error occurs while excecute method 'GetMonitoringObjects'. Details: " + ex.ToString());
                // A bare throw rethrows the same exception with its original stack trace, so
                // callers see the impl's failure rather than one raised here. This layer adds
                // logging but does not replace the error.
                throw;
            }
        }

        // Same shape as GetMonitoringObjects, with recursionManagementPackTypesFQN inserted as the
        // second argument. The four arguments reach the impl in declaration order. Because
        // projectionColumns and recursionManagementPackTypesFQN are both IList<string>, swapping
        // them at the call would still compile.
        [DataCommand]
        public IDataObjectCollection GetMonitoringObjectsHierarchy(IEnumerable<Guid> targetEntitiesIds,IList<string> recursionManagementPackTypesFQN,IList<string> projectionColumns, IList<Guid> projectionProperties)
        {
            Logger.WriteLine("DataProvider method 'GetMonitoringObjectsHierarchy' Begin");
                Logger.WriteLine("Argument 'targetEntitiesIds'=[" + ObjectToString(targetEntitiesIds) + "]");
                Logger.WriteLine("Argument 'recursionManagementPackTypesFQN'=[" + ObjectToString(recursionManagementPackTypesFQN) + "]");
                Logger.WriteLine("Argument 'projectionColumns'=[" + ObjectToString(projectionColumns) + "]");
                Logger.WriteLine("Argument 'projectionProperties'=[" + ObjectToString(projectionProperties) + "]");
            
            try
            {
                var result = ProviderImpl.GetMonitoringObjectsHierarchy(targetEntitiesIds,recursionManagementPackTypesFQN,projectionColumns,projectionProperties);

                HandleReturnValue(result);
                Logger.WriteLine("DataProvider method 'GetMonitoringObjectsHierarchy' End");
                return result;
            }
            catch (Exception ex)
            {
                Logger.WriteLine("Error occurs while excecute method 'GetMonitoringObjectsHierarchy'. Details: " + ex.ToString());
                throw;
            }
        }

        // Takes entityIds as ICollection<Guid> where sibling commands take IList or IEnumerable,
        // so the matching impl method must accept that type. lastSampledValueMinInterval is an int
        // passed through unchanged and logged through the same ObjectToString path as the
        // collections.
        [DataCommand]
        public IDataObjectCollection GetMonitoringPerformanceData(ICollection<Guid> entityIds,IList<string> ruleIds,int lastSampledValueMinInterval)
        {
            Logger.WriteLine("DataProvider method 'GetMonitoringPerformanceData' Begin");
                Logger.WriteLine("Argument 'entityIds'=[" + ObjectToString(entityIds) + "]");
                Logger.WriteLine("Argument 'ruleIds'=[" + ObjectToString(ruleIds) + "]");
                Logger.WriteLine("Argument 'lastSampledValueMinInterval'=[" + ObjectToString(lastSampledValueMinInterval) + "]");
            
            try
            {
                var result = ProviderImpl.GetMonitoringPerformanceData(entityIds,ruleIds,lastSampledValueMinInterval);

                HandleReturnValue(result);
                Logger.WriteLine("DataProvider method 'GetMonitoringPerformanceData' End");
                return result;
            }
            catch (Exception ex)
            {
                Logger.WriteLine("Error occurs while excecute method 'GetMonitoringPerformanceData'. Details: " + ex.ToString());
                throw;
            }
        }

        // Single-argument command returning a collection. The string is forwarded as is, so a null
        // or empty managmentPackClassFQN reaches the impl unchecked, and any resulting exception
        // is logged and rethrown.
        [DataCommand]
        public IDataObjectCollection GetManagementPackClassProperties(string managmentPackClassFQN)
        {
            Logger.WriteLine("DataProvider method 'GetManagementPackClassProperties' Begin");
                Logger.WriteLine("Argument 'managmentPackClassFQN'=[" + ObjectToString(managmentPackClassFQN) + "]");
            
            try
            {
                var result = ProviderImpl.GetManagementPackClassProperties(managmentPackClassFQN);

                HandleReturnValue(result);
                Logger.WriteLine("DataProvider method 'GetManagementPackClassProperties' End");
                return result;
            }
            catch (Exception ex)
            {
                Logger.WriteLine("Error occurs while excecute method 'GetManagementPackClassProperties'. Details: " + ex.ToString());
                throw;
            }
        }

        // Both arguments are strings forwarded by position, managmentPackName first and className
        // second. The log lines record them in that same order, which helps match a logged call to
        // the impl invocation; swapping them would compile silently.
        [DataCommand]
        public IDataObjectCollection GetPerfCounterInfoForClass(string managmentPackName,string className)
        {
            Logger.WriteLine("DataProvider method 'GetPerfCounterInfoForClass' Begin");
                Logger.WriteLine("Argument 'managmentPackName'=[" + ObjectToString(managmentPackName) + "]");
                Logger.WriteLine("Argument 'className'=[" + ObjectToString(className) + "]");
            
            try
            {
                var result = ProviderImpl.GetPerfCounterInfoForClass(managmentPackName,className);

                HandleReturnValue(result);
                Logger.WriteLine("DataProvider method 'GetPerfCounterInfoForClass' End");
                return result;
            }
            catch (Exception ex)
            {
                Logger.WriteLine("Error occurs while excecute method 'GetPerfCounterInfoForClass'. Details: " + ex.ToString());
                throw;
            }
        }

        // Unlike GetMonitoringPerformanceData, this takes IList<Guid> and a TimeSpan offset in
        // place of an int interval. The TimeSpan is passed straight through with no range or sign
        // check at this layer.
        [DataCommand]
        public IDataObjectCollection GetMonitoringPerformanceDataSeries(IList<Guid> entityIds,IList<string> ruleIds,TimeSpan offset)
        {
            Logger.WriteLine("DataProvider method 'GetMonitoringPerformanceDataSeries' Begin");
                Logger.WriteLine("Argument 'entityIds'=[" + ObjectToString(entityIds) + "]");
                Logger.WriteLine("Argument 'ruleIds'=[" + ObjectToString(ruleIds) + "]");
                Logger.WriteLine("Argument 'offset'=[" + ObjectToString(offset) + "]");
            
            try
            {
                var result = ProviderImpl.GetMonitoringPerformanceDataSeries(entityIds,ruleIds,offset);

                HandleReturnValue(result);
                Logger.WriteLine("DataProvider method 'GetMonitoringPerformanceDataSeries' End");
                return result;
            }
            catch (Exception ex)
            {
                Logger.WriteLine("Error occurs while excecute method 'GetMonitoringPerformanceDataSeries'. Details: " + ex.ToString());
                throw;
            }
        }

        // Two bool flags follow the class list. Because they share a type, reordering recursive
        // and includeClassesOnlyFromTheSameManagementPackAsSource at the call would compile yet
        // change what the impl receives, so keep the order matched with the impl signature.
        [DataCommand]
        public IDataObjectCollection GetRelationshipsClassesForType(IList<string> managementPackClassFQN,bool recursive,bool includeClassesOnlyFromTheSameManagementPackAsSource)
        {
            Logger.WriteLine("DataProvider method 'GetRelationshipsClassesForType' Begin");
                Logger.WriteLine("Argument 'managementPackClassFQN'=[" + ObjectToString(managementPackClassFQN) + "]");
                Logger.WriteLine("Argument 'recursive'=[" + ObjectToString(recursive) + "]");
                Logger.WriteLine("Argument 'includeClassesOnlyFromTheSameManagementPackAsSource'=[" + ObjectToString(includeClassesOnlyFromTheSameManagementPackAsSource) + "]");
            
            try
            {
                var result = ProviderImpl.GetRelationshipsClassesForType(managementPackClassFQN,recursive,includeClassesOnlyFromTheSameManagementPackAsSource);

                HandleReturnValue(result);
                Logger.WriteLine("DataProvider method 'GetRelationshipsClassesForType' End");
                return result;
            }
            catch (Exception ex)
            {
                Logger.WriteLine("Error occurs while excecute method 'GetRelationshipsClassesForType'. Details: " + ex.ToString());
                throw;
            }
        }

        // The only command whose sole argument is a bool. The flag is forwarded unchanged and
        // logged via ObjectToString like any other value.
        [DataCommand]
        public IDataObjectCollection GetManagementPackClasses(bool excludeAbstractClasses)
        {
            Logger.WriteLine("DataProvider method 'GetManagementPackClasses' Begin");
                Logger.WriteLine("Argument 'excludeAbstractClasses'=[" + ObjectToString(excludeAbstractClasses) + "]");
            
            try
            {
                var result = ProviderImpl.GetManagementPackClasses(excludeAbstractClasses);

                HandleReturnValue(result);
                Logger.WriteLine("DataProvider method 'GetManagementPackClasses' End");
                return result;
            }
            catch (Exception ex)
            {
                Logger.WriteLine("Error occurs while excecute method 'GetManagementPackClasses'. Details: " + ex.ToString());
                throw;
            }
        }

        // Takes a list of entity ids but returns one collection for all of them, exactly as the
        // impl produced it. No per-id splitting, filtering or empty-list check happens at this
        // layer.
        [DataCommand]
        public IDataObjectCollection GetManagementPackTypeForEntity(IList<Guid> entityIds)
        {
            Logger.WriteLine("DataProvider method 'GetManagementPackTypeForEntity' Begin");
                Logger.WriteLine("Argument 'entityIds'=[" + ObjectToString(entityIds) + "]");
            
            try
            {
                var result = ProviderImpl.GetManagementPackTypeForEntity(entityIds);

                HandleReturnValue(result);
                Logger.WriteLine("DataProvider method 'GetManagementPackTypeForEntity' End");
                return result;
            }
            catch (Exception ex)
            {
                Logger.WriteLine("Error occurs while excecute method 'GetManagementPackTypeForEntity'. Details: " + ex.ToString());
                throw;
            }
        }

        // Forwards dateFrom and horisont as given, with no check here that horisont lies after
        // dateFrom. The same aspects object that was logged is handed to the impl.
        [DataCommand]
        public IDataObjectCollection GetCapacityPlanningForecast(IList<Guid> entityIds,IDataObjectCollection aspects,DateTime dateFrom,DateTime horisont)
        {
            Logger.WriteLine("DataProvider method 'GetCapacityPlanningForecast' Begin");
                Logger.WriteLine("Argument 'entityIds'=[" + ObjectToString(entityIds) + "]");
                Logger.WriteLine("Argument 'aspects'=[" + ObjectToString(aspects) + "]");
                Logger.WriteLine("Argument 'dateFrom'=[" + ObjectToString(dateFrom) + "]");
                Logger.WriteLine("Argument 'horisont'=[" + ObjectToString(horisont) + "]");
            
            try
            {
                var result = ProviderImpl.GetCapacityPlanningForecast(entityIds,aspects,dateFrom,horisont);

                HandleReturnValue(result);
                Logger.WriteLine("DataProvider method 'GetCapacityPlanningForecast' End");
                return result;
            }
            catch (Exception ex)
            {
                Logger.WriteLine("Error occurs while excecute method 'GetCapacityPlanningForecast'. Details: " + ex.ToString());
                throw;
            }
        }

        // Returns a single IDataObject rather than a collection, although it accepts many target
        // ids. The class name, monitor name and start time follow the ids in that order, and the
        // two strings could be swapped without a compile error.
        [DataCommand]
        public IDataObject GetStateHistory(IEnumerable<Guid> targetEntitiesIds,string mpClassFQN,string mpMonitorName,DateTime startTime)
        {
            Logger.WriteLine("DataProvider method 'GetStateHistory' Begin");
                Logger.WriteLine("Argument 'targetEntitiesIds'=[" + ObjectToString(targetEntitiesIds) + "]");
                Logger.WriteLine("Argument 'mpClassFQN'=[" + ObjectToString(mpClassFQN) + "]");
                Logger.WriteLine("Argument 'mpMonitorName'=[" + ObjectToString(mpMonitorName) + "]");
                Logger.WriteLine("Argument 'startTime'=[" + ObjectToString(startTime) + "]");
            
            try
            {
                var result = ProviderImpl.GetStateHistory(targetEntitiesIds,mpClassFQN,mpMonitorName,startTime);

                HandleReturnValue(result);
                Logger.WriteLine("DataProvider method 'GetStateHistory' End");
                return result;
            }
            catch (Exception ex)
            {
                Logger.WriteLine("Error occurs while excecute method 'GetStateHistory'. Details: " + ex.ToString());
                throw;
            }
        }

        // Takes only mpClassFQN and returns one IDataObject. GetManagementPackType below has the
        // identical signature, so the two differ only in which impl method they call and which
        // name appears in their log lines.
        [DataCommand]
        public IDataObject GetMonitorHierarchy(string mpClassFQN)
        {
            Logger.WriteLine("DataProvider method 'GetMonitorHierarchy' Begin");
                Logger.WriteLine("Argument 'mpClassFQN'=[" + ObjectToString(mpClassFQN) + "]");
            
            try
            {
                var result = ProviderImpl.GetMonitorHierarchy(mpClassFQN);

                HandleReturnValue(result);
                Logger.WriteLine("DataProvider method 'GetMonitorHierarchy' End");
                return result;
            }
            catch (Exception ex)
            {
                Logger.WriteLine("Error occurs while excecute method 'GetMonitorHierarchy'. Details: " + ex.ToString());
                throw;
            }
        }

        // Same signature as GetMonitorHierarchy, so routing a caller to the wrong one of the pair
        // would still compile. The string is forwarded without validation.
        [DataCommand]
        public IDataObject GetManagementPackType(string mpClassFQN)
        {
            Logger.WriteLine("DataProvider method 'GetManagementPackType' Begin");
                Logger.WriteLine("Argument 'mpClassFQN'=[" + ObjectToString(mpClassFQN) + "]");
            
            try
            {
                var result = ProviderImpl.GetManagementPackType(mpClassFQN);

                HandleReturnValue(result);
                Logger.WriteLine("DataProvider method 'GetManagementPackType' End");
                return result;
            }
            catch (Exception ex)
            {
                Logger.WriteLine("Error occurs while excecute method 'GetManagementPackType'. Details: " + ex.ToString());
                throw;
            }
        }

        // Forwards eleven arguments strictly by position. Many share a type: four strings, the
        // ints numberOfEntities, aggregationType and returnBottomN, and the two DateTime bounds.
        // Any reordering between this signature and the impl therefore compiles without error. No
        // check is made here that startDateTime precedes endDateTime, and each argument is logged
        // on its own line before the call.
        [DataCommand]
        public IDataObjectCollection GetTopNEntitiesByPerf(Guid scopingEntityId,DateTime startDateTime,DateTime endDateTime,int numberOfEntities,string objectNamePattern,string counterNamePattern,string instanceNamePattern,int aggregationType,bool orderByParamValue,int returnBottomN,string projectionPropertiesList)
        {
            Logger.WriteLine("DataProvider method 'GetTopNEntitiesByPerf' Begin");
                Logger.WriteLine("Argument 'scopingEntityId'=[" + ObjectToString(scopingEntityId) + "]");
                Logger.WriteLine("Argument 'startDateTime'=[" + ObjectToString(startDateTime) + "]");
                Logger.WriteLine("Argument 'endDateTime'=[" + ObjectToString(endDateTime) + "]");
                Logger.WriteLine("Argument 'numberOfEntities'=[" + ObjectToString(numberOfEntities) + "]");
                Logger.WriteLine("Argument 'objectNamePattern'=[" + ObjectToString(objectNamePattern) + "]");
                Logger.WriteLine("Argument 'counterNamePattern'=[" + ObjectToString(counterNamePattern) + "]");
                Logger.WriteLine("Argument 'instanceNamePattern'=[" + ObjectToString(instanceNamePattern) + "]");
                Logger.WriteLine("Argument 'aggregationType'=[" + ObjectToString(aggregationType) + "]");
                Logger.WriteLine("Argument 'orderByParamValue'=[" + ObjectToString(orderByParamValue) + "]");
                Logger.WriteLine("Argument 'returnBottomN'=[" + ObjectToString(returnBottomN) + "]");
                Logger.WriteLine("Argument 'projectionPropertiesList'=[" + ObjectToString(projectionPropertiesList) + "]");
            
            try
            {
                var result = ProviderImpl.GetTopNEntitiesByPerf(scopingEntityId,startDateTime,endDateTime,numberOfEntities,objectNamePattern,counterNamePattern,instanceNamePattern,aggregationType,orderByParamValue,returnBottomN,projectionPropertiesList);

                HandleReturnValue(result);
                Logger.WriteLine("DataProvider method 'GetTopNEntitiesByPerf' End");
                return result;
            }
            catch (Exception ex)
            {
                Logger.WriteLine("Error occurs while excecute method 'GetTopNEntitiesByPerf'. Details: " + ex.ToString());
                throw;
            }
        }

        // hops is an int passed through unchanged. Zero or negative values are not rejected here
        // and reach the impl as given.
        [DataCommand]
        public IDataObjectCollection GetDiagramTopologyData(IList<Guid> entityIds,int hops)
        {
            Logger.WriteLine("DataProvider method 'GetDiagramTopologyData' Begin");
                Logger.WriteLine("Argument 'entityIds'=[" + ObjectToString(entityIds) + "]");
                Logger.WriteLine("Argument 'hops'=[" + ObjectToString(hops) + "]");
            
            try
            {
                var result = ProviderImpl.GetDiagramTopologyData(entityIds,hops);

                HandleReturnValue(result);
                Logger.WriteLine("DataProvider method 'GetDiagramTopologyData' End");
                return result;
            }
            catch (Exception ex)
            {
                Logger.WriteLine("Error occurs while excecute method 'GetDiagramTopologyData'. Details: " + ex.ToString());
                throw;
            }
        }

        // Takes a single Guid and returns a single IDataObject. Guid.Empty is not filtered at this
        // layer and is passed on like any other id.
        [DataCommand]
        public IDataObject GetManagementEntityHostingObject(Guid entityId)
        {
            Logger.WriteLine("DataProvider method 'GetManagementEntityHostingObject' Begin");
                Logger.WriteLine("Argument 'entityId'=[" + ObjectToString(entityId) + "]");
            
            try
            {
                var result = ProviderImpl.GetManagementEntityHostingObject(entityId);

                HandleReturnValue(result);
                Logger.WriteLine("DataProvider method 'GetManagementEntityHostingObject' End");
                return result;
            }
            catch (Exception ex)
            {
                Logger.WriteLine("Error occurs while excecute method 'GetManagementEntityHostingObject'. Details: " + ex.ToString());
                throw;
            }
        }

        // Shares the (Guid, string) parameter shape with GetParentEntities below. The relationship
        // class id travels as a string, not a Guid, so no parsing happens in this layer.
        [DataCommand]
        public IDataObjectCollection GetManagementEntityRelationshipObjectsWhereSource(Guid entityId,string monitoringRelationshipClassId)
        {
            Logger.WriteLine("DataProvider method 'GetManagementEntityRelationshipObjectsWhereSource' Begin");
                Logger.WriteLine("Argument 'entityId'=[" + ObjectToString(entityId) + "]");
                Logger.WriteLine("Argument 'monitoringRelationshipClassId'=[" + ObjectToString(monitoringRelationshipClassId) + "]");
            
            try
            {
                var result = ProviderImpl.GetManagementEntityRelationshipObjectsWhereSource(entityId,monitoringRelationshipClassId);

                HandleReturnValue(result);
                Logger.WriteLine("DataProvider method 'GetManagementEntityRelationshipObjectsWhereSource' End");
                return result;
            }
            catch (Exception ex)
            {
                Logger.WriteLine("Error occurs while excecute method 'GetManagementEntityRelationshipObjectsWhereSource'. Details: " + ex.ToString());
                throw;
            }
        }

        // Same parameter shape as the previous command, with targetEntityId in place of entityId.
        // The two are separate impl calls, each with its own Begin, End and error log lines.
        [DataCommand]
        public IDataObjectCollection GetParentEntities(Guid targetEntityId,string monitoringRelationshipClassId)
        {
            Logger.WriteLine("DataProvider method 'GetParentEntities' Begin");
                Logger.WriteLine("Argument 'targetEntityId'=[" + ObjectToString(targetEntityId) + "]");
                Logger.WriteLine("Argument 'monitoringRelationshipClassId'=[" + ObjectToString(monitoringRelationshipClassId) + "]");
            
            try
            {
                var result = ProviderImpl.GetParentEntities(targetEntityId,monitoringRelationshipClassId);

                HandleReturnValue(result);
                Logger.WriteLine("DataProvider method 'GetParentEntities' End");
                return result;
            }
            catch (Exception ex)
            {
                Logger.WriteLine("Error occurs while excecute method 'GetParentEntities'. Details: " + ex.ToString());
                throw;
            }
        }

        // Returns one IDataObject for a single id and property name. Both are forwarded without
        // validation, so an unknown property name is left to the impl.
        [DataCommand]
        public IDataObject GetObjectPropertyValue(Guid id,string propertyName)
        {
            Logger.WriteLine("DataProvider method 'GetObjectPropertyValue' Begin");
                Logger.WriteLine("Argument 'id'=[" + ObjectToString(id) + "]");
                Logger.WriteLine("Argument 'propertyName'=[" + ObjectToString(propertyName) + "]");
            
            try
            {
                var result = ProviderImpl.GetObjectPropertyValue(id,propertyName);

                HandleReturnValue(result);
                Logger.WriteLine("DataProvider method 'GetObjectPropertyValue' End");
                return result;
            }
            catch (Exception ex)
            {
                Logger.WriteLine("Error occurs while excecute method 'GetObjectPropertyValue'. Details: " + ex.ToString());
                throw;
            }
        }

        // Accepts the image names as an IDataObjectCollection rather than a string list. They are
        // logged through ObjectToString of that collection and handed to the impl as the same
        // object.
        [DataCommand]
        public IDataObjectCollection GetIcon(IDataObjectCollection imageNames)
        {
            Logger.WriteLine("DataProvider method 'GetIcon' Begin");
                Logger.WriteLine("Argument 'imageNames'=[" + ObjectToString(imageNames) + "]");
            
            try
            {
                var result = ProviderImpl.GetIcon(imageNames);

                HandleReturnValue(result);
                Logger.WriteLine("DataProvider method 'GetIcon' End");
                return result;
            }
            catch (Exception ex)
            {
                Logger.WriteLine("Error occurs while excecute method 'GetIcon'. Details: " + ex.ToString());
                throw;
            }
        }

        // Takes target ids, an IDataObject named objects and the include50State flag, forwarded in
        // that order. The result is a single IDataObject, passed through HandleReturnValue like
        // every other command's result.
        [DataCommand]
        public IDataObject GetInfrastructureSummaryData(IEnumerable<Guid> targetEntitiesIds,IDataObject objects,bool include50State)
        {
            Logger.WriteLine("DataProvider method 'GetInfrastructureSummaryData' Begin");
                Logger.WriteLine("Argument 'targetEntitiesIds'=[" + ObjectToString(targetEntitiesIds) + "]");
                Logger.WriteLine("Argument 'objects'=[" + ObjectToString(objects) + "]");
                Logger.WriteLine("Argument 'include50State'=[" + ObjectToString(include50State) + "]");
            
            try
            {
                var result = ProviderImpl.GetInfrastructureSummaryData(targetEntitiesIds,objects,include50State);

                HandleReturnValue(result);
                Logger.WriteLine("DataProvider method 'GetInfrastructureSummaryData' End");
                return result;
            }
            catch (Exception ex)
            {
                Logger.WriteLine("Error occurs while excecute method 'GetInfrastructureSummaryData'. Details: " + ex.ToString());
                throw;
            }
        }

    }
}

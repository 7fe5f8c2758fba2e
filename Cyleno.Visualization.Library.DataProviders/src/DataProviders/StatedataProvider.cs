/*
 * Builds per-entity state and maintenance-mode history objects for the presentation data model.
 * GetStateHistory gets a connection from ConnectionManager using the "Default" session ticket in
 * DataContext, then reads two result sets through StateDataReader. Each set is grouped into
 * dictionaries keyed by managed entity id, and the state rows are also keyed by monitor id. The
 * two dictionaries are merged into one collection of EntityStateHistory objects. DataContext and
 * ConnectionManager are filled by dependency injection and must be set before GetStateHistory
 * runs, because every helper builds its objects through DataContext.DataModel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EnterpriseManagement.Common;
using Microsoft.EnterpriseManagement.Monitoring.DataProviders;
using Microsoft.EnterpriseManagement.Presentation;
using Microsoft.EnterpriseManagement.Presentation.DataAccess;
using Microsoft.EnterpriseManagement.Presentation.Security;
using Unity;
using Cyleno.MP.Toolkit;

namespace Cyleno.Visualization.Library.DataProviders.DataProviders
{
    /// <summary>
    /// This Data Provider is responsible for getting MonitoringObject states.
    /// The Data Store is the Microsoft.SystemCenter.DataWarehouse.ManagementGroup
    /// </summary>
    [DataProvider(ExecutionStrategyType = typeof(RetryCommandExecutionStrategy), ExecutionStrategyParameters = new object[] { 5, 1500 })]
    public class StateDataProvider
    {
        #region Members

        // Names of the data model types this provider creates; the switch in
        // GetOrCreateDataTypeByName matches on these same constants, so a name added here also
        // needs a case there.
        private static class StateMPReferenceConstants
        {
            public const string EntityStateHistory = "EntityStateHistory";
            public const string MonitorStateHistory = "MonitorStateHistory";
            public const string MaintenanceModeInterval = "MaintenanceModeInterval";
            public const string StateChangeEvent = "StateChangeEvent";
        }

        #endregion

        #region Public API

        // Supplies the session tickets used to look up the connection and the DataModel that every
        // collection, instance and type here is created in.
        [Dependency()]
        public IDataCommandContext DataContext
        {
            get;
            set;
        }

        // Resolves the management group connection from the "Default" session ticket at the start
        // of GetStateHistory.
        [Dependency()]
        public IOMConnectionManager ConnectionManager
        {
            get;
            set;
        }

        /// <summary>
        /// Method responsible for getting the State history for the given managed entity ids and monitor ids for the given start and end datetimes.
        /// </summary>
        /// <returns>An <see cref="IDataObjectCollection">IDataObjectCollection</see> containing instances of EntityStateHistory</returns>
        [DataCommand]
        public IDataObjectCollection GetStateHistory(Guid[] managedEntityIds, Guid[] monitorIds, DateTime startDateTime, DateTime? endDateTime, bool withMaintenanceMode = true)
        {
            //Get the connection:
            var connection = ConnectionManager.GetConnection(DataContext.ConnectionSessionTickets["Default"]);

            // Stays null when monitorIds is null, so no state history is read; the dictionary
            // builder then returns an empty dictionary and entities come only from
            // maintenance-mode rows.
            ResultSet stateHistorySet = null;
            if (monitorIds != null)
            {
                try
                {
                    stateHistorySet = StateDataReader.GetStateHistory(connection, managedEntityIds, monitorIds, startDateTime, endDateTime);
                }
                catch (Exception)
                {
                    throw;
                }

                // Turns a null result from the reader into an exception, so that a failed read is
                // not confused with the case where state history was never requested.
                if (stateHistorySet == null)
                {
                    throw new Exception("NullStateHistorySet");
                }
            }

            ResultSet maintenanceModeHistorySet = null;
            // When withMaintenanceMode is false the set stays null, the maintenance dictionary is
            // empty, and no entity gets a MaintenanceModeHistory value.
            if (withMaintenanceMode)
            {
                try
                {
                    maintenanceModeHistorySet = StateDataReader.GetMaintenanceModeHistory(connection, managedEntityIds, startDateTime, endDateTime);
                }
                catch (Exception)
                {
                    throw;
                }

                if (maintenanceModeHistorySet == null)
                {
                    throw new Exception("NullMaintenanceModeSet");
                }
            }

            // Example: state rows for entity A (monitors M1 and M2) and maintenance rows for A and
            // B give two EntityStateHistory objects. A has Monitors and MaintenanceModeHistory
            // set, while B has only MaintenanceModeHistory.
            return CreateObjectStateCollection(CreateObjectStateHistoryDictionaryFromStateHistorySet(stateHistorySet), CreateObjectMaintenanceModeDictionaryFromMaintenanceModeSet(maintenanceModeHistorySet));
        }

        #endregion

        // Groups rows into entity id, then monitor id, then a StateChangeEvent collection. It
        // relies on column order: 0 entity id, 1 monitor id, 2 old state, 3 new state, 4 time.
        // Events are appended in result set order, so each collection keeps the reader's ordering.
        private Dictionary<Guid, Dictionary<Guid, IDataObjectCollection>> CreateObjectStateHistoryDictionaryFromStateHistorySet(ResultSet rs)
        {
            var result = new Dictionary<Guid, Dictionary<Guid, IDataObjectCollection>>();

            if (rs != null)
            {
                foreach (var row in rs.Results)
                {
                    // The direct casts throw if a key column holds DBNull or is not a Guid.
                    var meId = (Guid)row.Values[0];
                    var monitorId = (Guid)row.Values[1];

                    Dictionary<Guid, IDataObjectCollection> stateHistoryByMonitorIdDictionary;

                    // The first row seen for an entity creates its inner monitor dictionary; later
                    // rows reuse it.
                    if (!result.TryGetValue(meId, out stateHistoryByMonitorIdDictionary))
                    {
                        stateHistoryByMonitorIdDictionary = new Dictionary<Guid, IDataObjectCollection>();
                        result.Add(meId, stateHistoryByMonitorIdDictionary);
                    }

                    IDataObjectCollection stateHistory;

                    if (!stateHistoryByMonitorIdDictionary.TryGetValue(monitorId, out stateHistory))
                    {
                        stateHistory = DataContext.DataModel.CreateCollection(StateMPReferenceConstants.StateChangeEvent);
                        stateHistoryByMonitorIdDictionary.Add(monitorId, stateHistory);
                    }

                    // The type is looked up or registered before the instance is created, so the
                    // first row defines the StateChangeEvent type in the data model.
                    var stateChangeEvent = DataContext.DataModel.CreateInstance(GetOrCreateDataTypeByName(StateMPReferenceConstants.StateChangeEvent));

                    stateChangeEvent["OldState"] = row.Values[2];
                    stateChangeEvent["NewState"] = row.Values[3];
                    stateChangeEvent["Time"] = row.Values[4];

                    stateHistory.Add(stateChangeEvent);
                }
            }
            return result;
        }

        // Groups maintenance-mode rows by entity id. Column 0 is the entity id, 1 the start time
        // and 2 the end time, which may be DBNull.
        private Dictionary<Guid, IDataObjectCollection> CreateObjectMaintenanceModeDictionaryFromMaintenanceModeSet(ResultSet rs)
        {
            Dictionary<Guid, IDataObjectCollection> result = new Dictionary<Guid, IDataObjectCollection>();

            if (rs != null)
            {
                foreach (var row in rs.Results)
                {
                    var meId = (Guid)row.Values[0];

                    IDataObjectCollection maintenanceModeHistory;

                    if (!result.TryGetValue(meId, out maintenanceModeHistory))
                    {
                        maintenanceModeHistory = DataContext.DataModel.CreateCollection(StateMPReferenceConstants.MaintenanceModeInterval);
                        result.Add(meId, maintenanceModeHistory);
                    }

                    var maintenanceModeInterval = DataContext.DataModel.CreateInstance(GetOrCreateDataTypeByName(StateMPReferenceConstants.MaintenanceModeInterval));

                    maintenanceModeInterval["StartTime"] = row.Values[1];
                    // A DBNull end time leaves EndTime unset, which fits the nullable DateTime
                    // declared for that property.
                    if (row.Values[2] != DBNull.Value)
                    {
                        maintenanceModeInterval["EndTime"] = row.Values[2];
                    }

                    maintenanceModeHistory.Add(maintenanceModeInterval);
                }
            }
            return result;
        }

        // Merges the two dictionaries into one EntityStateHistory per distinct entity id. An
        // entity present in only one dictionary gets only the matching property set, and the other
        // property is left unassigned.
        private IDataObjectCollection CreateObjectStateCollection(
            Dictionary<Guid, Dictionary<Guid, IDataObjectCollection>> stateHistoryDictionary,
            Dictionary<Guid, IDataObjectCollection> maintenanceModeDictionary)
        {
            // Union removes duplicates, so an entity with both state and maintenance rows appears
            // once. Ids from the state dictionary come first, followed by ids found only in the
            // maintenance dictionary.
            return stateHistoryDictionary.Select(item => item.Key)
                .Union(maintenanceModeDictionary.Select(item => item.Key))
                .Select(entityId =>
                        {
                            var entityHistory = DataContext.DataModel.CreateInstance(GetOrCreateDataTypeByName(StateMPReferenceConstants.EntityStateHistory));

                            entityHistory["Id"] = entityId;

                            Dictionary<Guid, IDataObjectCollection> stateHistoryDictForThisEntity;
                            if (stateHistoryDictionary.TryGetValue(entityId, out stateHistoryDictForThisEntity))
                            {
                                // Wraps each monitor's event collection in a MonitorStateHistory
                                // whose Id is the monitor id.
                                var monitorObjectStateHistories = stateHistoryDictForThisEntity.Select(monitor =>
                                        {
                                            var monitorStateHistory = DataContext.DataModel.CreateInstance(GetOrCreateDataTypeByName(StateMPReferenceConstants.MonitorStateHistory));

                                            monitorStateHistory["Id"] = monitor.Key;
                                            monitorStateHistory["StateHistory"] = monitor.Value;

                                            return monitorStateHistory;
                                        });

                                IDataObjectCollection monitorHistories = monitorObjectStateHistories.MakeCollection(DataContext.DataModel, false);

                                entityHistory["Monitors"] = monitorHistories;
                            }

                            IDataObjectCollection maintenanceModeHistory;
                            if (maintenanceModeDictionary.TryGetValue(entityId, out maintenanceModeHistory))
                            {
                                entityHistory["MaintenanceModeHistory"] = maintenanceModeHistory;
                            }

                            return entityHistory;
                        })
                .MakeCollection(DataContext.DataModel, false);
        }

        // Returns the named type from DataModel.Types, creating it with its property schema only
        // when it is not yet registered. This means the schema is defined once per data model and
        // reused on later calls.
        private IDataType GetOrCreateDataTypeByName(string dataTypeName)
        {
            IDataType targetType;

            switch (dataTypeName)
            {
                case StateMPReferenceConstants.EntityStateHistory:
                    // The assignment inside the condition both looks up the type and keeps it for
                    // the break path when it already exists.
                    if ((targetType = DataContext.DataModel.Types[StateMPReferenceConstants.EntityStateHistory]) == null)
                    {
                        targetType = DataContext.DataModel.Types.Create(StateMPReferenceConstants.EntityStateHistory);
                        targetType.Properties.Create("Id", typeof(Guid));
                        targetType.Properties.Create("Monitors", typeof(IDataObjectCollection));
                        targetType.Properties.Create("MaintenanceModeHistory", typeof(IDataObjectCollection));
                    }
                    break;

                case StateMPReferenceConstants.MonitorStateHistory:
                    if ((targetType = DataContext.DataModel.Types[StateMPReferenceConstants.MonitorStateHistory]) == null)
                    {
                        targetType = DataContext.DataModel.Types.Create(StateMPReferenceConstants.MonitorStateHistory);
                        targetType.Properties.Create("Id", typeof(Guid));
                        targetType.Properties.Create("StateHistory", typeof(IDataObjectCollection));
                    }
                    break;

                case StateMPReferenceConstants.StateChangeEvent:
                    if ((targetType = DataContext.DataModel.Types[StateMPReferenceConstants.StateChangeEvent]) == null)
                    {
                        targetType = DataContext.DataModel.Types.Create(StateMPReferenceConstants.StateChangeEvent);
                        // Old and new states are declared as byte, so the values copied from
                        // columns 2 and 3 are stored against a byte property.
                        targetType.Properties.Create("OldState", typeof(byte));
                        targetType.Properties.Create("NewState", typeof(byte));
                        targetType.Properties.Create("Time", typeof(DateTime));
                    }
                    break;

                case StateMPReferenceConstants.MaintenanceModeInterval:
                    if ((targetType = DataContext.DataModel.Types[StateMPReferenceConstants.MaintenanceModeInterval]) == null)
                    {
                        targetType = DataContext.DataModel.Types.Create(StateMPReferenceConstants.MaintenanceModeInterval);
                        targetType.Properties.Create("StartTime", typeof(DateTime));
                        targetType.Properties.Create("EndTime", typeof(DateTime?));
                    }
                    break;

                // Any name other than the four constants yields null, which the caller would then
                // pass straight to CreateInstance.
                default:
                    return null;
            }

            return targetType;
        }
    }
}

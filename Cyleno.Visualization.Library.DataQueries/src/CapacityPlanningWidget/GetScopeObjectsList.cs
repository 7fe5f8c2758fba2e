/*
 * Fetches a capacity-planning result in three chained stages: the objects in scope for the target
 * entities and a base management pack type, then a forecast for those objects, then the management
 * pack type itself. Each input setter that sees a changed value asks for work. DoWork starts a
 * fetch only when the component is initialized, idle and has every input. Results are published on
 * the captured synchronization context through private-set properties that raise change
 * notifications. A request made while a fetch runs sets `_refetchRequested`, and the final
 * continuation reruns the fetch once BusyState is cleared.
 */
namespace Cyleno.Visualization.Library.DataQueries.CapacityPlanningWidget
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using System.ComponentModel.Composition;
    using Common.SCOM;
    using Microsoft.EnterpriseManagement.CompositionEngine;
    using Microsoft.EnterpriseManagement.Presentation.DataAccess;
    using MP.Toolkit;
    using Queries;

    /// <summary>
    /// NonShared creation policy gives each importer its own instance, so the busy and refetch
    /// state is never shared between widgets.
    /// </summary>
    [Export]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    [ComponentBuildUpRequired]
    public class GetScopeObjectsList : DataQueryComponentBase<GetScopeObjectsList>
    {
        private IDataObjectCollection _targetEntities;

        public IDataObjectCollection TargetEntities
        {
            get { return _targetEntities; }
            set
            {
                // Compares with the collection equality comparer, so assigning a collection equal
                // to the current one neither notifies nor refetches.
                if (!GenericEqualityComparer<IEnumerable<IDataObject>, DataObjectCollectionEqualityComparer>.Instance.Equals(
                    _targetEntities, value))
                {
                    _targetEntities = value;
                    OnPropertyChanged("TargetEntities");
                    // Every changed input asks for a fetch; DoWork ignores the request until all
                    // inputs are present.
                    StartWork();
                }
            }
        }

        private IDataObject _baseManagementPackType;

        public IDataObject BaseManagementPackType
        {
            get { return _baseManagementPackType; }
            set
            {
                if (!GenericEqualityComparer<IDataObject, DataObjectEqualityComparer>.Instance.Equals(
                    _baseManagementPackType, value))
                {
                    _baseManagementPackType = value;
                    OnPropertyChanged("BaseManagementPackType");
                    StartWork();
                }
            }
        }

        private IDataObject _dateFromTimeRange;

        public IDataObject DateFromTimeRange
        {
            get { return _dateFromTimeRange; }
            set
            {
                if (!GenericEqualityComparer<IDataObject, DataObjectEqualityComparer>.Instance.Equals(
                    _dateFromTimeRange, value))
                {
                    _dateFromTimeRange = value;
                    OnPropertyChanged("DateFromTimeRange");
                    StartWork();
                }
            }
        }

        private IDataObject _horisontTimeRange;

        public IDataObject HorisontTimeRange
        {
            get { return _horisontTimeRange; }
            set
            {
                if (!GenericEqualityComparer<IDataObject, DataObjectEqualityComparer>.Instance.Equals(
                    _horisontTimeRange, value))
                {
                    _horisontTimeRange = value;
                    OnPropertyChanged("HorisontTimeRange");
                    StartWork();
                }
            }
        }

        private IEnumerable<IDataObject> _scopeObjects;
        public IEnumerable<IDataObject> ScopeObjects
        {
            get { return _scopeObjects; }
            private set
            {
                // A null result is dropped, so the previous list stays and no change is raised.
                if (value != null)
                {
                    _scopeObjects = value;
                    OnPropertyChanged("ScopeObjects");
                }
            }
        }

        private IEnumerable<IDataObject> _forecast;

        public IEnumerable<IDataObject> CapacityPlanningForecast
        {
            get { return _forecast; }
            private set
            {
                // Same null rule as ScopeObjects: a null forecast keeps the last one.
                if (value != null)
                {
                    _forecast = value;
                    OnPropertyChanged("CapacityPlanningForecast");
                }
            }
        }

        private IDataObjectCollection _aspectList;

        public IDataObjectCollection AspectList
        {
            get { return _aspectList; }
            set
            {
                if (!GenericEqualityComparer<IEnumerable<IDataObject>, DataObjectCollectionEqualityComparer>.Instance.Equals(
                    _aspectList, value))
                {
                    _aspectList = value;
                    OnPropertyChanged("AspectList");
                    StartWork();
                }
            }
        }

        /// <summary>
        /// Passed to the scope query as the columns to project for each object.
        /// </summary>
        public readonly List<string> ProjectionColumns = new List<string>() { "DisplayName" };

        private IDataObject _managementPackType;

        public IDataObject ManagementPackType
        {
            get { return _managementPackType; }
            set
            {
                // Has no equality check and calls no StartWork, because the fetch chain sets it as
                // an output rather than an input.
                _managementPackType = value;
                OnPropertyChanged("ManagementPackType");
            }
        }

        private string _showMessage;

        public string ShowMessage
        {
            get { return _showMessage; }
            set
            {
                // Before initialization the message is dropped without notifying.
                if (Initialized)
                {
                    _showMessage = value;
                    OnPropertyChanged("ShowMessage");
                }
            }
        }

        /// <summary>
        /// Every input must be set and no fetch may be running; a fetch asked for while one runs
        /// starts when that one ends.
        /// </summary>
        private bool IsReadyToFetchData
        {
            get
            {
                return Initialized && !BusyState && _targetEntities != null && _baseManagementPackType != null &&
                       _aspectList != null && _horisontTimeRange != null && _dateFromTimeRange != null;
            }
        }

        protected override void OnRefreshAction()
        {
            // Failures while starting work are traced and not rethrown, so a refresh never throws
            // to its caller.
            try
            {
                StartWork();
            }
            catch (Exception e)
            {
                TraceWriteLine(e.ToString());
            }
        }

        protected override void OnInitialized()
        {
            try
            {
                StartWork();
            }
            catch (Exception ex)
            {
                TraceWriteLine(ex.ToString());
            }
        }

        private readonly ObservableDataModel ObservableDataModel = new ObservableDataModel();

        /// <summary>
        /// Set when a fetch is requested during a running one, then read and cleared under Sync by
        /// the chain's last continuation.
        /// </summary>
        private bool _refetchRequested;

        protected override void DoWork()
        {
            // Holding Sync over the readiness check and the BusyState set means two callers cannot
            // both start a fetch.
            lock (Sync)
            {
                if (IsReadyToFetchData)
                {
                    BusyState = true;

                    // Captured before the async chain so the continuations that set result
                    // properties run on this context.
                    var synchronizationContext = BaseSynchronizationContext;

                    try
                    {
                        const int RecursionLevelGroup = -1;
                        const int RecursionLevelInstance = 0;
                        // Entities are split by RecursionLevel: -1 means group and 0 means single
                        // instance; other levels are left out of the query. For example, levels
                        // -1, 0 and 2 give one group id, one instance id, and the level-2 entity
                        // is skipped.
                        var lookup = _targetEntities.ToLookup(
                            entity => entity.Property<int>("RecursionLevel"));
                        var groupIds = (lookup[RecursionLevelGroup] ?? Enumerable.Empty<IDataObject>())
                            .Select(entity => new Guid(MPInstanceWithRecursionLevelGetInstanceId(entity)))
                            .ToList();
                        var instanceIds = (lookup[RecursionLevelInstance] ?? Enumerable.Empty<IDataObject>())
                            .Select(entity => new Guid(MPInstanceWithRecursionLevelGetInstanceId(entity)))
                            .ToList();

                        // Capacity is the full entity count even though skipped levels add
                        // nothing.
                        var objectList = new List<EntityId>(_targetEntities.Count);
                        // Groups are added before instances.
                        objectList.AddRange(groupIds.Select(id => new EntityId(id, EntityType.Group)));
                        objectList.AddRange(instanceIds.Select(id => new EntityId(id, EntityType.Instance)));

                        var fqn = _baseManagementPackType.Property<string>("FullyQualifiedName");

                        // Inputs are copied to locals so later stages use the values current when
                        // this fetch began, even if a setter replaces a field meanwhile.
                        var aspectList = _aspectList;
                        var dateTimeControl = _dateFromTimeRange;
                        var horizontTimeControl = _horisontTimeRange;
                        var baseManagementPackType = _baseManagementPackType;

                        ((Task<IEnumerable<IDataObject>>)new GetObjectsScopeQuery(Gateway, objectList, fqn, ProjectionColumns))
                            .ContinueWithSC(a =>
                            {
                                var result = a.Result;
                                // Results are copied into an observable collection typed as an
                                // array of system entities; the raw sequence is passed on to the
                                // forecast stage.
                                var objects = ObservableDataModel.CreateCollection(SCOMMPConstants.SystemEntity + "[]");
                                foreach (var item in result)
                                {
                                    objects.Add(item);
                                }
                                ScopeObjects = objects;
                                return result;
                            }, synchronizationContext)
                            .Then(a => GetCapacityPlanningForecast(a.Result, aspectList, dateTimeControl, horizontTimeControl))
                            .ContinueWithSC(a => CapacityPlanningForecast = a.Result, synchronizationContext)
                            .Then(() => GetManagementPackType(baseManagementPackType))
                            .ContinueWithSC(a => ManagementPackType = a.Result, synchronizationContext)
                            .ContinueWithSC(a =>
                            {
                                var e = a.Exception;
                                if (e != null)
                                {
                                    // Takes the first inner exception of the flattened aggregate,
                                    // or the aggregate itself when it has none.
                                    var ue = e.Flatten().InnerExceptions.FirstOrDefault() ?? e;
                                    // Data provider errors are shown as a message on the widget;
                                    // any other error goes to HandleError.
                                    if (ue is DataProviderException)
                                    {
                                        ShowMessage = ue.Message;
                                    }
                                    else
                                    {
                                        HandleError(ue, ue.Message);
                                    }
                                }
                                bool rerun;
                                // Clearing BusyState and taking the pending flag in one lock means
                                // no request can be lost between the two steps.
                                lock (Sync)
                                {
                                    BusyState = false;
                                    rerun = _refetchRequested;
                                    _refetchRequested = false;
                                }
                                if (rerun)
                                {
                                    // StartWork is called outside the lock after the flag is
                                    // taken.
                                    StartWork();
                                }
                                return;
                            }, synchronizationContext);
                    }
                    catch
                    {
                        // If building the chain throws synchronously, BusyState is reset so later
                        // fetches are not blocked, and the exception goes to the caller.
                        BusyState = false;
                        throw;
                    }
                }
                else if (BusyState)
                {
                    _refetchRequested = true;
                }
            }
        }

        private Task<IEnumerable<IDataObject>> GetInstanceObjectsIfAny(
            List<Guid> instanceIds, List<string> projectionColumns)
        {
            Task<IEnumerable<IDataObject>> task = null;

            // With no ids, no query is sent and a task over an empty sequence from
            // TaskRocks.GetDummyTask is returned.
            if (instanceIds.Count > 0)
            {
                task = new GetMonitoringObjectsQuery(instanceIds, projectionColumns, null)
                    .InvokeAsync<IDataObject>(Gateway);
            }
            else
            {
                task = TaskRocks.GetDummyTask<IEnumerable<IDataObject>>(Enumerable.Empty<IDataObject>());
            }
            return task;
        }

        private Task<IEnumerable<IDataObject>> GetCapacityPlanningForecast(
            IEnumerable<IDataObject> scopeObjects, IDataObjectCollection aspectList,
            IDataObject dateFromTimeRange, IDataObject horisontTimeRange)
        {
            // Each object's Id string is parsed as a Guid; a string that is not a Guid throws
            // FormatException.
            var ids = scopeObjects
                .Select(entity => new Guid(entity.Property<string>("Id")))
                .ToList();

            // The window runs from now minus the DateFrom span to now plus the horizon span, in
            // UTC. For example, a DateFrom of 2 Week and a horizon of 1 Month give now − 14 days
            // to now + 30 days.
            var now = DateTime.UtcNow;
            var minimum = now - TimeRange2TimeSpan(dateFromTimeRange);
            var maximum = now + TimeRange2TimeSpan(horisontTimeRange);

            return new GetCapacityPlanningForecastQuery(ids, aspectList, minimum, maximum)
                .InvokeAsync<IDataObject>(Gateway);
        }

        private Task<IDataObject> GetManagementPackType(IDataObject baseMpType)
        {
            // Looks up the type by the same FullyQualifiedName the scope query used.
            var fqn = baseMpType.Property<string>("FullyQualifiedName");
            return new GetManagementPackTypeQuery(fqn)
                .InvokeAsyncScalar<IDataObject>(Gateway);
        }

        private static TimeSpan TimeRange2TimeSpan(IDataObject timeRange)
        {
            var startPoint = timeRange.Property<IDataObject>("StartPoint");
            // The offset is taken as an absolute value, so -3 Day and 3 Day both give 3 days.
            var offset = Math.Abs(startPoint.Property<int>("Offset"));

            // A month counts as 30 days and a year as 365; any other OffsetType gives
            // TimeSpan.Zero.
            switch (startPoint.Property<string>("OffsetType"))
            {
                case "Day":
                    return TimeSpan.FromDays(offset);
                case "Week":
                    return TimeSpan.FromDays(offset * 7);
                case "Month":
                    return TimeSpan.FromDays(offset * 30);
                case "Year":
                    return TimeSpan.FromDays(offset * 365);
            }

            return TimeSpan.Zero;
        }

        private static string MPInstanceWithRecursionLevelGetInstanceId(IDataObject mpInstanceWithRecursionLevel)
        {
            // Reads the Id of the nested MPInstance through its indexer; the caller parses the
            // string as a Guid.
            var id = mpInstanceWithRecursionLevel
                .Property<IDataObject>("MPInstance")["Id"];
            return id.ToString();
        }
    }
}

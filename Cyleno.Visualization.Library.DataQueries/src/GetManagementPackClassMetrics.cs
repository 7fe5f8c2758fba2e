/*
 * Builds the list of heatmap cell metrics for a chosen management pack class and keeps a single
 * selected metric and a picker collection in step with it. After the component is initialized,
 * setting ManagementPackClass calls RefreshMetricsProperty, which starts one asynchronous query
 * through Gateway, or two chained ones, depending on the QueryMetricType flags. Each query carries
 * the class FQN, and any performance counters already fetched, in its State object. The callbacks
 * drop results for a class that is no longer current and pass the rest to CompleteQuery.
 * CompleteQuery publishes Metrics and clears the selection if the selected metric is not in the
 * new list. Before initialization the setters only store their values, and OnInitialized then runs
 * the refresh.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using Microsoft.EnterpriseManagement.CompositionEngine;
using Microsoft.EnterpriseManagement.Monitoring;
using Microsoft.EnterpriseManagement.Presentation.DataAccess;
using Cyleno.MP.Toolkit;
using Cyleno.MP.Toolkit.Functional;
using Cyleno.MP.Toolkit.Logging;
using Cyleno.EMS.Common.Logging;
using Cyleno.Visualization.Library.Common;
using Cyleno.Visualization.Library.Common.SCOM;

namespace Cyleno.Visualization.Library.DataQueries
{
    /// <summary>
    /// With the NonShared policy, MEF gives each importer its own instance, so the selection and
    /// result fields below belong to one consumer.
    /// </summary>
    [Export]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    [ComponentBuildUpRequired]
    public class GetManagementPackClassMetrics :
                                DataQueryComponentBase<GetManagementPackClassMetrics>
    {
        /// <summary>
        /// A flags enum, so the two metric sources can be combined. ParseQueryMetricType never
        /// yields None, because it falls back to both flags.
        /// </summary>
        [Flags]
        private enum QueryMetricTypeEnum
        {
            None = 0x0,
            PerformanceCounters = 0x1,
            ObjectProperties = 0x2,
        }

        /// <summary>
        /// Both sources are used by default, which matches the fallback in ParseQueryMetricType.
        /// </summary>
        private const QueryMetricTypeEnum DefaultQueryMetricType = QueryMetricTypeEnum.PerformanceCounters | QueryMetricTypeEnum.ObjectProperties;
        private const string DataProviderName = "Cyleno.Visualization.Library.DataProviders!CommonDataProvider";
        /// <summary>
        /// The type name of each metric object; CompleteQuery appends "[]" to get the collection
        /// type.
        /// </summary>
        private const string HeatmapWidgetCellMetricXSD = "xsd://Cyleno.Visualization.Library!HeatmapWidgetType/HeatmapWidgetCellMetric";

        private static readonly ITid TID = Tid<GetManagementPackClassMetrics>.Instance;
        /// <summary>
        /// Values of a class property's "Type" field that count as numeric. The comparison is exact
        /// and case-sensitive, through Array.IndexOf.
        /// </summary>
        private static readonly string[] PropertyNumericTypes = new[] { "int", "decimal", "double" };

        private Microsoft.EnterpriseManagement.Presentation.DataAccess.IDataObject _managementPackClass;
        private Microsoft.EnterpriseManagement.Presentation.DataAccess.IDataObject _selectedMetric;
        private IEnumerable<Microsoft.EnterpriseManagement.Presentation.DataAccess.IDataObject> _outputMetrics;
        private IEnumerable<Microsoft.EnterpriseManagement.Presentation.DataAccess.IDataObject> _pickerSelectedMetrics;

        private QueryMetricTypeEnum _queryMetricType = DefaultQueryMetricType;

        /// <summary>
        /// String form of the flags, for example "PerformanceCounters|ObjectProperties". Changing
        /// it raises PropertyChanged but does not re-query on its own; the new flags apply on the
        /// next RefreshMetricsProperty, or when an in-flight performance counter callback checks
        /// them.
        /// </summary>
        public string QueryMetricType
        {
            get
            {
                return QueryMetricTypeEnum2String(_queryMetricType);
            }
            set
            {
                // A null or blank value is ignored, so the previous flags stay in place.
                if (!string.IsNullOrWhiteSpace(value))
                {
                    QueryMetricTypeEnum queryMetricType = ParseQueryMetricType(value);

                    if (_queryMetricType != queryMetricType)
                    {
                        _queryMetricType = queryMetricType;
                        OnPropertyChanged("QueryMetricType");
                    }
                }
            }
        }

        public IEnumerable<Microsoft.EnterpriseManagement.Presentation.DataAccess.IDataObject> Metrics
        {
            get
            {
                return _outputMetrics;
            }
            // A null value is ignored, so the last published list remains visible.
            private set
            {
                if (value != null)
                {
                    _outputMetrics = value;
                    OnPropertyChanged("Metrics");
                }
            }
        }

        public Microsoft.EnterpriseManagement.Presentation.DataAccess.IDataObject ManagementPackClass
        {
            get
            {
                return _managementPackClass;
            }
            set
            {
                TraceWriteLine("Set ManagementPackClass property, value Enter", value, "Original:",
                                                                                                _managementPackClass);
                // Before initialization the value is only stored; OnInitialized later starts the
                // refresh with it.
                if (Initialized)
                {
                    // Only an actual change (as reported by CompareExchangeValue) starts a new
                    // asynchronous metrics query for the class's FullyQualifiedName.
                    if (value != null && CompareExchangeValue(ref _managementPackClass, value))
                    {
                        RefreshMetricsProperty(_managementPackClass.Property<string>("FullyQualifiedName"));
                    }
                    else if (value == null && CompareExchangeValue(ref _managementPackClass, null))
                    {
                        ResetSelectedProperties();
                    }
                }
                else
                {
                    _managementPackClass = value;
                }

                TraceWriteLine("Set ManagementPackClass property, value Leave");
            }
        }

        public Microsoft.EnterpriseManagement.Presentation.DataAccess.IDataObject SelectedMetric
        {
            get
            {
                return _selectedMetric;
            }
            set
            {
                TraceWriteLine("Set SelectedMetric property, value Enter", value, "Original:", _selectedMetric);

                if (Initialized)
                {
                    // The picker is rebuilt only when the value changes and the metric is found in
                    // the current Metrics list.
                    if (CompareExchangeValue(ref _selectedMetric, value))
                    {
                        RefreshPickerSelectedMetricsProperty(_selectedMetric, _outputMetrics);
                    }
                }
                else
                {
                    _selectedMetric = value;
                }

                TraceWriteLine("Set SelectedMetric property, value Leave");
            }
        }

        public IEnumerable<Microsoft.EnterpriseManagement.Presentation.DataAccess.IDataObject> PickerSelectedMetrics
        {
            get
            {
                return _pickerSelectedMetrics;
            }
            set
            {
                TraceWriteLine("Set PickerSelectedMetrics property, value Enter", value, "Original:",
                                                                                                _pickerSelectedMetrics);
                if (Initialized)
                {
                    if (CompareExchangeValue(ref _pickerSelectedMetrics, value))
                    {
                        // Mirrors the picker into the selection as its first element, or null when
                        // the picker is null. It writes the field directly and only notifies, so
                        // the SelectedMetric setter's picker rebuild does not run and feed back
                        // into this property.
                        CompareExchangeValueAndNotify(ref _selectedMetric, _pickerSelectedMetrics.IfNotNull(a => a.FirstOrDefault()), "SelectedMetric");
                    }
                }
                else
                {
                    _pickerSelectedMetrics = value;
                }

                TraceWriteLine("Set PickerSelectedMetrics property, value Leave");
            }
        }

        protected override void OnInitialized()
        {
            // Starts the query for a class that was set before initialization; a null class is
            // passed on as a null FQN and causes no query.
            RefreshMetricsProperty(_managementPackClass.IfNotNull(a => a.Property<string>("FullyQualifiedName")));

            // Metrics is not loaded yet because the query is asynchronous, so the picker is built
            // from the stored metric without checking membership. CompleteQuery later clears both
            // if that metric is not returned.
            if (_selectedMetric != null)
            {
                CompareExchangeValueAndNotify(
                        ref _pickerSelectedMetrics,
                        _selectedMetric.ToDataObjectCollection(DataModelProvider.Default, true),
                        "PickerSelectedMetrics");
            }
        }

        /// <summary>
        /// Does nothing for a null FQN or for the System.Entity base class. Otherwise it starts the
        /// query chain whose callbacks end in CompleteQuery.
        /// </summary>
        private void RefreshMetricsProperty(string managementPackClassFQN)
        {
            if (managementPackClassFQN != null &&
                managementPackClassFQN != SCOMMPConstants.SystemEntityFQN)
            {
                switch (_queryMetricType)
                {
                    // When both flags are set, performance counters are fetched first and the
                    // property query is chained from OnGetPerfCounterInfoComplete.
                    case QueryMetricTypeEnum.PerformanceCounters:
                    case QueryMetricTypeEnum.PerformanceCounters | QueryMetricTypeEnum.ObjectProperties:
                        // The FQN is expected in the form "ManagementPack!Class": "A!B" gives
                        // str[0] = "A" and str[1] = "B" for the counter query.
                        String[] str = managementPackClassFQN.Split('!');
                        var getPerfCounterQuery = new GetPerfCounterInfoForClassQuery(str[0], str[1])
                        {
                            State = new { ManagementPackClassFQN = managementPackClassFQN }
                        };
                        getPerfCounterQuery.InvokeAsync<Microsoft.EnterpriseManagement.Presentation.DataAccess.IDataObject>(Gateway, OnGetPerfCounterInfoComplete);
                        break;
                    // State carries an empty PerfCounters here, so the shared property callback
                    // can treat both paths in the same way.
                    case QueryMetricTypeEnum.ObjectProperties:
                        var getManagementPackClassProperties = new GetManagementPackClassPropertiesQuery(managementPackClassFQN)
                        {
                            State = new
                            {
                                ManagementPackClassFQN = managementPackClassFQN,
                                PerfCounters = Enumerable.Empty<Microsoft.EnterpriseManagement.Presentation.DataAccess.IDataObject>()
                            }
                        };
                        getManagementPackClassProperties.InvokeAsync<Microsoft.EnterpriseManagement.Presentation.DataAccess.IDataObject>(Gateway, OnGetManagementPackClassPropertiesComplete);
                        break;
                }
            }
        }

        /// <summary>
        /// Clears the selection and then the picker, raising a notification for each one that
        /// actually changes.
        /// </summary>
        private void ResetSelectedProperties()
        {
            TraceWriteLine("ResetSelectedProperties begin");
            CompareExchangeValueAndNotify(ref _selectedMetric, null, "SelectedMetric");
            CompareExchangeValueAndNotify(ref _pickerSelectedMetrics, null, "PickerSelectedMetrics");
            TraceWriteLine("ResetSelectedProperties leave");
        }

        /// <summary>
        /// A null metrics list is treated as empty. If no item equals the selected metric under
        /// IsDataObjectEquals, the picker is left as it is.
        /// </summary>
        private void RefreshPickerSelectedMetricsProperty(Microsoft.EnterpriseManagement.Presentation.DataAccess.IDataObject selectedMetric, IEnumerable<Microsoft.EnterpriseManagement.Presentation.DataAccess.IDataObject> metrics)
        {
            if ((metrics ?? Enumerable.Empty<Microsoft.EnterpriseManagement.Presentation.DataAccess.IDataObject>()).Any(metric => IsDataObjectEquals(metric, selectedMetric)))
            {
                CompareExchangeValueAndNotify(
                        ref _pickerSelectedMetrics,
                        selectedMetric.ToDataObjectCollection(DataModelProvider.Default, true),
                        "PickerSelectedMetrics");
            }
        }

        /// <summary>
        /// Runs when the performance counter query completes. Any error is handled by HandleError
        /// and ends the chain.
        /// </summary>
        private void OnGetPerfCounterInfoComplete(object sender, AsyncDataCommandCompletedEventArgs<IEnumerable<Microsoft.EnterpriseManagement.Presentation.DataAccess.IDataObject>> args)
        {
            string mpClassFQN = GetStateFromSender(sender as ProviderQuery).ManagementPackClassFQN;
            if (!HandleError(args, "Failed to get performance counters list for type: " + mpClassFQN))
            {
                // The flags are read at completion time, not at request time. If ObjectProperties
                // is set, the counters travel on in the next query's State instead of being
                // published now.
                if (_queryMetricType.HasFlag(QueryMetricTypeEnum.ObjectProperties))
                {
                    var getManagementPackClassProperties = new GetManagementPackClassPropertiesQuery(mpClassFQN)
                    {
                        State = new { ManagementPackClassFQN = mpClassFQN, PerfCounters = (IEnumerable<Microsoft.EnterpriseManagement.Presentation.DataAccess.IDataObject>)args.Result }
                    };
                    getManagementPackClassProperties.InvokeAsync<Microsoft.EnterpriseManagement.Presentation.DataAccess.IDataObject>(Gateway, OnGetManagementPackClassPropertiesComplete);
                }
                else if (mpClassFQN == _managementPackClass.IfNotNull(a => a.Property<string>("FullyQualifiedName")))
                {
                    CompleteQuery(args.Result, Enumerable.Empty<Microsoft.EnterpriseManagement.Presentation.DataAccess.IDataObject>());
                }
            }
        }

        /// <summary>
        /// Receives the class properties, plus the performance counters passed through State; on
        /// the properties-only path those counters are an empty sequence.
        /// </summary>
        private void OnGetManagementPackClassPropertiesComplete(object sender, AsyncDataCommandCompletedEventArgs<IEnumerable<Microsoft.EnterpriseManagement.Presentation.DataAccess.IDataObject>> args)
        {
            var state = GetStateFromSender(sender);
            string mpClassFQN = state.ManagementPackClassFQN;
            IEnumerable<Microsoft.EnterpriseManagement.Presentation.DataAccess.IDataObject> perfCounters = state.PerfCounters;
            if (!HandleError(args, "Failed to get performance counters list for type: " + mpClassFQN))
            {
                // Keeps only numeric properties: a property whose Type is "int" stays, while one
                // whose Type is "string" is dropped.
                var numericProperty = args.Result
                        .Where(property =>
                               Array.IndexOf(PropertyNumericTypes, property["Type"].ToString()) >= 0)
                        .ToList();

                // Same staleness check as for counters. A result for a class other than the
                // current one is discarded.
                if (mpClassFQN == _managementPackClass.IfNotNull(a => a.Property<string>("FullyQualifiedName")))
                {
                    CompleteQuery(perfCounters, numericProperty);
                }
            }
        }

        /// <summary>
        /// Converts counters first and then properties into a new collection of metric objects,
        /// publishes it as Metrics and checks the selection against it.
        /// </summary>
        private void CompleteQuery(IEnumerable<Microsoft.EnterpriseManagement.Presentation.DataAccess.IDataObject> perfCounters, IEnumerable<Microsoft.EnterpriseManagement.Presentation.DataAccess.IDataObject> numericPropetries)
        {
            var dataModel = DataModelProvider.Default;
            var result = dataModel.CreateCollection(HeatmapWidgetCellMetricXSD + "[]");

            foreach (var counter in perfCounters)
            {
                // Read outside the builder lambda, so the label uses this counter's instance name.
                // An instance name "X" gives "Performance Counter Instance: X".
                var instanceName = counter["InstanceName"].ToString();
                result.Add(dataModel.BuildDataObject(HeatmapWidgetCellMetricXSD, cctor =>
                {
                    cctor.Prop("MetricType", "Performance Counter Instance: " + instanceName);
                    cctor.Prop("DisplayName", counter.Property<string>("CounterName"));
                    cctor.Prop("TargetElementId", counter.Property<string>("RuleId"));
                    cctor.Prop("ObjectName", counter.Property<string>("ObjectName"));
                }));
            }

            foreach (var numericProperty in numericPropetries)
            {
                // Property metrics use the property Id as TargetElementId and have no object name.
                result.Add(dataModel.BuildDataObject(HeatmapWidgetCellMetricXSD, cctor =>
                {
                    cctor.Prop("MetricType", "Property");
                    cctor.Prop("DisplayName", numericProperty.Property<string>("DisplayName"));
                    cctor.Prop("TargetElementId", numericProperty.Property<string>("Id"));
                    cctor.Prop("ObjectName", string.Empty);
                }));
            }

            // The result is never null, so this always replaces the list and raises
            // PropertyChanged.
            Metrics = result;

            // A selection with no equal item in the new list is cleared together with the picker;
            // a matching selection is kept.
            if (_selectedMetric != null && !result.Any(metric => IsDataObjectEquals(metric, _selectedMetric)))
            {
                ResetSelectedProperties();
            }
        }

        /// <summary>
        /// Returns State as dynamic so that the anonymous-type members ManagementPackClassFQN and
        /// PerfCounters can be read. Those member names must match the names used where State is
        /// built.
        /// </summary>
        private static dynamic GetStateFromSender(object sender)
        {
            return (sender as ProviderQuery).State as dynamic;
        }

        /// <summary>
        /// Splits on '|' and parses each trimmed token without regard to case, ignoring tokens that
        /// fail to parse. For example, " performanceCounters | bogus " gives PerformanceCounters,
        /// and a string where no token parses gives both flags.
        /// </summary>
        private static QueryMetricTypeEnum ParseQueryMetricType(string queryMetricTypeStr)
        {
            var queryMetricType = QueryMetricTypeEnum.None;
            queryMetricTypeStr = queryMetricTypeStr.Trim();
            var types = queryMetricTypeStr.Split('|');
            for (int i = 0; i < types.Length; ++i)
            {
                QueryMetricTypeEnum qmt;
                if (Enum.TryParse(types[i].Trim(), true, out qmt))
                {
                    queryMetricType |= qmt;
                }
            }

            if (queryMetricType == QueryMetricTypeEnum.None)
            {
                queryMetricType = QueryMetricTypeEnum.PerformanceCounters | QueryMetricTypeEnum.ObjectProperties;
            }

            return queryMetricType;
        }

        /// <summary>
        /// The default case covers both flags and any other value, returning
        /// "PerformanceCounters|ObjectProperties", which ParseQueryMetricType turns back into both
        /// flags.
        /// </summary>
        private static string QueryMetricTypeEnum2String(QueryMetricTypeEnum queryMetricType)
        {
            switch (queryMetricType)
            {
                case QueryMetricTypeEnum.PerformanceCounters:
                    return Enum.GetName(typeof(QueryMetricTypeEnum), QueryMetricTypeEnum.PerformanceCounters);

                case QueryMetricTypeEnum.ObjectProperties:
                    return Enum.GetName(typeof(QueryMetricTypeEnum), QueryMetricTypeEnum.ObjectProperties);

                default:
                case QueryMetricTypeEnum.PerformanceCounters | QueryMetricTypeEnum.ObjectProperties:
                    return Enum.GetName(typeof(QueryMetricTypeEnum), QueryMetricTypeEnum.PerformanceCounters)
                            + "|"
                            + Enum.GetName(typeof(QueryMetricTypeEnum), QueryMetricTypeEnum.ObjectProperties);
            }
        }
    }
}

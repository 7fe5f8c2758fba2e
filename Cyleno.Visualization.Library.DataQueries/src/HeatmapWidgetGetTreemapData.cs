/*
 * Builds treemap data for a heatmap widget from monitoring data. Once a configuration and a
 * personalization collection are both set and the component is initialized, the two are merged
 * into a GConfigNode and handed to a workflow factory, which tries a total-metric workflow and
 * then a multi-metric workflow. Each workflow runs three steps in order: fetch the object
 * hierarchy for the target entities, fill leaf sizes and colours from property values or a
 * performance-data query, then prune the tree. A tree of height 3 is accepted and converted into
 * HeatmapWidgetNode data objects, which are published through TreeMap and ActiveConfigurationName.
 * A busy flag guarded by a lock keeps one query running at a time and replays one deferred request
 * when that query ends.
 */
using System;
using System.ComponentModel.Composition;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Linq;

using Microsoft.EnterpriseManagement.CompositionEngine;
using Microsoft.EnterpriseManagement.Presentation.DataAccess;

using Cyleno.MP.Toolkit;
using Cyleno.Dev.ADT.AbstractTree;
using Cyleno.Visualization.Library.Common;
using Cyleno.Visualization.Library.Common.GenericConfiguration;
using Cyleno.Visualization.Library.DataQueries.HeatmapWidget;
using Cyleno.Visualization.Library.Common.SCOM;

namespace Cyleno.Visualization.Library.DataQueries
{
    /// <summary>
    /// MEF-exported query component. NonShared gives each importer its own instance, so the busy
    /// flag, the pending request and the last output belong to that one widget.
    /// </summary>
    [Export]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    [ComponentBuildUpRequired]
    public class HeatmapWidgetGetTreemapData : DataQueryComponentBase<HeatmapWidgetGetTreemapData>
    {
        /// <summary>
        /// Names of child nodes in the merged configuration. A node with one of these names holds
        /// the settings for the matching workflow; the factory looks up the total and multi names.
        /// </summary>
        internal const string MultiMetricConfigurationName = "MultiMetricConfiguration";
        internal const string TotalMetricConfigurationName = "TotalMetricConfiguration";
        internal const string HybridMetricConfigurationName = "HybridMetricConfiguration";

        private const string DataProviderName = "Cyleno.Visualization.Library.DataProviders!CommonDataProvider";
        /// <summary>
        /// Type used for every output tree node; each node carries a Data object and an optional
        /// Children collection.
        /// </summary>
        private static readonly string HeatmapWidgetNodeXSD = "xsd://Cyleno.Visualization.Library!HeatmapWidgetType/HeatmapWidgetNode";

        /// <summary>
        /// Last published treemap. Only a non-null result replaces it.
        /// </summary>
        private IEnumerable<IDataObject> _output;
        private string _activeConfigurationName;
        private IDataObjectCollection _configuration;
        private IDataObjectCollection _personalization;

        /// <summary>
        /// Steps of one heatmap strategy. Callers run them in declaration order, and each step
        /// takes the task returned by the step before, because later steps read HeatmapTree, which
        /// earlier steps set.
        /// </summary>
        private interface IHeatmapDataWorkflow
        {
            string Name { get; }

            bool ValidateConfiguration();

            Task<IEnumerable<IDataObject>> GetObjectHierarchyAsync();

            /// <summary>
            /// Implementations read the hierarchy task's Result, so they block until it completes
            /// and rethrow its failure. They must build HeatmapTree before anything calls
            /// EnumHeatmapLeafNodeIds.
            /// </summary>
            Task<IEnumerable<IDataObject>> GetPerfMetricsDataAsync(Task<IEnumerable<IDataObject>> getObjectHierarchyTask);

            HeatmapNode CreateHeatmap(Task<IEnumerable<IDataObject>> getPerfMetricsDataTask);
        }

        /// <summary>
        /// Shared state and helpers for the workflows. The fields are parsed once from one
        /// workflow's configuration node plus the common TimeInterval node; the steps then fill in
        /// HeatmapTree.
        /// </summary>
        private class WorkflowStateBase
        {
            protected HeatmapNode HeatmapTree;
            protected int TimeIntervalSec;
            protected IDataObjectCollection TargetEntities;
            protected IDataObjectCollection ScopeManagementPackTypes;
            protected HeatmapCellMetric CellSize;
            protected HeatmapCellMetric CellColor;
            /// <summary>
            /// The factory sets this from the host component after construction, so the constructor
            /// alone does not make the object ready to query.
            /// </summary>
            internal IDataGateway Gateway;
            private string _leafNodeManagementPackType;

            /// <summary>
            /// Reads every required child node up front. int.Parse throws on a TimeInterval value
            /// that is not an integer, and that exception leaves the factory constructor.
            /// </summary>
            public WorkflowStateBase(GConfigNode configuration, GConfigNode timeIntervalNode)
            {
                // The workflow node's value becomes Name, which is later published as
                // ActiveConfigurationName.
                Name = configuration.Value;

                var model = new ObservableDataModel();

                TargetEntities = configuration["TargetEntities"].AsDataObjectCollection(model);
                ScopeManagementPackTypes = configuration["ManagementPackTypes"].AsDataObjectCollection(model);
                CellSize = new HeatmapCellMetric(configuration["CellSizeMetric"].AsDataObject(model));
                CellColor = new HeatmapCellMetric(configuration["CellColorMetric"].AsDataObject(model));
                TimeIntervalSec = int.Parse(timeIntervalNode.Value);
            }

            public string Name
            {
                get;
                private set;
            }

            /// <summary>
            /// The last configured scope type is the one whose nodes count as leaves for the
            /// performance query. It is computed on first use and cached; Last() throws
            /// InvalidOperationException when the scope list is empty.
            /// </summary>
            public string LeafNodeManagementPackType
            {
                get
                {
                    if(_leafNodeManagementPackType == null)
                    {
                        _leafNodeManagementPackType = ScopeManagementPackTypes.Last().Property<string>("FullyQualifiedName");
                    }

                    return _leafNodeManagementPackType;
                }
            }

            /// <summary>
            /// Rules shared by all workflows: targets and scope types are present, the system
            /// entity type is not among the scope types, and size and colour use different
            /// elements. For example, using the same counter for both fails validation.
            /// </summary>
            public virtual bool ValidateConfiguration()
            {
                return
                    TargetEntities != null &&
                    ScopeManagementPackTypes != null &&
                    ScopeManagementPackTypes.Count(a => a.Property<string>("FullyQualifiedName") == SCOMMPConstants.SystemEntityFQN) == 0 &&
                    CellSize != null &&
                    CellColor != null &&
                    CellSize.ElementId != CellColor.ElementId;
            }

            /// <summary>
            /// Builds the hierarchy request from three parts. Target entity ids are parsed as
            /// Guids, and a malformed id throws FormatException. Scope type names are passed as
            /// classes. Only the element ids of property-type metrics are included, and DisplayName
            /// is always requested. Counter-type metrics are fetched later by the performance
            /// query.
            /// </summary>
            public Task<IEnumerable<IDataObject>> GetObjectHierarchyAsync()
            {
                var monObjectIds = TargetEntities.Select(entity => new Guid(entity.Property<IDataObject>("MPInstance")["Id"].ToString())).ToList();
                var classIds = ScopeManagementPackTypes.Select(type => type.Property<string>("FullyQualifiedName")).ToList();
                var vectors = EnumCellSizeColorMetrics().Where(metric => metric.MetricType == MetricType.Property).Select(metric => metric.ElementId).ToList();

                return new GetMonitoringObjectsHierarchyQuery(monObjectIds, classIds, new List<String> { "DisplayName" }, vectors).InvokeAsync<IDataObject>(Gateway);
            }

            /// <summary>
            /// Rethrows the AggregateException of a faulted task before its Result is read. For a
            /// task that ran to completion or was canceled it does nothing.
            /// </summary>
            protected void CheckTaskResult<T>(Task<T> task)
            {
                var exception = task.Exception;
                if(exception != null)
                {
                    throw exception;
                }
            }

            /// <summary>
            /// Returns the MPInstance id strings of the targets whose RecursionLevel is -1. The
            /// workflows pass these ids to TransformHeatmapTree, which removes those entities from
            /// the final tree.
            /// </summary>
            protected List<String> GetGroupEntities()
            {
                return TargetEntities.Where(entity => (int)entity["RecursionLevel"] == -1).Select(groupEntity => ((IDataObject)groupEntity["MPInstance"])["Id"].ToString()).ToList();
            }

            /// <summary>
            /// Yields size first, then colour, so filters over both metrics see them in that order.
            /// </summary>
            protected IEnumerable<HeatmapCellMetric> EnumCellSizeColorMetrics()
            {
                yield return CellSize;
                yield return CellColor;
            }

            protected void TransformHeatmapTree(IEnumerable<String> excludeEntities, IEnumerable<String> excludeTypes)
            {
                foreach(var node in HeatmapTree.Traverse(Cyleno.Dev.ADT.AbstractTree.TraversalType.Postorder).ToList())
                {
                    var type = node.EntityType;
                    if(excludeEntities.Any(a => a.Equals(node.Id, StringComparison.OrdinalIgnoreCase)) ||
                        excludeTypes.Any(a => ("mpinstance://".Length + a.Length) == type.Length && type.EndsWith(a)))
                    {
                        node.Remove(false);
                    }
                }
            }

            /// <summary>
            /// Returns the ids of leaf nodes whose type is the leaf scope type, parsed as Guids.
            /// Distinct drops an object id that occurs at more than one place in the tree. The
            /// method throws until GetPerfMetricsDataAsync has built HeatmapTree.
            /// </summary>
            protected List<Guid> EnumHeatmapLeafNodeIds()
            {
                if(HeatmapTree == null)
                {
                    throw new InvalidOperationException();
                }

                var leafNodeFQN = LeafNodeManagementPackType;

                return HeatmapTree.Traverse(Cyleno.Dev.ADT.AbstractTree.TraversalType.Postorder)
                    .Where(node => node.IsLeaf && node.MatchFQN(leafNodeFQN)).Select(node => Guid.Parse(node.Id)).Distinct().ToList();
            }

            /// <summary>
            /// Converts the tree for the widget. The root itself is not emitted; each of its
            /// children becomes a top-level HeatmapWidgetNode. Each node's Data is a system-entity
            /// object holding an MPInstance typed by the node's EntityType and carrying its Id,
            /// plus the display text, size and colour.
            /// </summary>
            internal static IDataObjectCollection HeatmapNodeToDataObjectCollection(HeatmapNode heatmapTree, IDataModel dataModel)
            {
                return dataModel.MakeCollection(heatmapTree.ChildNodes.Select(node => HierarchyNodeToHeatmapWidgetNode(node, dataModel,
                    (HeatmapNode nodeData, bool leaf) => {
                        var mpInstance = dataModel.BuildDataObject(nodeData.EntityType, cctor => {
                            cctor.Prop<String>("Id", nodeData.Id);
                        });

                        return dataModel.BuildDataObject(SCOMMPConstants.SystemEntityXSD, cctor => {
                            cctor.Prop("MPInstance", mpInstance);
                            cctor.Prop("DisplayText", nodeData.DisplayName);
                            cctor.Prop("TreemapNodeSize", nodeData.Size);
                            cctor.Prop("TreemapNodeColour", nodeData.Color);
                        });
                    }))
                    , dataModel, false);
            }

            /// <summary>
            /// Trace text: the tree dump once a tree exists, otherwise the workflow name.
            /// </summary>
            public override String ToString()
            {
                if(HeatmapTree != null)
                {
                    return GetType().Name + "-> HeatmapTree:" + HeatmapTree.AsStringDebug;
                }
                return Name;
            }
        }

        /// <summary>
        /// Holds the candidate workflows in trial order, total-metric first and then multi-metric.
        /// It forwards each interface call, with a trace line, to the workflow at
        /// CurrentWorkflowIndex, and MoveNext is the only way to advance. A new factory is built
        /// for each query, so the index and the state of every workflow start fresh.
        /// </summary>
        private sealed class HeatmapDataWorkflowFactory<TComponent> : IHeatmapDataWorkflow
        {
            private int CurrentWorkflowIndex;
            private DataQueryComponentBase<TComponent> HostComponent;
            private List<IHeatmapDataWorkflow> WorkflowList = new List<IHeatmapDataWorkflow>(2);

            public HeatmapDataWorkflowFactory(GConfigNode configuration, DataQueryComponentBase<TComponent> hostComponent)
            {
                if(configuration == null)
                {
                    throw new ArgumentNullException("configuration");
                }

                if(hostComponent == null)
                {
                    throw new ArgumentNullException("hostComponent");
                }

                // Workflows are added only when a TimeInterval node exists, since each one needs
                // it for its query window. If the configuration lacks a workflow's node, that
                // workflow simply has no entry.
                GConfigNode timeIntervalNode;
                if(configuration.TryGetNode("TimeInterval", out timeIntervalNode))
                {
                    GConfigNode node;
                    if(configuration.TryGetNode(TotalMetricConfigurationName, out node))
                    {
                        // Gateway is copied from the host here because the workflow constructors
                        // take only configuration nodes.
                        WorkflowList.Add(new TotalMetricConfigurationWorkflow(node, timeIntervalNode) { Gateway = hostComponent.Gateway });
                    }
                    if(configuration.TryGetNode(MultiMetricConfigurationName, out node))
                    {
                        WorkflowList.Add(new MultiMetricConfigurationWorkflow(node, timeIntervalNode) { Gateway = hostComponent.Gateway });
                    }
                }

                HostComponent = hostComponent;
            }

            public String Name
            {
                get
                {
                    return Workflow.Name;
                }
            }

            public Boolean ValidateConfiguration()
            {
                HostComponent.TraceWriteLine(Workflow.GetType().Name + ", excecuting ValidateConfiguration");

                return Workflow.ValidateConfiguration();
            }

            public Task<IEnumerable<IDataObject>> GetObjectHierarchyAsync()
            {
                HostComponent.TraceWriteLine(Workflow.GetType().Name + ", excecuting GetObjectHierarchyAsync");

                return Workflow.GetObjectHierarchyAsync();
            }

            public Task<IEnumerable<IDataObject>> GetPerfMetricsDataAsync(Task<IEnumerable<IDataObject>> getObjectHierarchyTask)
            {
                HostComponent.TraceWriteLine(Workflow.GetType().Name + ", excecuting GetPerfMetricsDataAsync");

                return Workflow.GetPerfMetricsDataAsync(getObjectHierarchyTask);
            }

            public HeatmapNode CreateHeatmap(Task<IEnumerable<IDataObject>> getPerfMetricsDataTask)
            {
                HostComponent.TraceWriteLine(Workflow.GetType().Name + ", excecuting CreateHeatmap");

                return Workflow.CreateHeatmap(getPerfMetricsDataTask);
            }

            /// <summary>
            /// Advances only while another workflow remains. At the last workflow it returns false
            /// and leaves the index unchanged, which ends the retry chain in ExcecuteWorkflowAsync.
            /// </summary>
            public Boolean MoveNext()
            {
                if(CurrentWorkflowIndex + 1 < WorkflowList.Count)
                {
                    CurrentWorkflowIndex += 1;
                    HostComponent.TraceWriteLine("Move to next workflow: " + Workflow.Name);
                    return true;
                }
                return false;
            }

            private IHeatmapDataWorkflow Workflow
            {
                get { return WorkflowList[CurrentWorkflowIndex]; }
            }

            /// <summary>
            /// Calls to this method are kept only in builds that define DEBUG.
            /// </summary>
            [Conditional("DEBUG")]
            private void DebugWriteWorkflowState()
            {
                HostComponent.TraceWriteLine(Workflow.ToString());
            }
        }

        /// <summary>
        /// Strategy for per-instance counters. Each leaf object gets one child node per counter
        /// instance, so the tree gains a level under the leaf type.
        /// </summary>
        private class MultiMetricConfigurationWorkflow : WorkflowStateBase, IHeatmapDataWorkflow
        {
            public MultiMetricConfigurationWorkflow(GConfigNode configuration, GConfigNode timeIntervalNode) : base(configuration, timeIntervalNode)
            {
            }

            /// <summary>
            /// Accepts only metrics that are neither total counters nor properties, so both must be
            /// per-instance performance counters.
            /// </summary>
            public override bool ValidateConfiguration()
            {
                return base.ValidateConfiguration() && CellSize.TotalPerformanceCounter == false && CellSize.Property == false &&
                CellColor.TotalPerformanceCounter == false && CellColor.Property == false;
            }

            /// <summary>
            /// Builds HeatmapTree from the hierarchy result and queries both metrics for every
            /// leaf. The window is twice the interval in whole minutes. TimeInterval 300 gives
            /// 300/60 = 5, so 10 minutes. Because of integer division, 90 gives 1, so 2 minutes,
            /// and any value under 60 gives 0.
            /// </summary>
            public Task<IEnumerable<IDataObject>> GetPerfMetricsDataAsync(Task<IEnumerable<IDataObject>> getObjectHierarchyTask)
            {
                HeatmapTree = HeatmapNode.Create(getObjectHierarchyTask.Result);

                const int QueryIntervalMult = 2;
                const int QueryIntervalRes = 60;

                var recordTimeIntervalMin = TimeIntervalSec / QueryIntervalRes;

                return new GetMonitoringPerformanceDataQuery(
                    EnumHeatmapLeafNodeIds(), //monitoringObjectId (GUID)
                    new List<String> { CellSize.ElementId.ToString(), CellColor.ElementId.ToString() },  //rulesOrMonitorsIdsList
                    recordTimeIntervalMin * QueryIntervalMult) //recentTimeSeriesMinutesDataQuery
                .InvokeAsync<IDataObject>(Gateway);
            }

            /// <summary>
            /// Splits rows into size rows, whose rule equals CellSize, and colour rows, which are
            /// all other rules. Each size row that matches a leaf adds a child with id
            /// 'leafId/instance', sized by the row's sample. The child is coloured by the first
            /// colour row with the same object and instance name. A size instance with no colour
            /// row keeps the default colour, and colour rows without a size row add nothing.
            /// </summary>
            public HeatmapNode CreateHeatmap(Task<IEnumerable<IDataObject>> getPerfMetricsDataTask)
            {
                var perfDataList = getPerfMetricsDataTask.Result.Select(rowMetric => new PerformanceDataWrapper(rowMetric)).ToList();
                // The capacities assume about half the rows belong to each metric; they only
                // presize the lists.
                var leaveDataList = new List<PerformanceDataWrapper>(perfDataList.Count / 2);
                var valueDataList = new List<PerformanceDataWrapper>(perfDataList.Count / 2);
                foreach(var perfData in perfDataList)
                {
                    if(perfData.RuleId == CellSize.ElementId)
                    {
                        leaveDataList.Add(perfData);
                    }
                    else
                    {
                        valueDataList.Add(perfData);
                    }
                }

                // The leaf list is materialised before the loop because NewChild adds nodes to the
                // tree being traversed, and the new children must not be visited as leaves.
                foreach(var node in HeatmapTree.Traverse(Cyleno.Dev.ADT.AbstractTree.TraversalType.Postorder).Where(node => node.IsLeaf).ToList())
                {
                    for(int i = 0; i < leaveDataList.Count; ++i)
                    {
                        if(leaveDataList[i].MonitoringObjectId == node.Id)
                        {
                            var leaveData = leaveDataList[i];
                            var childNode = node.NewChild(node.Id + "/" + leaveData.InstanceName, leaveData.InstanceName, leaveData.DataObject);
                            childNode.Size = leaveData.SampledValue;
                            for(int j = 0; j < valueDataList.Count; ++j)
                            {
                                if(valueDataList[j].MonitoringObjectId == node.Id && valueDataList[j].InstanceName == leaveData.InstanceName)
                                {
                                    childNode.Color = valueDataList[j].SampledValue;
                                    break;
                                }
                            }
                        }
                    }
                }

                // Removes target groups and every scope type after the first. For example, with
                // scope types [X, Y, Z], nodes typed Y or Z are removed.
                TransformHeatmapTree(GetGroupEntities(), ScopeManagementPackTypes.Skip(1).Select(a => a.Property<String>("FullyQualifiedName")));

                return HeatmapTree;
            }
        }

        /// <summary>
        /// Strategy for one value per leaf object. Sizes and colours come from property values read
        /// from the hierarchy, from total counters queried per object, or both.
        /// </summary>
        private class TotalMetricConfigurationWorkflow : WorkflowStateBase, IHeatmapDataWorkflow
        {
            /// <summary>
            /// Set only when a performance query was started, so CreateHeatmap skips row matching
            /// for the empty placeholder result.
            /// </summary>
            private bool m_perfDataQueried;

            public TotalMetricConfigurationWorkflow(GConfigNode configuration, GConfigNode timeIntervalNode) : base(configuration, timeIntervalNode)
            {
            }

            /// <summary>
            /// Each metric must be a total counter or a property.
            /// </summary>
            public override bool ValidateConfiguration()
            {
                return base.ValidateConfiguration() && (CellSize.TotalPerformanceCounter || CellSize.Property) && (CellColor.TotalPerformanceCounter || CellColor.Property);
            }

            /// <summary>
            /// An empty hierarchy skips both property filling and the query. The | operator
            /// evaluates both sides and is true when either metric is a property; each flagged
            /// metric is then set on every leaf. Only counter-type metrics are queried, with the
            /// same doubled whole-minute window as the multi-metric workflow. When there are none,
            /// a completed task with an empty sequence keeps the step chain uniform.
            /// </summary>
            public Task<IEnumerable<IDataObject>> GetPerfMetricsDataAsync(Task<IEnumerable<IDataObject>> getObjectHierarchyTask)
            {
                Task<IEnumerable<IDataObject>> task = null;

                HeatmapTree = HeatmapNode.Create(getObjectHierarchyTask.Result);
                if(HeatmapTree.ChildNodes.Count > 0)
                {
                    if(false != CellSize.Property | CellColor.Property != false)
                    {
                        foreach(var node in HeatmapTree.Traverse(Cyleno.Dev.ADT.AbstractTree.TraversalType.Postorder).Where(node => node.IsLeaf))
                        {
                            if(CellSize.Property)
                            {
                                node.Size = CellSize.GetPropertyMetricValue(node);
                            }
                            if(CellColor.Property)
                            {
                                node.Color = CellColor.GetPropertyMetricValue(node);
                            }
                        }
                    }

                    var vectorsList = EnumCellSizeColorMetrics().Where(metric => metric.MetricType == MetricType.Counter).Select(metric => metric.ElementId.ToString()).ToList();
                    if(vectorsList.Count > 0)
                    {
                        const int QueryIntervalMult = 2;
                        const int QueryIntervalRes = 60;

                        var recordTimeIntervalMin = TimeIntervalSec / QueryIntervalRes;
                        // Set before the query is issued, so CreateHeatmap reads rows whenever a
                        // real query task was returned.
                        m_perfDataQueried = true;
                        task = new GetMonitoringPerformanceDataQuery(
                            EnumHeatmapLeafNodeIds(), //monitoringObjectId (GUID)
                            vectorsList,  //rulesOrMonitorsIdsList
                            recordTimeIntervalMin * QueryIntervalMult) //recentTimeSeriesMinutesDataQuery
                            .InvokeAsync<IDataObject>(Gateway);
                    }
                }

                return task ?? TaskRocks.GetDummyTask(Enumerable.Empty<IDataObject>());
            }

            /// <summary>
            /// Faults from the query are rethrown first. Rows are indexed by object id, so when
            /// several rows share an object and rule, the last one read wins. Rows for any rule
            /// other than CellSize count as colour. Leaves without a row keep whatever the property
            /// step set. Only target groups are pruned; no types are excluded.
            /// </summary>
            public HeatmapNode CreateHeatmap(Task<IEnumerable<IDataObject>> getPerfMetricsDataTask)
            {
                CheckTaskResult(getPerfMetricsDataTask);
                var perfData = getPerfMetricsDataTask.Result;
                if(m_perfDataQueried)
                {
                    var rowMetricsData = perfData.Select(rowMetric => new PerformanceDataWrapper(rowMetric));
                    var dict_Rule1 = new Dictionary<String, PerformanceDataWrapper>();
                    var dict_Rule2 = new Dictionary<String, PerformanceDataWrapper>();
                    foreach(var rowMetric in rowMetricsData)
                    {
                        if(rowMetric.RuleId == CellSize.ElementId)
                        {
                            dict_Rule1[rowMetric.MonitoringObjectId] = rowMetric;
                        }
                        else
                        {
                            dict_Rule2[rowMetric.MonitoringObjectId] = rowMetric;
                        }
                    }

                    foreach(var node in HeatmapTree.Traverse(Cyleno.Dev.ADT.AbstractTree.TraversalType.Postorder).Where(node => node.IsLeaf))
                    {
                        PerformanceDataWrapper pData;
                        if(dict_Rule1.TryGetValue(node.Id, out pData))
                        {
                            node.Size = pData.SampledValue;
                        }
                        if(dict_Rule2.TryGetValue(node.Id, out pData))
                        {
                            node.Color = pData.SampledValue;
                        }
                    }
                }
                TransformHeatmapTree(GetGroupEntities(), Enumerable.Empty<string>());
                return HeatmapTree;
            }
        }

        /// <summary>
        /// Same two-phase filling as the total-metric workflow, but it accepts exactly two scope
        /// types and passes the queried rows to HeatmapTree.ProcessMetrics instead of matching them
        /// here.
        /// </summary>
        private class HybridMetricConfigurationWorkflow : WorkflowStateBase, IHeatmapDataWorkflow
        {
            private bool m_perfDataQueried;

            public HybridMetricConfigurationWorkflow(GConfigNode configuration, GConfigNode timeIntervalNode) : base(configuration, timeIntervalNode)
            {
            }

            public override bool ValidateConfiguration()
            {
                // Count() walks the collection; any number other than two fails validation.
                return base.ValidateConfiguration() && ScopeManagementPackTypes.Count() == 2;
            }

            /// <summary>
            /// Builds the tree, fills property metrics on leaves and queries only counter metrics.
            /// It returns an empty completed task when nothing is queried.
            /// </summary>
            public Task<IEnumerable<IDataObject>> GetPerfMetricsDataAsync(Task<IEnumerable<IDataObject>> getObjectHierarchyTask)
            {
                Task<IEnumerable<IDataObject>> task = null;

                HeatmapTree = HeatmapNode.Create(getObjectHierarchyTask.Result);
                if(HeatmapTree.ChildNodes.Count > 0)
                {
                    if(false != CellSize.Property | CellColor.Property != false)
                    {
                        foreach(var node in HeatmapTree.Traverse(Cyleno.Dev.ADT.AbstractTree.TraversalType.Postorder).Where(node => node.IsLeaf))
                        {
                            if(CellSize.Property)
                            {
                                node.Size = CellSize.GetPropertyMetricValue(node);
                            }
                            if(CellColor.Property)
                            {
                                node.Color = CellColor.GetPropertyMetricValue(node);
                            }
                        }
                    }

                    var vectorsList = EnumCellSizeColorMetrics().Where(metric => metric.MetricType == MetricType.Counter).Select(metric => metric.ElementId.ToString()).ToList();
                    if(vectorsList.Count > 0)
                    {
                        const int QueryIntervalMult = 2;
                        const int QueryIntervalRes = 60;

                        var recordTimeIntervalMin = TimeIntervalSec / QueryIntervalRes;
                        m_perfDataQueried = true;
                        task = new GetMonitoringPerformanceDataQuery(
                            EnumHeatmapLeafNodeIds(), //monitoringObjectId (GUID)
                            vectorsList,  //rulesOrMonitorsIdsList
                            recordTimeIntervalMin * QueryIntervalMult) //recentTimeSeriesMinutesDataQuery
                            .InvokeAsync<IDataObject>(Gateway);
                    }
                }

                return task ?? TaskRocks.GetDummyTask(Enumerable.Empty<IDataObject>());
            }

            /// <summary>
            /// ProcessMetrics decides from both metric definitions how rows map to nodes; it runs
            /// only when a query was made.
            /// </summary>
            public HeatmapNode CreateHeatmap(Task<IEnumerable<IDataObject>> getPerfMetricsDataTask)
            {
                CheckTaskResult(getPerfMetricsDataTask);
                var perfData = getPerfMetricsDataTask.Result;
                if(m_perfDataQueried)
                {
                    HeatmapTree.ProcessMetrics(perfData.Select(rowMetric => new PerformanceDataWrapper(rowMetric)), CellSize, CellColor);
                }
                TransformHeatmapTree(GetGroupEntities(), Enumerable.Empty<string>());
                return HeatmapTree;
            }
        }

        /// <summary>
        /// Setting a non-null collection that differs from the current one, as judged by
        /// IsDataObjectEquals, stores it and starts or queues a query. Null or equal values are
        /// ignored, so setting the same data again does not query again.
        /// </summary>
        public IDataObjectCollection Configuration
        {
            get { return _configuration; }
            set
            {
                TraceWriteLine("Set Configuration property, Enter", value);
                if(value != null && !IsDataObjectEquals(_configuration, value))
                {
                    _configuration = value;
                    TryBeginQueryData();
                }
                TraceWriteLine("Set Configuration property, Leave");
            }
        }

        /// <summary>
        /// Same rules as Configuration; both collections must be set before any query runs.
        /// </summary>
        public IDataObjectCollection Personalization
        {
            get { return _personalization; }
            set
            {
                TraceWriteLine("Set Personalization property, Enter", value);
                if(value != null && !IsDataObjectEquals(_personalization, value))
                {
                    _personalization = value;
                    TryBeginQueryData();
                }
                TraceWriteLine("Set Personalization property, Leave");
            }
        }

        /// <summary>
        /// Name of the workflow that produced the current TreeMap. A null value is ignored, so the
        /// previous name stays.
        /// </summary>
        public String ActiveConfigurationName
        {
            get { return _activeConfigurationName; }
            private set
            {
                if(value != null)
                {
                    _activeConfigurationName = value;
                    OnPropertyChanged("ActiveConfigurationName");
                }
            }
        }

        /// <summary>
        /// Output bound by the widget. It changes only after a successful run, and a null
        /// assignment is ignored, so an empty or failed run leaves the previous treemap in place.
        /// </summary>
        public IEnumerable<IDataObject> TreeMap
        {
            get { return _output; }
            private set
            {
                if(value != null)
                {
                    _output = value;
                    OnPropertyChanged("TreeMap");
                }
            }
        }

        /// <summary>
        /// Refresh goes through the same guarded entry point as the property setters, so a refresh
        /// during a running query is deferred rather than run in parallel.
        /// </summary>
        protected override void OnRefreshAction()
        {
            TryBeginQueryData();
        }

        /// <summary>
        /// A request made before initialization does nothing and is not queued, so this call runs
        /// the first query once both collections have arrived.
        /// </summary>
        protected override void OnInitialized()
        {
            TryBeginQueryData();
        }

        /// <summary>
        /// _sync guards BusyState and _queryRequested against races between callers and the
        /// completion continuation. _queryRequested holds at most one deferred request, however
        /// many arrive.
        /// </summary>
        private readonly object _sync = new object();
        private bool _queryRequested;

        /// <summary>
        /// Returns true whenever both collections are present and a run was attempted, even if it
        /// was only deferred or failed inside the inner method. Any exception here, including one
        /// from the merge, is traced and gives false.
        /// </summary>
        protected override bool TryBeginQueryData()
        {
            var beginQuery = false;
            try
            {
                if(_configuration != null && _personalization != null)
                {
                    // The merge target is the collection built in a fresh ObservableDataModel
                    // rather than _configuration; the result feeds one GConfigNode for this run.
                    var mergedConfiguration = _configuration.ToDataObjectCollection(new ObservableDataModel(), true);
                    mergedConfiguration.SimpleMerge(_personalization);

                    TryBeginQueryData(new GConfigNode(mergedConfiguration));

                    beginQuery = true;
                }
                else
                {
                    TraceWriteLine("TryBeginQueryData: there are not confoguration data.");
                }
            }
            catch(Exception ex)
            {
                TraceWriteLine(ex.ToString());
            }
            return beginQuery;
        }

        /// <summary>
        /// Decides while holding _sync. An initialized, idle component marks itself busy and starts
        /// a run. A busy one only records a pending request. Before initialization the call does
        /// nothing.
        /// </summary>
        private void TryBeginQueryData(GConfigNode configuration)
        {
            try
            {
                lock(_sync)
                {
                    TraceWriteLine("TryBeginQueryData, Enter");

                    // A request that arrives while a query is running starts a new query when
                    // that one ends, with the configuration as it is then.
                    if(Initialized && !BusyState)
                    {
                        BusyState = true;
                        try
                        {
                            // The factory reads the configuration and the host's Gateway now. If
                            // this or starting the run throws, BusyState is reset and the
                            // exception is rethrown to the outer catch, which only traces it.
                            var workflow = new HeatmapDataWorkflowFactory<HeatmapWidgetGetTreemapData>(configuration, this);

                            // The continuation always clears BusyState in its finally block, even
                            // after the early returns. It then replays one pending request through
                            // the parameterless overload, so the latest configuration and
                            // personalization are merged again.
                            ExcecuteWorkflowAsync(workflow).ContinueWithSC((task) => {
                                try
                                {
                                    var taskException = task.Exception;
                                    if(taskException != null)
                                    {
                                        // Flattening nested AggregateExceptions lets every inner
                                        // error be traced. The first one, or the aggregate itself
                                        // if there are none, is reported through HandleError, and
                                        // the output stays unchanged.
                                        var flatException = taskException.Flatten();

                                        foreach(var exception in flatException.InnerExceptions ?? Enumerable.Empty<Exception>())
                                        {
                                            TraceWriteLine(exception);
                                        }

                                        var error = flatException.InnerExceptions.FirstOrDefault() ?? flatException;
                                        HandleError(error, error.Message);
                                        return;
                                    }

                                    // A null result means no workflow passed validation and
                                    // produced a tree of the accepted height; the previous output
                                    // is kept.
                                    if(task.Result != null)
                                    {
                                        ActiveConfigurationName = workflow.Name;
                                        TreeMap = WorkflowStateBase.HeatmapNodeToDataObjectCollection(task.Result, DataModelProvider.Default);
                                        return;
                                    }
                                    else
                                    {
                                        TraceWriteLine("Workflow does not produce any results. Workflow name: " + workflow.Name);
                                    }
                                }
                                catch(Exception ex)
                                {
                                    TraceWriteLine(ex);
                                }
                                finally
                                {
                                    lock(_sync)
                                    {
                                        BusyState = false;
                                        if(_queryRequested)
                                        {
                                            _queryRequested = false;
                                            TryBeginQueryData();
                                        }
                                    }
                                }

                            }, null);
                        }
                        catch
                        {
                            BusyState = false;
                            throw;
                        }
                    }
                    else if(BusyState)
                    {
                        _queryRequested = true;
                    }
                    TraceWriteLine("TryBeginQueryData, Leave");
                }
            }
            catch(Exception ex)
            {
                TraceWriteLine(ex.ToString());
            }
        }

        /// <summary>
        /// Runs the current workflow's three steps as a chain, then decides. A tree with Height 3
        /// ends the run with that tree. Any other height, or a failed validation, moves the factory
        /// to the next workflow and recurses on it. When no workflow remains, the result is a
        /// completed task holding null.
        /// </summary>
        private Task<HeatmapNode> ExcecuteWorkflowAsync(HeatmapDataWorkflowFactory<HeatmapWidgetGetTreemapData> workflow)
        {
            Task<HeatmapNode> task = null;

            if(workflow.ValidateConfiguration())
            {
                // ContinueWith runs CreateHeatmap even when an earlier step failed, so the failure
                // surfaces when CreateHeatmap reads the task it is given and then reaches the
                // caller's continuation.
                task = workflow.GetObjectHierarchyAsync().Then(a => workflow.GetPerfMetricsDataAsync(a))
                    .ContinueWith(a => workflow.CreateHeatmap(a), TaskContinuationOptions.ExecuteSynchronously)
                    .Then(a => {
                        var heatMapNode = a.Result;
                        // For example, if the total-metric tree has a height other than 3, the
                        // multi-metric workflow is validated and run next; if that tree also
                        // misses, null is returned.
                        return (heatMapNode.Height != 3) ? (workflow.MoveNext() ? ExcecuteWorkflowAsync(workflow) : TaskRocks.GetDummyTask(default(HeatmapNode))) : TaskRocks.GetDummyTask(heatMapNode);
                    });
            }
            else
            {
                if(workflow.MoveNext())
                {
                    task = ExcecuteWorkflowAsync(workflow);
                }
            }
            return task ?? TaskRocks.GetDummyTask(default(HeatmapNode));
        }

        /// <summary>
        /// Recursively mirrors a HeatmapNode subtree. NodeDataConverter builds each node's Data,
        /// and leaves get a null Children value rather than an empty collection.
        /// </summary>
        private static IDataObject HierarchyNodeToHeatmapWidgetNode(HeatmapNode node, IDataModel dataModel, Func<HeatmapNode, bool, IDataObject> NodeDataConverter)
        {
            return dataModel.BuildDataObject(HeatmapWidgetNodeXSD, cctor => {
                cctor.Prop("Data", NodeDataConverter(node, node.IsLeaf));
                cctor.Prop("Children", node.ChildNodes.Count > 0 ? dataModel.MakeCollection(node.ChildNodes.Select<HeatmapNode, IDataObject>(child => HierarchyNodeToHeatmapWidgetNode(child, dataModel, NodeDataConverter)), dataModel, false) : null);
            });
        }
    }
}

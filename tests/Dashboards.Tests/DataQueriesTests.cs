/*
 * Runs the dashboard data-query components the way the Dashboard test helper hosts them. Each
 * component is created, given inputs as data objects built in an ObservableDataModel, and
 * notified, usually through Dashboard.WaitFor with the name of the output then read. The VM metric
 * list from VmMetrics feeds the heat-map consolidator, whose configuration and personalization
 * outputs drive the tree-map query. Other tests cover the type picker, a diagram configuration
 * round trip, the data-source router and the capacity-planning scope list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cyleno.MP.Toolkit;
using Cyleno.Visualization.Library.Common.SCOM;
using Cyleno.Visualization.Library.DataQueries;
using Cyleno.Visualization.Library.DataQueries.DiagramWidget;
using Cyleno.Visualization.Library.DataQueries.HeatmapWidget;
using Microsoft.EnterpriseManagement.Presentation.DataAccess;
using Xunit;

namespace Dashboards.Tests
{
    /// <summary>022's components, bound and notified as the composition engine does, querying 021 through the gateway.</summary>
    public class DataQueriesTests
    {
        /// <summary>
        /// Builds a management pack type object identified only by its fully qualified name,
        /// written as library alias, "!", then type name.
        /// </summary>
        static IDataObject Type(IDataModel model, string fqn)
        {
            return model.BuildDataObject(SCOMMPConstants.BaseManagementPackTypeXSD, c => c.Prop("FullyQualifiedName", fqn));
        }

        internal static List<IDataObject> VmMetrics()
        {
            // ManagementPackClass is set before WaitFor calls Notify, so the query has its input
            // when it runs.
            var metrics = Dashboard.Component<GetManagementPackClassMetrics>();
            metrics.ManagementPackClass = Type(new ObservableDataModel(), "Cyleno.Virt.Library!Cyleno.Virt.VM");
            Dashboard.WaitFor(metrics, "Metrics", metrics.Notify);
            // Callers rely on this order: index 0 is CPU usage, 1 is memory usage and 2 is memory
            // in MB, as the first assertion of the next test shows.
            return metrics.Metrics.ToList();
        }

        [Fact]
        public void ClassMetricsListThePerformanceCountersAndNumericProperties()
        {
            var metrics = VmMetrics();

            Assert.Equal(new[] { "CPU Usage %", "Memory Usage %", "Memory (MB)" }, metrics.Select(m => m.Property<string>("DisplayName")));
            // The two counters share the "_Total" instance label, while the memory-size entry is a
            // plain property and so has an empty ObjectName.
            Assert.Equal(new[] { "Performance Counter Instance: _Total", "Performance Counter Instance: _Total", "Property" }, metrics.Select(m => m.Property<string>("MetricType")));
            Assert.Equal(new[] { "VM", "VM", "" }, metrics.Select(m => m.Property<string>("ObjectName")));
            // Parsing each TargetElementId as a Guid checks its format, and Distinct checks that
            // the three metrics point at different elements.
            Assert.Equal(3, metrics.Select(m => Guid.Parse(m.Property<string>("TargetElementId"))).Distinct().Count());
        }

        /// <summary>The heat map of the cluster's virtual machines by CPU (size) and memory (colour), as configured by the consolidator.</summary>
        internal static IEnumerable<IDataObject> ClusterHeatmap()
        {
            // Host and VM are both passed as types, so the tree can hold hosts with their machines
            // beneath them, as the cluster test expects.
            return Heatmap(Consolidator("Cluster", Dashboard.Cluster, -1, "Host", "VM"));
        }

        /// <summary>The consolidator's heat map of the target's objects of the types, by CPU (size) and memory (colour).</summary>
        static HeatmapWidgetConfigurationConsolidator Consolidator(string targetClass, Guid target, int recursionLevel, params string[] types)
        {
            var model = new ObservableDataModel();
            var metrics = VmMetrics();
            // Cell size takes metrics[0], CPU usage, and colour takes metrics[1], memory usage,
            // with colour bounded from 0 to 100.
            var consolidator = new HeatmapWidgetConfigurationConsolidator
            {
                ScopeTargetEntities = new[]
                {
                    model.BuildDataObject(SCOMMPConstants.MPInstanceWithRecursionLevelXSD, c => c
                        .Prop("MPInstance", model.BuildDataObject("mpinstance://Cyleno.Virt.Library!Cyleno.Virt." + targetClass, i => i.Prop("Id", target.ToString())))
                        .Prop("RecursionLevel", recursionLevel))
                }.MakeCollection(model, true),
                ScopeManagementPackTypes = types.Select(t => Type(model, "Cyleno.Virt.Library!Cyleno.Virt." + t)).MakeCollection(model, true),
                CellSizeMetric = metrics[0],
                CellColorMetric = metrics[1],
                ColorBoundMin = "0",
                ColorBoundMax = "100",
                TimeInterval = model.BuildDataObject("TimeInterval", c => c.Prop("Value", 3600)),
                ShowColorRangeBar = true
            };
            // Notify runs only once every input is in place, so the outputs Heatmap reads are
            // built from the full set.
            consolidator.Notify();
            return consolidator;
        }

        static IEnumerable<IDataObject> Heatmap(HeatmapWidgetConfigurationConsolidator consolidator)
        {
            var heatmap = Dashboard.Component<HeatmapWidgetGetTreemapData>();
            // The tree-map query receives the consolidator's outputs, not the consolidator itself,
            // so input changes reach it only through these two properties.
            heatmap.Configuration = consolidator.ConfigurationOut;
            heatmap.Personalization = consolidator.PersonalizationOut;
            Dashboard.WaitFor(heatmap, "TreeMap", heatmap.Notify);
            // Every heat-map test passes through this check that the query picked the
            // configuration named TotalMetricConfiguration.
            Assert.Equal("TotalMetricConfiguration", heatmap.ActiveConfigurationName);
            return heatmap.TreeMap;
        }

        [Fact]
        public void HeatmapGivesTheHostsWithTheirMachinesMetrics()
        {
            // print is declared before it is assigned so the lambda can call itself on child
            // nodes.
            Func<IDataObject, string> print = null;
            print = node =>
            {
                var data = (IDataObject)node["Data"];
                // A node prints as its DisplayText, then [size/colour] when it has a size, then
                // its children in parentheses; a host with one machine prints as host(vm[30/40]).
                return data["DisplayText"] + (data["TreemapNodeSize"] == null ? "" : "[" + data["TreemapNodeSize"] + "/" + data["TreemapNodeColour"] + "]")
                       + (node["Children"] == null ? "" : "(" + string.Join(",", ((IEnumerable<IDataObject>)node["Children"]).Select(print)) + ")");
            };

            var tree = ClusterHeatmap().ToList();

            // Hosts are separated by ";" and machines by ",". web01's 30/40 means CPU usage 30
            // sizes its cell and memory usage 40 colours it.
            Assert.Equal("esx1.lab.local(web01[30/40],web02[75/60]);esx2.lab.local(db01[90/85],app01[5/10])", string.Join(";", tree.Select(print)));
            // Walks from the first host's first child to the MPInstance inside its Data, to check
            // that the node refers back to the web01 object of the VM class.
            var web01 = (IDataObject)((IDataObject)((IEnumerable<IDataObject>)tree[0]["Children"]).First()["Data"])["MPInstance"];
            Assert.Equal(Dashboard.Web01.ToString(), web01["Id"]);
            Assert.Equal("mpinstance://Cyleno.Virt.Library!Cyleno.Virt.VM", web01.Type.Name);
        }

        [Fact]
        public void HeatmapOfOneHostGivesItsMachines()
        {
            // This id must resolve to esx1.lab.local, as asserted below.
            var esx1 = new Guid("a1000000-0000-0000-0000-000000000001");

            // Single requires exactly one root node when the scope is one host, at recursion level
            // 0, with VM as the only type.
            var host = Heatmap(Consolidator("Host", esx1, 0, "VM")).Single();

            Assert.Equal("esx1.lab.local", ((IDataObject)host["Data"])["DisplayText"]);
            Assert.Equal(new[] { "web01", "web02" }, ((IEnumerable<IDataObject>)host["Children"]).Select(n => ((IDataObject)n["Data"])["DisplayText"]));
        }

        [Fact]
        public void ChangedCellSizeMetricReconfiguresTheHeatmap()
        {
            var consolidator = Consolidator("Cluster", Dashboard.Cluster, -1, "Host", "VM");

            // metrics[2], memory in MB, is swapped in after the consolidator was notified. The
            // heat map built afterwards must size cells by it, so web01's size becomes 4096.
            consolidator.CellSizeMetric = VmMetrics()[2];

            var web01 = (IDataObject)((IEnumerable<IDataObject>)Heatmap(consolidator).First()["Children"]).First()["Data"];
            Assert.Equal(4096d, web01["TreemapNodeSize"]);
        }

        /// <summary>The heat map's type picker, bound to its base types before the engine initialises it and with no type chosen.</summary>
        [Fact]
        public void TypePickerBoundBeforeInitializationLoadsTheRelationshipClasses()
        {
            var model = new ObservableDataModel();
            var picker = Dashboard.Component<FilteredSingleTypePickerController>();
            // Only BaseManagementPackTypes is bound before Notify, so the relationship types must
            // be filled in from that alone.
            picker.BaseManagementPackTypes = new[] { Type(model, "Cyleno.Virt.Library!Cyleno.Virt.VM") }.MakeCollection(model, true);

            Dashboard.WaitFor(picker, "RelationshipsManagementPackTypes", picker.Notify);

            Assert.NotEmpty(picker.RelationshipsManagementPackTypes);
        }

        [Fact]
        public void DiagramWithASavedConfigurationIsValid()
        {
            var model = new ObservableDataModel();
            var configured = new ConfigurationConsolidator();
            // configured is notified before its scope is set, and the scope set afterwards must
            // still appear in ConfigurationOut.
            configured.Notify();
            configured.ScopeTargetEntities = new[]
            {
                model.BuildDataObject(SCOMMPConstants.MPInstanceWithRecursionLevelXSD, c => c
                    .Prop("MPInstance", model.BuildDataObject("mpinstance://Cyleno.Virt.Library!Cyleno.Virt.Cluster", i => i.Prop("Id", Dashboard.Cluster.ToString()))).Prop("RecursionLevel", -1))
            }.MakeCollection(model, true);
            // The second consolidator receives only the first one's ConfigurationOut, so
            // everything it reports must come from that saved configuration.
            var reopened = new ConfigurationConsolidator { ConfigurationIn = configured.ConfigurationOut };

            reopened.Notify();

            Assert.True(reopened.IsValid);
            // The scope read back carries the same cluster id, so the target survives the round
            // trip.
            Assert.Equal(Dashboard.Cluster.ToString(), reopened.ScopeTargetEntities.Single().Property<IDataObject>("MPInstance")["Id"]);
        }

        [Fact]
        public void DiagramRouterAnnouncesTheItemsThatReplaceOthers()
        {
            var model = new ObservableDataModel();
            Func<string, IDataObject> node = state => model.BuildDataObject("Node", c => c.Prop("Id", "web01").Prop("State", state));
            // KeyPropertyName names the property that items are matched on, and both items below
            // share Id "web01".
            var router = new DataSourceRouter { KeyPropertyName = "Id", ErrorService = Dashboard.Errors };
            router.Notify();

            router.ItemsToMerge = new[] { node("Success") };
            // The second assignment has the same key as the first, so its item replaces the
            // earlier one and is the only entry in ReplacedItems, with state Critical.
            router.ItemsToMerge = new[] { node("Critical") };

            Assert.Equal("Critical", router.ReplacedItems.Single()["State"]);
        }

        [Fact]
        public void CapacityPlanningScopeIsListedAndTheForecastStopsAtTheLicenceCheck()
        {
            var model = new ObservableDataModel();
            // target builds a scope entry for a class, id and recursion level. range builds a time
            // range whose start point has offset -2 in the given unit.
            Func<string, string, int, IDataObject> target = (type, id, level) => model.BuildDataObject(SCOMMPConstants.MPInstanceWithRecursionLevelXSD, c => c
                .Prop("MPInstance", model.BuildDataObject("mpinstance://Cyleno.Virt.Library!Cyleno.Virt." + type, i => i.Prop("Id", id))).Prop("RecursionLevel", level));
            Func<string, IDataObject> range = unit => model.BuildDataObject("TimeRange", c => c.Prop("StartPoint", model.BuildDataObject("Point", p => p.Prop("Offset", -2).Prop("OffsetType", unit))));
            var scope = Dashboard.Component<Cyleno.Visualization.Library.DataQueries.CapacityPlanningWidget.GetScopeObjectsList>();
            // The cluster is scoped with recursion and app01 is also a target of its own, which is
            // why the expected list below names app01 twice.
            scope.TargetEntities = new[] { target("Cluster", Dashboard.Cluster.ToString(), -1), target("VM", Dashboard.App01.ToString(), 0) }.MakeCollection(model, true);
            scope.BaseManagementPackType = Type(model, "Cyleno.Virt.Library!Cyleno.Virt.VM");
            scope.DateFromTimeRange = range("Week");
            scope.HorisontTimeRange = range("Month");
            // One aspect pairs the CPU usage metric, VmMetrics()[0], with a threshold of 80 given
            // as text and IsFloorThreshold false.
            scope.AspectList = new[]
            {
                model.BuildDataObject("xsd://Cyleno.Visualization.Library!CapacityPlanningWidgetType/Aspect", c => c
                    .Prop("AliasName", "CPU").Prop("Threshold", "80").Prop("IsFloorThreshold", "false").Prop("Metric", VmMetrics()[0]))
            }.MakeCollection(model, true);

            // The wait is on ShowMessage rather than the forecast, because the forecast is
            // expected to stay null once the licence check stops it.
            Dashboard.WaitFor(scope, "ShowMessage", scope.Notify);

            Assert.Equal(new[] { "web01", "web02", "db01", "app01", "app01" }, scope.ScopeObjects.Select(o => o["DisplayName"]));
            Assert.Null(scope.CapacityPlanningForecast);
            // Only part of the message is matched, so the rest of its wording can change without
            // breaking the test.
            Assert.Contains("not licensed", scope.ShowMessage);
        }
    }
}

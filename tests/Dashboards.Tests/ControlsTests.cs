/*
 * Checks TreeMapNode.ToTreeMap on the heat map rows from DataQueriesTests.ClusterHeatmap: hosts
 * form the root level and their VMs the children, each printed with its size and colour. It also
 * checks that a map whose only leaf has size 0 is empty after Initialize, and that a cell without
 * an MPInstance is rejected.
 */
using System;
using System.Linq;
using Cyleno.MP.Toolkit;
using Cyleno.Visualization.Library.Controls.TreeMap;
using Microsoft.EnterpriseManagement.Presentation.DataAccess;
using Xunit;

namespace Dashboards.Tests
{
    /// <summary>020's tree map data (its WPF parts do not run on Mono), fed by 022's heat map as the dashboard binds them.</summary>
    public class ControlsTests
    {
        [Fact]
        public void TreeMapNodesTakeTheHeatmapsSizesAndColours()
        {
            var data = TreeMapNode.ToTreeMap(DataQueriesTests.ClusterHeatmap().ToList());
            data.Initialize();

            // The hosts carry no size or colour of their own (S=0, C=NaN); the VM leaves carry the
            // heat map's values.
            Assert.Equal(new[] { "esx1.lab.local[S=0, C=NaN]", "esx2.lab.local[S=0, C=NaN]" }, data.Root.Select(n => n.ToString()));
            Assert.Equal(new[] { "web01[S=30, C=40]", "web02[S=75, C=60]" }, data.Root[0].Children.Select(n => n.ToString()));
            Assert.Equal(Dashboard.App01.ToString(), data.Root[1].Children.Last().NodeId);
            Assert.False(data.IsEmpty);

            var model = new ObservableDataModel();
            var leaf = model.BuildDataObject("Node", c => c.Prop("Data", model.BuildDataObject("Cell", d => d
                .Prop("MPInstance", model.BuildDataObject("Entity", i => i.Prop("Id", "x"))).Prop("DisplayText", "x").Prop("TreemapNodeSize", 0d))));
            var empty = TreeMapNode.ToTreeMap(new[] { leaf });
            empty.Initialize();
            Assert.True(empty.IsEmpty);
            // A cell without MPInstance fails already in ToTreeMap, before any Initialize.
            Assert.Throws<NullReferenceException>(() => TreeMapNode.ToTreeMap(new[] { model.BuildDataObject("Node", c => c.Prop("Data", model.BuildDataObject("Cell", d => d.Prop("DisplayText", "y")))) }));
        }
    }
}

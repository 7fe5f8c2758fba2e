/*
 * Tests dashboard library components on an ObservableDataModel. SCOMIntervalParserWrapper reads an
 * interval XML, and SimpleDataObjectCollectionMerge joins two inputs. PropertyDispatcher,
 * SimpleDataObjectConverter and GetFirstElementOrDefault map a management pack type onto an output
 * object through value definitions. Each component is given its inputs and a Notify call, and its
 * output is then read from a property; the order of these steps decides whether anything is
 * published.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cyleno.MP.Toolkit;
using Cyleno.Visualization.Library.Common;
using Cyleno.Visualization.Library.Common.SCOM;
using Microsoft.EnterpriseManagement.Presentation.DataAccess;
using Xunit;

namespace Dashboards.Tests
{
    public class CommonTests
    {
        /// <summary>
        /// The start is the base with a day offset of -1, and the end is the base itself. The
        /// parsed start therefore falls exactly one day before the end.
        /// </summary>
        const string Interval = "<Interval><Title>Last day</Title><Start><Base>2024-01-01T00:00:00Z</Base><Offset Type='Day'>-1</Offset></Start>"
                                + "<End><Base>2024-01-01T00:00:00Z</Base></End></Interval>";

        [Fact]
        public void IntervalParserReadsTitleStartAndEnd()
        {
            var parser = new SCOMIntervalParserWrapper(Interval);

            Assert.Equal("Last day", parser.Title);
            Assert.Equal(new DateTime(2023, 12, 31, 0, 0, 0, DateTimeKind.Utc), parser.GetIntervalStartDateTime().ToUniversalTime());
            Assert.Equal(new DateTime(2024, 1, 1, 0, 0, 0, DateTimeKind.Utc), parser.EndDateTime.ToUniversalTime());
        }

        [Fact]
        public void MalformedIntervalLeavesTheParserUninitialized()
        {
            // Cutting the last three characters leaves the closing Interval tag unfinished, so the
            // XML does not parse. The second input parses but has no End element. Neither
            // constructor throws: both leave Title null and both dates at DateTime.MinValue.
            var unclosed = new SCOMIntervalParserWrapper(Interval.Substring(0, Interval.Length - 3));
            var noEnd = new SCOMIntervalParserWrapper("<Interval><Title>x</Title><Start><Base>Now</Base></Start></Interval>");

            foreach (var parser in new[] { unclosed, noEnd })
            {
                Assert.Null(parser.Title);
                Assert.Equal(DateTime.MinValue, parser.StartDateTime);
                Assert.Equal(DateTime.MinValue, parser.EndDateTime);
            }
        }

        /// <summary>
        /// Builds a VM instance whose Id and DisplayName are both the given name; the merge test
        /// reads Id back to check the output's order.
        /// </summary>
        static IDataObject Vm(IDataModel model, string name)
        {
            return model.BuildDataObject("mpinstance://Cyleno.Virt.Library!Cyleno.Virt.VM", c => c.Prop("Id", name).Prop("DisplayName", name));
        }

        [Fact]
        public void CollectionMergeJoinsCopiesOfBothInputsAfterNotify()
        {
            var model = new ObservableDataModel();
            // The first input is a collection and the second a single object. The output holds
            // both, with the single object after the collection's items.
            var merge = new SimpleDataObjectCollectionMerge
            {
                InputCollection1 = new[] { Vm(model, "a"), Vm(model, "b") }.MakeCollection(model, true),
                InputCollection2 = Vm(model, "c")
            };
            var announced = new List<string>();
            merge.PropertyChanged += (s, e) => announced.Add(e.PropertyName);
            // Nothing is computed before Notify: the output stays null and no change has been
            // announced yet.
            Assert.Null(merge.OutputCollection);

            merge.Notify();

            Assert.Equal(new[] { "OutputCollection" }, announced);
            Assert.Equal("mpinstance://Cyleno.Virt.Library!Cyleno.Virt.VM[]", merge.OutputCollection.Type.Name);
            Assert.Equal(new[] { "a", "b", "c" }, merge.OutputCollection.Select(o => (string)o["Id"]));
            // The output objects are copies: none of them is contained in the first input.
            Assert.DoesNotContain(merge.OutputCollection, o => ((IEnumerable<IDataObject>)merge.InputCollection1).Contains(o));

            // After Notify, setting an input merges again at once. With the second input null, the
            // output is the first input instance itself, not a copy.
            merge.InputCollection2 = null;
            Assert.Same(merge.InputCollection1, merge.OutputCollection);
        }

        [Fact]
        public void PropertyDispatcherPublishesTheBehaviorsObject()
        {
            var model = new ObservableDataModel();
            // Each entry splits at ':' into a source property and an output property name.
            // FullyQualifiedName keeps its name, and DisplayName is published as Title.
            var definitions = new[] { "FullyQualifiedName:FullyQualifiedName", "DisplayName:Title" }.Select(d => model.BuildDataObject(SCOMMPConstants.ValueDefinitionXSD,
                c => c.Prop("PropertyName", d.Split(':')[0]).Prop("OutputPropertyName", d.Split(':')[1]))).ToList();
            var behavior = new CustomPropertyDispatcherBehavior { OutputEntityTypeName = "Selection", ValueDefinitions = definitions };
            behavior.Notify();
            var dispatcher = new PropertyDispatcher { Behavior = behavior };
            var announced = 0;
            dispatcher.PropertyChanged += (s, e) => announced++;
            // Builds a management pack type whose DisplayName is the text after '!' in its name.
            // The VM type's Title is therefore its class name without the pack prefix.
            Func<string, IDataObject> type = fqn => model.BuildDataObject(SCOMMPConstants.BaseManagementPackTypeXSD,
                c => c.Prop("FullyQualifiedName", fqn).Prop("DisplayName", fqn.Split('!')[1]).Prop("Abstract", false));

            // An In set before the dispatcher's Notify gives no output. After Notify, setting In
            // to an array publishes from its first element, the VM type. The whole sequence raises
            // PropertyChanged exactly once.
            dispatcher.In = type("Cyleno.Virt.Library!Cyleno.Virt.Host");
            Assert.Null(dispatcher.Out);
            dispatcher.Notify();
            dispatcher.In = new[] { type("Cyleno.Virt.Library!Cyleno.Virt.VM"), type("Cyleno.Virt.Library!Cyleno.Virt.Host") };

            var output = (IDataObject)dispatcher.Out;
            Assert.Equal(1, announced);
            Assert.Equal("Selection", output.Type.Name);
            Assert.Equal("Cyleno.Virt.Library!Cyleno.Virt.VM", output["FullyQualifiedName"]);
            Assert.Equal("Cyleno.Virt.VM", output["Title"]);
            // Abstract has no value definition, so the output type has no such property at all.
            Assert.Null(output.Type.Properties.FindProperty("Abstract"));

            // An input of the system entity type clears the output to null.
            dispatcher.In = type(SCOMMPConstants.SystemEntityFQN);
            Assert.Null(dispatcher.Out);
        }

        [Fact]
        public void ObjectsWithoutFullyQualifiedNameArePublished()
        {
            var model = new ObservableDataModel();
            var definitions = new[] { model.BuildDataObject(SCOMMPConstants.ValueDefinitionXSD, c => c.Prop("PropertyName", "DisplayName").Prop("OutputPropertyName", "Title")) };
            var behavior = new CustomPropertyDispatcherBehavior { OutputEntityTypeName = "Caption", ValueDefinitions = definitions };
            var converter = new SimpleDataObjectConverter { OutputEntityTypeName = "Caption", ValueDefinitions = definitions };
            behavior.Notify();
            converter.Notify();
            var dispatcher = new PropertyDispatcher { Behavior = behavior };
            var first = new GetFirstElementOrDefault { Converter = converter };
            // Here both components get Notify before their inputs, so setting the inputs alone
            // publishes. The input is mapped even though no definition names FullyQualifiedName.
            dispatcher.Notify();
            first.Notify();
            var vm = model.BuildDataObject(SCOMMPConstants.BaseManagementPackTypeXSD, c => c.Prop("FullyQualifiedName", "Cyleno.Virt.Library!Cyleno.Virt.VM").Prop("DisplayName", "VM"));

            dispatcher.In = vm;
            first.ManagedEntitiesIn = new[] { vm };

            Assert.Equal("VM", ((IDataObject)dispatcher.Out)["Title"]);
            Assert.Equal("VM", first.ManagedEntityOut["Title"]);
        }
    }
}

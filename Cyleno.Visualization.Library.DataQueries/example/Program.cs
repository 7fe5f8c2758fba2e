// Example host of the dashboard library (019-022): it does the console's part. It serves the
// sample management group (dashboards.xml, its times moved so that 2024-01-01T12:00Z is now, in a
// temporary file of its own, unless OPSMGR_DATA names other data) through the in-process data gateway, builds dashboard
// components up as the composition engine does (Unity), binds their inputs, calls Notify and
// prints what they publish. "--log" shows the data providers' log on the console.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using Cyleno.MP.Toolkit;
using Cyleno.Visualization.Library.Common.SCOM;
using Cyleno.Visualization.Library.DataQueries;
using Microsoft.EnterpriseManagement.Instrumentation.ErrorHandling;
using Microsoft.EnterpriseManagement.Presentation.DataAccess;
using Unity;

namespace Cyleno.Visualization.Library.Example
{
    static class Program
    {
        /// <summary>
        /// Every component built by Component&lt;T&gt; shares this error service and the gateway.
        /// Main sets Gateway before any component is built.
        /// </summary>
        static readonly TraceErrorService Errors = new TraceErrorService();
        static DataGateway Gateway;

        /// <summary>
        /// Returns 0 when the run completes and 1 after printing any exception. A failed
        /// infrastructure summary is only reported and does not change the exit code.
        /// </summary>
        static int Main(string[] args)
        {
            if (args.Contains("--log"))
                Trace.Listeners.Add(new ConsoleTraceListener());
            string sample = null;
            // A sample file is made only when OPSMGR_DATA is unset or empty. Otherwise sample
            // stays null, so the finally block deletes only a file this run created.
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("OPSMGR_DATA")))
                Environment.SetEnvironmentVariable("OPSMGR_DATA", sample = SampleData());
            Gateway = new DataGateway("localhost");
            var model = new ObservableDataModel();
            try
            {
                // A class given only by its full name; it is used below as both EntityClass and
                // ManagementPackClass.
                var vm = model.BuildDataObject(SCOMMPConstants.BaseManagementPackTypeXSD, c => c.Prop("FullyQualifiedName", "Cyleno.Virt.Library!Cyleno.Virt.VM"));

                var monitors = Component<GetMonitorHierarchy>();
                monitors.EntityClass = vm;
                // Publish blocks until the component raises PropertyChanged for Root, so Root is
                // read only after that.
                Publish(monitors, "Root", monitors.Notify);
                Console.WriteLine("Monitors of the virtual machines:");
                Print(monitors.Root, "", "Data", "DisplayName");

                var metrics = Component<GetManagementPackClassMetrics>();
                metrics.ManagementPackClass = vm;
                Publish(metrics, "Metrics", metrics.Notify);
                // The heat map below uses the first two of these metrics, so at least two must be
                // returned.
                Console.WriteLine("Metrics of the virtual machines: " + string.Join(", ", metrics.Metrics.Select(m => m["DisplayName"] + " (" + m["MetricType"] + ")")));

                var cluster = model.BuildDataObject("mpinstance://Cyleno.Virt.Library!Cyleno.Virt.Cluster", c => c.Prop("Id", "c1000000-0000-0000-0000-000000000001"));
                // Made with new instead of Component<T>, so nothing is injected into it. Its
                // outputs are read right after Notify, with no Publish wait.
                var consolidator = new HeatmapWidgetConfigurationConsolidator
                {
                    ScopeTargetEntities = new[] { model.BuildDataObject(SCOMMPConstants.MPInstanceWithRecursionLevelXSD, c => c.Prop("MPInstance", cluster).Prop("RecursionLevel", -1)) }.MakeCollection(model, true),
                    ScopeManagementPackTypes = new[] { "Host", "VM" }.Select(t => model.BuildDataObject(SCOMMPConstants.BaseManagementPackTypeXSD,
                        c => c.Prop("FullyQualifiedName", "Cyleno.Virt.Library!Cyleno.Virt." + t))).MakeCollection(model, true),
                    CellSizeMetric = metrics.Metrics.ElementAt(0),
                    CellColorMetric = metrics.Metrics.ElementAt(1),
                    ColorBoundMin = "0",
                    ColorBoundMax = "100",
                    TimeInterval = model.BuildDataObject("TimeInterval", c => c.Prop("Value", 3600)),
                    ShowColorRangeBar = true
                };
                consolidator.Notify();
                var heatmap = Component<HeatmapWidgetGetTreemapData>();
                // The consolidator's outputs become the heat map's inputs.
                heatmap.Configuration = consolidator.ConfigurationOut;
                heatmap.Personalization = consolidator.PersonalizationOut;
                Publish(heatmap, "TreeMap", heatmap.Notify);
                Console.WriteLine("Heat map of Cluster A (size: " + metrics.Metrics.ElementAt(0)["DisplayName"] + ", colour: " + metrics.Metrics.ElementAt(1)["DisplayName"] + "):");
                // Each top-level tree map node is printed with its whole subtree.
                foreach (var node in heatmap.TreeMap)
                    Print(node, "", "Data", "DisplayText", "TreemapNodeSize", "TreemapNodeColour");

                // The query is run directly against the gateway. Result blocks until the command
                // completes, and any failure arrives as an AggregateException that the outer
                // handler prints.
                var top = new GetTopNEntitiesByPerfQuery(new Guid("c1000000-0000-0000-0000-000000000001"), DateTime.UtcNow.AddHours(-1), DateTime.UtcNow, 3,
                    "VM", "CPU Usage %", "_Total", 20, true, 0, "Memory=MemoryMB").InvokeAsync(Gateway).Result;
                Console.WriteLine("Top 3 by CPU: " + string.Join(", ", top.Select(e => e["DisplayName"] + "=" + e["Value"] + " (" + e["Memory"] + " MB)")));

                var history = new GetStateHistoryQuery(new[] { new Guid("c1000000-0000-0000-0000-000000000001") }, "Cyleno.Virt.Library!Cyleno.Virt.VM",
                    "Cyleno.Virt.VM.CpuUsage", DateTime.UtcNow.AddHours(-4)).InvokeAsyncScalar(Gateway).Result;
                // History is cast to a sequence of data objects and InMaintenanceMode to bool. A
                // missing or differently typed value throws and ends the run with exit code 1.
                Console.WriteLine("CPU state of the virtual machines now: " + string.Join(", ", ((IEnumerable<IDataObject>)history["History"]).Select(h => h["CurrentState"] + ((bool)h["InMaintenanceMode"] ? " (maintenance)" : ""))));

                try
                {
                    // If this query fails, Wait rethrows the failure wrapped in
                    // AggregateException. Only its inner message is printed, and the run still
                    // returns 0.
                    new GetInfrastructureSummaryDataQuery(new[] { new Guid("c1000000-0000-0000-0000-000000000001") },
                        model.BuildDataObject("Objects", c => c.Prop("HealthStatus", model.CreateCollection()).Prop("ResourceUsage", model.CreateCollection())), false)
                        .InvokeAsyncScalar(Gateway).Wait();
                }
                catch (AggregateException ex)
                {
                    Console.WriteLine("Infrastructure summary: " + ex.InnerException.Message);
                }
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex);
                return 1;
            }
            finally
            {
                // Runs whether or not the steps succeeded.
                if (sample != null)
                    File.Delete(sample);
            }
        }

        static string SampleData()
        {
            // The shift is the distance from the fixed reference instant to now. Adding it to
            // every time makes the reference instant fall on the present.
            var shift = DateTime.UtcNow - new DateTime(2024, 1, 1, 12, 0, 0, DateTimeKind.Utc);
            var data = XElement.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "dashboards.xml"));
            // Only attributes named Time, Start or End are shifted, at any depth. Each is read as
            // a DateTime, converted to UTC, shifted and written back in round-trip ("o") format.
            // Example: a value one hour before the reference instant becomes one hour ago.
            foreach (var a in data.Descendants().Attributes().Where(a => a.Name == "Time" || a.Name == "Start" || a.Name == "End"))
                a.Value = (((DateTime)a).ToUniversalTime() + shift).ToString("o");
            // GetTempFileName creates an empty file with a unique name, which Save then
            // overwrites; Main deletes it at the end.
            var path = Path.GetTempFileName();
            data.Save(path);
            return path;
        }

        static T Component<T>() where T : new()
        {
            // Each component gets a fresh container holding only the gateway and the error
            // service. BuildUp injects into an object that is already constructed, which is why T
            // needs a parameterless constructor.
            var container = new UnityContainer();
            container.RegisterInstance<IDataGateway>(Gateway);
            container.RegisterInstance<IDisplayErrorService>(Errors);
            return container.BuildUp(new T());
        }

        /// <summary>Runs the action and waits until the component publishes the property.</summary>
        static void Publish(INotifyPropertyChanged component, string propertyName, Action action)
        {
            using (var published = new ManualResetEventSlim())
            {
                // The handler is attached before the action runs, so a property published during
                // the action itself is not missed.
                component.PropertyChanged += (s, e) => { if (e.PropertyName == propertyName) published.Set(); };
                action();
                // If the property is not published within 30 seconds, a TimeoutException ends the
                // run.
                if (!published.Wait(TimeSpan.FromSeconds(30)))
                    throw new TimeoutException(component.GetType().Name + " did not publish " + propertyName + ".");
            }
        }

        /// <summary>Prints a tree of {Data, Children} objects, a node per line.</summary>
        static void Print(IDataObject node, string indent, string dataProperty, params string[] properties)
        {
            // The node's dataProperty value must be an IDataObject. Property values that are null
            // are left out of the printed line.
            var data = (IDataObject)node[dataProperty];
            Console.WriteLine(indent + string.Join(" ", properties.Select(p => data[p]).Where(v => v != null)));
            // Each level is indented two more spaces. A node with no Children sequence ends the
            // recursion.
            foreach (var child in (node["Children"] as IEnumerable<IDataObject>) ?? Enumerable.Empty<IDataObject>())
                Print(child, indent + "  ", dataProperty, properties);
        }
    }
}

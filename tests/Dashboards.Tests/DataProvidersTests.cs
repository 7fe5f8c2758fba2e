/*
 * Runs the dashboard data queries and performance provider commands against Dashboard.Gateway over
 * a sample group: a cluster with two hosts and four VMs. It checks the group's classes, monitors,
 * state history and performance data. Query objects run through InvokeAsync or InvokeAsyncScalar
 * and are awaited by reading Result. Raw provider commands go through Execute with name and value
 * pairs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cyleno.MP.Toolkit;
using Cyleno.Visualization.Library.DataQueries;
using Microsoft.EnterpriseManagement.Presentation.DataAccess;
using Xunit;

namespace Dashboards.Tests
{
    /// <summary>021's commands, called through 022's query proxies and the gateway, over the sample management group.</summary>
    public class DataProvidersTests
    {
        const string Vm = "Cyleno.Virt.Library!Cyleno.Virt.VM";

        /// <summary>
        /// Asynchronous calls report errors as an AggregateException. Flatten unwraps nested ones,
        /// and Single fails the test unless exactly one inner exception remains; that exception is
        /// returned so its type can be checked.
        /// </summary>
        static Exception Fault(Action action)
        {
            var error = Assert.ThrowsAny<AggregateException>(action);
            return error.Flatten().InnerExceptions.Single();
        }

        [Fact]
        public void ManagementPackClassesAreListedByFullyQualifiedName()
        {
            var all = new GetManagementPackClassesQuery(false).InvokeAsync<IDataObject>(Dashboard.Gateway).Result
                .Select(c => c.Property<string>("FullyQualifiedName")).ToList();
            // Passing true leaves out abstract classes: the result equals the full list without
            // its first entry, System.Entity.
            var concrete = new GetManagementPackClassesQuery(true).InvokeAsync<IDataObject>(Dashboard.Gateway).Result
                .Select(c => c.Property<string>("FullyQualifiedName")).ToList();

            Assert.Equal(new[] { "System.Library!System.Entity", "Cyleno.Virt.Library!Cyleno.Virt.Cluster", "Cyleno.Virt.Library!Cyleno.Virt.Host", Vm }, all);
            Assert.Equal(all.Skip(1), concrete);
        }

        [Fact]
        public void MonitoringObjectsHierarchyFollowsTheRecursionClasses()
        {
            // The hierarchy starts at the cluster and descends only through the Host and VM
            // classes, loading just DisplayName for each object.
            var roots = new GetMonitoringObjectsHierarchyQuery(new[] { Dashboard.Cluster }, new[] { "Cyleno.Virt.Library!Cyleno.Virt.Host", Vm },
                new[] { "DisplayName" }, null).InvokeAsync<IDataObject>(Dashboard.Gateway).Result.ToList();

            // Declared null first so the lambda can call itself. Each node prints its object's
            // DisplayName followed by its children in parentheses; a node whose Children is null
            // prints the name alone.
            Func<IDataObject, string> print = null;
            print = node => ((IDataObject)node["Data"])["DisplayName"] + (node["Children"] == null ? ""
                : "(" + string.Join(",", ((IEnumerable<IDataObject>)node["Children"]).Select(print)) + ")");
            Assert.Equal("Cluster A(esx1.lab.local(web01,web02),esx2.lab.local(db01,app01))", print(roots.Single()));
            // The first host's first child is a VM, whose data object has the mpinstance type of
            // the VM class.
            Assert.Equal("mpinstance://" + Vm, ((IDataObject)((IEnumerable<IDataObject>)((IEnumerable<IDataObject>)roots[0]["Children"]).First()["Children"]).First()["Data"]).Type.Name);
        }

        [Fact]
        public void MonitorHierarchyOfAClassIncludesItsBaseClassesMonitors()
        {
            // The monitors of a class include those inherited from its base classes, so the VM's
            // tree reaches up to the Entity Health root.
            var root = new GetMonitorHierarchyQuery(Vm).InvokeAsyncScalar<IDataObject>(Dashboard.Gateway).Result;

            Func<IDataObject, string> print = null;
            print = node => ((IDataObject)node["Data"])["DisplayName"] + (node["Children"] == null ? ""
                : "(" + string.Join(",", ((IEnumerable<IDataObject>)node["Children"]).Select(print)) + ")");
            Assert.Equal("Entity Health(Availability(Power State),Performance(CPU Usage))", print(root));
            Assert.Equal("Cyleno.Virt.VM.PowerState", ((IDataObject)((IEnumerable<IDataObject>)((IEnumerable<IDataObject>)root["Children"]).First()["Children"]).First()["Data"])["Name"]);

            // A class that cannot be found faults the task with ObjectNotFoundException, unwrapped
            // here by Fault.
            Assert.IsType<Cyleno.Visualization.Library.DataProviders.ObjectNotFoundException>(
                Fault(() => new GetMonitorHierarchyQuery("Cyleno.Virt.Library!Cyleno.Virt.Datastore").InvokeAsyncScalar<IDataObject>(Dashboard.Gateway).Wait()));
        }

        [Fact]
        public void StateHistoryGivesTheScopesObjectsStatesAndChanges()
        {
            var start = DateTime.UtcNow.AddHours(-4);
            var result = new GetStateHistoryQuery(new[] { Dashboard.Cluster }, Vm, "Cyleno.Virt.VM.CpuUsage", start)
                .InvokeAsyncScalar<IDataObject>(Dashboard.Gateway).Result;

            // The targets are the cluster's VMs, in the same order as the History entries, so
            // index 2 below is db01 and index 3 is app01.
            var targets = ((IEnumerable<IDataObject>)result["TargetGuids"]).Select(t => (Guid)t["Id"]).ToList();
            Assert.Equal(new[] { Dashboard.Web01, Dashboard.Web02, Dashboard.Db01, Dashboard.App01 }, targets);
            var history = ((IEnumerable<IDataObject>)result["History"]).ToList();
            Assert.Equal(new byte[] { 0, 2, 2, 0 }, history.Select(h => (byte)h["CurrentState"]));
            Assert.Equal(new[] { false, false, false, true }, history.Select(h => (bool)h["InMaintenanceMode"]));
            var db01 = ((IEnumerable<IDataObject>)history[2]["StateHistory"]).Select(c => (byte)c["OldState"] + ">" + (byte)c["NewState"]);
            Assert.Equal(new[] { "1>3", "3>2" }, db01);
            // An object with no state changes in the window has a null StateHistory rather than an
            // empty list.
            Assert.Null(history[0]["StateHistory"]);
            Assert.Single((IEnumerable<IDataObject>)history[3]["MaintenanceModeHistory"]);
        }

        [Fact]
        public void TopNEntitiesByPerfOrdersTheScopesObjectsByTheirAverage()
        {
            // top picks the highest averages first and false the lowest, and n limits the count.
            // The last argument names extra columns as name=source pairs, here Memory and Os.
            Func<bool, int, string, string[]> topN = (top, n, objectName) => new GetTopNEntitiesByPerfQuery(Dashboard.Cluster, DateTime.UtcNow.AddHours(-1), DateTime.UtcNow, n,
                    objectName, "CPU%", "%", 20, top, top ? 0 : 1, "Memory=MemoryMB;Os=[Cyleno.Virt.VM].GuestOS")
                .InvokeAsync<IDataObject>(Dashboard.Gateway).Result.Select(e => e["DisplayName"] + "=" + e["Value"] + "," + e["Memory"] + "," + e["Os"]).ToArray();

            Assert.Equal(new[] { "db01=90,16384,Windows", "web02=75,4096,Linux" }, topN(true, 2, "VM"));
            // Asking for the bottom three returns them in ascending order of their average: 5, 25,
            // 75.
            Assert.Equal(new[] { "app01=5,8192,Windows", "web01=25,4096,Linux", "web02=75,4096,Linux" }, topN(false, 3, "VM"));
            // A host has no guest OS: it is projected as "n/a".
            Assert.Equal(new[] { "db01=90,16384,Windows", "web02=75,4096,Linux", "esx1.lab.local=50,262144,n/a" }, topN(true, 3, "%"));
        }

        [Fact]
        public void PerformanceCountersOfTheScopeGiveTheirSeriesValues()
        {
            const string provider = "Cyleno.Visualization.Library.DataProviders!PerformanceDataProvider/";
            var counters = ((IEnumerable<IDataObject>)Execute(new AsyncDataCommand<IDataObject>(provider + "GetPerformanceCountersByObjectCounterInstanceManagedEntity"),
                "perfObjectName", "VM", "perfCounterName", "CPU%", "perfCounterInstanceName", "%", "managedEntityIds", new[] { Dashboard.Cluster },
                "startDateTime", DateTime.UtcNow.AddHours(-1), "getDistinctPerfCounters", false)).ToList();
            // Reads web01's CPU series from the first counter; points is passed as
            // numberOfDataPoints.
            Func<int, IEnumerable<double>> web01 = points => ((IEnumerable<IDataObject>)((IDataObject)Execute(new AsyncDataCommandScalar<IDataObject>(provider + "GetPerformanceDataForASingleSeries"),
                "startDateTime", DateTime.UtcNow.AddHours(-1), "endDateTime", DateTime.UtcNow, "numberOfDataPoints", points, "managedEntityId", counters[0]["ManagedEntityId"],
                "performanceRuleInstanceRowId", counters[0]["PerformanceRuleInstanceRowId"], "dataPointReductionMethod", "Raw"))["DataSet"]).Select(d => (double)d["DependentValue"]);

            Assert.Equal(new[] { "web01", "web02", "db01", "app01" }, counters.Select(c => c["DisplayName"]));
            Assert.All(counters, c => Assert.Equal("VM__CPU Usage %___Total", c["Id"]));
            Assert.Equal(new[] { 20.0, 30.0 }, web01(0));
            // Asking for one point reduces the two raw values, 20 and 30, to their mean of 25.
            Assert.Equal(new[] { 25.0 }, web01(1));
        }

        /// <summary>Runs a command with its parameters (name, value, ...) through the gateway.</summary>
        static object Execute(DataCommand command, params object[] parameters)
        {
            // Parameters alternate between name and value: each even index is cast to the
            // parameter name, and the next entry becomes its value.
            for (int i = 0; i < parameters.Length; i += 2)
                command.Parameters[(string)parameters[i]] = parameters[i + 1];
            return Dashboard.Gateway.Execute(command);
        }
    }
}

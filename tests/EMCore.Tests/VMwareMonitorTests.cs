/*
 * Runs the VMware plug-in of the core against a local vCenter service started by
 * EmHost.StartVCenter, which returns the port it listens on. Targets are built from host, port,
 * user and password. Their topology is read either through GetTopologyAsync or through a data
 * access made by ViDataAccessFactory. The checks cover the platform and API version properties, a
 * cluster with its hosts, a vCenter reporting API 2.5, and the error a wrong password raises.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Cyleno.EMS.Core;
using Cyleno.EMS.Core.Data.Model;
using Stubs.VCenter;
using Xunit;

namespace EMCore.Tests
{
    /// <summary>
    /// The VMware plug-in (034), loaded by the EM core, against the vCenter stand-in serving
    /// stubs/vcenter/inventory.xml on plain HTTP.
    /// </summary>
    public class VMwareMonitorTests
    {
        [Fact]
        public void TargetTopologyIsReadFromTheVCenter()
        {
            int port = EmHost.StartVCenter();
            var target = new Target("127.0.0.1", port, "administrator@vsphere.local", "vmware", null);

            // .Result blocks the test thread until the topology arrives, and any error surfaces
            // wrapped in an AggregateException.
            var result = target.GetTopologyAsync(CancellationToken.None).Result;

            Assert.Equal("vCenter", result.Properties["Platform"].ToString());
            // The version is compared as a string, while Platform above is compared through
            // ToString.
            Assert.Equal("6.0", result.Properties["ApiVersion"]);
            var elements = result.Result.GetAllTopologyElements().ToDictionary(e => e.ID);
            var cluster = elements["domain-c20"];
            Assert.Equal(DataType.Cluster, cluster.GetDataType());
            Assert.Equal(new[] { "host-25", "host-26" }, cluster.Children.Select(h => h.ID).OrderBy(id => id));
            Assert.Equal(2, elements["host-25"].Attributes["VMsCount"]);
            Assert.Equal(2, elements.Values.Single(e => e.GetDataType() == DataType.DatastoreContainer).Attributes["DatastoreCount"]);
        }

        /// <summary>The target test's data access (030's factory loads it by name) on an API 2.5 vCenter.</summary>
        [Fact]
        public void TopologyIsFilledFromAnApi25VCenter()
        {
            var inventory = Inventory.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "inventory.xml"));
            // The inventory's reported API version is changed before the service starts, so the
            // service answers as an API 2.5 vCenter.
            inventory.About.apiVersion = "2.5";
            int port = EmHost.StartVCenter(inventory);
            var topology = new Topology();

            var target = new Target("127.0.0.1", port, "administrator@vsphere.local", "vmware", null);
            using (var access = ViDataAccessFactory.CreateFor(VirtualizationPlatform.vCenter, target.ConnectionSettings))
            {
                // Connect comes before Fill, which adds the vCenter's elements under the given
                // container.
                access.Connect();
                access.Fill(topology.Container);
            }

            Assert.Equal(DataType.Cluster, topology.GetAllTopologyElements().Single(e => e.ID == "domain-c20").GetDataType());
        }

        [Fact]
        public void AWrongPasswordIsReportedAsInvalidCredentials()
        {
            int port = EmHost.StartVCenter();
            var target = new Target("127.0.0.1", port, "administrator@vsphere.local", "wrong", null);

            // Wait wraps the failure in an AggregateException, and Flatten unwraps nested ones so
            // that Single finds the one underlying error.
            var error = Assert.Throws<AggregateException>(() => target.GetTopologyAsync(CancellationToken.None).Wait()).Flatten().InnerExceptions.Single();

            // The check is on the exception's type name, so it accepts any type whose name
            // contains InvalidCredentials.
            Assert.Contains("InvalidCredentials", error.GetType().ToString());
        }
    }
}

using System;
using System.IO;
using System.Linq;
using System.Threading;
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
        /// <summary>Starts the stand-in on a free port below 32767 (the connector's limit).</summary>
        internal static int StartVCenter()
        {
            Environment.SetEnvironmentVariable("VIM_SDK_SCHEME", "http");
            var server = new VCenterServer(Inventory.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "inventory.xml")));
            var random = new Random();
            for (;;)
            {
                int port = random.Next(10000, 32767);
                try
                {
                    server.Start(port);
                    return port;
                }
                catch (Exception)
                {
                }
            }
        }

        [Fact]
        public void TargetTopologyIsReadFromTheVCenter()
        {
            int port = StartVCenter();
            var target = new Target("127.0.0.1", port, "administrator@vsphere.local", "vmware", null);

            var result = target.GetTopologyAsync(CancellationToken.None).Result;

            Assert.Equal("vCenter", result.Properties["Platform"].ToString());
            Assert.Equal("6.0", result.Properties["ApiVersion"]);
            var elements = result.Result.GetAllTopologyElements().ToDictionary(e => e.ID);
            var cluster = elements["domain-c20"];
            Assert.Equal(DataType.Cluster, cluster.GetDataType());
            Assert.Equal(new[] { "host-25", "host-26" }, cluster.Children.Select(h => h.ID).OrderBy(id => id));
            Assert.Equal(2, elements["host-25"].Attributes["VMsCount"]);
            Assert.Equal(2, elements.Values.Single(e => e.GetDataType() == DataType.DatastoreContainer).Attributes["DatastoreCount"]);
        }

        [Fact]
        public void AWrongPasswordIsReportedAsInvalidCredentials()
        {
            int port = StartVCenter();
            var target = new Target("127.0.0.1", port, "administrator@vsphere.local", "wrong", null);

            var error = Assert.Throws<AggregateException>(() => target.GetTopologyAsync(CancellationToken.None).Wait()).Flatten().InnerExceptions.Single();

            Assert.Contains("InvalidCredentials", error.GetType().ToString());
        }
    }
}

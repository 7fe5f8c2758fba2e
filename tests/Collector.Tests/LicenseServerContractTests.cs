using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using Cyleno.LicenseServer;
using LandaRia;
using LsCommon;
using Xunit;

namespace Collector.Tests
{
    public class LicenseServerContractTests
    {
        // Test double of the EM's licence server (001 LicenseServer), answering one poll.
        public class PollServer : MarshalByRefObject, ILicenseServer
        {
            /// <summary>
            /// Only pollByGUID returns data. The other members return fixed values or nothing.
            /// </summary>
            public int register(string clientType, string name, string version, string parameters) { return 1; }
            public int register(string clientType, string name, string version, string parameters, int id) { return id; }
            public void register(string product, string name, string version, string parameters, string guid, int id) { }
            public void register(string clientType, string name, string version, string parameters, string guid) { }
            public void unregister(int id) { }
            public void unregisterByGUID(string guid) { }
            public IPollResult[] poll(int id) { return null; }
            public string getLicenseField(string product, string name) { return null; }
            public CollectorOptions getDefaultCollectorOptions() { return null; }

            public IPollResult[] pollByGUID(string guid)
            {
                CollectorOptions options = new CollectorOptions();
                options.Add("CmdServer", "True");
                options.Add("IntervalCount", "6");
                HostConnSpec spec = new HostConnSpec("admin", "secret", 443);
                // The host name carries the guid argument, so the assertion below shows the guid
                // reached the server.
                MonitoringHost host = new MonitoringHost("vc1." + guid, HostType.VC, "VC:api6", spec, true, false, false, 0,
                    new[] { new EsxObject("/dc/host/esx01", "host-1", true, spec) }, true, "");
                return new IPollResult[]
                {
                    new Job("job-1", options, DataFilter.getDefaultValues(), host, true, "group-d1", new[] { "esx01" }),
                    new Command(CommandCode.UPDATE_COLLECTOR_SETTINGS)
                };
            }
        }

        [Fact]
        public void JobWithOptionsCrossesLoopbackRemoting()
        {
            // Binding port 0 lets the OS pick a free port. The listener is stopped so the remoting
            // channel can take that port.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            TcpServerChannel channel = new TcpServerChannel("lstest", port, null);
            ChannelServices.RegisterChannel(channel, false);
            // Singleton mode serves every call from one PollServer. The URI must match the one the
            // client asks for below.
            RemotingConfiguration.RegisterWellKnownServiceType(typeof(PollServer), "Cyleno/LicenseServer", WellKnownObjectMode.Singleton);
            try
            {
                // The call goes over the TCP channel, so each field asserted below must come
                // through remoting intact.
                ILicenseServer ls = Discovering.getByUri("tcp://127.0.0.1:" + port + "/Cyleno/LicenseServer");
                IPollResult[] results = ls.pollByGUID("g1");

                Job job = Assert.IsType<Job>(results[0]);
                Assert.Equal("job-1", job.Id);
                // Options come back in the order they were added.
                Assert.Equal(new[] { "CmdServer=True", "IntervalCount=6" }, job.Options.Select(o => o.Name + "=" + o.Value));
                Assert.Equal(8, job.DataFilter.VirtualMachineNetStats);
                // 'vc1.' plus the guid 'g1' sent in pollByGUID.
                Assert.Equal("vc1.g1", job.MonitoringHosts.Hostname);
                Assert.Equal(443, job.MonitoringHosts.ConnectionSpec.Port);
                Assert.Equal("esx01", job.MonitoringHosts.Objects[0].HostName);
                Assert.Equal(new[] { "esx01" }, job.LicensedHosts);
                Assert.Equal(CommandCode.UPDATE_COLLECTOR_SETTINGS, Assert.IsType<Command>(results[1]).Code);
            }
            finally
            {
                // Unregistering the channel frees the port for other tests.
                ChannelServices.UnregisterChannel(channel);
            }
        }
    }
}

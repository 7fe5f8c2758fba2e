using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using ixtaNex;
using ixtaNex.Collectors;
using Stubs.VCenter;
using Xunit;

// The tests share the collector's singletons (working directory, shared sessions, command server).
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Collector.Tests
{
    // The vCenter stand-in over HTTPS on a free port with this project's inventory.xml, and the
    // collector's target for it (the collector's working directory is the test directory; its
    // targets, as the service loads them from the registry, are none).
    public sealed class StandIn : IDisposable
    {
        public static readonly string Dir = AppDomain.CurrentDomain.BaseDirectory;
        public readonly VCenterServer Server;
        public readonly Inventory Inventory;
        public readonly Target Target;

        public StandIn()
        {
            Branding.getInstance().setWorkingDirectory(Dir);
            TargetManager.getInstance().loadTargets();
            Inventory = Inventory.Load(Path.Combine(Dir, "inventory.xml"));
            Server = new VCenterServer(Inventory);
            int port = FreePort();
            Server.Start(port, true);
            Target = new Target("127.0.0.1", "VC:api6", "collector@vsphere.local", "Secret1!", port.ToString(), "");
        }

        public static int FreePort()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public void Dispose()
        {
            Server.Stop();
        }
    }
}

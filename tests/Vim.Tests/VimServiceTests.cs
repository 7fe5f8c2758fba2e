using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Web.Services.Protocols;
using Stubs.VCenter;
using VimApi60;
using Xunit;

namespace Vim.Tests
{
    // VimService against the vCenter stand-in, started on a free port with tests/Vim.Tests/inventory.xml.
    public class VimServiceTests
    {
        /// <summary>
        /// The ServiceInstance reference that every vSphere session starts from, asking for the
        /// service content.
        /// </summary>
        static readonly ManagedObjectReference ServiceInstance = new ManagedObjectReference { type = "ServiceInstance", Value = "ServiceInstance" };

        static VCenterServer StartServer()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var server = new VCenterServer(Inventory.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "inventory.xml")));
            server.Start(port);
            return server;
        }

        [Fact]
        public void LogsInAndReadsNamesAndPowerStatesOfTheVmsOfADatacenter()
        {
            var server = StartServer();
            try
            {
                // The CookieContainer keeps the session cookie set by Login, which later calls
                // need in order to count as authenticated.
                var service = new VimService { Url = server.Url, CookieContainer = new CookieContainer() };
                var content = service.RetrieveServiceContent(ServiceInstance);
                Assert.Equal("6.0", content.about.apiVersion);
                Assert.NotNull(service.Login(content.sessionManager, "administrator@vsphere.local", "Secret1!", null));

                // visitFolders recurses through childEntity by naming itself in its selectSet;
                // dcToVmFolder moves from a datacenter to its vmFolder and hands over to
                // visitFolders.
                var visitFolders = new TraversalSpec { name = "visitFolders", type = "Folder", path = "childEntity", selectSet = new[] { new SelectionSpec { name = "visitFolders" } } };
                var dcToVmFolder = new TraversalSpec { name = "dcToVmFolder", type = "Datacenter", path = "vmFolder", skip = true, skipSpecified = true, selectSet = new SelectionSpec[] { visitFolders } };
                // The datacenter and its vmFolder are both skipped, so only objects reached below
                // them are returned, with name and power state for VirtualMachine objects.
                var spec = new PropertyFilterSpec
                {
                    propSet = new[] { new PropertySpec { type = "VirtualMachine", pathSet = new[] { "name", "runtime.powerState" } } },
                    objectSet = new[] { new ObjectSpec { obj = new ManagedObjectReference { type = "Datacenter", Value = "datacenter-2" }, skip = true, skipSpecified = true, selectSet = new SelectionSpec[] { dcToVmFolder } } },
                };
                // Each ObjectContent becomes a name-to-power-state entry, and ToDictionary throws
                // if two VMs share a name.
                var vms = service.RetrieveProperties(content.propertyCollector, new[] { spec })
                    .ToDictionary(oc => oc.propSet.Single(p => p.name == "name").val, oc => oc.propSet.Single(p => p.name == "runtime.powerState").val);

                Assert.Equal(2, vms.Count);
                Assert.Equal(VirtualMachinePowerState.poweredOn, vms["web01"]);
                Assert.Equal(VirtualMachinePowerState.poweredOff, vms["db01"]);

                service.Logout(content.sessionManager);
                // After Logout the same call must fail, with NotAuthenticatedFault as the detail's
                // first child.
                var loggedOut = Assert.Throws<SoapException>(() => service.RetrieveProperties(content.propertyCollector, new[] { spec }));
                Assert.Equal("NotAuthenticatedFault", loggedOut.Detail.FirstChild.LocalName);
            }
            finally
            {
                server.Stop();
            }
        }

        [Fact]
        public void RefusesAWrongPasswordWithInvalidLoginFault()
        {
            var server = StartServer();
            try
            {
                var service = new VimService { Url = server.Url, CookieContainer = new CookieContainer() };
                var content = service.RetrieveServiceContent(ServiceInstance);
                var e = Assert.Throws<SoapException>(() => service.Login(content.sessionManager, "administrator@vsphere.local", "wrong", null));
                // The VMware plug-in (034) maps the detail's first element, less "Fault", to InvalidLogin.
                Assert.Equal("InvalidLoginFault", e.Detail.ChildNodes.OfType<System.Xml.XmlElement>().First().LocalName);
            }
            finally
            {
                server.Stop();
            }
        }
    }
}

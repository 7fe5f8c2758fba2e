using System;
using System.IO;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Security;
using Cyleno.Psves;
using EMCore.Tests;
using EmCollector = Cyleno.EMS.Core.Data.Model.Collector;

namespace PowerShell.Tests
{
    /// <summary>
    /// The EM's client API served in this process behind its licence check, with the test's
    /// Enterprise Plus licence handed to the working state and to the client API as the EM's start
    /// does; one collector registered in the default monitoring group; the vCenter stand-in.
    /// </summary>
    public sealed class EmFixture
    {
        internal readonly EmHost Em = new EmHost();
        internal readonly EmCollector Collector;
        internal readonly int VCenterPort;

        public EmFixture()
        {
            var license = TestLicense.Create(8, 4);
            Em.State.Restore(license);
            Em.Licence.DistributeLicense(license);
            using (Em.State.ReadWriteLock.AcquireWriteLock(60000))
            {
                Collector = new EmCollector("collector01", Guid.NewGuid().ToString(), Em.State.MonitoringGroups.DefaultMonitoringGroup, true, "8.0", "/opt/collector");
                Em.State.Collectors.Add(Collector);
            }

            VCenterPort = EmHost.StartVCenter();
        }

        /// <summary>
        /// A PowerShell session with the module loaded and, unless told not to, its shell client
        /// connected to the EM; $vcenterUser holds the vCenter stand-in's user.
        /// </summary>
        internal Runner Shell(bool connect = true)
        {
            var shell = new Runner(typeof(VesConnection).Assembly) { Host = new StringWriter(), Input = new StringReader("") };
            var password = new SecureString();
            foreach (char c in "vmware")
                password.AppendChar(c);
            shell.SetVariable("vcenterUser", new PSCredential("administrator@vsphere.local", password));
            if (connect)
                shell.Invoke("Start-VEShellClient 127.0.0.1 " + Em.Port);
            return shell;
        }
    }
}

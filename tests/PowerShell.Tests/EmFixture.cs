using System;
using System.Collections.Generic;
using System.IO;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Security;
using Cyleno.Psves;
using EMCore.Tests;
using EvreVel;
using Stubs.VCenter;
using EmCollector = Cyleno.EMS.Core.Data.Model.Collector;

namespace PowerShell.Tests
{
    /// <summary>
    /// A licence of the test's own values, with every property the licence data shows.
    /// </summary>
    internal sealed class ModuleLicense : CylenoLicense, CylenoLicenseStore, CheckResult
    {
        private readonly Dictionary<string, object> m_values = new Dictionary<string, object>
        {
            { "Company", "Test Lab" }, { "Product", "Cyleno Management Pack" }, { "Description", "" },
            { "E-mail", "admin@test.lab" }, { "First name", "Ada" }, { "Last name", "Admin" }, { "Version", "8.0" },
            { "License type", "Full License" }, { "SupportID", "S-1" }, { "CPU sockets (vSphere)", 8 }, { "CPU sockets (Hyper-V)", 4 },
            { "Expiration date", DateTime.Today.AddYears(1) }, { "Support expiration date", DateTime.Today.AddYears(1) },
        };

        public static Cyleno.EMS.Core.Licensing.License Create(string edition)
        {
            var license = new ModuleLicense();
            license.m_values["Edition"] = edition;
            return new Cyleno.EMS.Core.Licensing.License(license, license, "LSIG-" + Guid.NewGuid().ToString("N"));
        }

        public bool FindProperty(string name, out object value) { return m_values.TryGetValue(name, out value); }
        public object GetProperty(string name) { return m_values[name]; }
        public CheckResult CheckVersion(int major, int minor) { return this; }
        public CheckResult CheckExpDate() { return this; }
        public CheckResult CheckSuppExpDate() { return this; }
        public CylenoLicense GetLicenseForProduct(string productName) { return this; }
        public CheckStatus Status { get { return CheckStatus.CS_OK; } }
        public string Message { get { return null; } }
    }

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
            var license = ModuleLicense.Create("Enterprise Plus");
            Em.State.Restore(license);
            Em.Licence.DistributeLicense(license);
            using (Em.State.ReadWriteLock.AcquireWriteLock(60000))
            {
                Collector = new EmCollector("collector01", Guid.NewGuid().ToString(), Em.State.MonitoringGroups.DefaultMonitoringGroup, true, "8.0", "/opt/collector");
                Em.State.Collectors.Add(Collector);
            }

            Environment.SetEnvironmentVariable("VIM_SDK_SCHEME", "http");
            var vcenter = new VCenterServer(Inventory.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "inventory.xml")));
            for (var random = new Random(); ; )
            {
                try
                {
                    vcenter.Start(VCenterPort = random.Next(10000, 32767));
                    break;
                }
                catch (Exception)
                {
                }
            }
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

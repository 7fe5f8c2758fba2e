/*
 * Builds the environment the EM tests run in. TestLicense is a licence with fixed values that
 * passes every check, LicenseDispatcher hands it to the client API and the Hyper-V discovery, and
 * AlertLog records alerts. EmHost wires a fresh working state, the discovery service and the
 * client API service onto a TCP channel of this process. Tests connect through EmHost.Connect and
 * can start a vCenter server with StartVCenter.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using Cyleno.EMS.ClientAPI;
using Cyleno.EMS.Core;
using Cyleno.EMS.Core.ClientAPI;
using Cyleno.EMS.Core.HealthManagement;
using Cyleno.EMS.Core.Licensing;
using Cyleno.ZentaRia.HyperV;
using Cyleno.ZentaRia.HyperV.Licensing;
using EvreVel;
using Stubs.VCenter;

namespace EMCore.Tests
{
    /// <summary>
    /// A licence of the test's own values: the licence engine here refuses every licence, so the
    /// tests of what the licence checks guard begin behind them.
    /// </summary>
    internal sealed class TestLicense : CylenoLicense, CylenoLicenseStore, CheckResult
    {
        private readonly Dictionary<string, object> m_values;

        /// <summary>
        /// Stores each licence property under its display name; the support expiry uses the same
        /// date as the licence expiry.
        /// </summary>
        private TestLicense(int vSphereSockets, int hyperVSockets, string edition, DateTime expires, string type)
        {
            m_values = new Dictionary<string, object>
            {
                { "CPU sockets (vSphere)", vSphereSockets },
                { "CPU sockets (Hyper-V)", hyperVSockets },
                { "Edition", edition },
                { "License type", type },
                { "Expiration date", expires },
                { "Company", "Test Company" },
                { "Product", "Cyleno Management Pack" },
                { "Description", "Test licence" },
                { "E-mail", "admin@test.lab" },
                { "First name", "Ada" },
                { "Last name", "Tester" },
                { "Version", "8.0" },
                { "SupportID", "S-1" },
                { "Support expiration date", expires },
            };
        }

        public static License Create(int vSphereSockets, int hyperVSockets, string edition = "Enterprise Plus",
            DateTime? expires = null, string type = "Full License")
        {
            // Without a date, the licence runs for one year from now. The signature gets a new
            // Guid on each call, so no two licences share one.
            var license = new TestLicense(vSphereSockets, hyperVSockets, edition, expires ?? DateTime.Now.AddDays(365), type);
            return new License(license, license, "LSIG-" + Guid.NewGuid().ToString("N"));
        }

        /// <summary>
        /// An unknown name gives false here, while GetProperty throws KeyNotFoundException for it.
        /// </summary>
        public bool FindProperty(string name, out object value) { return m_values.TryGetValue(name, out value); }
        public object GetProperty(string name) { return m_values[name]; }
        /// <summary>
        /// Every check returns this licence itself, so the result of each check is decided only by
        /// Status.
        /// </summary>
        public CheckResult CheckVersion(int major, int minor) { return this; }
        public CheckResult CheckExpDate() { return this; }
        public CheckResult CheckSuppExpDate() { return this; }
        public CylenoLicense GetLicenseForProduct(string productName) { return this; }
        /// <summary>
        /// Expired once the expiration date has passed, OK otherwise; nothing else is checked.
        /// </summary>
        public CheckStatus Status { get { return (DateTime)m_values["Expiration date"] < DateTime.Now ? CheckStatus.CS_EXPIRED : CheckStatus.CS_OK; } }
        public string Message { get { return null; } }
    }

    /// <summary>The EM host's part (026): hands the licence to the client API and the Hyper-V discovery.</summary>
    internal sealed class LicenseDispatcher : ILicenseDispatcher
    {
        public LicenseDispatcher(License license) { ActualLicense = license; }
        public License ActualLicense { get; private set; }
        /// <summary>
        /// Replaces the licence, then raises OnLicenseChanged with the new one if anyone has
        /// subscribed.
        /// </summary>
        public void DistributeLicense(License lic) { ActualLicense = lic; OnLicenseChanged?.Invoke(lic); }
        public IHVLicense GetLicense() { return ActualLicense; }
        public event LicenseChanged<IHVLicense> OnLicenseChanged;
    }

    /// <summary>Records the alerts the EM core raises.</summary>
    internal sealed class AlertLog : IHealthReporter
    {
        public readonly List<Alert> Alerts = new List<Alert>();

        /// <summary>
        /// Creates the alert, sets the object it maps to and lets initProc fill in the rest. Only
        /// then does it add the alert under a lock on the list, the same lock the tests take to
        /// read it.
        /// </summary>
        public void GenerateAlert<T>(string objectName, Action<T> initProc = null) where T : Alert, new()
        {
            var alert = new T { MappedObjectName = objectName };
            initProc?.Invoke(alert);
            lock (Alerts)
                Alerts.Add(alert);
        }
    }

    /// <summary>
    /// The EM's client API over one working state, served on a plain TCP channel of this process;
    /// the Hyper-V discovery reads the management group of Data/hyperv.xml (the EM's server name
    /// put in), and the event log is kept in a folder of its own.
    /// </summary>
    public sealed class EmHost
    {
        public const string WebUiClient = "{C4BB87C9-D5FE-4DEC-AB9E-4C4904F345F5}";
        internal readonly WorkingState State;
        /// <summary>
        /// 8 vSphere sockets and 4 Hyper-V sockets; the Hyper-V count is what limits discovery in
        /// the tests.
        /// </summary>
        internal readonly LicenseDispatcher Licence = new LicenseDispatcher(TestLicense.Create(8, 4));
        internal readonly AlertLog Alerts = new AlertLog();
        internal readonly HyperVDiscoveryService HyperV;
        public readonly int Port;

        public EmHost()
        {
            // Each host gets its own folder under the temp path, holding its event log and its
            // management group file.
            string data = Path.Combine(Path.GetTempPath(), "emcore-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(data);
            // Both environment variables are set before any service is created, so the event log
            // and the management group are read from this folder.
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + Path.Combine(data, "eventlog"));
            // The management group file is named localhost.xml, after the server name given to the
            // discovery below, and EMSERVER is replaced by the EM's server name.
            File.WriteAllText(Path.Combine(data, "localhost.xml"),
                File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "hyperv.xml")).Replace("EMSERVER", Branding.Instance.VEServerName));
            Environment.SetEnvironmentVariable("OPSMGR_DATA", data);

            State = EmState.Restore(EmState.NewDbFile());
            State.TargetManager = new TargetManager(State);
            State.HealthReporter = Alerts;
            HyperV = new HyperVDiscoveryService("localhost", null, null, null, Licence, Alerts, false);

            // Port 0 lets the system pick a free port, which is read back from the channel's URI.
            var channel = new TcpServerChannel("EMCore.Tests", 0);
            ChannelServices.RegisterChannel(channel, false);
            Port = new Uri(channel.GetChannelUri()).Port;
            new ClientApiService(State, Licence, HyperV, "Cyleno/VEM/Client").Run();
        }

        /// <summary>
        /// Each call opens a new session as the web UI client; the caller disposes of it.
        /// </summary>
        public VemClientSession Connect()
        {
            var session = new VemClientSession("127.0.0.1", Port) { ClientUUId = WebUiClient };
            session.Connect();
            return session;
        }

        /// <summary>The vCenter stand-in (stubs/vcenter/inventory.xml) on plain HTTP, on a free port below 32767 (the connector's limit).</summary>
        public static int StartVCenter(Inventory inventory = null)
        {
            // Set before the server is created so the connector talks plain HTTP.
            Environment.SetEnvironmentVariable("VIM_SDK_SCHEME", "http");
            var server = new VCenterServer(inventory ?? Inventory.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "inventory.xml")));
            var random = new Random();
            // Tries random ports from 10000 up to 32766 until Start succeeds. Any exception just
            // moves on to another port, so the loop runs until one works.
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
    }
}

using System;
using Cyleno.EMS.CollectorManager;
using Cyleno.EMS.Core;
using EMCore.Tests;
using Microsoft.Win32;

namespace EMProgram.Tests
{
    /// <summary>
    /// The EM's services as its engine starts them, behind the licence check (EmHost: working
    /// state, licence of the test's own values, client API on a plain channel), with the
    /// collectors manager (001) publishing the licence server. The EM's own channel
    /// (RemotingManager) takes a free port; its group guard lets no test user in, so the collector
    /// here reaches the licence server on the plain channel.
    /// </summary>
    public sealed class EmProgram
    {
        public readonly EmHost Host = new EmHost();
        internal readonly CollectorsManager Collectors;

        public EmProgram()
        {
            using (var key = Registry.LocalMachine.CreateSubKey(Branding.Instance.RegPath))
                key.SetValue("Port", new Random().Next(10000, 32767));
            try
            {
                Collectors = CollectorsManager.Instance(Host.State, Host.Licence);
            }
            finally
            {
                using (var key = Registry.LocalMachine.CreateSubKey(Branding.Instance.RegPath))
                    key.DeleteValue("Port");
            }
        }

        public string LicenseServerUri
        {
            get { return "tcp://127.0.0.1:" + Host.Port + "/Cyleno/LicenseServer"; }
        }
    }
}

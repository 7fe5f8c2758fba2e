using System;
using System.IO;
using System.ServiceProcess;
using Cyleno.EMS.Common.Logging;
using Cyleno.EMS.Core;
using Cyleno.EMS.EMEngine;

namespace lorbetiaMCS
{
    /// <summary>
    /// The enterprise manager's service "CylenoVE": starts the EM engine (026) and stops it with
    /// the service. Its trace goes to the Log folder beside it, where the EM's log export reads it.
    /// </summary>
    public sealed class EnterpriseManagerService : ServiceBase
    {
        private EnterpriseManager m_manager;

        public EnterpriseManagerService()
        {
            ServiceName = "CylenoVE";
        }

        protected override void OnStart(string[] args)
        {
            // The EM reads Config\vem.config.xml and loads its plug-ins from the current folder.
            Environment.CurrentDirectory = Branding.Instance.ProductRootFolder;
            NTrace.SetupTrace(ServiceName, Path.Combine(Environment.CurrentDirectory, "Log"), "lorbetiaMCS.log");
            m_manager = new EnterpriseManager();
            try
            {
                m_manager.Initialize();
            }
            finally
            {
                // mono-service ends the service's domain when the start fails, before the trace
                // daemon's next pass: write out what the start traced.
                NTrace.Flush();
            }
        }

        protected override void OnStop()
        {
            m_manager.Shutdown();
        }

        public static void Main()
        {
            Run(new EnterpriseManagerService());
        }
    }
}

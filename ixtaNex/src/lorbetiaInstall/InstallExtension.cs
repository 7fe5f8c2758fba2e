/*
 * Registers or removes the collector's install-time pieces in a fixed order. Install does the
 * event log sources, then the WMI schema, then (standalone only) the service. Uninstall walks the
 * same pieces in reverse and adds the autorecover MOF cleanup. Every WMI, service and MOF step
 * goes through run, which logs and swallows its exception so that later steps still happen. The
 * event log calls are not wrapped, so they stop the sequence if they throw. Each public method
 * sets the shared _log first.
 */
using System;
using System.Collections;
using System.Configuration.Install;
using System.IO;
using System.Management.Instrumentation;
using System.ServiceProcess;
using ixtaNex;
using ixtaNex.FrontEnds;

namespace lorbetiaInstall
{
    /// <summary>
    /// Install-time setup of the collector service, run as "zenleVan.exe /install", "/remove" or
    /// "/upgrade": the event log sources of EventLogManager, the WMI schema of the front ends'
    /// provider classes (with its autorecover MOF entries on removal) and, for a standalone
    /// collector, the service entry in the Service Control Manager ("spi": the plug-in's setup
    /// owns that entry). installDir defaults to this assembly's directory, log to the console.
    /// </summary>
    public class InstallExtension
    {
        /// <summary>
        /// Set by each public entry point before any step, and shared by run and the MOF remover.
        /// </summary>
        private LogWriteLine _log;

        public void Install(bool standalone, string installDir, LogWriteLine log)
        {
            _log = log ?? Console.WriteLine;
            _log("Registering event log sources");
            new EventLogManager().register();
            run(true, "WMI provider", () => runInstaller(wmiInstaller(installDir), true));
            if (standalone)
            {
                run(true, "service " + Branding.CONST_SERVICE_NAME, () => runInstaller(serviceInstaller(installDir), true));
            }
        }

        public void Uninstall(bool standalone, string installDir, LogWriteLine log)
        {
            _log = log ?? Console.WriteLine;
            if (standalone)
            {
                run(false, "service " + Branding.CONST_SERVICE_NAME, () => runInstaller(serviceInstaller(installDir), false));
            }
            run(false, "WMI provider", () => runInstaller(wmiInstaller(installDir), false));
            run(false, "autorecover MOFs", () => new RemoveAutorecoverMofs(directory(installDir), _log).Execute());
            _log("Removing event log sources");
            new EventLogManager().unRegister();
        }

        public void Upgrade(bool standalone, string installDir, LogWriteLine log)
        {
            // Both halves reuse the same arguments; because the wrapped steps swallow their
            // errors, a failed removal does not stop the reinstall.
            Uninstall(standalone, installDir, log);
            Install(standalone, installDir, log);
        }

        private void run(bool install, string what, Action step)
        {
            _log((install ? "Installing " : "Removing ") + what);
            try
            {
                step();
            }
            catch (Exception e)
            {
                _log((install ? "Installing " : "Removing ") + what + " failed, " + e.Message);
            }
        }

        private void runInstaller(Installer installer, bool install)
        {
            // A fresh state dictionary per call lets Commit see what Install recorded in it;
            // uninstall passes null as the saved state. If Install throws, Commit never runs and
            // run logs the message.
            IDictionary state = new Hashtable();
            if (install)
            {
                installer.Install(state);
                installer.Commit(state);
            }
            else
            {
                installer.Uninstall(null);
            }
        }

        private static string directory(string installDir)
        {
            // Null or empty falls back to this assembly's folder; for example, an assembly loaded
            // from C:\App\x.dll gives C:\App.
            return string.IsNullOrEmpty(installDir) ? Path.GetDirectoryName(typeof(InstallExtension).Assembly.Location) : installDir;
        }

        private Installer wmiInstaller(string installDir)
        {
            TransactedInstaller installer = new TransactedInstaller();
            installer.Installers.Add(new DefaultManagementInstaller());
            // The /assemblypath context parameter names the assembly whose management schema
            // DefaultManagementInstaller registers or removes: ixtaNex.dll in the chosen folder.
            installer.Context = new InstallContext(null, new[] { "/assemblypath=" + Path.Combine(directory(installDir), "ixtaNex.dll") });
            return installer;
        }

        private Installer serviceInstaller(string installDir)
        {
            TransactedInstaller installer = new TransactedInstaller();
            installer.Installers.Add(new ServiceProcessInstaller { Account = ServiceAccount.LocalSystem });
            installer.Installers.Add(new ServiceInstaller
            {
                ServiceName = Branding.CONST_SERVICE_NAME,
                DisplayName = Branding.CONST_SERVICE_FULL_NAME,
                StartType = ServiceStartMode.Automatic
            });
            // Here the path names zenleVan.exe, the executable that the service entry will start,
            // running as LocalSystem and started automatically.
            installer.Context = new InstallContext(null, new[] { "/assemblypath=" + Path.Combine(directory(installDir), "zenleVan.exe") });
            return installer;
        }
    }
}

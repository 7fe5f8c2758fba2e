/*
 * Defines the task status strings and the task classes that install or uninstall the local
 * collector. InstallerTaskBase keeps a static list of running tasks shared by every instance in
 * the process. Execute adds the task under a lock, runs the subclass's TaskPayload and removes the
 * task in a finally block. GetRunningTaskCount lets callers refuse to start while the list is
 * non-empty. InstallTask needs a 'host:port' ZentaRiaServer value to pass to the installer, while
 * UnInstallTask does not read it.
 */
using System;
using System.Collections.Generic;
using Cyleno.ZentaRia.VMware.CollectorManagement.Modules;

namespace Cyleno.ZentaRia.VMware.CollectorManagement {
    /// <summary>
    /// Error is written with a ':' and a detail appended, so only the other three values appear on
    /// their own.
    /// </summary>
    internal static class InstallerTaskStatus {
        public static readonly string Pending = "Pending";
        public static readonly string InProgress = "InProgress";
        public static readonly string Done = "Done";
        public static readonly string Error = "Error";
    }

    internal abstract class InstallerTaskBase {
        private static readonly List<InstallerTaskBase> RunningTasksList;
        private static readonly object SyncRoot;
        
        protected readonly IModule HostModule;

        static InstallerTaskBase() {
            RunningTasksList = new List<InstallerTaskBase>(1);
            // The lock object is the list's own ICollection.SyncRoot, so every static member locks
            // on the same object.
            SyncRoot = ((System.Collections.ICollection)RunningTasksList).SyncRoot;
        }

        public InstallerTaskBase(IModule hostModule) {
            if (hostModule == null) {
                throw new ArgumentNullException("hostModule");
            }

            HostModule = hostModule;
        }

        public String ProductPath { get; set; }
        public String StarterPath { get; set; }
        public Credentials Credentials { get; set; }
        public Int32 TimeoutSeconds { get; set; }

        /// <summary>
        /// When this same instance is already in the list, the method returns without running the
        /// payload and without raising an error.
        /// </summary>
        public void Execute(CollectorInstallerProjection collectorInstaller) {
            if (TryExcecuteTask(this)) {
                try {
                    HostModule.LoggingContext.WriteLine( "Execute task: " + GetType().Name);
                    TaskPayload(collectorInstaller);
                } finally {
                    lock (SyncRoot) {
                        RunningTasksList.Remove(this);
                    }

                    HostModule.LoggingContext.WriteLine("Task " + GetType().Name + " was finished.");
                }
            }
        }

        /// <summary>
        /// Null credentials pass; only credentials that are present and not valid raise
        /// RunAsProfileException.
        /// </summary>
        protected void CheckCredentials() {
            if (Credentials != null && !Credentials.IsValid) {
                throw new RunAsProfileException();
            }
        }

        protected abstract void TaskPayload(CollectorInstallerProjection collectorInstaller);   
        
        public static int GetRunningTaskCount() {
            lock (SyncRoot) {
                return RunningTasksList.Count;
            }
        }

        private static Boolean TryExcecuteTask(InstallerTaskBase task) {
            var result = false;

            lock (SyncRoot) {
                result = !RunningTasksList.Contains(task);
                if (result) {
                    RunningTasksList.Add(task);
                }
            }

            return result;
        }

        /// <summary>
        /// Example: 'srv01:8084' gives srv01, 8084 and true. 'srv01' gives srv01 with the default
        /// port 8084 and false. 'srv01:x' gives false with port 0, set by the failed TryParse. A
        /// null or blank value gives a null name and false.
        /// </summary>
        internal static Boolean ParseZentaRiaServer(String zentariaServerPropertyValue, out String zentariaServerName, out Int32 zentariaServerPort) {
            zentariaServerName = null;
            zentariaServerPort = 8084;

            if (!String.IsNullOrWhiteSpace(zentariaServerPropertyValue)) {
                var zentariaServerNameInfo = zentariaServerPropertyValue.Split(':');

                zentariaServerName = zentariaServerNameInfo[0];

                return zentariaServerNameInfo.Length == 2 && Int32.TryParse(zentariaServerNameInfo[1], out zentariaServerPort);
            }

            return false;
        }
    }

    internal class InstallTask : InstallerTaskBase {
        public InstallTask(IModule hostModule) : base(hostModule) {
        }

        protected override void TaskPayload(CollectorInstallerProjection collectorInstaller) {
            CheckCredentials();

            String zentariaServerName;
            Int32 zentariaServerPort;

            // When the parse returns false, for instance for a value without a port, the task
            // throws instead of installing.
            if (ParseZentaRiaServer(collectorInstaller.ZentaRiaServer, out zentariaServerName, out zentariaServerPort)) {
                var installer = new Installer(HostModule, StarterPath, ProductPath, Credentials) { TimeoutSeconds = TimeoutSeconds };

                installer.Install(zentariaServerName, zentariaServerPort);
            } else {
                throw new ZentaRiaServerNotFoundException();
            }
        }
    }

    internal class UnInstallTask : InstallerTaskBase {
        public UnInstallTask(IModule hostModule) : base(hostModule) {
        }

        protected override void TaskPayload(CollectorInstallerProjection collectorInstaller) {
            CheckCredentials();

            var installer = new Installer(HostModule, StarterPath, ProductPath, Credentials) { TimeoutSeconds = TimeoutSeconds };

            installer.UnInstall();
        }
    }
}

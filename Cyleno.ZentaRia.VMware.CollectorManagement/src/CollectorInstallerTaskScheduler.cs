/*
 * Decides whether the local collector needs an Install or Uninstall task and records that decision
 * on a CollectorInstaller object. ScheduleTask loads the projection, takes a one-time snapshot of
 * the local collector service status and asks ScheduleTaskInternal for a task. It then commits the
 * task name with Pending status, plus the current service status. ScheduleTaskInternal weighs the
 * object's hosting state and the installed version read from the registry against this assembly's
 * version. The returned CollectorInstallerTask describes the decision, or is null when nothing is
 * due or a handled error occurred.
 */
using System;
using Cyleno.ZentaRia.VMware.CollectorManagement.Utils;

namespace Cyleno.ZentaRia.VMware.CollectorManagement {
    public sealed class CollectorInstallerTask {
        public readonly string TaskName;
        /// <summary>
        /// Holds the collector service status seen when the task was scheduled.
        /// </summary>
        public readonly string PreviousProductStatus;
        
        public CollectorInstallerTask(string taskName, string productServiceStatus) {
            TaskName = taskName;
            PreviousProductStatus = productServiceStatus;
        }

        public Version DeployableProductVersion { get; internal set; }
        public Version CurrentProductVersion { get; internal set; }

        public override string ToString() {
            return StringConcatHelper.Concat(
                "[TaskName=", TaskName,
                ", DeployableProductVersion=", DeployableProductVersion,
                ", PreviousProductVersion=", CurrentProductVersion,
                "]");
        }
    }

    public sealed class CollectorInstallerTaskScheduler : HostModuleUnit {
        private Version m_deployableProductVersion;

        public CollectorInstallerTaskScheduler(Modules.IModule hostModule) : base(hostModule) {
        }

        /// <summary>
        /// The service status is committed even when no task is scheduled, so the object always
        /// reflects the last check.
        /// </summary>
        public CollectorInstallerTask ScheduleTask(Guid targetEntiryId) {
            var task = default(CollectorInstallerTask);
            
            try {
                var collectorInstaller = GetProjection<CollectorInstallerProjection>(targetEntiryId);
                var productInfo = new ProductInfo();

                if ((task = ScheduleTaskInternal(collectorInstaller, productInfo)) != null) {
                    collectorInstaller.TaskName = task.TaskName;
                    collectorInstaller.TaskStatus = InstallerTaskStatus.Pending;
                }


                collectorInstaller.CollectorServiceStatus = productInfo.ProductStatus;
                collectorInstaller.Commit();
            } catch (OperationsManagerObjectProjectionCommitException) {
                HostModule.LogEvent(Resources.ErrorSheduleInstallerTaskCannotModifyInstallerObject, LogScriptEventSeverity.Error);
            } catch (OperationsManagerObjectNotFoundException) {
                HostModule.LogEvent(Resources.ErrorSheduleInstallerTaskInstallerObjectNotFound, LogScriptEventSeverity.Error);
            } catch (ZentaRiaException error) {
                error.LogError(HostModule);
            }

            return task;
        }

        private CollectorInstallerTask ScheduleTaskInternal(CollectorInstallerProjection collectorInstaller, ProductInfo productInfo) {
            var task = default(CollectorInstallerTask);

            var isHosted = collectorInstaller.IsHosted;
            var currentVersion = productInfo.Version;

            // Hosted and not installed gives Install. Hosted with an installed version whose
            // major.minor is below this assembly's, for example 1.2 against 1.3, also gives
            // Install. Not hosted and installed gives Uninstall. A hosted, installed collector
            // whose version cannot be read gets no task, and neither does one that is not hosted
            // and not installed.
            if ((isHosted && !productInfo.Instaled) 
                || (isHosted && currentVersion != null && VersionCompare(DeployableProcuctVersion, currentVersion) > 0)) {
                task = new CollectorInstallerTask("Install", productInfo.ProductStatus) {
                    DeployableProductVersion = DeployableProcuctVersion,
                    CurrentProductVersion = currentVersion
                };
            } else if (!isHosted && productInfo.Instaled) {
                task = new CollectorInstallerTask("Uninstall", productInfo.ProductStatus) {
                    DeployableProductVersion = DeployableProcuctVersion,
                    CurrentProductVersion = currentVersion
                };
            }

            return task;
        }

        /// <summary>
        /// Cached on first use; the version of the assembly holding this class is the one treated
        /// as deployable.
        /// </summary>
        private Version DeployableProcuctVersion {
            get {
                if (m_deployableProductVersion == null) {
                    m_deployableProductVersion = GetType().Assembly.GetName().Version;
                }

                return m_deployableProductVersion;
            }
        }

        /// <summary>
        /// Compares only Major and Minor, so 2.1.5 against 2.1.0 gives 0 and never triggers an
        /// upgrade, while 3.0 against 2.9 gives 1. Callers use only the sign of the result.
        /// </summary>
        private static Int32 VersionCompare(Version a, Version b) {
            var result = a.Major - b.Major;

            if (result == 0) {
                result = a.Minor - b.Minor;
            }

            return result;
        }

        /// <summary>
        /// Takes a snapshot of the local collector once, at construction, and the service status is
        /// not read again.
        /// </summary>
        private class ProductInfo {
            private const string CollectorRegPath = @"SOFTWARE\Cyleno\Cyleno Virtualization Extensions for VMware\Collector\Collector";

            public readonly Boolean Instaled;
            public readonly String ProductStatus;

            public ProductInfo() {
                ProductStatus = CollectorServiceUtil.GetCollectorServiceStatus();
                // Installed is decided by reference identity with ServiceNotFound, not by string
                // value.
                Instaled = !ReferenceEquals(ProductStatus, CollectorServiceUtil.ServiceNotFound);
            }

            /// <summary>
            /// Reads the registry on each access. Returns null when the collector is not installed,
            /// when the key is missing, or when the Version value is absent or cannot be parsed.
            /// </summary>
            public Version Version {
                get {
                    var result = default(Version);

                    if (Instaled) {
                        using (var regKey = RegUtils.OpenRegKey(Microsoft.Win32.RegistryHive.LocalMachine, CollectorRegPath, false)) {
                            if (regKey != null) {
                                Version.TryParse(regKey.GetValue("Version", String.Empty) as String, out result);
                            }
                        }
                    }
                
                    return result;
                }
            }
        }
    }
}

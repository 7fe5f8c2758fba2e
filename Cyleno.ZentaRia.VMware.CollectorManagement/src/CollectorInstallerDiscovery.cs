/*
 * Discovers CollectorInstaller instances for one ZentaRia server, but only when the server's
 * license edition is Enterprise Plus. The public PerformDiscovery loads the server projection by
 * id and hands it to the private overload. That overload builds one discovery instance for each
 * resource pool member, with HostedOn set to that member. It also builds one instance with an
 * empty HostedOn for each assigned installer whose computer has left the pool and whose collector
 * service is still present. All instances are committed in one call against the full list of
 * assigned installer objects, and commit failures are logged and rethrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EnterpriseManagement.Administration;
using Microsoft.EnterpriseManagement.Common;
using Microsoft.EnterpriseManagement.Configuration;
using Microsoft.EnterpriseManagement.Monitoring;
using Cyleno.ZentaRia.VMware.CollectorManagement.Utils;

namespace Cyleno.ZentaRia.VMware.CollectorManagement {
    /// <summary>
    /// Discovery service
    /// </summary>
    public sealed class CollectorInstallerDiscovery : HostModuleUnit {
        /// <summary>
        /// Compared with ordinal, case-sensitive equality against the server's LicenseEdition, so
        /// any other value, including different casing, skips discovery.
        /// </summary>
        private const string LicEditionEnterprisePlus = "Enterprise Plus";

        public CollectorInstallerDiscovery(Modules.IModule hostModule)
            : base(hostModule) {
        }

        /// <summary>
        /// Proform discovery of CollectorInstaller objects
        /// </summary>
        public void PerformDiscovery(Guid zentariaServerEntityId) {
            // An empty Guid is rejected before any lookup, and the exception carries only the
            // parameter name as its message.
            if (zentariaServerEntityId == default(Guid)) {
                throw new ArgumentException("zentariaServerEntityId");
            }


            // Only the not-found and ZentaRiaException cases are handled here. Any other
            // exception, including the commit failure rethrown by the private overload, leaves
            // this method.
            try {
                ModuleLogWrite("Start discovering installer objects ...");
                var zentariaServer = GetProjection<ZentaRiaServerProjection>(zentariaServerEntityId);

                // An unlicensed edition only logs a message, so no discovery source is created and
                // nothing is committed.
                if (zentariaServer.LicenseEdition == LicEditionEnterprisePlus) {
                    PerformDiscovery(zentariaServer);
                } else {
                    ModuleLogWrite(global::Cyleno.ZentaRia.VMware.CollectorManagement.Resources.FeatureNotLicensed);
                }

            } catch (OperationsManagerObjectNotFoundException) {
                HostModule.LogEvent(Resources.ErrorDeployInstallerWorkflowZentaRiaServerObjectNotFound, LogScriptEventSeverity.Error);
                return;
            } catch (ZentaRiaException error) {
                error.LogError(HostModule);
                return;
            }
        }


        private void PerformDiscovery(ZentaRiaServerProjection zentariaServer) {
            var managementGroup = zentariaServer.ManagementGroup;
            
            var allInstallerObject = zentariaServer.GetAssignedInstallerObjects();
            // The ?? turns a null result into an empty sequence, so with no pool every assigned
            // installer counts as missing from it.
            var poolMembers = zentariaServer.GetResourcePool().IfNotNull(a => a.Members)
                ?? Enumerable.Empty<MonitoringObject>();
            // This query is lazy, so the filter and its 'Undiscover instance' log lines run only
            // when the second loop enumerates it. Names are matched against pool member display
            // names, ignoring case.
            var installerObjsMissedInResoPool = ExceptByPoolMembers(allInstallerObject, poolMembers)
                .Where(CheckUnistalNotlDoneYet);

            var mpClass = CollectorInstallerProjection.GetManagementPackClass(managementGroup);
            var discSource = new ManagementObjectDiscovery(managementGroup)
                .CreateDiscoverySource(mpClass);

            // Stored as "host:port", for example "srv01:8084". ParseZentaRiaServer later splits it
            // back into a name and a port.
            var zentariaServerValue = zentariaServer.HostPrincipalName + ":" + zentariaServer.Port;

            foreach (var serverMember in poolMembers) {
                var instanceName = serverMember.DisplayName;
                ModuleLogWrite("Discover instance: " + instanceName);

                var instanceProject = discSource.CreateInstance();
                instanceProject.ManagementObject[mpClass, "ComputerName"].Value = instanceName;
                // A non-empty HostedOn makes IsHosted true on the projection, which lets the task
                // scheduler choose Install for this computer.
                instanceProject.ManagementObject[mpClass, "HostedOn"].Value = instanceName;
                instanceProject.ManagementObject[mpClass, "ZentaRiaServer"].Value = zentariaServerValue;
                // CustomData is cleared on every discovery, for pool members and removed computers
                // alike.
                instanceProject.ManagementObject[mpClass, "CustomData"].Value = string.Empty;
                instanceProject.ManagementObject[null, "DisplayName"].Value = instanceName;

                instanceProject.CreateHealthServiceShouldManageEntityRelationship(instanceName);
            }

            foreach (var removeInstObj in installerObjsMissedInResoPool) {
                var instanceName = removeInstObj.ComputerName;
                ModuleLogWrite("Discover instance: " + instanceName + ". Instance was removed from resource pool");

                var instanceProject = discSource.CreateInstance();
                instanceProject.ManagementObject[mpClass, "ComputerName"].Value = instanceName;
                // An empty HostedOn makes IsHosted false, so the scheduler picks Uninstall for any
                // of these computers where the collector is still installed.
                instanceProject.ManagementObject[mpClass, "HostedOn"].Value = string.Empty;
                instanceProject.ManagementObject[mpClass, "ZentaRiaServer"].Value = zentariaServerValue;
                instanceProject.ManagementObject[mpClass, "CustomData"].Value = string.Empty;
                instanceProject.ManagementObject[null, "DisplayName"].Value = instanceName;

                instanceProject.CreateHealthServiceShouldManageEntityRelationship(instanceName);
            }

            // This case is only logged, and the commit below still runs with zero instances.
            if (discSource.InstancesCount == 0) {
                ModuleLogWrite("There are no instances to discover.");
            }

            // Commit receives the monitoring objects of every assigned installer, not just the
            // rediscovered ones. On failure the error is logged as an event and rethrown to the
            // caller.
            try {
                // reset data in case if discovery was caused
                //old computer name we should find in all objects, because now it absence now in CR (we uninstalled collector manually)
                discSource.Commit(allInstallerObject.Select(installerObj => installerObj.MonitoringObject));
            } catch (Exception error) {
                LogErrorDeployInstallerWorkflowCommitDiscoveryFailed(error);
                throw;
            }
        }

        #region helper methods
        private IEnumerable<CollectorInstallerProjection> ExceptByPoolMembers(IEnumerable<CollectorInstallerProjection> installerObjects, IEnumerable<MonitoringObject> poolMembers) {
            // This set of pool member names ignores case, and Add returns false for names already
            // present. An installer is therefore yielded only when its ComputerName is not a pool
            // member and was not yielded before. Example: with pool {SRV01} and installers srv01,
            // srv02 and SRV02, only srv02 is yielded.
            var managedHostNames = new HashSet<string>(poolMembers.Select(a => a.DisplayName), StringComparer.OrdinalIgnoreCase);

            foreach (var instObj in installerObjects) {
                if (managedHostNames.Add(instObj.ComputerName)) {
                    yield return instObj;
                } 
            }
        }

        /// <summary>
        /// Returns false, and logs it, when the stored CollectorServiceStatus equals
        /// ServiceNotFound by value. A null status is compared as an empty string.
        /// </summary>
        private bool CheckUnistalNotlDoneYet(CollectorInstallerProjection collectorInstaller) {
            if ((collectorInstaller.CollectorServiceStatus ?? string.Empty)
                == CollectorServiceUtil.ServiceNotFound) {
                ModuleLogWrite("Undiscover instance: " + collectorInstaller.ComputerName);
                return false;
            }
            return true;
        }

        private void LogErrorDeployInstallerWorkflowCommitDiscoveryFailed(Exception error) {
            HostModule.LogEvent(
                        string.Format(
                              Resources.ErrorDeployInstallerWorkflowCommitDiscoveryFailed
                            , error.Message)
                        , LogScriptEventSeverity.Error);
        }
        #endregion

        #region helper types
        /// <summary>
        /// Treats two objects as equal when their display names match, ignoring case, and hashes
        /// with the same comparer so equal objects hash alike. This is the same rule
        /// ExceptByPoolMembers applies to names.
        /// </summary>
        class CollectorInstallerAndResourcePoolMemberMatcher: IEqualityComparer<MonitoringObject> {
            public static readonly CollectorInstallerAndResourcePoolMemberMatcher Instance =
                new CollectorInstallerAndResourcePoolMemberMatcher();

            public bool Equals(MonitoringObject x, MonitoringObject y) {
                return string.Equals(x.DisplayName, y.DisplayName, StringComparison.OrdinalIgnoreCase);
            }

            public int GetHashCode(MonitoringObject obj) {
                return StringComparer.OrdinalIgnoreCase.GetHashCode(obj.DisplayName);
            }
        }
        #endregion
    }
}

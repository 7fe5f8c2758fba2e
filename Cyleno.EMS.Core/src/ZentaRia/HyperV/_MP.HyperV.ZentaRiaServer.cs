/*
 * Wraps a server object as a discovery projection and exposes typed accessors over its properties.
 * The static class definition serves both for building projections and for GetInstance.
 * GetInstance resolves the definition against a management group, reads every object of that
 * class, and returns the first whose PrincipalName matches a given host name.
 */
using System;
using Microsoft.EnterpriseManagement.Common;
using Microsoft.EnterpriseManagement.Configuration;
using Microsoft.EnterpriseManagement.Monitoring;
using Microsoft.EnterpriseManagement;

namespace Cyleno.ZentaRia.HyperV
{
    internal class ZentaRiaServer : DiscoveryObjectProjection
    {
        public ZentaRiaServer(DiscoverySource discoveryData, EnterpriseManagementObject managementObject)
            : base(discoveryData, managementObject)
        {
        }

        /// <summary>
        /// The C# names differ from the stored keys: this one reads PrincipalName, the next reads
        /// ui_uri, and each Ls property reads a key starting with lic. To remap a property, change
        /// the string, not the property name.
        /// </summary>
        public String HostedComputerPrincipalName
        {
            get { return (String)this.ManagementObject[null, "PrincipalName"].Value; }
            set { this.ManagementObject[null, "PrincipalName"].Value = value; }
        }

        public String UI_Url
        {
            get { return (String)this.ManagementObject[null, "ui_uri"].Value; }
            set { this.ManagementObject[null, "ui_uri"].Value = value; }
        }

        public String Version
        {
            get { return (String)this.ManagementObject[null, "version"].Value; }
            set { this.ManagementObject[null, "version"].Value = value; }
        }

        public String LsType
        {
            get { return (String)this.ManagementObject[null, "licType"].Value; }
            set { this.ManagementObject[null, "licType"].Value = value; }
        }

        public String LsPlatform
        {
            get { return (String)this.ManagementObject[null, "licPlat"].Value; }
            set { this.ManagementObject[null, "licPlat"].Value = value; }
        }

        /// <summary>
        /// The two socket counts sit under separate keys, licSockets and licSocketsHyperV. The
        /// getters unbox to Int32, so a null value throws rather than returning zero.
        /// </summary>
        public Int32 LsVSphereSockets
        {
            get { return (Int32)this.ManagementObject[null, "licSockets"].Value; }
            set { this.ManagementObject[null, "licSockets"].Value = value; }
        }

        public Int32 LsHyperVSockets
        {
            get { return (Int32)this.ManagementObject[null, "licSocketsHyperV"].Value; }
            set { this.ManagementObject[null, "licSocketsHyperV"].Value = value; }
        }

        public String LsInfo
        {
            get { return (String)this.ManagementObject[null, "licInfo"].Value; }
            set { this.ManagementObject[null, "licInfo"].Value = value; }
        }

        public String LsEdition
        {
            get { return (String)this.ManagementObject[null, "licEdition"].Value; }
            set { this.ManagementObject[null, "licEdition"].Value = value; }
        }

        public String LsExpired
        {
            get { return (String)this.ManagementObject[null, "licExpired"].Value; }
            set { this.ManagementObject[null, "licExpired"].Value = value; }
        }

        public Int32 Port
        {
            get { return (Int32)this.ManagementObject[null, "port"].Value; }
            set { this.ManagementObject[null, "port"].Value = value; }
        }

        public String ResourcePool
        {
            get { return (String)this.ManagementObject[null, "resourcePool"].Value; }
            set { this.ManagementObject[null, "resourcePool"].Value = value; }
        }

        /// <summary>
        /// Unlike the watcher classes, this definition comes from a different management pack and
        /// names the EMServer class.
        /// </summary>
        internal static ManagementPackClassDefinition ManagementPackClassDefinition = new ManagementPackClassDefinition("Cyleno.Virt.Extensions.VMware.BaseDiscovery", "Cyleno.Virt.Extensions.VMware.EMServer");

        internal static MonitoringObject GetInstance(ManagementGroup managementGroup, String hostedComputerPrincipalName)
        {
            MonitoringObject instance = null;
            var classDef = ManagementPackClassDefinition.Resolve(managementGroup);
            // The reader yields every object of the class in the group, so the lookup is a linear
            // scan.
            var objectReader = managementGroup.EntityObjects.GetObjectReader<Microsoft.EnterpriseManagement.Monitoring.MonitoringObject>(classDef, ObjectQueryOptions.Default);
            foreach (var vsMgmtObj in objectReader)
            {
                // Objects lacking the property are skipped, and a value that is not a string
                // becomes null through the as cast.
                var propHostName = vsMgmtObj[null, "PrincipalName"];
                // The comparison is ordinal and case-insensitive, so SRV-A.lab matches srv-a.lab.
                // A null name argument matches an object whose value is null or not a string.
                if (propHostName != null && string.Equals(propHostName.Value as string, hostedComputerPrincipalName, StringComparison.OrdinalIgnoreCase))
                {
                    // The first match wins, so later objects with the same name are never seen;
                    // null is returned when nothing matches.
                    instance = vsMgmtObj;
                    break;
                }
            }

            return instance;
        }
    }
}

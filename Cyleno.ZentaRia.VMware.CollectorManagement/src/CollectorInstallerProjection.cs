/*
 * Wraps a CollectorInstaller monitoring object and exposes its seven class properties as typed
 * strings. Get reads every instance of the class from the management group. GetManagementPackClass
 * resolves the class that discovery writes to, and both look it up by the same pack and class
 * names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EnterpriseManagement;
using Microsoft.EnterpriseManagement.Configuration;
using Microsoft.EnterpriseManagement.Common;
using Microsoft.EnterpriseManagement.Monitoring;
using Cyleno.ZentaRia.VMware.CollectorManagement.Utils;

namespace Cyleno.ZentaRia.VMware.CollectorManagement {
    public sealed class CollectorInstallerProjection : MonitoringObjectProjection {
        internal const string ManagementPackClass = "Cyleno.Virt.Extensions.VMware.CollectorManagement.CollectorInstaller";
        internal const string ManagementPackName = "Cyleno.Virt.Extensions.VMware.CollectorManagement";

        public static IEnumerable<CollectorInstallerProjection> Get(ManagementGroup managementGroup) {
            var mp = managementGroup.GetManagementPackByName(ManagementPackName, false);
            var mpClass = managementGroup.EntityTypes.GetClass(ManagementPackClass, mp);

            // Each element is wrapped in a projection as it is enumerated from the object reader.
            return managementGroup.EntityObjects
                .GetObjectReader<MonitoringObject>(mpClass, ObjectQueryOptions.Default)
                .Select(a => new CollectorInstallerProjection(a));
        }

        public CollectorInstallerProjection(MonitoringObject monitoringObject) : base(monitoringObject) {
        }

        #region Properties
        /// <summary>
        /// The order of this array fixes the indices used by the getters and setters below.
        /// Inserting or reordering an entry shifts every index after it.
        /// </summary>
        protected override Property[] InitProperties(EnterpriseManagementObject monitoringObject) {
            return new [] {
                new Property("ComputerName", monitoringObject, this)
               ,new Property("HostedOn", monitoringObject, this)
               ,new Property("TaskName", monitoringObject, this)
               ,new Property("TaskStatus", monitoringObject, this)
               ,new Property("CollectorServiceStatus", monitoringObject, this)
               ,new Property("ZentaRiaServer", monitoringObject, this)
               ,new Property("CustomData", monitoringObject, this)
            };
        }

        /// <summary>
        /// Returns the text before the first colon of ZentaRiaServer, for example 'srv01' from
        /// 'srv01:8084', or the whole value when there is no colon.
        /// </summary>
        public string GetZentaRiaServerName() {
            return ZentaRiaServer.Split(':').FirstOrDefault();
        }

        /// <summary>
        /// ComputerName and HostedOn have no setters here; discovery writes them.
        /// </summary>
        public string ComputerName {
            get { return GetPropertyValue<string>(0); }
        }
        public string HostedOn {
            get { return GetPropertyValue<string>(1); }
        }

        public string TaskName {
            get { return GetPropertyValue<string>(2); }
            set { SetPropertyValue(value, 2); }
        }

        public string TaskStatus {
            get { return GetPropertyValue<string>(3); }
            set { SetPropertyValue(value, 3); }
        }

        public string CollectorServiceStatus {
            get { return GetPropertyValue<string>(4); }
            set { SetPropertyValue(value, 4); }
        }

        public string ZentaRiaServer {
            get { return GetPropertyValue<string>(5); }
            set { SetPropertyValue(value, 5); }
        }

        public string CustomData {
            get { return GetPropertyValue<string>(6); }
            set { SetPropertyValue(value, 6); }
        }

        /// <summary>
        /// True for any non-empty HostedOn. Discovery writes the pool member's name for hosted
        /// computers and an empty string for computers removed from the pool.
        /// </summary>
        public bool IsHosted {
            get { return !string.IsNullOrEmpty(HostedOn); }
        }
        #endregion

        internal static ManagementPackClass GetManagementPackClass(ManagementGroup managementGroup) {
            var mp = managementGroup.GetManagementPackByName(ManagementPackName, false);
            return managementGroup.EntityTypes.GetClass(ManagementPackClass, mp);
        }
    }
}

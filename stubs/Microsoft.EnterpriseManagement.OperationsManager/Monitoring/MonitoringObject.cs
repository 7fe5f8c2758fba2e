// Stand-in for the Operations Manager SDK's monitoring objects: an object of the in-memory
// management group as one connection read it.
using System.Collections.Generic;
using Microsoft.EnterpriseManagement.Common;

namespace Microsoft.EnterpriseManagement.Monitoring
{
    public partial class PartialMonitoringObject : EnterpriseManagementObject
    {
        internal PartialMonitoringObject(ManagementGroup managementGroup, ManagementGroupStore.ObjectRecord record)
            : base(managementGroup, record.Class, record.Id, new Dictionary<string, object>(record.Values), false)
        {
        }
    }

    public class MonitoringObject : PartialMonitoringObject
    {
        internal MonitoringObject(ManagementGroup managementGroup, ManagementGroupStore.ObjectRecord record)
            : base(managementGroup, record)
        {
        }
    }
}

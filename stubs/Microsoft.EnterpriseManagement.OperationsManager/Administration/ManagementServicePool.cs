// Stand-in for the Operations Manager SDK's resource pool of management servers, read from the
// in-memory management group with the objects of its members.
using System;
using System.Collections.Generic;
using Microsoft.EnterpriseManagement.Monitoring;

namespace Microsoft.EnterpriseManagement.Administration
{
    public class ManagementServicePool
    {
        internal ManagementServicePool(Guid id, string displayName, ManagementGroup managementGroup, IList<MonitoringObject> members)
        {
            Id = id;
            DisplayName = displayName;
            ManagementGroup = managementGroup;
            Members = members;
        }

        public Guid Id { get; private set; }
        public string DisplayName { get; private set; }
        public ManagementGroup ManagementGroup { get; private set; }
        public IList<MonitoringObject> Members { get; private set; }
    }
}

// Stand-in for the Operations Manager SDK's discovery data: objects and relationships to add or
// update and objects to remove, written to the in-memory management group in one step.
using System.Collections.Generic;
using Microsoft.EnterpriseManagement.Common;

namespace Microsoft.EnterpriseManagement.ConnectorFramework
{
    public class IncrementalDiscoveryData
    {
        readonly List<EnterpriseManagementObject> _objects = new List<EnterpriseManagementObject>();
        readonly List<CreatableEnterpriseManagementRelationshipObject> _relationships = new List<CreatableEnterpriseManagementRelationshipObject>();
        readonly List<EnterpriseManagementObject> _removed = new List<EnterpriseManagementObject>();

        public void Add(EnterpriseManagementObject managementObject)
        {
            _objects.Add(managementObject);
        }

        public void Add(CreatableEnterpriseManagementRelationshipObject relationship)
        {
            _relationships.Add(relationship);
        }

        public void Remove(EnterpriseManagementObject managementObject)
        {
            _removed.Add(managementObject);
        }

        /// <summary>Changes only the property values that the objects carry.</summary>
        public void Commit(EnterpriseManagementGroup managementGroup)
        {
            managementGroup.Store.Commit(_objects, _relationships, _removed, false);
        }

        /// <summary>Replaces the stored objects' values with those the objects carry.</summary>
        public void Overwrite(EnterpriseManagementGroup managementGroup)
        {
            managementGroup.Store.Commit(_objects, _relationships, _removed, true);
        }
    }
}

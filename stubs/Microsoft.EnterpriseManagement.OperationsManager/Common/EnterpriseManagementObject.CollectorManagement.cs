// Stand-in for the Operations Manager SDK (members that 015 calls): an object's value of a
// property, an object projection that writes an object's values back, and the access-denied
// exception of a connection.
using Microsoft.EnterpriseManagement.ConnectorFramework;
using Microsoft.EnterpriseManagement.Configuration;

namespace Microsoft.EnterpriseManagement.Common
{
    public partial class EnterpriseManagementObject
    {
        public EnterpriseManagementSimpleObject this[ManagementPackProperty property]
        {
            get { return new EnterpriseManagementSimpleObject(this, property); }
        }
    }

    /// <summary>An object with its values; Overwrite stores the values that it holds now.</summary>
    public partial class EnterpriseManagementObjectProjection
    {
        readonly EnterpriseManagementObject _object;

        public EnterpriseManagementObjectProjection(EnterpriseManagementObject managementObject)
        {
            _object = managementObject;
        }

        public void Overwrite()
        {
            var data = new IncrementalDiscoveryData();
            data.Add(_object);
            data.Overwrite(_object.ManagementGroup);
        }
    }

    public class UnauthorizedAccessEnterpriseManagementException : EnterpriseManagementException
    {
        public UnauthorizedAccessEnterpriseManagementException(string message) : base(message)
        {
        }
    }
}

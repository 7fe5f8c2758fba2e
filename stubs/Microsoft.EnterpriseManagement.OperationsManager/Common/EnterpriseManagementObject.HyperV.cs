// Stand-in for the Operations Manager SDK (members that 030's Hyper-V discovery calls): the object
// of a projection, the projection's commit, and the collision exception of a discovery data write.
using Microsoft.EnterpriseManagement.ConnectorFramework;

namespace Microsoft.EnterpriseManagement.Common
{
    public partial class EnterpriseManagementObjectProjection
    {
        public EnterpriseManagementObject Object
        {
            get { return _object; }
        }

        /// <summary>Stores the values that the object holds now, leaving its other stored values.</summary>
        public void Commit()
        {
            var data = new IncrementalDiscoveryData();
            data.Add(_object);
            data.Commit(_object.ManagementGroup);
        }
    }

    public class DiscoveryDataModificationCollisionException : EnterpriseManagementException
    {
        public DiscoveryDataModificationCollisionException(string message) : base(message)
        {
        }
    }
}

// Stand-in for the Operations Manager SDK (members that 015 calls): the properties that a class
// itself defines.
using System.Collections.Generic;

namespace Microsoft.EnterpriseManagement.Configuration
{
    public partial class ManagementPackClass
    {
        public IList<ManagementPackProperty> PropertyCollection
        {
            get { return Properties; }
        }
    }
}

/*
 * Treats two management pack classes as equal when their Ids match, so separately loaded instances
 * of one class compare equal and hash alike.
 */
using Microsoft.EnterpriseManagement.Configuration;
using Cyleno.MP.Toolkit;

namespace Cyleno.Visualization.Library.DataProviders
{
		internal sealed class ManagementPackClassEqualityComparer : GenericEqualityComparer<ManagementPackClass, ManagementPackClassEqualityComparer>
		{
				public ManagementPackClassEqualityComparer()
				{
				}

				protected override bool EqualsInternal(ManagementPackClass x, ManagementPackClass y)
				{
						return x.Id.Equals(y.Id);
				}

				public override int GetHashCode(ManagementPackClass obj)
				{
						return obj.Id.GetHashCode();
				}
		}
}

/*
 * Fetches the single license record over the ClientAPI and writes it as a License; when there is
 * none, it reports an object-not-found error and writes nothing.
 */
using System.Management.Automation;

using Cyleno.EMS.ClientAPI;
using Cyleno.Psves.Helpers;

namespace Cyleno.Psves
{
	[Cmdlet(VerbsCommon.Get, "License", DefaultParameterSetName = "LocalhostServerParamSet")]
	public sealed class GetLicense : CommonConnectionParametersCmdlet
	{
		protected override void Process()
		{
			var clApiLicense = ExecutionContext.ClApiInterface.GetInstances<LicenseDataContract>().SingleOrDefaut();

			if (clApiLicense == null)
			{
				ErrorHandler.HandleError(PsvesErrors.ClApi.ObjectNotFound("VemLicense", "LicenseDataProvider"), true);
				return;
			}
			WriteObject(new License(clApiLicense));
		}
	}
}

/*
 * Lists enterprise-wide collector settings by enumerating the object settings whose Level is
 * EnterpriseManager and whose Owner is empty, wrapping each as an ObjectProperty and writing it to
 * the pipeline.
 */
using System.Collections.Generic;
using System.Management.Automation;

using Cyleno.EMS.ClientAPI;
using Cyleno.Psves.Helpers;

namespace Cyleno.Psves
{
	[Cmdlet(VerbsCommon.Get, "GlobalCollectorSettings", DefaultParameterSetName = "LocalhostServerParamSet")]
	public sealed class GetDefaultCollectorSettings : CommonConnectionParametersCmdlet
	{

		protected override void Process()
		{
			GetSetting().ForEach(WriteObject);
		}

		private IEnumerable<ObjectProperty> GetSetting()
		{
			// GetSetting is an iterator, so this query runs only once Process starts enumerating
			// it.
			var objectSettings = ExecutionContext.ClApiConnection.GetConnector<ObjectSettingDataContract>().Enumerate("Level='EnterpriseManager' AND Owner=''");

			foreach (var setting in objectSettings)
			{
				yield return new ObjectProperty(setting);
			}
		}
	}
}

/*
 * Abstracts one call against a VimService that yields an array of retrieved object contents.
 */
namespace Cyleno.EMS.VMwareMonitor.VMware
{
	internal interface IServiceOperation
	{
		VimApi50.ObjectContent[] Do( VimApi50.VimService service );
	}
}

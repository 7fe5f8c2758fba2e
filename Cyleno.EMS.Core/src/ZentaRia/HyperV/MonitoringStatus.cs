/*
 * Lists the monitoring states an object can be in; None is the default zero value.
 */
namespace Cyleno.ZentaRia.HyperV
{
	public enum MonitoringStatus
	{
		None,
		Monitored,
		NotMonitored,
		Exceed,
		Expired,
	}
}

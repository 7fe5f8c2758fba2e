namespace Cyleno.ZentaRia.VMware.CollectorManagement
{
	/// <summary>
	/// Severity codes of the agent script API's event log.
	/// </summary>
	public enum LogScriptEventSeverity
	{
		Error = 1,
		Information = 4
	}
}

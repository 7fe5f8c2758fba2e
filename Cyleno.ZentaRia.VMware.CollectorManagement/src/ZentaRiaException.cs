using System;
using Cyleno.ZentaRia.VMware.CollectorManagement.Modules;

namespace Cyleno.ZentaRia.VMware.CollectorManagement
{
	/// <summary>
	/// Base of the errors that a unit reports as an event of its host module.
	/// </summary>
	[Serializable]
	public class ZentaRiaException : Exception
	{
		public ZentaRiaException(string message, Exception innerException) :
			base(message, innerException)
		{
		}

		public void LogError(IModule hostModule)
		{
			hostModule.LogEvent(Message, LogScriptEventSeverity.Error);
		}
	}
}

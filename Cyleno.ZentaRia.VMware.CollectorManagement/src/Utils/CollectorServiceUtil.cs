using System;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;

namespace Cyleno.ZentaRia.VMware.CollectorManagement.Utils
{
	/// <summary>
	/// Status of the collector's Windows service on this computer.
	/// </summary>
	internal static class CollectorServiceUtil
	{
		private const string CollectorServiceName = "LandaRia";
		private const string CollectorServiceLockFile = "/tmp/zenleVan.exe.lock";

		/// <summary>
		/// Returned when the service is not installed; callers compare by reference.
		/// </summary>
		public static readonly string ServiceNotFound = "ServiceNotFound";

		public static string GetCollectorServiceStatus()
		{
			try
			{
				using (var service = new ServiceController(CollectorServiceName))
					return service.Status.ToString();
			}
			catch (InvalidOperationException)
			{
				return ServiceNotFound;
			}
			catch (NotImplementedException)
			{
				// Mono has no service control manager: there the collector runs under mono-service,
				// which holds its lock file with the process id while the service runs.
				int processId;
				return File.Exists(CollectorServiceLockFile) && Int32.TryParse(File.ReadAllText(CollectorServiceLockFile).Trim(), out processId)
					&& IsRunning(processId) ? ServiceControllerStatus.Running.ToString() : ServiceNotFound;
			}
		}

		private static bool IsRunning(int processId)
		{
			try
			{
				return !Process.GetProcessById(processId).HasExited;
			}
			catch (ArgumentException)
			{
				return false;
			}
		}
	}
}

using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Security;
using System.Text;
using System.Xml.Linq;
using Microsoft.Win32;

namespace Cyleno.ZentaRia.VMware.CollectorManagement.TaskStarter
{
	/// <summary>
	/// The task starter helper of the collector installer tasks. It reads one request line on
	/// standard input: &lt;Action Name="Install|Unistall"&gt; with LogFilePath, MsiFilePath,
	/// VIC_EM_SERVER, VIC_EM_SERVER_PORT, VIC_SERVICE_USER, VIC_SERVICE_PASSWORD (install only) and
	/// ImpersonationContext (Domain, UserName, Password). It runs the Windows Installer for it under
	/// the impersonation account and exits with the installer's exit code; where the installer
	/// cannot be started, the error goes to standard error and the exit code is the system error.
	/// </summary>
	internal static class Program
	{
		private const string CollectorProductName = "Cyleno VMware Collector";
		private const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
		private const int ErrorUnknownProduct = 1605;

		private static int Main()
		{
			var action = XElement.Parse(Console.In.ReadLine());
			var arguments = new StringBuilder();
			var install = (string)action.Attribute("Name") == "Install";

			if (install)
			{
				arguments.Append("/i ").Append(Quote((string)action.Element("MsiFilePath")));
				foreach (var property in new[] { "VIC_EM_SERVER", "VIC_EM_SERVER_PORT", "VIC_SERVICE_USER", "VIC_SERVICE_PASSWORD" })
					arguments.Append(' ').Append(property).Append('=').Append(Quote((string)action.Element(property)));
			}
			else
			{
				var productCode = FindCollectorProductCode();
				if (productCode == null)
				{
					Console.Error.WriteLine(CollectorProductName + " is not installed.");
					return ErrorUnknownProduct;
				}
				arguments.Append("/x ").Append(productCode);
			}
			arguments.Append(" /qn /l*v ").Append(Quote((string)action.Element("LogFilePath")));

			var impersonation = action.Element("ImpersonationContext");
			var startInfo = new ProcessStartInfo("msiexec", arguments.ToString()) { UseShellExecute = false };
			var userName = (string)impersonation.Element("UserName");
			if (!String.IsNullOrEmpty(userName))
			{
				startInfo.UserName = userName;
				startInfo.Domain = (string)impersonation.Element("Domain");
				startInfo.Password = new SecureString();
				foreach (var c in (string)impersonation.Element("Password"))
					startInfo.Password.AppendChar(c);
				startInfo.LoadUserProfile = true;
			}

			try
			{
				Console.WriteLine((install ? "Installing " : "Uninstalling ") + CollectorProductName + " with msiexec");
				using (var msiexec = Process.Start(startInfo))
				{
					msiexec.WaitForExit();
					return msiexec.ExitCode;
				}
			}
			catch (Win32Exception error)
			{
				Console.Error.WriteLine("Cannot start msiexec: " + new Win32Exception(error.NativeErrorCode).Message);
				return error.NativeErrorCode;
			}
		}

		private static string Quote(string value)
		{
			return "\"" + (value ?? String.Empty).Replace("\"", "\"\"") + "\"";
		}

		/// <summary>
		/// The product code of the installed collector, from the Windows Installer's uninstall entries.
		/// </summary>
		private static string FindCollectorProductCode()
		{
			using (var uninstall = Registry.LocalMachine.OpenSubKey(UninstallKey))
			{
				if (uninstall == null)
					return null;
				return uninstall.GetSubKeyNames().FirstOrDefault(code =>
				{
					using (var product = uninstall.OpenSubKey(code))
						return product != null && (product.GetValue("DisplayName") as string) == CollectorProductName;
				});
			}
		}
	}
}

/*
 * Runs an install or uninstall of the collector MSI through a separate task starter process. Each
 * call creates a fresh temp directory, and an install also copies the MSI into it. The call writes
 * one XML action line to the helper's standard input and waits for the helper to exit, with an
 * optional timeout. Output lines go to the host module's logging context, and error lines are also
 * kept in a list. A non-zero exit code becomes a CollectorInstallerErrorException that carries
 * those lines and the log the helper wrote into the temp directory. The directory is deleted when
 * its container is disposed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.IO;
using System.Xml.Linq;
using Cyleno.ZentaRia.VMware.CollectorManagement.Utils;

using Microsoft.EnterpriseManagement;
using Microsoft.EnterpriseManagement.Administration;
using Microsoft.EnterpriseManagement.Monitoring;
using Microsoft.EnterpriseManagement.Common;
using Microsoft.EnterpriseManagement.ConnectorFramework;
using Microsoft.EnterpriseManagement.Configuration;
using Modules = Cyleno.ZentaRia.VMware.CollectorManagement.Modules;

namespace Cyleno.ZentaRia.VMware.CollectorManagement
{
	/// <summary>
	/// The class encapsulates routing of MSI thin client installation.
	/// Installation is performed by the task starter helper process.
	/// </summary>
	
	internal sealed class Installer
	{
		private const string DirectoryNamePrefix = "LandaRiaInstaller";
		private Modules.IModule _hostModule;
		private string _taskStarterPath;
		private string _msiFilePath;
		private Credentials _credentials;
		/// <summary>
		/// The helper is told to write its log here through LogFilePath, and the same file is read
		/// back when the exit code is not zero.
		/// </summary>
		private const string MsiExecLogFileName = "installer.log.txt";

		/// <summary>
		/// ErrorHandler fills this list from the process's event threads, and GetErrorStream reads
		/// it after the wait.
		/// </summary>
		List<string> _errorStream = new List<string>();

		public Installer(Modules.IModule hostModule, string taskStarterPath, string msiFilePath, Credentials credentials)
		{
			_hostModule = hostModule;
			_taskStarterPath = taskStarterPath;
			_msiFilePath = msiFilePath;
			_credentials = credentials;
		}

		/// <summary>
		/// A value of zero or less waits without a limit; a positive value kills the helper after
		/// that many seconds.
		/// </summary>
		public int TimeoutSeconds { get; set; }

		public void Install(string zentariaServer, int zentariaServerPort)
		{
			// The exception is built inside the using block so the log file is read before the
			// directory is deleted.
			using (var tmpDir = CreateTempDirectory())
			{
				var directoryName = tmpDir.Obj.FullName;
				// The field now holds the path of the copy inside the temp directory.
				_msiFilePath = CopyInstallerFiles(directoryName, _msiFilePath);
				// The same plain-text password is sent both as the service user password and as
				// the action account password.
				var password = _credentials.GetPasswordStringCopy();

				var installerContext = new InstallConfigBuilder()
				{
					Install = true,
					LogFilePath = Path.Combine(tmpDir.Obj.FullName, MsiExecLogFileName),
					MsiFilePath = _msiFilePath,

					ZentaRiaServer = zentariaServer,
					ZentaRiaServerPort = zentariaServerPort,
					ZentaRiaUser = _credentials.GetUserWithDomainPrefix(),
					ZentaRiaUserPassword = password,

					ActionAccountDomain = _credentials.Domain,
					ActionAccountUserName = _credentials.UserName,
					ActionAccountPassword = password
				};
				var installerExitCode = ExecuteTask(_taskStarterPath, installerContext);
				if (installerExitCode != 0)
					throw new CollectorInstallerErrorException(
						installerExitCode, GetErrorStream(), FileReadAllText(installerContext.LogFilePath));
			}
		}

		public void UnInstall()
		{
			using (var tmpDir = CreateTempDirectory())
			{
				var directoryName = tmpDir.Obj.FullName;
				// Uninstall sends an empty MSI path and no server settings, because AsXml writes
				// the server elements only when Install is true.
				var installerContext = new InstallConfigBuilder()
				{
					Install = false,
					LogFilePath = Path.Combine(directoryName, MsiExecLogFileName),
					MsiFilePath = String.Empty,

					ActionAccountDomain = _credentials.Domain,
					ActionAccountUserName = _credentials.UserName,
					ActionAccountPassword = _credentials.GetPasswordStringCopy()
				};

				var installerExitCode = ExecuteTask(_taskStarterPath, installerContext);
				if (installerExitCode != 0)
					throw new CollectorInstallerErrorException(
						installerExitCode, GetErrorStream(), FileReadAllText(installerContext.LogFilePath));
			}
		}

		/// <summary>
		/// Tries the prefix first, then the prefix plus 1, 2 and so on until a free name is found,
		/// e.g. LandaRiaInstaller2.
		/// </summary>
		private static DisposeContainer<DirectoryInfo> CreateTempDirectory()
		{
			var tmpDir = Path.GetTempPath();
			var tmpDirName = DirectoryNamePrefix;

			var tmpDirInfo = new DirectoryInfo(Path.Combine(tmpDir, tmpDirName));
			var idx = 0;
			while(tmpDirInfo.Exists)
			{
				tmpDirName = DirectoryNamePrefix + (++idx).ToString();
				tmpDirInfo = new DirectoryInfo(Path.Combine(tmpDir, tmpDirName));
			}
			tmpDirInfo.Create();
			// Disposing the container deletes the directory recursively, including the copied MSI
			// and the log.
			return new DisposeContainer<DirectoryInfo>(f => f.Delete(true), tmpDirInfo);
		}

		private static string CopyInstallerFiles(string directoryName, string msiFilePath)
		{
			var msiFileName = Path.GetFileName(msiFilePath);
			var msiOut = Path.Combine(directoryName, msiFileName);
			// An existing file with the same name is overwritten.
			File.Copy(msiFilePath, msiOut, true);
			return msiOut;
		}

		private int ExecuteTask(string taskStarterPath, InstallConfigBuilder commandLine)
		{
			// The helper gets no command-line arguments; all of its input comes through standard
			// input.
			var startInfo = new ProcessStartInfo(taskStarterPath, string.Empty);
			startInfo.UseShellExecute = false;
			startInfo.CreateNoWindow = false;
			startInfo.LoadUserProfile = false;
			startInfo.RedirectStandardOutput = true;
			startInfo.RedirectStandardError = true;
			startInfo.RedirectStandardInput = true;

			InstallerProcess installerProcess  = null;
			int exitCode = 0;
			try
			{
				installerProcess = new InstallerProcess();
				installerProcess.StartInfo = startInfo;
				installerProcess.EnableRaisingEvents = true;
			
				installerProcess.OutputDataReceived += OutputHandler;
				installerProcess.ErrorDataReceived += ErrorHandler;
				installerProcess.Start();
				// The asynchronous reads start only after Start, and from then on the handlers run
				// on other threads.
				installerProcess.BeginOutputReadLine();
				installerProcess.BeginErrorReadLine();
				var stdin = installerProcess.StandardInput;
				// AsXml produces one unformatted line, so WriteLine sends the whole action as a
				// single line, and closing the pipe ends the helper's input.
				stdin.WriteLine(commandLine.AsXml());
				stdin.Flush();
				stdin.Close();
				exitCode = installerProcess.WaitForExitWithTimeout(TimeoutSeconds);
			}
			finally
			{
				installerProcess.OutputDataReceived -= OutputHandler;
				installerProcess.ErrorDataReceived -= ErrorHandler;

				DisposeHelper.NullSafeDispose(installerProcess);				
			}
			return exitCode;
		}

		/// <summary>
		///  InstallConfigBuilder class describes communication 
		///  with the task starter helper
		/// </summary>
		private class InstallConfigBuilder
		{
			public InstallConfigBuilder() { }

			public bool Install { get; set; }

			public string LogFilePath { get; set; }

			public string MsiFilePath { get; set; }

			public string ZentaRiaServer { get; set; }

			public int ZentaRiaServerPort { get; set; }

			public string ZentaRiaUser { get; set; }

			public string ZentaRiaUserPassword { get; set; }

			public string ActionAccountDomain { get; set; }

			public string ActionAccountUserName { get; set; }

			public string ActionAccountPassword { get; set; }

			public string AsXml()
			{
				// The Name attribute is "Install" or "Unistall", exactly as written here; for an
				// install the result looks like <Action
				// Name="Install"><LogFilePath>…</LogFilePath>…</Action>.
				var actionElement = new XElement("Action",
					new XAttribute("Name", Install ? "Install" : "Unistall")
				);
				{
					actionElement.Add(new XElement("LogFilePath", this.LogFilePath));
					actionElement.Add(new XElement("MsiFilePath", this.MsiFilePath));
					
					if (Install)
					{
						actionElement.Add(new XElement("VIC_EM_SERVER", this.ZentaRiaServer));
						actionElement.Add(new XElement("VIC_EM_SERVER_PORT", this.ZentaRiaServerPort.ToString()));
						actionElement.Add(new XElement("VIC_SERVICE_USER", this.ZentaRiaUser));
						actionElement.Add(new XElement("VIC_SERVICE_PASSWORD", this.ZentaRiaUserPassword));
					}

					// Null account values become empty elements, so the ImpersonationContext block
					// is always present with all three children.
					actionElement.Add(new XElement("ImpersonationContext", 
						new XElement("Domain", this.ActionAccountDomain == null ? String.Empty : this.ActionAccountDomain),
						new XElement("UserName", this.ActionAccountUserName == null ? String.Empty : this.ActionAccountUserName),
						new XElement("Password", this.ActionAccountPassword == null? String.Empty : this.ActionAccountPassword)));
				}
				return actionElement.ToString(SaveOptions.DisableFormatting);
			}

			public override string ToString()
			{
				return base.ToString();
			}

			public override int GetHashCode()
			{
				// ToString is the base object's version, which returns the type name, so every
				// instance yields the same hash.
				return this.ToString().GetHashCode();
			}
		}

		private class InstallerProcess : Process
		{
			/// <summary>
			/// A positive timeout is turned into milliseconds, for example 600 becomes 600000. If
			/// the helper is still running at the end, it is killed and a TimeoutException is
			/// thrown. If Kill throws InvalidOperationException because the process has already
			/// exited, its exit code is returned instead.
			/// </summary>
			public int WaitForExitWithTimeout(int timeoutSec)
			{
				var exitCode = 0;
				if (timeoutSec > 0)
				{
					if (WaitForExitSafe(timeoutSec * 1000))
					{
						exitCode = ExitCode;
					}
					else
					{
						try
						{
							base.Kill();
							throw new TimeoutException("Timeout has expired. Timeout=" + timeoutSec.ToString() + ".");
						}
						catch (InvalidOperationException)
						{
							exitCode = ExitCode;
						}
					}
				}
				else
				{
					base.WaitForExit();
					exitCode = ExitCode;
				}
				return exitCode;
			}

			private bool WaitForExitSafe(int milliseconds)
			{
				try
				{
					// If the timed wait throws Win32Exception, the method waits without a limit
					// and reports that the process exited.
					return base.WaitForExit(milliseconds);
				}
				catch (System.ComponentModel.Win32Exception)
				{//"No process is associated with this object." intercepted
					base.WaitForExit();
					return true;
				}
			}
		}

		//callback for another process terminal redirection
		private void OutputHandler(object sender, DataReceivedEventArgs args)
		{
			try
			{
				// DataReceived delivers null Data when the stream closes; that case and empty
				// lines are skipped, and a logging failure is swallowed so it cannot escape the
				// event thread.
				if (!String.IsNullOrEmpty(args.Data))
				{
					_hostModule.LoggingContext.WriteLine("Installer Info: " + args.Data);
				}
			}
			catch
			{ }
		}

		//callback for another process terminal redirection
		private void ErrorHandler(object sender, DataReceivedEventArgs args)
		{
			try
			{
				if (!String.IsNullOrEmpty(args.Data))
				{
					_errorStream.Add(args.Data);
					_hostModule.LoggingContext.WriteLine("Installer Error: " + args.Data);
				}
			}
			catch
			{ }
		}

		private string[] GetErrorStream()
		{
			// Null instead of an empty array makes the exception skip the error-stream entry.
			return _errorStream.Count == 0 ? null : _errorStream.ToArray();
		}

		private static string[] FileReadAllText(string path)
		{
			try
			{
				// A missing log yields null, and a read failure yields the exception text as a
				// single entry so it still appears in the details.
				return File.Exists(path) ? File.ReadAllLines(path) : null;
			}
			catch (Exception ex)
			{
				return new string[] { ex.ToString() };
			}
		}
		
	}
}

/*
 * Installs a license from a file in three steps: ValidateParameters resolves and checks the path,
 * Process reads the bytes and passes them to the server's InstallLicense method, and a success
 * message is written.
 */
using System;
using System.IO;
using System.Management.Automation;

using Cyleno.EMS.ClientAPI;

namespace Cyleno.Psves
{
	

	[Cmdlet(VerbsLifecycle.Install, "License", DefaultParameterSetName = "LocalhostServerParamSet")]
	public sealed class InstallLicense : CommonConnectionParametersCmdlet
	{
		
		[Parameter(Mandatory = true, Position = 0)]
		[ValidateNotNullEmptyOrWhiteSpace]
		public string FilePath { get; set; }


		protected override void Process()
		{
			var licensePath = ValidateParameters();

			byte[] licenseBytes = null;
			try
			{
				WriteVerbose(Resources.InstallLicenseReadFileMsg + licensePath);
				licenseBytes = File.ReadAllBytes(licensePath);
			}
			catch (Exception e)
			{
				// The error factory files security and access failures as PermissionDenied and
				// other read failures as ReadError.
				ErrorHandler.HandleError(PsvesErrors.InstallLicenseCmdlet.FileReadError(e, licensePath), true);
			}

			ExecutionContext.ClApiInterface.GetInvoker<LicenseDataContract>("InstallLicense")
				.Arg("licenseByteArray", licenseBytes)
				.Invoke();
			WriteObject(Resources.InstallLicenseSuccessMsg);
		}
		

		private string ValidateParameters()
		{
			// A relative path is resolved against the process's current directory.
			var licensePath = Path.GetFullPath(FilePath);
			if (!File.Exists(licensePath))
			{
				ErrorHandler.HandleError(PsvesErrors.InstallLicenseCmdlet.FileNotFound(licensePath), true);
			}

			var fileInfo = new FileInfo(licensePath);
			// The limit is 1,024,000 bytes: a file of exactly that size passes, and one a byte
			// larger is reported as too large.
			if (fileInfo.Length > 1024000L)
			{
				ErrorHandler.HandleError(PsvesErrors.InstallLicenseCmdlet.FileSizeTooLarge(licensePath, fileInfo.Length), true);
			}

			return licensePath;
		}
	}
}

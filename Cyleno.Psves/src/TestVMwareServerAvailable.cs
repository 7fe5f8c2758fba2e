/*
 * Checks whether VMware servers accept a connection with the given credentials. The server names
 * are de-duplicated and sent in one call to the server's CheckVMwareServerConnectionAvailable
 * method with the port, user and password. The flat result array is then turned into one Result
 * per server.
 */
using Cyleno.Psves.Helpers;

using Cyleno.EMS.ClientAPI;

using System;
using System.Management.Automation;
using System.Security;

namespace Cyleno.Psves
{
	[Cmdlet(VerbsDiagnostic.Test, "VMwareServerAvailable", DefaultParameterSetName = "LocalhostServerParamSet")]

	

	public sealed class TestVMwareServerAvailable : CommonConnectionParametersCmdlet

	{
		/// <summary>
		/// Port used when none is supplied.
		/// </summary>
		private int m_port = 443;
		[Parameter(Mandatory = true, Position = 0, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true)]
		[TrimWriteSpaceDecorator]
		[ValidateNotNullEmptyOrWhiteSpace]
		public string[] ServerName { get; set; }
		
		[Parameter(Mandatory = false, Position = 1)]
		[ValidatePort]
		public int Port
		{
			get { return m_port; }
			set { m_port = value; }
		}
		
		[Parameter(Mandatory = true)]
		[ValidateNotNull]
		[Credential()]
		public PSCredential Credential { get; set; }


		protected override void Process()
		{
			var computerNames = ValidateServerNameParameter();
			var methodResult = ExecutionContext.ClApiInterface

				.GetInvoker<TargetDataContract>("CheckVMwareServerConnectionAvailable")
				.Arg("computerNames", computerNames)
				.Arg("port", Port)
				.Arg("user", PSCredentialUtils.GetUserName(Credential))
				.Arg("pswd", PSCredentialUtils.GetPassword(Credential))
				.Invoke<object[]>();
			ProcessMethodResult(methodResult, computerNames);
		}

		private void ProcessMethodResult(object[] methodResult, string[] serverNames)
		{
			// The result is read three slots per server, with the status at offset and the error
			// text at offset plus one; a 6-element array gives two Results, for the names at index
			// 0 and 1.
			for (int offset = 0, index = 0; offset < methodResult.Length; offset += 3, index++)
			{
				// The boxed value must be an int; it is converted through uint to the status enum.
				int status = (int)methodResult[offset];

				// If there are more triples than names, ComputerName falls back to an empty
				// string.
				WriteObject(new Result()
				{
					Status = (VMwareServerConnectionStatus)(uint)status,
					ComputerName = serverNames.At(index, string.Empty),
					ErrorText = methodResult[offset + 1] as string
				});
			}
		}

		private string[] ValidateServerNameParameter()
		{
			// Names are de-duplicated ignoring case and blank entries are dropped, so {"esx1",
			// "ESX1", " "} leaves one name.
			var computerNames = ServerName.RemoveDuplicates(StringComparer.OrdinalIgnoreCase);
			computerNames = computerNames.Where(a => !StringUtils.IsNullEmptyOrWhitespace(a));
			return computerNames;
		}

		public class Result
		{
			internal Result() { }

			public string ComputerName { get; internal set; }
			
			public VMwareServerConnectionStatus Status { get; internal set; }
			
			public string ErrorText { get; internal set; }

			public override string ToString()
			{
				// Renders as name:error, for example "esx1:" when ErrorText is null.
				return ComputerName + ":" + ErrorText;
			}
		}
	}
}

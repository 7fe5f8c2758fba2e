/*
 * Registers one or more VMware servers for monitoring through a single call to the
 * AddMonitoringTargetEx ClApi invoker, and writes one Result object per server. Process first
 * writes a verbose list of the names. It then compares them case-insensitively with the hosts the
 * ClApi already knows and reports the ones already present through ErrorHandler. Only after that
 * does it send all names, the credentials and the options in one call. The returned Errors and
 * Status arrays are matched to ServerName by position, so the server must answer in the same order
 * the names were sent.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Security.Cryptography;
using Cyleno.EMS.ClientAPI;
using Cyleno.Psves;
using Cyleno.Psves.Helpers;

namespace Cyleno.Psves
{
  [Cmdlet(VerbsCommon.Add, "VMwareServer", DefaultParameterSetName = "LocalhostServerParamSet")]
  public sealed class AddVMwareServer : CommonConnectionParametersCmdlet
  {
    /// <summary>
    /// Names are sent in this order and results are mapped back to them by index, so the position
    /// of each name matters.
    /// </summary>
    [Parameter(
      Mandatory = true, Position = 0, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true)]
    [ValidateNotNullEmptyOrWhiteSpace]
    [TrimWriteSpaceDecorator]
    public string[] ServerName { get; set; }

    [Parameter(Mandatory = false, Position = 1)]
    [ValidatePort]
    public int Port
    {
      get { return m_port; }
      set { m_port = value; }
    }
    /// <summary>
    /// Port 443 applies when -Port is not given; ValidatePort limits explicit values to 0 through
    /// 65535.
    /// </summary>
    int m_port = 443;

    [Parameter(Mandatory = false)]
    [ValidateNotNullEmptyOrWhiteSpace]
    [TrimWriteSpaceDecorator]
    public string MonitoringGroup { get; set; }

    [Parameter(Mandatory = true)]
    [ValidateNotNull]
    [Credential]
    public PSCredential Credential { get; set; }

    [Parameter]
    public SwitchParameter DisableMonitoring { get; set; }

    AddVMwareServerOptions m_options;

    [Parameter]
    public AddVMwareServerOptions Options
    {
      get { return m_options; }
      set { m_options = value; }
    }

    protected override void Process()
    {
      WriteVerboseInfo();

      CheckServerNameParameter();

      // The user name and password are taken separately from the PSCredential, Options is passed
      // as its integer value, and enableMonitoring is true unless -DisableMonitoring was given.
      CompositeObject result = ExecutionContext.ClApiInterface.GetInvoker<TargetDataContract>("AddMonitoringTargetEx")
        .Arg("hosts", ServerName)
        .Arg("port", Port)
        .Arg("user", PSCredentialUtils.GetUserName(Credential))
        .Arg("pswd", PSCredentialUtils.GetPassword(Credential))
        .Arg("monGroup", MonitoringGroup)
        .Arg("options", (int)Options)
        .Arg("enableMonitoring", !DisableMonitoring)
        .Invoke<CompositeObject>();

      ProcessMethodResult(result);
    }
    
    /// <summary>
    /// Status codes 1, 2 and 3 map to AddSuccess, Aborted and Error, and any other code writes
    /// nothing for that server. The loop is bounded by the length of the Errors array, and Status
    /// and ServerName are read at the same index.
    /// </summary>
    void ProcessMethodResult(CompositeObject methodResult)
    {
      Exception[] errors = methodResult.Get<Exception[]>("Errors");
      int[] status = methodResult.Get<int[]>("Status");
      for (int i = 0; i < errors.Length; i++)
      {
        switch (status[i])
        {
        case 1:
          WriteObject(new Result()
            {
              Status = Result.StatusAddSuccess,
              VMwareServer = ArrayUtils.At(ServerName, i),
              Error = null
            });
          break;
        case 2:
          // An aborted server gets an ErrorRecord only when the server returned an exception for
          // it; otherwise Error stays null.
          WriteObject(new Result()
            {
              Status = Result.StatusAborted,
              VMwareServer = ArrayUtils.At(ServerName, i),
              Error = errors[i] != null ? PsvesErrors.AddVMwareServerCmdler.FailedAddVMwareServer(ArrayUtils.At(ServerName, i), errors[i]) : null
            });
          break;
        case 3:
          WriteObject(new Result()
            {
              Status = Result.StatusError,
              VMwareServer = ArrayUtils.At(ServerName, i),
              Error = PsvesErrors.AddVMwareServerCmdler.FailedAddVMwareServer(ArrayUtils.At(ServerName, i), errors[i])
            });
          break;
        }
      }
    }

    /// <summary>
    /// Rejects names that are already registered. Known hosts are loaded into a case-insensitive
    /// dictionary, names not found there are blanked, and the names left over are reported.
    /// Example: ServerName {"esx1","ESX2"} with an existing host "esx2" leaves {"ESX2"}, which is
    /// passed to VMwareServerAlreadyExist.
    /// </summary>
    private void CheckServerNameParameter()
    {
      // Cloned so that blanking entries does not change the ServerName parameter itself.
      string[] serversValidationArray = ServerName.Clone() as string[];

      Dictionary<string, TargetDataContract> servers = new Dictionary<string, TargetDataContract>(StringComparer.OrdinalIgnoreCase);
      foreach (TargetDataContract data in ExecutionContext.ClApiInterface.GetInstances<TargetDataContract>())
      {
        // Dictionary.Add throws if two known hosts have names that differ only in case.
        servers.Add(data.HostName, data);
      }

      for (int i = 0; i < serversValidationArray.Length; i++)
      {
        if (!servers.ContainsKey(serversValidationArray[i])) serversValidationArray[i] = null;
      }

      serversValidationArray = EnumUtils.Where(serversValidationArray, item => item != null);
      if (serversValidationArray.Length > 0)
      {
        ErrorHandler.HandleError(PsvesErrors.AddVMwareServerCmdler.VMwareServerAlreadyExist(serversValidationArray), true);
      }
    }

    /// <summary>
    /// The header has no line break of its own, so the first entry follows the colon directly:
    /// {"a","b"} gives "Add VMware server(s):1. a", a newline, "2. b" and a trailing newline.
    /// </summary>
    private void WriteVerboseInfo()
    {
      StringBuilder sb = new StringBuilder("Add VMware server(s):");
      for (int i = 0; i < ServerName.Length; i++)
      {
        sb.AppendLine((i + 1).ToString() + ". " + ServerName[i]);
      }
      WriteVerbose(sb.ToString());
    }


    /// <summary>
    /// One output row per server. Status holds one of the three static strings below, and Error is
    /// set for error results and for some aborted ones.
    /// </summary>
    public class Result
    {
      public string VMwareServer { get; internal set; }
      public string Status { get; internal set; }
      public ErrorRecord Error { get; internal set; }

      public static readonly string StatusAddSuccess = "AddSuccess";
      public static readonly string StatusAborted = "Aborted";
      public static readonly string StatusError = "Error";

      public override string ToString()
      {
        // Compared by reference, not by text: Status matches only when it was assigned from these
        // same static fields, as ProcessMethodResult does. An equal string that comes from
        // elsewhere falls through to "Unknown state".
        if (object.ReferenceEquals(StatusAddSuccess, this.Status))
          return "VMware server '" + this.VMwareServer + "' was added.";

        if (object.ReferenceEquals(StatusAborted, this.Status))
          return "VMware server '" + this.VMwareServer + "' aborted." + (this.Error != null ? " " + this.Error.Exception.Message : string.Empty);

        // For error results the whole message is the ErrorRecord's own text, so Error must be set
        // in this case.
        if (object.ReferenceEquals(StatusError, this.Status))
          return this.Error.ToString();

        return "Unknown state";
      }
    }
  }
}

/*
 * Opens a global connection to a VE server and stores a session wrapping it in a session variable,
 * so later commands in the same PowerShell session can reuse it. Any previous value of that
 * variable is removed before the new session is set.
 */
using System;
using System.Management.Automation;
using System.Security.Cryptography;
using Cyleno.EMS.ClientAPI;
using Cyleno.Psves;


namespace Cyleno.Psves
{

  [Cmdlet(VerbsLifecycle.Start, "VEShellClient")]
  public sealed class StartVEShellClient : PSCmdlet
  {
    [Parameter(Mandatory = true, Position = 0)]
    [ValidateNotNullOrEmpty]
    public string ServerName { get; set; }

    [Parameter(Mandatory = false, Position = 1)]
    [ValidatePort]
    public int ServerPort
    {
      get { return m_port; }
      set { m_port = value; }
    }
    /// <summary>
    /// The default port, used when -ServerPort is omitted.
    /// </summary>
    int m_port = 8084;

    protected override void ProcessRecord()
    {
      VesConnection conn = CreateActiveConnection();

      object obj = SessionState.PSVariable.GetValue("__@VEShellClientConnectionSession", null);
      if (obj != null)
      {
        SessionState.PSVariable.Remove("__@VEShellClientConnectionSession");
      }
      VEShellClientSession session = new VEShellClientSession(conn);
      SessionState.PSVariable.Set("__@VEShellClientConnectionSession", session);
    }

    private VesConnection CreateActiveConnection()
    {
      // The name "." is replaced by "localhost".
      VesConnection conn = new VesConnection((this.ServerName == ".") ? "localhost" : this.ServerName, ServerPort, ConnectionScope.Global);
      // The specific catch must stay ahead of the general one, or client-verification failures
      // would be reported as plain open failures. Both paths throw a terminating error, so the
      // return is reached only after a successful Open.
      try
      {
        conn.Open();
      }
      catch (ClientVerificationFailedException ex)
      {
        ThrowTerminatingError(PsvesErrors.ClientVerificationFailed(ex));
      }
      catch (Exception ex)
      {
        ThrowTerminatingError(PsvesErrors.ClApi.OpenConnectionFailed(conn, ex));
      }
      return conn;
    }
  }
}

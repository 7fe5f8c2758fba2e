/*
 * Wraps the Win32 LogonUser call to turn a user name, domain and password into a WindowsIdentity.
 * The server-based overload picks the logon type and provider depending on whether the server is
 * local.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Cyleno.Ves.UI.Utils;

namespace Cyleno.Ves.UI
{
  public class LogonUserApi
  {
    /// <summary>
    /// These values match the Win32 LOGON32_LOGON_* constants passed to LogonUser, so they must not
    /// be renumbered.
    /// </summary>
    public enum LogonTypes : uint
    {
      Interactive = 2,
      Network = 3,
      Batch = 4,
      Service = 5,
      NetworkCleartext = 8,
      NewCredentials = 9
    }

    public enum LogonProviders : uint
    {
      Default = 0,  // Use the default logon provider
      WinNT35,      // Use the Windows NT 3.5 logon provider
      WinNT40,      // Use the NTLM logon provider
      WinNT50       // Use the negotiate logon provider
    }

    /// <summary>
    /// SetLastError is needed so that the parameterless Win32Exception thrown on failure can read
    /// the error code LogonUser set.
    /// </summary>
    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool LogonUser(string principal, string authority, string password, LogonTypes logonType, LogonProviders logonProvider, out IntPtr token);

    [DllImport("kernel32.dll", EntryPoint = "CloseHandle", SetLastError = true)]
    private static extern bool CloseHandle(IntPtr handle);

    [DllImport("advapi32.dll", SetLastError = false)]
    public static extern int RevertToSelf();

    public static WindowsIdentity CreateWindowsIdentity(string userName, string domain, string password, LogonTypes logonType, LogonProviders logonProvider)
    {
      IntPtr token;
      bool succeeded = LogonUser(userName, domain, password, logonType, logonProvider, out token);
      if (!succeeded)
        throw new System.ComponentModel.Win32Exception();

      WindowsIdentity result = new WindowsIdentity(token);
      CloseHandle(token);

      return result;
    }

    /// <summary>
    /// A local server gets an interactive logon with the default provider. Any other server gets a
    /// NewCredentials logon with negotiate, where the supplied credentials serve outbound network
    /// access.
    /// </summary>
    public static WindowsIdentity CreateWindowsIdentity(string userName, string domain, string password, string server)
    {

      var isLocal = Common.IsLocal(server);
      return CreateWindowsIdentity(userName, domain, password, isLocal ? LogonTypes.Interactive : LogonTypes.NewCredentials, isLocal ? LogonProviders.Default : LogonProviders.WinNT50);
    }
  }
}

using System;
using Microsoft.Win32;

namespace Cyleno.Setup.Common.Util
{
    public enum AccountType
    {
        User,
        LocalSystem,
        LocalService,
        NetworkService
    }

    /// <summary>
    /// A service's logon account as the service configuration names it.
    /// </summary>
    public class UserAccount
    {
        public bool IsValid { get; set; }
        public AccountType AccountType { get; set; }
        public string ResolvedAccountString { get; set; }
    }

    public static class ServiceManager
    {
        private const string ServicesKey = @"SYSTEM\CurrentControlSet\Services\";

        /// <summary>
        /// The logon account of a service from the service configuration (its ObjectName); not
        /// valid when the service is not installed. ".\name" is resolved to this computer.
        /// </summary>
        public static UserAccount GetServiceStartupName(string serviceName)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(ServicesKey + serviceName))
            {
                var name = key == null ? null : key.GetValue("ObjectName") as string;
                if (name == null)
                    return new UserAccount();
                if (name.Length == 0 || name.Equals("LocalSystem", StringComparison.OrdinalIgnoreCase))
                    return new UserAccount { IsValid = true, AccountType = AccountType.LocalSystem, ResolvedAccountString = @"NT AUTHORITY\SYSTEM" };
                if (name.StartsWith(@".\", StringComparison.Ordinal))
                    name = Environment.MachineName + name.Substring(1);
                var type = name.Equals(@"NT AUTHORITY\LocalService", StringComparison.OrdinalIgnoreCase) ? AccountType.LocalService
                    : name.Equals(@"NT AUTHORITY\NetworkService", StringComparison.OrdinalIgnoreCase) ? AccountType.NetworkService
                    : AccountType.User;
                return new UserAccount { IsValid = true, AccountType = type, ResolvedAccountString = name };
            }
        }
    }
}

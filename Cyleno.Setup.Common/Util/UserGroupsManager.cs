using System;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace Cyleno.Setup.Common.Util
{
    /// <summary>
    /// Membership of accounts in local groups of this computer. Mono has no Windows logon and no
    /// local Windows groups: there the membership is that of the account and the groups as Mono
    /// reports them (the password is not checked), and no account can be added to a group.
    /// </summary>
    public static class UserGroupsManager
    {
        private const int LOGON32_LOGON_NETWORK = 3;
        private const int LOGON32_PROVIDER_DEFAULT = 0;
        private const int ERROR_MEMBER_IN_ALIAS = 1378;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct LOCALGROUP_MEMBERS_INFO_3
        {
            public string lgrmi3_domainandname;
        }

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool LogonUser(string user, string domain, string password, int logonType, int logonProvider, out IntPtr token);

        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr handle);

        [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
        private static extern int NetLocalGroupAddMembers(string server, string group, int level, ref LOCALGROUP_MEMBERS_INFO_3 members, int count);

        /// <summary>
        /// Logs the account on with its password and tells whether its token holds the group;
        /// false when it cannot log on.
        /// </summary>
        public static bool IsUserInGroup(string groupName, string accountName, string password)
        {
            int separator = accountName.IndexOf('\\');
            string domain = separator < 0 ? "." : accountName.Substring(0, separator);
            string user = accountName.Substring(separator + 1);
            if (Type.GetType("Mono.Runtime") != null)
                return new WindowsPrincipal(new WindowsIdentity(user)).IsInRole(groupName);

            IntPtr token;
            if (!LogonUser(user, domain, password, LOGON32_LOGON_NETWORK, LOGON32_PROVIDER_DEFAULT, out token))
                return false;
            try
            {
                using (var identity = new WindowsIdentity(token))
                    return new WindowsPrincipal(identity).IsInRole(Environment.MachineName + "\\" + groupName);
            }
            finally
            {
                CloseHandle(token);
            }
        }

        /// <summary>
        /// Adds the account ("DOMAIN\name") to the local group; true when it is a member now.
        /// </summary>
        public static bool AddUserToGroup(string accountName, string groupName)
        {
            if (Type.GetType("Mono.Runtime") != null)
                return false;
            var member = new LOCALGROUP_MEMBERS_INFO_3 { lgrmi3_domainandname = accountName };
            int result = NetLocalGroupAddMembers(null, groupName, 3, ref member, 1);
            return result == 0 || result == ERROR_MEMBER_IN_ALIAS;
        }
    }
}

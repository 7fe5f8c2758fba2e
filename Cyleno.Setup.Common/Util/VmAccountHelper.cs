using System;
using System.Security.Principal;

namespace Cyleno.Setup.Common.Util
{
    public static class VmAccountHelper
    {
        /// <summary>
        /// The account's full name ("DOMAIN\name"), or null when no account has this name.
        /// Mono cannot map Windows account names; there the name is looked up among the accounts
        /// of this computer as Mono reports them (a domain other than this computer's matches none).
        /// </summary>
        public static string LookupAccount(string accountName)
        {
            if (Type.GetType("Mono.Runtime") != null)
            {
                int separator = accountName.IndexOf('\\');
                string domain = separator < 0 ? "." : accountName.Substring(0, separator);
                string user = accountName.Substring(separator + 1);
                if (domain != "." && !domain.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase))
                    return null;
                string name = new WindowsIdentity(user).Name;
                return string.IsNullOrEmpty(name) ? null : Environment.MachineName + "\\" + name;
            }
            try
            {
                var sid = (SecurityIdentifier)new NTAccount(accountName).Translate(typeof(SecurityIdentifier));
                return sid.Translate(typeof(NTAccount)).Value;
            }
            catch (IdentityNotMappedException)
            {
                return null;
            }
        }
    }
}

using System;
using System.Security.Cryptography;
using System.Text;

namespace Cyleno.EMS.Core
{
    /// <summary>
    /// Protects the passwords kept in the state database with the machine's data protection key
    /// (DPAPI), so only this machine can read them back.
    /// </summary>
    internal static class Security
    {
        public static string Encrypt(string plainText)
        {
            var bytes = Encoding.UTF8.GetBytes(plainText ?? string.Empty);
            return Convert.ToBase64String(ProtectedData.Protect(bytes, null, DataProtectionScope.LocalMachine));
        }

        public static string Decrypt(string cipherText)
        {
            var bytes = Convert.FromBase64String(cipherText);
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(bytes, null, DataProtectionScope.LocalMachine));
        }
    }
}

/*
 * Encrypts and decrypts strings with Windows DPAPI in the current user's scope and carries the
 * ciphertext as Base64; DecryptData reverses EncryptData only for the same user account.
 */
using System;
using System.Text;
using System.Security.Cryptography;

namespace ixtaNex.Utils
{
    public static class Crypto
    {
        public static string EncryptData(string strData)
        {
            if (strData == null)
            {
                return null;
            }
            try
            {
                byte[] bytedata = Encoding.UTF8.GetBytes(strData);
                return Convert.ToBase64String(ProtectedData.Protect(bytedata, null, DataProtectionScope.CurrentUser));
            }
            catch
            {
                return string.Empty;
            }
        }

        public static string DecryptData(string strData)
        {
            if (strData == null)
            {
                return null;
            }
            try
            {
                byte[] bytedata = Convert.FromBase64String(strData);
                return Encoding.UTF8.GetString(ProtectedData.Unprotect(bytedata, null, DataProtectionScope.CurrentUser));
            }
            catch
            {
                // A failure, such as invalid Base64 or data protected for another user, returns an
                // empty string, which looks the same as a decrypted empty string; null input gives
                // null.
                return string.Empty;
            }
        }
    }
}

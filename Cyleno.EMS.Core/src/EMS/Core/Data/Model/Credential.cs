using System;
using System.Net;
using System.Runtime.InteropServices;
using System.Security;

namespace Cyleno.EMS.Core.Data.Model
{
    /// <summary>
    /// A user name with its password; the password is kept in a read-only SecureString.
    /// </summary>
    public sealed class Credential
    {
        private readonly string m_username;
        private readonly SecureString m_password;

        private Credential(string username, SecureString password)
        {
            m_username = username;
            m_password = password;
        }

        /// <summary>
        /// A null password is taken as empty.
        /// </summary>
        public static Credential Create(string username, string password)
        {
            var secure = new SecureString();
            foreach (var c in password ?? string.Empty)
                secure.AppendChar(c);
            secure.MakeReadOnly();
            return new Credential(username, secure);
        }

        public string Username
        {
            get { return m_username; }
        }

        public SecureString Password
        {
            get { return m_password; }
        }

        public string GetPasswordStringCopy()
        {
            IntPtr ptr = Marshal.SecureStringToGlobalAllocUnicode(m_password);
            try
            {
                return Marshal.PtrToStringUni(ptr, m_password.Length);
            }
            finally
            {
                Marshal.ZeroFreeGlobalAllocUnicode(ptr);
            }
        }

        /// <summary>
        /// Splits "DOMAIN\user" or "user@domain" into user name and domain; a plain name has an
        /// empty domain.
        /// </summary>
        public static NetworkCredential GetNetworkCredential(string user)
        {
            user = user ?? string.Empty;
            int i = user.IndexOf('\\');
            if (i >= 0)
                return new NetworkCredential(user.Substring(i + 1), (string)null, user.Substring(0, i));
            i = user.IndexOf('@');
            if (i >= 0)
                return new NetworkCredential(user.Substring(0, i), (string)null, user.Substring(i + 1));
            return new NetworkCredential(user, (string)null, string.Empty);
        }
    }

    /// <summary>
    /// A web proxy to reach a target through; the credential may be absent.
    /// </summary>
    public sealed class WebProxyInfo
    {
        public WebProxyInfo(string host, int port, Credential credential)
        {
            Host = host;
            Port = port;
            Credential = credential;
        }

        public string Host { get; private set; }

        public int Port { get; private set; }

        public Credential Credential { get; private set; }

        public WebProxy CreateWebProxy()
        {
            var proxy = new WebProxy(Host, Port);
            if (Credential != null && !string.IsNullOrEmpty(Credential.Username))
                proxy.Credentials = new NetworkCredential(Credential.Username, Credential.GetPasswordStringCopy());
            return proxy;
        }
    }

    public static class SettingsLevelNames
    {
        /// <summary>
        /// The level's name as the Level column and the client API filters hold it.
        /// </summary>
        public static string GetName(SettingsLevel level)
        {
            return level.ToString();
        }
    }
}

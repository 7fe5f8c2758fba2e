using System;
using Cyleno.EMS.Core;
using Cyleno.EMS.Common.Utils;
using Cyleno.EMS.Core.Data.Repository;

namespace Cyleno.EMS.Core.Data.Model
{
    /// <summary>
    /// A class that is a container for all credentials and endpoint configurations necessary
    /// to access a target. 
    /// </summary>
    public sealed class ConnectionSettings : EntityBase
    {
        /// <summary>
        /// Used by the two-argument constructor, which also leaves the proxy null.
        /// </summary>
        public const int DEFAULT_PORT = 443;

        string m_host;
        int m_port;
        Credential m_credential;
        WebProxyInfo m_webProxyInfo;

        Uri m_url;

        Target m_target;

        /// <summary>
        /// Constructor for using the default port for the endpoint
        /// </summary>
        /// <param name="host"></param>
        /// <param name="credential"></param>
        public ConnectionSettings(string host, Credential credential)
            : this(host, DEFAULT_PORT, null, credential)
            {}

        /// <summary>
        /// Constructor that allows specification of the endpoint port
        /// </summary>
        /// <param name="host"></param>
        /// <param name="port"></param>
        /// <param name="credential"></param>
        public ConnectionSettings(string host, int port, WebProxyInfo webProxyInfo, Credential credential)
        {
            // Host must be present because the endpoint URL is built from it right away.
            Assert.ArgumentNotNullOrEmpty(host, "host");

            m_host = host;
            m_port = port;
            m_webProxyInfo = webProxyInfo;
            m_credential = credential;

            m_url = new Uri(SdkScheme + "://" + this.Host + ":" + this.Port.ToString() + "/sdk");
        }

        /// <summary>
        /// Scheme of the vSphere SDK endpoint: https, unless the setting VIM_SDK_SCHEME (an
        /// environment variable) names another, e.g. http for the vCenter stand-in.
        /// </summary>
        public static string SdkScheme
        {
            get { return Environment.GetEnvironmentVariable("VIM_SDK_SCHEME") ?? Uri.UriSchemeHttps; }
        }

        /// <summary>
        /// Endpoint host portion of the connection setting
        /// </summary>
        public string Host {
            get { return m_host; }
        }

        /// <summary>
        /// Endpoint port portion of the connection setting
        /// </summary>
        public int Port {
            get { return m_port; }
            internal set { m_port = value;}
        }

        public Credential Credential {
            get { return m_credential; }
            internal set { m_credential = value; }
        }
       
        public string Url
        {
            get { return m_url.OriginalString; }
        }

        public WebProxyInfo WebProxyInfo
        {
            get { return m_webProxyInfo; }
            internal set { m_webProxyInfo = value; }
        }

        /// <summary>
        /// Produces fresh Credential objects from password copies so the clone does not share
        /// credential instances with this object; the Target link is not copied.
        /// </summary>
        internal ConnectionSettings Clone()
        {
            WebProxyInfo proxyInfo = null;
            if (m_webProxyInfo != null)
            {
                // Assumes a proxy always comes with a credential; a proxy whose Credential is null
                // throws here.
                proxyInfo = new WebProxyInfo(m_webProxyInfo.Host, m_webProxyInfo.Port, 
                    Credential.Create(m_webProxyInfo.Credential.Username, m_webProxyInfo.Credential.GetPasswordStringCopy()));
            }
            ConnectionSettings result = new ConnectionSettings(
                Host,
                Port,
                proxyInfo,
                Credential.Create(m_credential.Username, m_credential.GetPasswordStringCopy()));

            return result;
        }

        public override string ToString()
        {
            // Lists host, port and user name only, never the password.
            return StringExt.SaveConcat(new object[] { Host, ":", Port, ". User: ", Credential.Username, "." });
        }

        internal Target Target {
            get { return m_target; }
            set { m_target = value; }
        }

        /// <summary>
        /// Returns -1 while no Target is attached.
        /// </summary>
        internal int GetTargetId()
        {
            if (m_target == null)
                return -1;

            return m_target.DbId;
        }
    }
}

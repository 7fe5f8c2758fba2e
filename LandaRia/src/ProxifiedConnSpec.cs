/*
 * Extends HostConnSpec with a proxy host, port, user and password, all read-only after
 * construction.
 */
using System;

namespace LandaRia
{  
    [Serializable]
    public class ProxifiedConnSpec : HostConnSpec
    {
       private string _proxyHost;
       private int _proxyPort;
       private string _proxyUser;
       private string _proxyPassword;
       
        public string ProxyHost
        {
            get { return _proxyHost; }
        }

        public int ProxyPort
        {
            get { return _proxyPort; }
        }

        public string ProxyUser
        {
            get { return _proxyUser; }
        }

        public string ProxyPassword
        {
            get { return _proxyPassword; }
        }

        /// <summary>
        /// The base constructor stores the target username, password and port first; proxy values
        /// are then kept as given, and since ToString is inherited, the formatted text never shows
        /// proxy details.
        /// </summary>
        public ProxifiedConnSpec(string username, string password, int port,
            string proxyHost, int proxyPort, string proxyUser, string proxyPassword)
            
            :base(username,password,port)
        {

            _proxyHost = proxyHost;
            _proxyPort = proxyPort;
            _proxyUser = proxyUser;
            _proxyPassword = proxyPassword;
        }
        
    }

}

/*
 * Serializable, read-only set of username, password and port for reaching a host.
 */
using System;

namespace LandaRia
{
    [Serializable]
    public class HostConnSpec
    {
        private string _username;
        private string _password;
        private int _port;

        public HostConnSpec(string username, string password, int port)
        {
            _username = username;
            _password = password;
            _port = port;
        }

        public string Username
        {
            get { return _username; }
        }

        public string Password
        {
            get { return _password; }
        }

        public int Port
        {
            get { return _port; }
        }

        public override string ToString()
        {
            // The password field never appears here; a fixed mask stands in, so
            // ViHostInfo.ToString, which formats this object, does not expose it either.
            return string.Format("HostConnSpec({0},{1},{2})", _username, "******", _port);
        }
    }
}

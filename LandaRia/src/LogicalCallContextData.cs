/*
 * Carries a username and password in the logical call context; implementing
 * ILogicalThreadAffinative and being serializable lets remoting send it along with outgoing calls.
 */
using System.Runtime.Remoting.Messaging;
using System;

namespace LandaRia
{
    [Serializable]
    public class LogicalCallContextData : ILogicalThreadAffinative
    {
        private string _password;
        private string _username;

        public string Password
        {
            get { return _password; }
        }

        public string Username
        {
            get { return _username; }
        }

        public LogicalCallContextData(string username, string password)
        {
            _username = username;
            _password = password;
        }
    }
}

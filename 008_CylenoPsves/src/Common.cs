using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace Cyleno.Ves.UI.Utils
{
    /// <summary>
    /// The part of the web console's helpers that its LogonUserApi, compiled into this module,
    /// calls.
    /// </summary>
    internal static class Common
    {
        /// <summary>
        /// True for ".", "localhost", this computer's name and the addresses of this computer.
        /// </summary>
        internal static bool IsLocal(string server)
        {
            if (string.IsNullOrEmpty(server) || server == "." || server.Equals("localhost", StringComparison.OrdinalIgnoreCase)
                || server.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            try
            {
                IPAddress[] local = Dns.GetHostAddresses(Dns.GetHostName());
                return Dns.GetHostAddresses(server).Any(address => IPAddress.IsLoopback(address) || local.Contains(address));
            }
            catch (SocketException)
            {
                return false;
            }
        }
    }
}

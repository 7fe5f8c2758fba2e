using System;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Web;

namespace Cyleno.Ves.UI
{
    public static class Common
    {
        private static readonly Regex PrivateValue = new Regex("(\"[^\"]*(password|pswd)[^\"]*\"\\s*:\\s*)\"(?:[^\"\\\\]|\\\\.)*\"", RegexOptions.IgnoreCase);

        /// <summary>
        /// The request text with the values of its password members masked, for the log.
        /// </summary>
        public static string CutPrivateData(string request)
        {
            return request == null ? null : PrivateValue.Replace(request, "$1\"*****\"");
        }

        /// <summary>
        /// The exception's type and message, with those of its inner exceptions.
        /// </summary>
        public static string GetErrorMessage(Exception ex)
        {
            string message = string.Empty;
            for (; ex != null; ex = ex.InnerException)
                message += (message.Length > 0 ? " ---> " : string.Empty) + ex.GetType().Name + ": " + ex.Message;
            return message;
        }

        /// <summary>
        /// True when the server name or address names this computer.
        /// </summary>
        public static bool IsLocal(string server)
        {
            if (string.IsNullOrEmpty(server) || server == "." || string.Equals(server, Environment.MachineName, StringComparison.OrdinalIgnoreCase))
                return true;
            try
            {
                IPAddress[] local = Dns.GetHostAddresses(Dns.GetHostName());
                return Dns.GetHostAddresses(server).Any(address => IPAddress.IsLoopback(address) || local.Contains(address));
            }
            catch (System.Net.Sockets.SocketException)
            {
                return false;
            }
        }

        /// <summary>
        /// The URL of the web application's root, as the current request reached it, without a closing slash.
        /// </summary>
        public static string GetApplicationUrl()
        {
            HttpRequest request = HttpContext.Current.Request;
            return request.Url.GetLeftPart(UriPartial.Authority) + request.ApplicationPath.TrimEnd('/');
        }
    }
}

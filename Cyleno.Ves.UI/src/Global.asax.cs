using System;
using System.Text;
using System.Web;

namespace Cyleno.Ves.UI
{
    /// <summary>
    /// The web application (Global.asax): configures log4net from web.config at start.
    /// </summary>
    public class Application : HttpApplication
    {
        protected void Application_Start(object sender, EventArgs e)
        {
            log4net.Config.XmlConfigurator.Configure();
        }

        /// <summary>
        /// The current request's method, URL, client address and headers, for the log.
        /// </summary>
        public static string requestToString()
        {
            HttpRequest request = HttpContext.Current.Request;
            var text = new StringBuilder();
            text.AppendFormat("{0} {1} from {2}\r\n", request.HttpMethod, request.Url, request.UserHostAddress);
            foreach (string name in request.Headers)
                text.AppendFormat("{0}: {1}\r\n", name, request.Headers[name]);
            return text.ToString();
        }
    }
}

/*
 * Serves the plugin configuration XML for a caller that passes a "key" and an API "version" in the
 * query string. Page_Load checks that both parameters are present, CreateXml turns the version
 * into a Version through VimApiVer2Version, and the major number picks which of the two
 * VicPluginConfigTemplate outputs is written to the response.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;

using Cyleno.Ves.UI.Utils;

namespace Cyleno.Ves.UI
{
    public class Plugin : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
			log4net.LogManager.GetLogger(GetType()).DebugFormat("Plugin.aspx Request\r\n{0}", Cyleno.Ves.UI.Application.requestToString());
			string key = Request.QueryString["key"];
			string version = Request.QueryString["version"];
			// Both parameters must be present; otherwise nothing is written, and each missing
			// parameter gets its own error log entry.
			if (key != null && version != null)
			{
				string xml = CreateXml(key, version);
				log4net.LogManager.GetLogger(GetType()).DebugFormat("Plugin XML for {0}\r\n{1}", Request.UserHostAddress, xml);
				// Clears anything already buffered so the response body is only the XML.
				Response.Clear();
				Response.Write(xml);
			}
			else
			{
				if (key == null)
					log4net.LogManager.GetLogger(GetType()).Error("Plugin.aspx. Do not exist \"key\" parameter.");
				if (version == null)
					log4net.LogManager.GetLogger(GetType()).Error("Plugin.aspx. Do not exist \"version\" parameter.");
			}
        }

		private string CreateXml(string key, string version)
		{
			string url = Common.GetApplicationUrl();
			string icoPath = string.Format("{0}/Images/favicon.ico", url);

			var ver = VimApiVer2Version(version);
			// API versions with major 4 or higher get the template that also takes the icon URL;
			// lower versions get the older one, which takes only the base URL.
			if (ver.Major >= 4)
				return VicPluginConfigTemplate.GetScriptConfigyrationV40(url, icoPath);
			else
				return VicPluginConfigTemplate.GetScriptConfigyrationV10(url);
		}

		/// <summary>
		/// Splits the text on '.', keeps only the digits of each part and keeps at most four parts,
		/// e.g. "v4.1.0" gives "4", "1", "0" and so Version 4.1.0.
		/// </summary>
		private Version VimApiVer2Version(string apiVersionStr)
		{
			string[] apiStrVer = new string[4];
			System.Text.StringBuilder sb = new System.Text.StringBuilder(4);
			int i = 0;
			for (int j = 0; i < apiStrVer.Length && j < apiVersionStr.Length; ++i, ++j)
			{
				// Reads up to the next dot; the loop's own ++j then steps over that dot.
				while (j < apiVersionStr.Length && apiVersionStr[j] != '.')
				{
					if (char.IsDigit(apiVersionStr[j]))
						sb.Append(apiVersionStr[j]);
					++j;
				}

				apiStrVer[i] = sb.ToString();
				// Clears the builder so the next part starts empty.
				sb.Length = 0;
			}

			// Joins only the i parts that were filled.
			return new Version(string.Join(".", apiStrVer, 0, i));
		}
    }
}

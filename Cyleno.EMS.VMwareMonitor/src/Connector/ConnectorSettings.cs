/*
 * Holds the host, port, credentials and optional proxy for one connection, and builds the SDK
 * endpoint URL from them once in the constructor, so later reads of Url return that fixed string.
 */
using System.Net;
using System.Security;
using Cyleno.EMS.Common.Utils;

namespace Cyleno.EMS.VMwareMonitor.Connector
{
	internal sealed class ConnectorSettings 
	{
		/// <summary>
		/// The constructor does not fall back to this value, so callers must pass the port
		/// themselves.
		/// </summary>
		public const int DEFAULT_PORT = 443;
		private System.Uri m_url;

		#region internal

		internal ConnectorSettings(string host, int port, string username, SecureString pasw, WebProxy proxy = null)
		{
			// Only host is checked here; the port, user name, password and proxy are stored as
			// given.
			Assert.ArgumentNotNullOrEmpty(host, "host");
			Host = host;
			Port = port;
			Proxy = proxy;
			UserName = username;
			Password = pasw;
			m_url = new System.Uri(Cyleno.EMS.Core.Data.Model.ConnectionSettings.SdkScheme + "://" + Host + ":" + Port + @"/sdk");
		}

		#region public Host

		public string Host { get; private set; }

		#endregion

		#region public Port

		public int Port
		{
			get; private set;
		}

		#endregion

		#region public UserName

		public string UserName { get; private set; }

		#endregion

		#region public Password

		public SecureString Password { get; private set; }

		#endregion
		#region public Proxy

		public WebProxy Proxy { get; private set; }

		#endregion

		#region public

		public string Url
		{
			get { return m_url.OriginalString; }
		}

		#endregion

		#region public

		/// <summary>
		/// Omits the password, so this is fit for logs.
		/// </summary>
		public override string ToString()
		{
			return Host + ":" + Port+". User: "+UserName+".";
		}

		#endregion
		#endregion
	}
}

/*
 * Registers, unregisters and looks up a client extension on a VIM server by its key. Each public
 * method checks its arguments, opens its own VMWareLogonSession from the settings' host, port,
 * credential and proxy, works through the extension manager named in the service content, and
 * disposes the session, which logs out, before returning. Registration looks the key up first, so
 * an existing extension is left unchanged.
 */
using System;
using VimApi50;
using Cyleno.EMS.Common.Logging;
using Cyleno.EMS.Common.Utils;
using Cyleno.EMS.Core.Data.Model;
using Cyleno.EMS.VMwareMonitor.VMware;

namespace Cyleno.EMS.VMwareMonitor.vSphereClientPlugin
{
	/// <summary>
	/// Defines the PluginRegister.
	/// </summary>
	public sealed class PluginRegister
	{
		private static readonly Tid TID = new Tid( typeof( PluginRegister ), "REGPL" );
		/// <summary>
		/// Shared default proxy used when the settings carry no proxy information.
		/// </summary>
		private static readonly System.Net.WebProxy DummyProxy = new System.Net.WebProxy();

		public Boolean RegisterExtension( ConnectionSettings connectionSettings, String configUrl, String extensionKey, String version )
		{
			// validate argument(s)
			if( connectionSettings == null )
			{
				throw new ArgumentNullException( "connectionSettings" );
			}

			// Whitespace-only keys are rejected, while configUrl only has to be non-null, so an
			// empty URL passes.
			if( String.IsNullOrWhiteSpace( extensionKey ) )
			{
				throw new ArgumentException( "extensionKey" );
			}

			if( configUrl == null )
			{
				throw new ArgumentNullException( "configUrl" );
			}

			// init basic variables
			Credential credential = connectionSettings.Credential;
			var proxy = connectionSettings.WebProxyInfo != null ? connectionSettings.WebProxyInfo.CreateWebProxy() : DummyProxy;

			// logon into infrasrtucture
			using( var session = VMWareLogonSession.CreateSession( connectionSettings.Host, connectionSettings.Port, credential.Username, credential.Password, proxy ) )
			{
				var extensionManagerRef = session.ServiceContent.extensionManager;
				var vimService = session.VimService;

				var apiVer = session.ServiceContent.about.apiVersion;//"2.5"
				// Servers whose API major version is 4 or higher get the company field set on the
				// Extension; a major version of 2 leaves it unset.
				var includeCompanyStr = VimClientUtils.VimApiVer2Version( apiVer ).Major >= 4 ? true : false;

				// Returns true only when this call registered the extension; an already registered
				// key sends nothing and returns false, even when configUrl or version differ.
				var alreadyExist = vimService.FindExtension( extensionManagerRef, extensionKey );
				if( alreadyExist == null )
				{
					var extData = CreateExtensionData( configUrl, extensionKey, version, includeCompanyStr );
					try
					{
						vimService.RegisterExtension( extensionManagerRef, extData );
					}
					catch( Exception ex )
					{
						// Failures are traced and rethrown unchanged; the using block still
						// disposes the session.
						NTrace.post( 1, TID, ex.ToString() );
						throw;
					}
				}

				return alreadyExist == null;
			}
		}

		public Boolean UnregisterExtension( ConnectionSettings connectionSettings, String extensionKey )
		{
			// validate argument(s)
			if( connectionSettings == null )
			{
				throw new ArgumentNullException( "connectionSettings" );
			}

			if( String.IsNullOrWhiteSpace( extensionKey ) )
			{
				throw new ArgumentException( "extensionKey" );
			}

			// init basic variables
			Credential credential = connectionSettings.Credential;
			var proxy = connectionSettings.WebProxyInfo != null ? connectionSettings.WebProxyInfo.CreateWebProxy() : DummyProxy;

			// logon into infrasrtucture
			using( var session = VMWareLogonSession.CreateSession( connectionSettings.Host, connectionSettings.Port, credential.Username, credential.Password, proxy ) )
			{
				var extensionManagerRef = session.ServiceContent.extensionManager;
				var vimService = session.VimService;

				// Returns true only after an existing key was unregistered, and false with no
				// change when the key is not registered.
				var alreadyExist = vimService.FindExtension( extensionManagerRef, extensionKey );
				if( alreadyExist != null )
				{
					try
					{
						vimService.UnregisterExtension( extensionManagerRef, extensionKey );
					}
					catch( Exception ex )
					{
						NTrace.post( 1, TID, ex.ToString() );
						throw;
					}

					return true;
				}

				return false;
			}
		}

		public Boolean IsExtensionExist( ConnectionSettings connectionSettings, String extensionKey )
		{
			// validate argument(s)
			if( connectionSettings == null )
			{
				throw new ArgumentNullException( "connectionSettings" );
			}

			if( String.IsNullOrWhiteSpace( extensionKey ) )
			{
				throw new ArgumentException( "extensionKey" );
			}

			// init basic variables
			Credential credential = connectionSettings.Credential;
			var proxy = connectionSettings.WebProxyInfo != null ? connectionSettings.WebProxyInfo.CreateWebProxy() : DummyProxy;

			// logon into infrasrtucture
			using( var session = VMWareLogonSession.CreateSession( connectionSettings.Host, connectionSettings.Port, credential.Username, credential.Password, proxy ) )
			{
				var extensionManagerRef = session.ServiceContent.extensionManager;
				var vimService = session.VimService;

				var alreadyExists = vimService.FindExtension( extensionManagerRef, extensionKey );

				return alreadyExists != null;
			}
		}

		/// <summary>
		/// Builds one server entry and one client entry that share the same Description instance,
		/// URL and type, with fixed label, summary and company strings; version goes to the client
		/// entry and the extension, subjectName is empty and lastHeartbeatTime is the current UTC
		/// time.
		/// </summary>
		private Extension CreateExtensionData( String configScriptUrl, String extensionKey, String version, Boolean includeCompany )
		{
			var serverInfo = new ExtensionServerInfo()
			{
				url = configScriptUrl,
				description = new Description()
				{ label = "Cyleno Virtualization Extensions", summary = "Allows configuration of Cyleno Extensions Service" },
				company = "Cyleno Software Group GmbH",
				type = "com.vmware.vim.viClientScripts",
				adminEmail = new[] { "support@cyleno.com" }
			};

			var clientInfo = new ExtensionClientInfo()
			{
				version = version,
				description = serverInfo.description,
				company = serverInfo.company,
				type = serverInfo.type,
				url = configScriptUrl
			};

			var result = new Extension()
			{
				key = extensionKey,
				version = clientInfo.version,
				description = serverInfo.description,
				subjectName = String.Empty,
				server = new[] { serverInfo },
				client = new[] { clientInfo },
				lastHeartbeatTime = DateTime.UtcNow
			};

			if( includeCompany )
			{
				result.company = serverInfo.company;
			}

			return result;
		}
	}
}

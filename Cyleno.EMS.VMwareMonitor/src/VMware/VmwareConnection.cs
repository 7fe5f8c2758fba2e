/*
 * Manages one connection to a VIM SDK endpoint described by a ConnectionSettings object. Open
 * builds the VimService, fetches the service content, logs in, classifies the server's API version
 * and turns every failure into a typed ViScannerException, leaving the connection open only for a
 * supported version. The accessors and GetProperties read the stored service and service content,
 * so they need a successful Open first. Close logs out and drops the service, service content,
 * instance reference and settings; Dispose calls Close once and swallows errors.
 */
using System;
using System.Net;
using System.Web.Services.Protocols;
using VimApi50;
using Cyleno.EMS.Common.Logging;
using Cyleno.EMS.Common.Utils;
using Cyleno.EMS.Core;
using Cyleno.EMS.Core.Data.Model;
using Cyleno.EMS.VMwareMonitor.Connector;
using NoPermission = Cyleno.EMS.Core.NoPermission;
using RuntimeFault = Cyleno.EMS.Core.RuntimeFault;

namespace Cyleno.EMS.VMwareMonitor.VMware
{
	/// <summary>
	/// Defines the VmwareConnection.
	/// </summary>
	public class VmwareConnection : IDisposable
	{
		// log identifier
		private static readonly String TID = "VMCON";

		// Servers above this label use the API 4.0 traversal.
		internal const ApiVersionLabel API_25_VERSION_LABEL = ApiVersionLabel.V_25;

		/// <summary>
		/// Fixed reference whose type and value are both ServiceInstance; Open passes it to
		/// RetrieveServiceContent and Close sets it to null.
		/// </summary>
		public ManagedObjectReference m_serviceInstanceRef;

		private VimService m_service;
		private ServiceContent m_serviceContent;
		private ConnectionSettings m_connectionSettings;

		//Api Version
		private ApiVersionLabel m_apiVersionLbl;

		private bool m_disposed;

		/// <summary>
		/// Initializes a new instance of the <see cref="VmwareConnection"/> class.
		/// </summary>
		public VmwareConnection( ConnectionSettings connectionSettings )
		{
			// Only stores the settings and the instance reference; nothing reaches the network
			// until Open.
			Assert.ArgumentNotNull( connectionSettings, "connectionSettings" );

			m_connectionSettings = connectionSettings;
			m_serviceInstanceRef = MorFactory.Create( "ServiceInstance", "ServiceInstance" );
		}

		public ConnectionSettings ConnectionSettings
		{
			get
			{
				return m_connectionSettings;
			}
		}

		public void Open()
		{
			try
			{
				NTrace.post( 3, TID, "Try to open connection..." );

				// Without proxy settings a default WebProxy is used.
				var proxy = ConnectionSettings.WebProxyInfo != null ?
				  ConnectionSettings.WebProxyInfo.CreateWebProxy() : new WebProxy();

				if( ConnectionSettings != null && ConnectionSettings.Url != null )
				{
					NTrace.post( 3, TID, "target URL is: " + ConnectionSettings.Url );
				}

				// create service
				var service = new VimService
				{
					Proxy = proxy,
					Url = ConnectionSettings.Url,
					CookieContainer = new CookieContainer( 300, 20, 4096 )
				};

				// The service content supplies the session manager used for Login and the root
				// folder, property collector and about data read later.
				m_serviceContent = service.RetrieveServiceContent( m_serviceInstanceRef );
				NTrace.post( 4, TID, "Login to service as user: " + ConnectionSettings.Credential.Username );

				// login to service
				service.Login( m_serviceContent.sessionManager, ConnectionSettings.Credential.Username, ConnectionSettings.Credential.GetPasswordStringCopy(), null );

				// succeeded lets remember service
				m_service = service;

				// detect API version
				String apiVersionStr = m_serviceContent.about.apiVersion;
				// m_service is assigned only after Login succeeds, so IsOpen stays false and Close
				// does nothing when login fails. A version string that cannot be parsed is logged
				// and counted as OTHER, which the next check treats as unsupported.
				try
				{
					m_apiVersionLbl = ConnectorTaskContext.ParseApiVersionStr( apiVersionStr );
				}
				catch( Exception ex )
				{
					m_apiVersionLbl = ApiVersionLabel.OTHER;
					NTrace.post( 1, TID, ex.ToString() );
				}

				// An unsupported version closes the connection first, logging any error from
				// Close, so the caller gets the UnsupportedVersionFault with no session left open.
				if( m_apiVersionLbl == ApiVersionLabel.OTHER )
				{
					NTrace.post( 3, TID, "Unsupported API version. apiVersionStr = " + apiVersionStr );
					NTrace.post( 3, TID, "Cannot continue. Close the connection." );

					try
					{
						Close();
					}
					catch( Exception ex )
					{
						NTrace.post( 1, TID, ex.ToString() );
					}

					throw new ViScannerException<UnsupportedVersionFault>( new UnsupportedVersionFault( apiVersionStr ), Resources.UnsupportedAPI );
				}

				NTrace.post( 3, TID, "Connection has been opened." );
			}
			catch( Exception e )
			{
				NTrace.post( 1, TID, StringExt.ConcatNewLine( "Error opening connection. Details: " + e ) );

				// The version fault thrown above is rethrown unchanged; every other exception is
				// wrapped, keeping the original as the inner exception.
				if( e is ViScannerException<UnsupportedVersionFault> )
				{
					throw;
				}
				else if( e is SoapException soapException )
				{
					// InvalidLocale has no case of its own and, like UnknownFault, ends in the
					// default branch.
					switch( ConnectorTaskContext.GetVIServerFault( soapException ) )
					{
						case VIServerFault.InvalidLogin:
							throw new ViScannerException<InvalidCredentials>( new InvalidCredentials( ConnectionSettings.Credential.Username ), soapException.Message, soapException );
						case VIServerFault.NoPermission:
							throw new ViScannerException<NoPermission>( new NoPermission(), soapException.Message, soapException );
						case VIServerFault.RuntimeFault:
							throw new ViScannerException<RuntimeFault>( new RuntimeFault(), soapException.Message, soapException );
						case VIServerFault.UnknownFault:
						default:
							throw new ViScannerException<UnknownFault>( new UnknownFault(), soapException.Message, soapException );
					}
				}
				else if( e is WebException )
				{
					// The inner message is appended after trailing dots and spaces are trimmed,
					// for example Unable to connect to the remote server. plus Connection refused
					// gives Unable to connect to the remote server. Connection refused.
					var errorMessage = e.Message ?? String.Empty;
					if( e.InnerException != null )
					{
						errorMessage = errorMessage.TrimEnd( '.', ' ' ) + ". " + e.InnerException.Message;
					}

					throw new ViScannerException<CommunicationFault>( new CommunicationFault(), errorMessage, e );
				}

				throw new ViScannerException<UnknownFault>( new UnknownFault(), e.Message, e );
			}
		}

		public void Close()
		{
			// Does nothing unless Open got past Login. The using block disposes the service even
			// when Logout throws, and finally clears the fields in every case, so a closed
			// instance keeps no settings and a new VmwareConnection is needed to connect again.
			if( m_service != null )
			{
				try
				{
					using( m_service )
					{
						m_service.Logout( m_serviceContent.sessionManager );
					}
				}
				finally
				{
					m_service = null;
					m_serviceContent = null;
					m_serviceInstanceRef = null;
					m_connectionSettings = null;
				}
			}
		}

		public bool IsOpen
		{
			get
			{
				return m_service != null;
			}
		}

		internal VimService VimService
		{
			get
			{
				return m_service;
			}
		}

		internal ServiceContent ServiceContent
		{
			get
			{
				return m_serviceContent;
			}
		}

		/// <summary>
		/// Root object of stored data
		/// </summary>
		internal ManagedObjectReference GetViTreeRootObject()
		{
			// Like the other service-content accessors below, this needs an open connection;
			// before Open or after Close the service content is null.
			return m_serviceContent.rootFolder;
		}

		internal ApiVersionLabel VersionLabel
		{
			get
			{
				return m_apiVersionLbl;
			}
		}

		internal String GetApiVersion()
		{
			return m_serviceContent.about.apiVersion;
		}

		/// <summary>
		/// ESX Server Product Line ID
		/// </summary>
		internal String ProductLineId
		{
			get
			{
				return m_serviceContent.about.productLineId;
			}
		}

		/// <summary>
		/// Property names pairs: ( ManagedObjectType, DynamicProperty.name )
		/// </summary>
		internal ObjectContent[] GetProperties( String[][] typeInfo, SelectionSpec[] selectionSpec )
		{
			// Null or empty input returns null without contacting the server.
			if( typeInfo == null || typeInfo.Length == 0 )
			{
				return null;
			}

			PropertyFilterSpec propFilterSpec = new PropertyFilterSpec();
			propFilterSpec.propSet = BuildPropertySpecs( typeInfo );
			// The single object spec starts at the root folder and skip false makes the root
			// folder itself part of the result; the selection specs, when given, decide which
			// further objects the collector traverses to.
			propFilterSpec.objectSet = new ObjectSpec[ 1 ] { new ObjectSpec() };
			propFilterSpec.objectSet[ 0 ].obj = m_serviceContent.rootFolder;
			propFilterSpec.objectSet[ 0 ].skip = false;
			if( selectionSpec != null )
			{
				propFilterSpec.objectSet[ 0 ].selectSet = selectionSpec;
			}

			IServiceOperation op = new RetrievePropertiesOp(
				new PropertyFilterSpec[] { propFilterSpec },
				m_serviceContent.propertyCollector );

			return op.Do( m_service );
		}

		/// <summary>
		/// Property name pairs: ( ManagedObjectType, DynamicProperty.name )
		/// </summary>
		internal PropertySpec[] BuildPropertySpecs( String[][] typeInfo )
		{
			// Groups property paths by managed object type: index 0 of each inner array is the
			// type, every later element is a path, and duplicate paths are dropped; an inner array
			// without the type element makes the indexing throw. For {VirtualMachine, name,
			// parent}, {VirtualMachine, name} and {HostSystem} the result is a VirtualMachine spec
			// with paths name and parent and all false, plus a HostSystem spec with no paths and
			// all true. Hashtable order is unspecified, so spec order and path order are not
			// fixed.
			var propertySpecMap = new System.Collections.Hashtable();

			for( var ndx = 0; ndx < typeInfo.Length; ndx++ )
			{
				var ht = ( System.Collections.Hashtable )propertySpecMap[ typeInfo[ ndx ][ 0 ] ];
				if( ht == null )
				{
					ht = new System.Collections.Hashtable();
					propertySpecMap[ typeInfo[ ndx ][ 0 ] ] = ht;
				}

				var first = false;
				for( var jmx = 0; jmx < typeInfo[ ndx ].Length; jmx++ )
				{
					var p = typeInfo[ ndx ][ jmx ];
					if( first )
					{
						if( !ht.Contains( p ) )
						{
							ht[ p ] = String.Empty;
						}
					}
					else
					{
						first = true;
					}
				}
			}

			var propertyList = new System.Collections.Generic.List<PropertySpec>( propertySpecMap.Keys.Count );
			foreach( String key in propertySpecMap.Keys )
			{
				PropertySpec ps;
				var ht = ( System.Collections.Hashtable )propertySpecMap[ key ];
				ps = new PropertySpec();
				ps.type = key;
				// A type listed with no paths asks the server for all of its properties.
				ps.all = ht.Count == 0;
				ps.pathSet = new String[ ht.Count ];
				var ii = 0;
				foreach( String path in ht.Keys )
				{
					ps.pathSet[ ii++ ] = path;
				}

				propertyList.Add( ps );
			}

			return propertyList.ToArray();
		}

		#region IDisposable

		public void Dispose()
		{
			if( m_disposed )
			{
				return;
			}

			try
			{
				m_disposed = true;// Set first to break recursive dead loop.
				Close();
			}
			catch( Exception )
			{
				/* suppress all exception */
			}
		}

		#endregion IDisposable
	}
}

/*
 * Opens and owns one logged-in VIM SDK session for a host, port, user and password. The static
 * factory checks its arguments, stores a private copy of the password and logs in at once, so
 * every returned instance is connected. Callers then read VimService and ServiceContent, which
 * throw ObjectDisposedException once Dispose has cleared the service reference; Dispose logs out
 * at most once and swallows any error.
 */
using System;
using System.Net;
using System.Net.Security;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading;
using VimApi50;

namespace Cyleno.EMS.VMwareMonitor.VMware
{
	/// <summary>
	/// VMware Infrastructure session.
	/// </summary>
	internal sealed class VMWareLogonSession : IDisposable
	{
		/// <summary>
		/// Connection credentials.
		/// </summary>
		private String _computerName;
		private Int32 _port;
		private String _userName;
		private SecureString _password;
		private WebProxy _proxy;

		/// <summary>
		/// Session fields
		/// </summary>
		private VimService _vimService;
		private ServiceContent _serviceContent;

		/// <summary>
		/// Whitespace-only host or user names are rejected too. The password is copied so that
		/// disposing the session's copy leaves the caller's SecureString usable, and when login
		/// fails no instance is returned.
		/// </summary>
		internal static VMWareLogonSession CreateSession( String computerName, Int32 port, String userName, SecureString password, WebProxy proxy )
		{
			if( String.IsNullOrWhiteSpace( computerName ) )
			{
				throw new ArgumentException( "computerName" );
			}

			if( String.IsNullOrWhiteSpace( userName ) )
			{
				throw new ArgumentException( "userName" );
			}

			if( password == null )
			{
				throw new ArgumentNullException( "password" );
			}

			if( proxy == null )
			{
				throw new ArgumentNullException( "proxy" );
			}

			var ret = new VMWareLogonSession( computerName, port, userName, password.Copy(), proxy );
			ret.Init();

			return ret;
		}

		/// <summary>
		/// CTOR
		/// </summary>
		private VMWareLogonSession( String computerName, Int32 port, String userName, SecureString passwd, WebProxy proxy )
		{
			_computerName = computerName;
			_userName = userName;
			_password = passwd;
			_port = port;
			_proxy = proxy;
		}

		public VimService VimService
		{
			get
			{
				CheckNotDisposed();
				return _vimService;
			}
		}

		public ServiceContent ServiceContent
		{
			get
			{
				CheckNotDisposed();
				return _serviceContent;
			}
		}

		private void Init()
		{
			_vimService = Login( out _serviceContent );
		}

		/// <summary>
		/// Login into VMWare Infrastructure server
		/// </summary>
		private VimService Login( out ServiceContent srvContent )
		{
			srvContent = null;

			VimService service = null;

			try
			{
				var serviceUri = new Uri( Cyleno.EMS.Core.Data.Model.ConnectionSettings.SdkScheme + "://" + _computerName + ":" + _port + "/sdk" );
				ManagedObjectReference serviceInstance = MorFactory.Create( "ServiceInstance", "ServiceInstance" );

				// !!! TLS 1.3 may not be supported by VIM !
				ServicePointManager.SecurityProtocol = SecurityProtocolType.Ssl3 | SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12; //To internet security protocol

				// The security protocol set just above is process-wide, so it also governs every
				// other connection the process opens afterwards.
				service = new VimService();
				service.Proxy = _proxy;
				service.Url = serviceUri.OriginalString;
				// The cookie container keeps the session cookie returned by Login, so later calls
				// on this VimService run inside the logged-in session; its arguments are total
				// capacity, per-domain capacity and maximum cookie size.
				service.CookieContainer = new CookieContainer( 300, 20, 4096 );

				// Get Service Content
				srvContent = service.RetrieveServiceContent( serviceInstance );

				// Login
				service.Login( srvContent.sessionManager, _userName, SecureString2String( _password ), null );

				return service;
			}
			catch( Exception ) //error
			{
				// On any failure the half-built service is disposed and the password copy
				// destroyed before the original exception is rethrown, since this instance never
				// reaches a caller.
				if( service != null )
				{
					service.Dispose();
				}

				try
				{
					_password.Dispose();
				}
				catch
				{
					// suppress
				}

				throw;
			}
		}

		/// <summary>
		/// Copies the secure string into an unmanaged Unicode buffer, builds a managed string from
		/// it, and zero-fills and frees the buffer in finally even when the copy throws.
		/// </summary>
		private String SecureString2String( SecureString str )
		{
			IntPtr bstr = IntPtr.Zero;
			try
			{
				bstr = Marshal.SecureStringToGlobalAllocUnicode( str );
				return Marshal.PtrToStringUni( bstr );
			}
			finally
			{
				Marshal.ZeroFreeGlobalAllocUnicode( bstr );
			}
		}

		private void CheckNotDisposed()
		{
			// A null service is the disposed marker; it is only null after Dispose, because Login
			// either returns a service or throws.
			if( _vimService == null )
			{
				throw new ObjectDisposedException( ToString() );
			}
		}

		/// <summary>
		/// Logout and close successfully logined in session
		/// </summary>
		public void Dispose()
		{
			// Interlocked.Exchange hands the service to a single caller, so repeated or concurrent
			// Dispose calls log out only once.
			VimService service = Interlocked.Exchange( ref _vimService, null );
			if( service != null )
			{
				try
				{
					_password.Dispose();
					service.Logout( _serviceContent.sessionManager );
					service.Dispose();
				}
				catch( Exception ) //error
				{
					/* suppress all exceptions */
				}
			}
		}
	}
}

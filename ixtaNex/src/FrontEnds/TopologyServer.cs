/*
 * Serves the current contents of one file over TCP: each client that connects is sent the whole
 * file as ASCII bytes and is then disconnected. onSettingsChange reads the port and host name from
 * the registry, startServer binds a listener and starts a background thread running daemon, and
 * shutdown stops that thread. The daemon loops on Accept while _enabled is set; shutdown clears
 * the flag and closes the listener, so a blocked Accept throws and the loop ends.
 */
using System;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.IO;
using System.Threading;
using ixtaNex.Listeners;

namespace ixtaNex.FrontEnds
{
	/// <summary>
	/// startServer uses _localHost and _initialPort, which only onSettingsChange sets; before it
	/// runs, the port is 0 and the host is null.
	/// </summary>
	public class TopologyServer : SettingsListener
	{
		private    const string      TID        = "TServ";
		private           Thread      _daemon    = null;
		private           Socket      _listener  = null;
		private           string      _compositeFilename;
		private           bool        _enabled = true;

		private           string      _localHost;
		/// <summary>
		/// Port 0 asks the operating system to pick a free port at Bind.
		/// </summary>
		private           int         _initialPort    = 0;
		private           int         _localPort      = 0;

		public TopologyServer()
		{
			Notify.addSettingsListener( "TopologyServer", this );
		}
		
		void SettingsListener.onSettingsChange()
		{
			RegistryAccess ra = RegistryAccess.getInstance();
			this._initialPort = ra.getInt( "Collector/GlobalSettings", "ovTransferPort", 0 );
			// A nonzero configured port that differs from the bound one stops the server, so a
			// later startServer binds the new port. On the first call _localPort is still 0, so
			// shutdown runs with nothing to stop, and startServer sets _enabled again.
			if ( this._initialPort != 0 && this._initialPort != this._localPort ) {
				this.shutdown() ;
			}
			_localHost    = Branding.getInstance().getVEMname();
			// The registry value wins; the branding name is only the default.
			_localHost    = ra.getString( "Collector/GlobalSettings", "ovTransferLocalHost", _localHost );
		}
	
		/**
		 * Joins the collector to the output facility.  Collector will start handling requests for
		 * the latest topology information.
		 * 
		 * @param compositeFilename Name of file which holds the composite OM-style XML file
		 * 
		 */
		public string startServer( string compositeFilename )
		{
		  this._compositeFilename = compositeFilename;
		  this._enabled           = true;
		  // The filename and _enabled are updated even while a daemon runs, so a live server sends
		  // the new file from its next request and only the address is returned.
		  if ( this._daemon == null || !this._daemon.IsAlive ) {
			  try {
                AddressFamily family = AddressFamily.InterNetwork;
                IPAddress ipAddress = IPAddress.Any;
                try {
                    NTrace.post(3, TID, "Trying to find out IP protocol version and configure socket settings for the topology server.");
                    IPHostEntry hostEntry = Dns.GetHostEntry(this._localHost);
                    // IPv6 is chosen only when the host resolves to a non-empty list with no IPv4
                    // entry; a failed lookup or an empty list keeps IPv4 on IPAddress.Any.
                    if (hostEntry != null && hostEntry.AddressList != null && hostEntry.AddressList.Length > 0) {
                        bool foundIPv4 = false;
                        foreach (IPAddress address in hostEntry.AddressList) {
                            if (address.AddressFamily.ToString() == ProtocolFamily.InterNetwork.ToString()) {
                                foundIPv4 = true;
                                break;
                            }
                        }

                        if (foundIPv4) {
                            family = AddressFamily.InterNetwork;
                            ipAddress = IPAddress.Any;
                            NTrace.post(3, TID, "At least one IPv4 address found. Using IPv4 socket settings.");
                        } else {
                            family = AddressFamily.InterNetworkV6;
                            ipAddress = IPAddress.IPv6Any;
                            NTrace.post(3, TID, "Using IPv6 socket settings.");
                        }
                    }
                }
                catch (Exception hostEx) {
                    NTrace.error("TS010", TID, "TopologyServer: unable to determine IP protocol version: " + hostEx.Message);
                    NTrace.post(3, TID, "Using default IPv4 socket settings.");
                }

                this._listener = new Socket(family, SocketType.Stream, ProtocolType.Tcp);
				    IPEndPoint localEndPoint = new IPEndPoint( ipAddress, this._initialPort );
				    this._listener.Bind( localEndPoint );
				    this._listener.Listen( 20 );   // # of waiting clients as a parameter
					// Reads back the bound endpoint to learn the real port when port 0 was
					// requested.
					localEndPoint = (IPEndPoint) this._listener.LocalEndPoint; 
				    this._localPort   = localEndPoint.Port;
		            this._daemon = new Thread( new ThreadStart(daemon) );
		            this._daemon.Name = "TopologyServer:daemon";
		            this._daemon.Start() ;
			  }
			  catch ( Exception e )
			  {
				  NTrace.error( "TS010", TID, "TopologyServer: Cannot bind to port " + this._initialPort + ", " + e.Message );
				  throw new Exception( "TopologyServer: Cannot bind to port " + this._initialPort + ", " + e.Message );
			  }
		  }
		  return "tcp:" + this._localHost + ":" + this._localPort;
		}
		
		private void daemon()
		{
		  Socket peer     = null;
		  string contents = null;
		
		  while ( this._enabled && this._listener != null )
		  {
			try {
				NTrace.post( 3, TID, "Waiting for requests" ) ;
				peer = this._listener.Accept();
				NTrace.post( 3, TID, "Composite file request received" ) ;
				
				StreamReader sr = null;
				try
				{
					// The file is read again for each request, so clients get its latest contents;
					// when the read fails nothing is sent, but the connection is still closed.
					sr = new StreamReader( this._compositeFilename );
					contents        = sr.ReadToEnd() ;
					sr.Close() ;
				}
				catch ( Exception readEx )
				{
					NTrace.error( "TS030", TID, "Read failed, " + NTrace.getMessage( readEx ) );
					contents = null;
				}
				finally
				{
					if ( sr != null ) sr.Close();
				}
			    if ( contents != null )
			    {
				  NTrace.post( 3, TID, "Sending " + contents.Length + " bytes" ) ;
				
			      peer.Send( Encoding.ASCII.GetBytes(contents) ) ;
			    }
 			    peer.Close() ;
			    peer            = null ;
			}
		    catch ( Exception sendEx )
		    {
		      // Errors are logged only while enabled, so the Accept failure caused by shutdown
		      // closing the listener is not reported.
		      if ( this._enabled ) {
			    NTrace.error( "TS020", TID, "Send failed, " + NTrace.getMessage( sendEx ) );
		      }
		      if ( peer != null ) {
		         peer.Close() ;
		         peer = null ;
		  	  }
		    }
		  }
		  NTrace.post( 3, TID, "Shutting down" ) ;
		  if ( this._listener != null ) {
			this._listener.Close() ;
		  }
		  this._daemon = null;
		}
		
		public void shutdown()
		{
			// The flag is cleared before the listener is closed, so the daemon treats the Accept
			// exception that follows as a stop and not as an error.
			this._enabled = false;
			if ( this._listener != null ) {
				try {
					this._listener.Close();
					this._listener = null;
				}
				catch ( Exception )
				{
				}
			}
            // Clearing _daemon lets a following startServer start a fresh thread without waiting
            // for the old one to end.
            if (this._daemon != null) {
                this._daemon.Interrupt();
                this._daemon = null;
            }
		}
	}
}

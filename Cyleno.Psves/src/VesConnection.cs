using System;
using Cyleno.EMS.ClientAPI;

namespace Cyleno.Psves
{      
    /// <summary>
    /// Represents connection to server
    /// </summary>
    public sealed class VesConnection
    {
        private const string ClApiClientUUID = Constants.ClApiClientUUid;

        private VemClientSession _conn;
        private string _compuperName;
        private int _port;

        /// <summary>
        /// Only Local connections are disposed here; Global ones outlive the command that used
        /// them.
        /// </summary>
        internal static void Release(VesConnection connection)
        {
            if ( connection.Scope == ConnectionScope.Local) {
                connection.Release();
            }
        }

        internal VesConnection(string computerName, ConnectionScope scope) 
            : this(new VemClientSession(computerName), scope)
        { }

        internal VesConnection(string computerName, int port, ConnectionScope scope)
            : this(new VemClientSession(computerName, port), scope)
        { }

        internal VesConnection(VemClientSession conn, ConnectionScope scope)
        {
            if( conn == null)
            {
                throw new ArgumentNullException("conn");
            }

            // Every session gets the same client id before it is stored.
            conn.ClientUUId = ClApiClientUUID;
            _conn = conn;
            Scope = scope;

            // Name and port are copied once so they stay readable without touching the session.
            _compuperName = _conn.ComputerName;
            _port = _conn.Port;
        }


        /// <summary>
        /// Gets server name VemClientSession object has been binded to
        /// </summary>
        public string ComputerName
        {
            get { return _compuperName; }
        }

        /// <summary>
        /// Gets server port VemClientSession object has been binded to
        /// </summary>
        public int Port
        {
            get { return _port; }
        }

        /// <summary>
        /// Gets connection status of a connection session; Open, Closed and Expired have the
        /// values of the session's Connected, Disconnected and Expired.
        /// </summary>
        public ConnectionStatus State
        {
            get { return (ConnectionStatus)_conn.State; }
        }

        internal void Open()
        {
            _conn.Connect();
        }

        internal void Close()
        {
            _conn.Disconnect();
        }

        internal ConnectionScope Scope { get; private set; }

        internal VemClientSession ClApiRawConnection
        {
            get { return _conn; }
        }

        private void Release()
        {
            VemClientSession conn = _conn;
            if (conn != null)
            {
                conn.Dispose();
            }
        }
    }
}

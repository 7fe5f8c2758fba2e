namespace Cyleno.Psves
{
    /// <summary>
    /// Shell client session is responsible for:
    ///  - providing access to the server connection and reopening it when it is not open.
    /// </summary>
    internal sealed class VEShellClientSession
    {
        internal VEShellClientSession(VesConnection conn)
        {
            Connection = conn;
        }

        public VesConnection Connection
        {
            get;
            private set;
        }

        internal void EvaluateConnectionIsOpened(IPsvesErrorHandler errorHandler, IDebugAssistant debugLog)
        {
            debugLog.WriteDebug("VEShellClientSession: Evaluate connection status.");

            var conn = Connection;

            ConnectionStatus connState = conn.State;
            debugLog.WriteDebug("VEShellClientSession: connection status = " + connState);

            // Any state other than Open rebuilds the connection from the old one's computer name
            // and port, with global scope.
            if (connState != ConnectionStatus.Open)
            {
                conn = new VesConnection(conn.ComputerName, conn.Port, ConnectionScope.Global);
                debugLog.WriteDebug("VEShellClientSession: recreate connection");

                try
                {
                    conn.Open();
                }
                catch (System.Exception e)
                {
                    // A failed open is reported through the error handler with true as its second
                    // argument.
                    errorHandler.HandleError(PsvesErrors.ClApi.OpenConnectionFailed(conn, e), true);
                }
            }
            // Runs after a failed open as well, so Connection holds the new, unopened connection.
            Connection = conn;
        }
    }
}

namespace Cyleno.EMS.ClientAPI
{
    /// <summary>
    /// Client session manager on server side. It is used when server API is
    /// seamless for user. All sessions are handled on client and user does not 
    /// need explicitly call Open/Close Session on client side. 
    /// The manager is used to close opened on remote server sessions.
    /// </summary>
    public interface IClientApiSessionManager
    {
        /// <summary>
        /// Returns the id that GetSessionState and CloseSession take later.
        /// </summary>
        string OpenSession();
        SessionState GetSessionState(string sessionId);
        void CloseSession(string sessionId);
    }
}

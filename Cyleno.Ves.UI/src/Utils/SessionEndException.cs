/*
 * Exceptions for an expired client session and for a failed VEM connection.
 */
using System;

namespace Cyleno.Ves.UI.Utils
{
    public class SessionEndException : Exception
    {
        public SessionEndException()
            : base("Client session has expired.")
        {
        }
    }

    public class VemConnectionException : Exception
    {
        /// <summary>
        /// The message names the server and port read from VemApi and adds the cause's message; the
        /// cause is kept as the inner exception.
        /// </summary>
        public VemConnectionException(Exception ex)
            : base(string.Format("Cannot connect to {0} on port {1}. {2}", VemApi.GetVemServer(), VemApi.GetVemServerPort(), ex.Message), ex)
        {
        }
    }
}

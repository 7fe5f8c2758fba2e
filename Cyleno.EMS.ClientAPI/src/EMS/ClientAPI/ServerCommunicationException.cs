/*
 * Sealed, serializable exception for server communication failures; the message-only constructor
 * passes a null inner exception to the two-argument one.
 */
using System;
using System.Runtime.Serialization;

namespace Cyleno.EMS.ClientAPI
{
    [Serializable]
    public sealed class ServerCommunicationException : Exception
    {
        /// <summary>
        /// Private constructor that rebuilds the exception from serialized data.
        /// </summary>
        private ServerCommunicationException(SerializationInfo info, StreamingContext context) : base(info, context) { }

        public ServerCommunicationException(string message) : this(message, null) { }

        public ServerCommunicationException(string message, Exception innerException) : base(message, innerException) { }
    }
}

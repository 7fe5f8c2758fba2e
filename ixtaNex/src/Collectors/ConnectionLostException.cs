/*
 * Defines a sealed, serializable exception that signals a lost connection and takes an optional
 * message and inner exception.
 */
using System;
using System.Runtime.Serialization;

namespace ixtaNex.Collectors
{
    [Serializable]
    public sealed class ConnectionLostException : Exception
    {
        public ConnectionLostException(string message = null, Exception innerException = null) 
        : base(message, innerException)
        {}
        
        /// <summary>
        /// A call with only a message binds here rather than to the optional-parameter constructor,
        /// then forwards with a null inner exception.
        /// </summary>
        public ConnectionLostException(string message) : this(message, null) 
        {}

        /// <summary>
        /// The runtime calls this deserialization constructor to rebuild the exception from
        /// serialized data.
        /// </summary>
        [System.Security.Permissions.SecurityPermission(
            System.Security.Permissions.SecurityAction.Demand, SerializationFormatter = true)]
        private ConnectionLostException(SerializationInfo info, StreamingContext context) 
        : base(info, context)
        {}
    }
}

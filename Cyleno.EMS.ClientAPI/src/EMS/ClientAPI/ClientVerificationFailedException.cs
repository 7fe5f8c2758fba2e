/*
 * Sealed, serializable exception reporting failed client verification; its public constructors
 * funnel into the base message-and-inner-exception constructor.
 */
using System;
using System.Runtime.Serialization;

namespace Cyleno.EMS.ClientAPI
{
    [Serializable]
    public sealed class ClientVerificationFailedException : Exception
    {
        private ClientVerificationFailedException(SerializationInfo info, StreamingContext context)
            : base(info, context) { }

        /// <summary>
        /// The message defaults to an empty string and the inner exception to null.
        /// </summary>
        public ClientVerificationFailedException(string message = "") : this(message, null) { }

        public ClientVerificationFailedException(string message, Exception innerException)
            : base(message, innerException) { }
    }
}

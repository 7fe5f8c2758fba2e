/*
 * Sealed, serializable exception for job failures; the message-only constructor delegates to the
 * two-argument one with a null inner exception.
 */
using System;
using System.Runtime.Serialization;
using System.Security.Permissions;

namespace Cyleno.EMS.ClientAPI
{
    [Serializable]
    public sealed class JobException : Exception
    {
        /// <summary>
        /// Private constructor used for deserialization; the attribute demands
        /// serialization-formatter permission of its callers.
        /// </summary>
        [SecurityPermission(SecurityAction.Demand, SerializationFormatter = true)]
        private JobException(SerializationInfo info, StreamingContext context) : base(info, context) { }

        public JobException(string message) : this(message, null) { }

        public JobException(string message, Exception innerException) : base(message, innerException) { }
    }
}

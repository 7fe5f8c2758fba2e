/*
 * Abstract base for client API exceptions that keeps the wrapped exception in a private field,
 * exposed only internally through Cause.
 */
using System;
using System.Runtime.Serialization;
using System.Security.Permissions;

namespace Cyleno.EMS.ClientAPI
{
    [Serializable]
    public abstract class ClApiException : Exception
    {
        private Exception m_cause;
        /// <summary>
        /// Only the message reaches the base Exception, so InnerException stays null and the
        /// wrapped exception is reachable solely via Cause.
        /// </summary>
        public ClApiException(string message, Exception innerException)
            : base(message)
        {
            m_cause = innerException;
        }

        [SecurityPermission(SecurityAction.LinkDemand, Flags = SecurityPermissionFlag.SerializationFormatter)]
        protected ClApiException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }

        internal Exception Cause
        {
            get
            {
                return m_cause;
            }
        }
    }
}

/*
 * Defines a small exception family under VemException, so one catch of that base type covers both
 * sealed subclasses; each keeps a message and an optional inner exception, and the timeout one
 * adds its limit to a resource text.
 */
using System;

namespace Cyleno.EMS.EMEngine.Exceptions
{
    [Serializable]
    public class VemException : Exception
    {
        public VemException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        protected VemException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        {
        }
    }

    [Serializable]
    public sealed class InitializeException : VemException
    {
        public InitializeException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }

    [Serializable]
    public sealed class WaitTimeoutExceedException : VemException
    {
        /// <summary>
        /// For example, 5000 gives the resource text followed by " (5000 ms)", with no inner
        /// exception.
        /// </summary>
        public WaitTimeoutExceedException(int timeoutMs)
            : base(Resources.WaitTimeoutExceedExceptionMsg + " (" + timeoutMs + " ms)", null)
        {
        }
    }
}

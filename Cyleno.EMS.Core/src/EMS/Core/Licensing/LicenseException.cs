using System;
using Cyleno.EMS.Common.Utils;

namespace Cyleno.EMS.Core.Licensing
{
    /// <summary>
    /// Base class for license information retrieval exceptions.
    /// </summary>
    [Serializable]
    public class LicenseException : AppException
    {
        /// <summary>
        /// Gets the application specific error reason.
        /// </summary>
        public readonly ErrorReason ErrorCode;
        /// <summary>
        /// Exception serialization constructor.
        /// </summary>
        /// <param name="info">Exception serialization info.</param>
        /// <param name="context">Serialization context.</param>
        protected LicenseException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) :
            base(info, context)
        { }

        /// <summary>
        /// Constructs the <see cref="LicenseException"/> class instance with specified error message and inner exception.
        /// </summary>
        /// <param name="message">Exception error message.</param>
        /// <param name="innerException">Exception inner exception.</param>
        public LicenseException(string message, Exception innerException) :
            base(message, innerException)
        {
            // No reason was supplied, so the code falls back to ErrorReason.Unknown.
            ErrorCode = ErrorReason.Unknown;
        }

        public LicenseException(string message, Exception innerException, ErrorReason reason) :
            base(message, innerException)
        {
            ErrorCode = reason;
        }

        /// <summary>
        /// The message is built from the reason through GetName, for callers that have only a
        /// reason code.
        /// </summary>
        public LicenseException(Exception innerException, ErrorReason reason) :
            base(reason.GetName(), innerException)
        {
            ErrorCode = reason;
        }

        /// <summary>
        /// No inner exception here; this form fits failures detected directly rather than wrapping
        /// another error.
        /// </summary>
        public LicenseException(string message, ErrorReason reason) :
            base(message)
        {
            ErrorCode = reason;
        }
    }
}

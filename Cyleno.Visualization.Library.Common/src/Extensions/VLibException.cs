/*
 * Abstract serializable base for the library's exceptions. It carries a message and an inner
 * exception and supports runtime serialization through the standard constructor and GetObjectData
 * pair.
 */
using System;
using System.Runtime.Serialization;
using System.Security.Permissions;

namespace Cyleno.Visualization.Library.Common.Extensions
{
    /// <summary>
    /// base Class of Exception
    /// </summary>
    [Serializable]
    public abstract class VLibException : Exception
    {
        /// <summary>
        /// constructor of exception
        /// </summary>
        /// <param name="message"> message</param>
        /// <param name="innerException"> innerException</param>
        public VLibException(string message, Exception innerException)
            : base(message, innerException) { }

        /// <summary>
        /// This is the deserialization constructor. The LinkDemand requires the immediate caller to
        /// hold serialization formatter permission.
        /// </summary>
        [SecurityPermission(SecurityAction.LinkDemand, Flags = SecurityPermissionFlag.SerializationFormatter)]
        protected VLibException(SerializationInfo info, StreamingContext context) : base(info, context) { }

        [SecurityPermission(SecurityAction.LinkDemand, Flags = SecurityPermissionFlag.SerializationFormatter)]
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            // Adds no fields of its own, so it only forwards to Exception's serialization.
            base.GetObjectData(info, context);
        }
    }
}

/*
 * Defines the failures the client API raises. A generic exception pairs a message with a typed
 * Error object, and each sealed Error subclass is the payload for one kind of failure, holding the
 * names and codes that describe it. The exception and every payload are serializable.
 * GetObjectData writes the payload under the key "Args" and the private constructor reads it back,
 * so a handler catching ClApiException<InstanceNotFound> still finds InstanceName after the
 * exception has been serialized and rebuilt.
 */
using System;
using System.Runtime.Serialization;
using System.Security.Permissions;

namespace Cyleno.EMS.ClientAPI
{
    /// <summary>
    /// A client API failure that carries its typed arguments across the remoting boundary.
    /// </summary>
    [Serializable]
    public sealed class ClApiException<TArgs> : ClApiException where TArgs : Error
    {
        /// <summary>
        /// Set once by a public constructor; it may be null, since neither constructor checks it.
        /// </summary>
        private readonly TArgs m_args;

        public ClApiException(TArgs args, string message)
            : this(args, message, null)
        {
        }

        public ClApiException(TArgs args, string message, Exception innerException)
            : base(message, innerException)
        {
            m_args = args;
        }

        /// <summary>
        /// Used by the formatter to rebuild the exception; the base constructor restores the
        /// message and inner exception before the payload is read.
        /// </summary>
        private ClApiException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            // The key must match the one GetObjectData writes, or the payload cannot be found.
            m_args = (TArgs)info.GetValue("Args", typeof(TArgs));
        }

        public TArgs Args
        {
            get { return m_args; }
        }

        [SecurityPermission(SecurityAction.Demand, SerializationFormatter = true)]
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            // Base data is written first so the message and inner exception travel together with
            // the payload.
            base.GetObjectData(info, context);
            info.AddValue("Args", m_args, typeof(TArgs));
        }
    }

    /// <summary>
    /// Base of the arguments a ClApiException carries.
    /// </summary>
    [Serializable]
    public abstract class Error
    {
    }

    [Serializable]
    public sealed class InstanceNotFound : Error
    {
        public InstanceNotFound(string instanceName)
        {
            InstanceName = instanceName;
        }

        public string InstanceName { get; private set; }
    }

    [Serializable]
    public sealed class MethodFault : Error
    {
        public MethodFault(string methodName, int faultReasonCode)
        {
            MethodName = methodName;
            FaultReasonCode = faultReasonCode;
        }

        public string MethodName { get; private set; }

        public int FaultReasonCode { get; private set; }
    }

    /// <summary>
    /// Reason codes of a MethodFault that clients tell apart.
    /// </summary>
    public static class MethodFaultReasonCode
    {
        /// <summary>
        /// Compared with MethodFault.FaultReasonCode to tell this failure apart from other method
        /// faults.
        /// </summary>
        public const int ConnectionTestTargetCountExceed = 1000;
    }

    [Serializable]
    public sealed class MethodNotFound : Error
    {
        public MethodNotFound(string methodName, int faultReasonCode)
        {
            MethodName = methodName;
            FaultReasonCode = faultReasonCode;
        }

        public string MethodName { get; private set; }

        public int FaultReasonCode { get; private set; }
    }

    [Serializable]
    public sealed class OperationTimeout : Error
    {
        public OperationTimeout(int timeoutMilliseconds)
        {
            TimeoutMilliseconds = timeoutMilliseconds;
        }

        public int TimeoutMilliseconds { get; private set; }
    }

    /// <summary>
    /// Carries no data; only the exception message describes the failure.
    /// </summary>
    [Serializable]
    public sealed class UnknownError : Error
    {
    }

    [Serializable]
    public sealed class UnknownProvider : Error
    {
        public UnknownProvider(string providerName, int faultReasonCode)
        {
            ProviderName = providerName;
            FaultReasonCode = faultReasonCode;
        }

        public string ProviderName { get; private set; }

        public int FaultReasonCode { get; private set; }
    }
}

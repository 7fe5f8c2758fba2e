/*
 * Defines a generic exception base that carries an optional typed argument object beside the usual
 * message, and a set of argument types that describe specific failures. The argument object is
 * stored once at construction, written to and read back from serialization info under one key, and
 * appended to the base message when it has text. The scanner-facing exception exposes an integer
 * error code by asking its argument object, and each concrete scanner argument type returns one
 * fixed StateDataCollectorErrors value. A separate internal family does the same for core errors,
 * but stores the error value in a field instead of exposing an error-code interface.
 */
using System;
using System.Runtime.Serialization;
using System.Security.Permissions;
using Cyleno.EMS.Common.Utils;
using Cyleno.EMS.Core.Data.Model;
using Cyleno.EMS.Core.Helpers;

namespace Cyleno.EMS.Core
{
    /// <summary>
    /// Base for exceptions that carry a typed, serializable argument object beside the message.
    /// </summary>
    public abstract class AbstractException<TExceptionArgs> : ZentaRiaException, ISerializable
        where TExceptionArgs : ExceptionArgs
    {
        /// <summary>
        /// The same key is used by GetObjectData when writing and by the deserialization
        /// constructor when reading.
        /// </summary>
        private const string c_args = "Args";
        /// <summary>
        /// Assigned only in constructors and may be null, in which case Message returns the base
        /// message unchanged.
        /// </summary>
        private readonly TExceptionArgs m_args;

        #region .ctors
        /// <summary>
        /// this(null) binds to the single-string overload, so args, message and inner exception all
        /// end up null.
        /// </summary>
        public AbstractException()
            : this(null)
        {}

        public AbstractException(string message)
            : this(message, null)
        {}

        public AbstractException(string message, Exception innerException)
            : this(null, message, innerException)
        {}

        /// <summary>
        /// Every other constructor chains here, so this is the one place args are set outside
        /// deserialization.
        /// </summary>
        public AbstractException(TExceptionArgs args, string message, Exception innerException)
            : base(message, innerException)
        {
            m_args = args;
        }

        public AbstractException(TExceptionArgs args, string message)
            : this(args, message, null)
        {}

        /// <summary>
        /// Deserialization restores the args stored under c_args, so the key must stay the same as
        /// in GetObjectData.
        /// </summary>
        [SecurityPermission(SecurityAction.LinkDemand, Flags = SecurityPermissionFlag.SerializationFormatter)]
        protected AbstractException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            m_args = (TExceptionArgs)info.GetValue(c_args, typeof(TExceptionArgs));
        }
        #endregion



        [SecurityPermission(SecurityAction.LinkDemand, Flags = SecurityPermissionFlag.SerializationFormatter)]
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            // Args go into the serialization info before the base data, so every concrete args
            // type must itself be serializable, which is why each one carries [Serializable].
            info.AddValue(c_args, m_args);
            base.GetObjectData(info, context);
        }

        public override String Message
        {
            get
            {
                string message = base.Message;

                // With args "User name: bob" and base message "Login failed.", the result is
                // "Login failed. User name: bob".
                if (m_args != null && m_args.Message != null)
                {
                    var msg = m_args.Message;
                    // Trailing dots and spaces are trimmed first, so the two parts are always
                    // joined by exactly one ". ".
                    message = message.TrimEnd('.',' ') + ". " + msg.TrimStart(' ');
                }

                return message;
            }
        }

        public TExceptionArgs Args
        {
            get { return m_args; }
        }

        /// <summary>
        /// Hashing uses only the base, which stays consistent with Equals because equal exceptions
        /// must also be equal by base.
        /// </summary>
        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        /// <summary>
        /// Two exceptions are equal only when their args are equal and base equality also holds.
        /// </summary>
        public override bool Equals(object obj)
        {
            AbstractException<TExceptionArgs> another = obj as AbstractException<TExceptionArgs>;
            return another != null && Object.Equals(m_args, another.m_args) && base.Equals(obj);
        }
    }


    /// <summary>
    /// The default Message is an empty string, not null, so args types that do not override it
    /// still pass the null check in AbstractException.Message and are joined on.
    /// </summary>
    [Serializable]
    public abstract class ExceptionArgs
    {
        protected ExceptionArgs() { }
        public virtual string Message { get { return string.Empty; } }
    }


    /// <summary>
    /// The private serialization constructor is reached only through deserialization; normal code
    /// must use the public constructors.
    /// </summary>
    [Serializable]
    public sealed class ViScannerException<TExceptionArgs> : AbstractException<TExceptionArgs>, IErrorCode
        where TExceptionArgs : ViScannerExceptionArgs
    {
        public ViScannerException(string message, Exception innerException)
            : this(null, message, innerException)
        { }

        public ViScannerException(TExceptionArgs args, string message, Exception innerException)
            : base(args, message, innerException)
        {}

        public ViScannerException(TExceptionArgs args, string message)
            : this(args, message, null)
        {}

        private ViScannerException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {}

        /// <summary>
        /// Throws NullReferenceException when the exception was built without args.
        /// </summary>
        public int ErrorCode { get { return Args.ErrorCode; } }
    }

    /// <summary>
    /// Each concrete subclass below returns one fixed error code, so the code identifies the kind
    /// of failure without inspecting any state.
    /// </summary>
    [Serializable]
    public abstract class ViScannerExceptionArgs : ExceptionArgs
    {
        protected ViScannerExceptionArgs() { }
        public abstract int ErrorCode { get; }
    }

    [Serializable]
    public sealed class InvalidCredentials : ViScannerExceptionArgs
    {
        public string User { get; private set; }

        public InvalidCredentials(string user) { User = user; }

        public override string Message { get { return "User name: " + User; }}

        /// <summary>
        /// Every args type maps to one StateDataCollectorErrors value, which is exposed as the
        /// exception's ErrorCode.
        /// </summary>
        public override int ErrorCode { get { return (int)Helpers.StateDataCollectorErrors.InvalidCredentials; }}
    }

    /// <summary>
    /// No Message override, so the exception message becomes the base message, trimmed, followed by
    /// ". " and the empty default text.
    /// </summary>
    [Serializable]
    public sealed class NoPermission : ViScannerExceptionArgs
    {
        public NoPermission() { }

        public override int ErrorCode { get { return (int)Helpers.StateDataCollectorErrors.NoPermission; }}
    }

    [Serializable]
    public sealed class RuntimeFault : ViScannerExceptionArgs
    {
        public RuntimeFault() { }

        public override int ErrorCode { get { return (int)Helpers.StateDataCollectorErrors.RuntimeFault; }}
    }

    [Serializable]
    public sealed class UnknownFault : ViScannerExceptionArgs
    {
        public UnknownFault() { }

        public override int ErrorCode { get { return (int)Helpers.StateDataCollectorErrors.UnknownFault; }}
    }

    [Serializable]
    public sealed class CommunicationFault : ViScannerExceptionArgs
    {
        public CommunicationFault() { }

        /// <summary>
        /// The args type is named CommunicationFault, but the code it returns is
        /// StateDataCollectorErrors.CommunicationFailed.
        /// </summary>
        public override int ErrorCode { get { return (int)Helpers.StateDataCollectorErrors.CommunicationFailed; }}
    }

    [Serializable]
    public sealed class UnsupportedVersionFault : ViScannerExceptionArgs
    {
        /// <summary>
        /// Version is not part of Message, so callers reach it only through Args.
        /// </summary>
        public string Version { get; private set; }

        public UnsupportedVersionFault(string ver) { Version = ver; }

        public override int ErrorCode { get { return (int)Helpers.StateDataCollectorErrors.UnsupportedVersionFault; }}
    }

    /// <summary>
    /// Unlike ViScannerException this type does not implement IErrorCode, so callers read the error
    /// through Args.ErrorCode.
    /// </summary>
    [Serializable]
    internal sealed class CoreException<TExceptionArgs> : AbstractException<TExceptionArgs>
        where TExceptionArgs : CoreExceptionArgs
    {
        public CoreException(string message, Exception innerException)
            : this(null, message, innerException)
        {}

        public CoreException(TExceptionArgs args, string message, Exception innerException)
            : base(args, message, innerException)
        {}

        public CoreException(TExceptionArgs args, string message)
            : this(args, message, null)
        {}

        private CoreException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {}
    }


    [Serializable]
    internal abstract class CoreExceptionArgs : ExceptionArgs
    {
        protected CoreExceptionArgs() { }
    }

    [Serializable]
    internal sealed class CollectorError : CoreExceptionArgs
    {
        /// <summary>
        /// A public readonly field rather than a property, set once by the constructor; Message is
        /// not overridden, so the exception message does not include it.
        /// </summary>
        public readonly StateDataCollectorErrors ErrorCode;

        public CollectorError(StateDataCollectorErrors error)
        {
            ErrorCode = error;
        }
    }

}

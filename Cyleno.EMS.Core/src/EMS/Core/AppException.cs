/*
 * Defines the core's exception types: ZentaRiaException only wraps a message and an inner
 * exception, while AppException reports the base message followed by any text a subclass appends.
 * AppException writes the appended text into the serialization data and reads it back in its
 * deserializing constructor, so its subclasses keep that text across serialization. The state,
 * lock-timeout and deadlock errors derive from AppException, and ILock marks a held lock.
 */
using System;
using System.Runtime.Serialization;

namespace Cyleno.EMS.Core
{
    /// <summary>
    /// Base of the errors that carry typed arguments (AbstractException).
    /// </summary>
    [Serializable]
    public class ZentaRiaException : Exception
    {
        public ZentaRiaException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        protected ZentaRiaException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }

    /// <summary>
    /// Base of the enterprise manager's errors; a subclass may append details to the message.
    /// </summary>
    [Serializable]
    public class AppException : Exception
    {
        private const string c_appended = "Appended";
        /// <summary>
        /// Starts empty, so Message equals the base message until AppendMessage is called.
        /// </summary>
        private string m_appended = string.Empty;

        public AppException(string message)
            : base(message)
        {
        }

        public AppException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        protected AppException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            // Reads the value that GetObjectData stored under c_appended; both sides must use the
            // same key.
            m_appended = info.GetString(c_appended);
        }

        public override string Message
        {
            get { return base.Message + m_appended; }
        }

        protected void AppendMessage(string text)
        {
            // Each call adds a leading space, so appending "x" and then "y" to "Failed" gives
            // "Failed x y".
            m_appended += " " + text;
        }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue(c_appended, m_appended);
            base.GetObjectData(info, context);
        }
    }

    /// <summary>
    /// A change to the working state that its rules forbid, e.g. a second target with the same
    /// host.
    /// </summary>
    [Serializable]
    public class StateGuardException : AppException
    {
        public StateGuardException(string message)
            : base(message)
        {
        }

        protected StateGuardException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }

    [Serializable]
    public class LockTimeoutException : AppException
    {
        public LockTimeoutException(int millisecondsTimeout)
            : this(millisecondsTimeout, null)
        {
        }

        public LockTimeoutException(int millisecondsTimeout, Exception innerException)
            : base(string.Format(Resources.OperationTimeoutMsg, millisecondsTimeout), innerException)
        {
            // The timeout is also formatted into the message through the OperationTimeoutMsg
            // resource.
            MillisecondsTimeout = millisecondsTimeout;
        }

        protected LockTimeoutException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        public int MillisecondsTimeout { get; private set; }
    }

    [Serializable]
    public class DeadlockException : AppException
    {
        public DeadlockException(string message)
            : base(message)
        {
        }

        protected DeadlockException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }

    /// <summary>
    /// A held lock; disposing it releases the lock.
    /// </summary>
    public interface ILock : IDisposable
    {
    }
}

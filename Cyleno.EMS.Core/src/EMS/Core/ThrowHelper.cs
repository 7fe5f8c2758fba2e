/*
 * Creates and throws exceptions whose messages come from resource strings. Client API failures are
 * thrown as ClApiException<T>, which wraps a fault object describing the kind of failure. Other
 * cases throw standard exceptions or DeadlockException. TargetConnectionTimeout returns its
 * exception instead of throwing it.
 */
using System;
using System.Globalization;
using Cyleno.EMS.Common.Utils;

namespace Cyleno.EMS.Core
{
    internal static class ThrowHelper
    {
        /// <summary>
        /// Each message is read once when the class initializes, so a later change to
        /// Resources.Culture does not affect these messages.
        /// </summary>
        private static readonly string ClApiDataProviderNotFound = Resources.ClApiDataProviderNotFound;
        private static readonly string ClApiDataProvideMethodrNotFound = Resources.ClApiDataProvideMethodrNotFound;
        private static readonly string ClApiMonTargetInstanceNotFound = Resources.ClApiMonTargetInstanceNotFound;
        private static readonly string ClApiCollectorInstanceNotFound = Resources.ClApiCollectorInstanceNotFound;
        private static readonly string ClApiMonGroupInstanceNotFound = Resources.ClApiMonGroupInstanceNotFound;
        private static readonly string ClApiInstanceNotFound = Resources.ClApiInstanceNotFound;
        private static readonly string ClApiMonGroupAlreadyExists = Resources.ClApiMonGroupAlreadyExists;
        private static readonly string ClApiInvalidUser = Resources.ClApiInvalidUser;
        private static readonly string DeadlockExceptionMsg = Resources.DeadlockExceptionMsg;
        private static readonly string OperationTimeoutMsg = Resources.OperationTimeoutMsg;
        private static readonly string MonitoringTargetConnectionTimeoutEx = Resources.MonitoringTargetConnectionTimeoutEx;

        /// <summary>
        /// The caller throws the returned exception. A value of 5000 gives "Target connection
        /// timeout: 5000ms."
        /// </summary>
        internal static System.TimeoutException TargetConnectionTimeout(int timeoutMs)
        {
            return new TimeoutException(string.Format(MonitoringTargetConnectionTimeoutEx, timeoutMs.ToString()));
        }

        internal static void ThrowOperationTimeout(int timeoutMilliseconds)
        {
            throw new TimeoutException(string.Format(OperationTimeoutMsg, timeoutMilliseconds.ToString()));
        }

        internal static void ThrowClApiOperationTimeout(int timeoutMs)
        {
            // Formats with the invariant culture, whereas ThrowOperationTimeout converts the
            // number with the current culture.
            throw new EMS.ClientAPI.ClApiException<EMS.ClientAPI.OperationTimeout>(new EMS.ClientAPI.OperationTimeout(timeoutMs),
                                        string.Format(CultureInfo.InvariantCulture, OperationTimeoutMsg, timeoutMs));
        }

        internal static void ThrowClApiUnknownError(Exception error)
        {
            // Only the message of the error is kept, with no inner exception. A null error throws
            // NullReferenceException.
            throw new EMS.ClientAPI.ClApiException<EMS.ClientAPI.UnknownError>(new EMS.ClientAPI.UnknownError(), error.Message);
        }

        internal static void ThrowClApiDataProviderNotFound(string providerName)
        {
            // The fault's numeric code is always 0 here.
            throw new EMS.ClientAPI.ClApiException<EMS.ClientAPI.UnknownProvider>(new EMS.ClientAPI.UnknownProvider(providerName, default(int)), ClApiDataProviderNotFound);
        }

        internal static void ThrowClApiMethodNotFound(string methodName)
        {
            throw new EMS.ClientAPI.ClApiException<EMS.ClientAPI.MethodNotFound>(new EMS.ClientAPI.MethodNotFound(methodName, default(int)), ClApiDataProvideMethodrNotFound);
        }

        internal static void ThrowClApiMethodFault(string methodName, Exception error, int errorCode = 0)
        {
            // The original error becomes the inner exception, and a null message falls back to an
            // empty string.
            throw new EMS.ClientAPI.ClApiException<EMS.ClientAPI.MethodFault>(new EMS.ClientAPI.MethodFault(methodName, errorCode), error.Message ?? string.Empty, error);
        }

        internal static void ThrowClApiMethodFault(string methodName, string message, int errorCode = 0)
        {
            // Same fault type as the exception overload, but with no inner exception. A null
            // message becomes an empty string.
            throw new EMS.ClientAPI.ClApiException<EMS.ClientAPI.MethodFault>(new EMS.ClientAPI.MethodFault(methodName, errorCode), message ?? string.Empty);
        }

        internal static void ThrowClApiMonitoringTargetInstanceNotFound(string instanceName)
        {
            ThrowClApiInstanceNotFound(instanceName, ClApiMonTargetInstanceNotFound);
        }

        internal static void ThrowClApiCollectorInstanceNotFound(string instanceName)
        {
            ThrowClApiInstanceNotFound(instanceName, ClApiCollectorInstanceNotFound);
        }

        internal static void ThrowClApiMonGroupInstanceNotFound(string instanceName)
        {
            ThrowClApiInstanceNotFound(instanceName, ClApiMonGroupInstanceNotFound);
        }

        /// <summary>
        /// All instance-not-found cases use the MethodNotFound fault carrying the instance name.
        /// The specific wrappers above pass their own message, and a null message falls back to the
        /// generic one.
        /// </summary>
        internal static void ThrowClApiInstanceNotFound(string instance, string message = null)
        {
            throw new EMS.ClientAPI.ClApiException<EMS.ClientAPI.MethodNotFound>(new EMS.ClientAPI.MethodNotFound(instance, default(int)),
                                        message ?? ClApiInstanceNotFound);
        }

        internal static void ThrowClApiMonGroupAlreadyExists(string groupName)
        {
            // Throws a plain InvalidOperationException rather than a ClApiException.
            throw new InvalidOperationException(string.Format(ClApiMonGroupAlreadyExists, groupName));
        }

        internal static void ThrowClApiInvalidUser(Exception ex)
        {
            // The original message is appended after a space, and the original exception is not
            // kept as the inner exception.
            throw new UnauthorizedAccessException(ClApiInvalidUser + " " + ex.Message);
        }

        internal static void ThrowDeadlockException()
        {
            throw new DeadlockException(DeadlockExceptionMsg);
        }

    }
}

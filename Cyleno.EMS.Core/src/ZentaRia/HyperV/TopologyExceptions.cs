/*
 * Defines the exceptions raised when Hyper-V discovery or a management server connection fails,
 * all derived from ZentaRiaException. The two discovery exceptions pass a fixed text from
 * resources to the base and keep the missing pack or class name in a public readonly field. The
 * connection exception maps its cause to a reason code in the constructor. Its Message getter
 * later picks the text from that code, so Message reflects whatever Reason holds when it is read.
 */
using Microsoft.EnterpriseManagement.Common;
using System;
using Cyleno.EMS.Core;

namespace Cyleno.ZentaRia.HyperV
{
    [Serializable]
    public sealed class HyperVDiscoveryManagementPackNotFoundException : ZentaRiaException
    {
        /// <summary>
        /// This is read once when the type is initialised, and every instance passes this same text
        /// to the base, so the pack name is kept only in ManagementPackName.
        /// </summary>
        public static readonly string HyperVManagementPackNotFoundMessage = Resources.HyperVManagementPackNotFound;

        public readonly string ManagementPackName;

        public HyperVDiscoveryManagementPackNotFoundException(string managementPackName, Exception innerException = null) :
            base(HyperVManagementPackNotFoundMessage, innerException)
        {
            ManagementPackName = managementPackName;
        }
    }

    [Serializable]
    public sealed class HyperVDiscoveryStubObjectClassNotFoundException : ZentaRiaException
    {
        /// <summary>
        /// Like the pack message above, this text is shared by every instance, and the class name
        /// is kept apart in ManagementPackClass.
        /// </summary>
        public static readonly string HyperVManagementPackClassNotFoundMessage = Resources.HyperVManagementPackClassNotFound;
 
        public readonly string ManagementPackClass;

        public HyperVDiscoveryStubObjectClassNotFoundException(string managementPackClass,  Exception innerException = null) :
            base(HyperVManagementPackClassNotFoundMessage, innerException)
        {
            ManagementPackClass = managementPackClass;
        }
    }
    [Serializable]
    public sealed class VirtualInfrastructureDataCommitException : ZentaRiaException
    {
        /// <summary>
        /// Both arguments go straight to the base, so here the caller supplies the message text
        /// instead of it coming from resources.
        /// </summary>
        public VirtualInfrastructureDataCommitException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }

    [Serializable]
    public class ManagementServerConnectionException : ZentaRiaException
    {
        /// <summary>
        /// Причина возникновения исключения
        /// </summary>
        public ManagementServerConnectionError Reason;
        /// <summary>
        /// Maps the connection failure cause to a reason code that Message then uses.
        /// </summary>
        public ManagementServerConnectionException(Exception cause)
            :
            base(string.Empty, cause)
        {
            // The type checks run in this order, so a cause that passes both tests is classed as
            // the server not running.
            if (cause is ServiceNotRunningException)
            {
                Reason = ManagementServerConnectionError.ManagementServerNotRunning;
            }
            else
            {
                if (cause is UnauthorizedAccessEnterpriseManagementException)
                {
                    Reason = ManagementServerConnectionError.ManagementServerUnauthorizedAccess;
                }
                else
                {
                    // Any other cause, including a null one, ends up here. Reason is a public
                    // writable field, so callers can still change it after construction.
                    Reason = ManagementServerConnectionError.ManagementServerUnknownError;
                }
            }
        }

        public override string Message
        {
            get
            {
                var message = base.Message;
                // Every branch replaces the base text, which was built from an empty string, so
                // the result depends only on Reason.
                switch (Reason)
                {
                    case ManagementServerConnectionError.ManagementServerNotRunning:
                        message = "Resources.ErrorManagementServerConnectServerNotRunning";
                        break;
                    case ManagementServerConnectionError.ManagementServerUnauthorizedAccess:
                        message = "Resources.ErrorManagementServerConnectUnauthorizedAccess";
                        break;
                    default:
                        // The default branch reads InnerException.Message, so it relies on a
                        // non-null cause.
                        message = string.Format("Resources.ErrorManagementServerConnectUnknownError", InnerException.Message);
                        break;
                }

                return message;
            }
        }

    }
}

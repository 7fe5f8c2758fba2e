// Stand-in for the Operations Manager SDK's exceptions that the code throws or catches.
using System;

namespace Microsoft.EnterpriseManagement.Common
{
    /// <summary>
    /// In this stub, each exception has only a message constructor; the SDK's exceptions can also
    /// be given an inner exception.
    /// </summary>
    public class EnterpriseManagementException : Exception
    {
        public EnterpriseManagementException(string message) : base(message)
        {
        }
    }

    public class ObjectNotFoundException : EnterpriseManagementException
    {
        public ObjectNotFoundException(string message) : base(message)
        {
        }
    }

    public class ServiceNotRunningException : EnterpriseManagementException
    {
        public ServiceNotRunningException(string message) : base(message)
        {
        }
    }

    public class ManagementPackException : EnterpriseManagementException
    {
        public ManagementPackException(string message) : base(message)
        {
        }
    }
}

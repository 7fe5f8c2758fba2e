using System;
using System.Collections.Generic;
using System.Management.Automation;
using System.Reflection;

using Cyleno.EMS.ClientAPI;

namespace Cyleno.Psves
{
    /// <summary>
    /// One call of a static provider method on the server: arguments by name, then Invoke. A fault
    /// becomes an error record for the error handler; when the handler lets the cmdlet go on, the
    /// call returns the default value.
    /// </summary>
    public sealed class ClApiMethodInvoker
    {
        private readonly string m_contractName;
        private readonly ProviderMethodClientWrapper m_method;
        private readonly IPsvesErrorHandler m_errorHandler;
        private readonly List<KeyValuePair<string, object>> m_args = new List<KeyValuePair<string, object>>();

        internal ClApiMethodInvoker(string contractName, ProviderMethodClientWrapper method, IPsvesErrorHandler errorHandler)
        {
            m_contractName = contractName;
            m_method = method;
            m_errorHandler = errorHandler;
        }

        public ClApiMethodInvoker Arg(string name, object value)
        {
            m_args.Add(new KeyValuePair<string, object>(name, value));
            return this;
        }

        public void Invoke()
        {
            Invoke<object>();
        }

        public T Invoke<T>()
        {
            if (m_method == null)
            {
                m_errorHandler.HandleError(PsvesErrors.ClApi.ObjectNotFound("method", m_contractName));
                return default(T);
            }
            try
            {
                return (T)m_method.Invoke(null, m_args.ToArray());
            }
            catch (Exception ex)
            {
                Exception fault = ex is TargetInvocationException && ex.InnerException != null ? ex.InnerException : ex;
                var notFound = fault as ClApiException<InstanceNotFound>;
                m_errorHandler.HandleError(notFound != null
                    ? PsvesErrors.ClApi.ObjectNotFound(notFound.Args.InstanceName, m_contractName)
                    : PsvesErrors.UnknownError(fault, ErrorCategory.InvalidOperation, m_contractName + "." + m_method.Name));
                return default(T);
            }
        }
    }
}

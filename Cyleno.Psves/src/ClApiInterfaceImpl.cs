/*
 * Gives cmdlets access to the client API through one pipeline execution context: it builds
 * invokers for static provider methods and enumerates or looks up contract instances. Enumerations
 * are stored in the context's cache dictionary under the contract type's full name, so later
 * lookups of the same type reuse one list. Every public method first checks that the object has
 * not been disposed. Argument and connection checks go through the debug assistant; the cmdlet
 * implementation of that assistant reports a failed assert but does not throw.
 */
using System;
using System.Collections.Generic;

using Cyleno.EMS.ClientAPI;
using Cyleno.Psves.Helpers;

namespace Cyleno.Psves
{
    internal sealed class ClApiInterfaceImpl : IClApiInterface, IDisposable
    {
        /// <summary>
        /// Receives assert reports; the pipeline context passes its owning cmdlet's DebugLog here.
        /// </summary>
        IDebugAssistant _debugAssistant;
        bool disposed;
        /// <summary>
        /// Source of the connection, the owning cmdlet and the shared cache; Dispose sets it to
        /// null.
        /// </summary>
        PipelineExecutionContext _pipelineContext;

        /// <summary>
        /// A null context throws ArgumentNullException; the debug assistant is stored without a
        /// check.
        /// </summary>
        internal ClApiInterfaceImpl(PipelineExecutionContext pipelineContext, IDebugAssistant debugAssistant)
        {
            if (pipelineContext == null)
            {
                throw new ArgumentNullException("pipelineContext");
            }
            _pipelineContext = pipelineContext;
            this._debugAssistant = debugAssistant;
        }

        /// <summary>
        /// Resolves the named static method through the connector for T and labels the invoker with
        /// T's short type name. Errors from the invoker go to the owning cmdlet's error handler.
        /// </summary>
        public ClApiMethodInvoker GetInvoker<T>(string methodName) where T : class, Cyleno.EMS.ClientAPI.IContract
        {
            CheckNotDisposed();
            _debugAssistant.Assert(
            !StringUtils.IsNullEmptyOrWhitespace(methodName),
            "Method name cannot be null, empty or whitespace.",
            true);
            return new ClApiMethodInvoker(
                typeof(T).Name,
                ClApiGetMethodByName<T>(methodName),
                this._pipelineContext.OwnerCmdlet.ErrorHandler);
        }


        /// <summary>
        /// Works like the other overload, but the invoker reports failures to the supplied handler
        /// instead of the cmdlet's.
        /// </summary>
        public ClApiMethodInvoker GetInvoker<T>(string methodName, IPsvesErrorHandler errorHandler) where T : class, Cyleno.EMS.ClientAPI.IContract
        {
            CheckNotDisposed();
            _debugAssistant.Assert(
            !StringUtils.IsNullEmptyOrWhitespace(methodName),
            "Method name cannot be null, empty or whitespace.",
            true);
            return new ClApiMethodInvoker(
                typeof(T).Name,
                ClApiGetMethodByName<T>(methodName),
                errorHandler);
        }

        public IList<T> GetInstances<T>() where T : class, Cyleno.EMS.ClientAPI.IContract
        {
            CheckNotDisposed();
            _debugAssistant.Assert(this._pipelineContext.ClApiConnection != null, "No connection object is specified.", true);
            Dictionary<string, object> pipelineCashe = _pipelineContext.GetCashe();

            // get instances from cashe
            object obj = null;
            // A present, non-null entry is returned as the very list object that was cached, so
            // all callers share it. For example, a second GetInstances<HyperVServerDataContract>()
            // on the same cache does not call Enumerate again.
            if (pipelineCashe.TryGetValue(typeof(T).FullName, out obj) && obj != null)
            {
                {
                    return (IList<T>)obj;
                }
            }

            // get instances from connection object
            List<T> pipelineDataCashe = new List<T>(
                this._pipelineContext.ClApiConnection.GetConnector<T>().Enumerate());
            // The list is cached only after the enumeration completes, so an Enumerate that throws
            // leaves no entry.
            pipelineCashe.Add(typeof(T).FullName, pipelineDataCashe);

            return pipelineDataCashe;
        }

        public T GetInstances<T>(ISelector<T> selector, IPsvesErrorHandler errorHandler) where T : class, Cyleno.EMS.ClientAPI.IContract
        {
            CheckNotDisposed();
            _debugAssistant.Assert(selector != null, "selector argument is null.", true);
            // Searches the cached list for T for an instance that selector.Match accepts.
            T item =
                EnumUtils.FirstOrDefault<T>(
                    this.GetInstances<T>(),
                    selector.Match);
            if (item == null)
            {
                // The error names the selector's key and T's short type name.
                System.Management.Automation.ErrorRecord err =
                    PsvesErrors.ClApi.MakeErrorRecord(
                        new ClApiObjectNotFoundException(
                            selector.Key.ToString(),
                            typeof(T).Name));

                // With a handler, the error is passed to it, and if the handler returns, the
                // method returns null. Without one, the owning cmdlet stops with a terminating
                // error.
                if (errorHandler != null)
                {
                    errorHandler.HandleError(err);
                }
                else
                {
                    this._pipelineContext.OwnerCmdlet.ThrowTerminatingError(err);
                }
            }
            return item;
        }

        /// <summary>
        /// Takes the connector for T from the raw connection and returns its static method with the
        /// given name.
        /// </summary>
        private ProviderMethodClientWrapper ClApiGetMethodByName<T>(string name)
                where T : class, Cyleno.EMS.ClientAPI.IContract
        {
            CheckNotDisposed();
            this._debugAssistant.Assert(
                _pipelineContext.ClApiConnection != null,
                "Connection is not set.",
                true);

            Cyleno.EMS.ClientAPI.ProviderConnector<T> connector =
                this._pipelineContext.ClApiConnection.GetConnector<T>();
            this._debugAssistant.Assert(
                connector != null,
                "No provider found. " + typeof(T).FullName,
                true);

            return connector.GetStaticMethod(name);
        }

        void CheckNotDisposed()
        {
            if (disposed)
            {
                throw new ObjectDisposedException(ToString());
            }
        }

        /// <summary>
        /// Repeat calls do nothing. After the first call, every public method throws
        /// ObjectDisposedException.
        /// </summary>
        public void Dispose()
        {
            if (!disposed)
            {
                disposed = true;
                this._pipelineContext = null;
            }
        }
    }
}

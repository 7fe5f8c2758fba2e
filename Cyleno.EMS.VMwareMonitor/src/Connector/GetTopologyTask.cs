/*
 * Fetches the inventory tree of a VMware vCenter or ESX server through the VimService client and
 * turns it into a Models Topology, wrapped in a ConnectorResult with Platform and ApiVersion
 * attributes. CreateAndRunTask builds a chain of asynchronous steps: retrieve the service content,
 * log in, validate the API version, retrieve properties from the root folder, transform the object
 * contents, and package the result. Each step stores in instance fields what later steps read, so
 * the steps only work in this order. A last continuation maps the chain's outcome onto a
 * TaskCompletionSource and then calls Release in a finally block. Release logs out and disposes
 * the service under the same lock that Cancel and the APM wrapper methods take.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Cyleno.EMS.Core;
using Models = Cyleno.EMS.Core.Data.Model;
using VimApi50;
using Cyleno.EMS.Core.ParallelExtensions;
using System.Net;
using System.Threading.Tasks;
using System.Linq;
using System.Threading;
using System.Security;
using Cyleno.EMS.Common.Logging;
using Cyleno.EMS.VMwareMonitor.DataModel;
using Cyleno.EMS.VMwareMonitor.VMware;

namespace Cyleno.EMS.VMwareMonitor.Connector
{
    internal sealed class GetTopologyTask : ConnectorTask<ConnectorResult<Models::Topology>>
    {
        /// <summary>
        /// Created in CreateAndRunTask and set to null by Release; Cancel and every APM wrapper
        /// read it while holding _sync.
        /// </summary>
        private VimService _service;
        private ServiceContent _svrContent;
        /// <summary>
        /// Reference to the ServiceInstance managed object, the entry point passed to
        /// RetrieveServiceContent.
        /// </summary>
        private ManagedObjectReference _svrInstRef;
        /// <summary>
        /// Set after login; Release calls Logout only when both this and _svrContent are non-null,
        /// so a failed login skips the logout call.
        /// </summary>
        private UserSession _serverSession;
        private string _platformStr;
        private string _apiVersionStr;
        /// <summary>
        /// Parsed from _apiVersionStr; RetrieveProperties picks both the type info and the
        /// selection spec from this label.
        /// </summary>
        private ApiVersionLabel _apiVersionLbl;
        private readonly object _sync = new object(); // sync object to ensure release take place after all other taska finished.

        /// <summary>
        /// Trace source identifier passed to every NTrace.post call in this class.
        /// </summary>
        private static readonly string TID = "VCONN";

        internal GetTopologyTask(ConnectorSettings connectorSettings,CancellationToken ct) : base(connectorSettings,ct)
        {
        }

        internal GetTopologyTask(ConnectorSettings connectorSettings) : base(connectorSettings)
        {
        }

        #region Task Actions

        /// <summary>
        /// Reads _service under the lock and aborts it after leaving the lock, which interrupts a
        /// pending request. The chain then faults with a RequestCanceled WebException, which the
        /// last continuation reports as cancellation because IsCanceled is true.
        /// </summary>
        protected override void Cancel()
        {
            VimService serv;
            lock (_sync)
            {
                serv = _service;
            }
            if (serv != null)
                serv.Abort();
        }

        protected override Task<ConnectorResult<Models.Topology>> CreateAndRunTask()
        {
            // ServiceInstance is the root object from which RetrieveServiceContent returns the
            // session manager, property collector and root folder used later.
            _svrInstRef = MorFactory.Create("ServiceInstance", "ServiceInstance");
            
            // The cookie container keeps the session cookie returned by Login, so later calls on
            // this service run in that session; a missing proxy setting is replaced by
            // ConnectorTaskContext.EmptyProxy.
            _service = new VimService
            {
                Proxy = (IWebProxy)(this.Settings.Proxy ?? ConnectorTaskContext.EmptyProxy),
                Url = this.Settings.Url,
                CookieContainer = new CookieContainer(300, 20, 4096),
            };
            // The caller gets tcs.Task, and the chain's own task is discarded; the outcome reaches
            // the caller only through the last continuation below.
            var tcs = new TaskCompletionSource<ConnectorResult<Models::Topology>>();
            try
            {
                // ValidateApiVersionAndPlatform, TransformObjectContentToTopology and
                // PrepareResult receive the antecedent task itself and unwrap it through
                // TaskGetResultOrPerformCancellation. The last continuation looks at the final
                // task's Exception and IsCanceled to choose the outcome.
                var _ = ApmAsyncFactory.FromAsync<ManagedObjectReference, ServiceContent>(VimServiceBeginRetrieveServiceContent, VimServiceEndRetrieveServiceContent, _svrInstRef, this)
                    .Then(LogginAndGetUserSession)
                    .ContinueWith<ConnectorTaskContext>(ValidateApiVersionAndPlatform,TaskContinuationOptions.ExecuteSynchronously)
                    .Then(RetrieveProperties)
                    .ContinueWith(TransformObjectContentToTopology, TaskContinuationOptions.ExecuteSynchronously)
                    .ContinueWith(PrepareResult,TaskContinuationOptions.ExecuteSynchronously)
                    .ContinueWith(resultTask =>
                    {
                        try
                        {
                            // Cancellation shows up in two forms: an OperationCanceledException
                            // anywhere in the flattened exceptions, or a RequestCanceled
                            // WebException while this task is canceled, which is what aborting the
                            // service in Cancel produces. A single match turns the whole fault
                            // into a cancellation.
                            var webExcCanceled=false;
                            if (resultTask.Exception != null)
                            {
                                ReadOnlyCollection<Exception> excFlatten = resultTask.Exception.Flatten().InnerExceptions;
                                foreach (var exc in excFlatten)
                                {
                                    var exWeb=exc as WebException;
                                    if ((exWeb!=null && exWeb.Status == WebExceptionStatus.RequestCanceled && this.IsCanceled) || exc is OperationCanceledException)
                                    {
                                        webExcCanceled = true;
                                        break;
                                    }
                                }
                            }
                            // Decision order: a fault that is not a cancellation goes through
                            // InspectErrors to become the exception; a canceled antecedent or a
                            // recognised cancellation cancels tcs; otherwise the result is passed
                            // on. For example, a RequestCanceled WebException while IsCanceled is
                            // false stays a fault.
                            if (resultTask.Exception != null && !webExcCanceled)
                                tcs.TrySetException(InspectErrors(resultTask.Exception.Flatten().InnerExceptions.ToArray()));
                            else if (resultTask.IsCanceled || webExcCanceled)
                                tcs.TrySetCanceled();
                            else
                                tcs.TrySetResult(resultTask.Result);
                        }
                        finally
                        {
                            // Logout, Release resources
                            Release();
                        }
                    }, TaskContinuationOptions.ExecuteSynchronously);
            }
            catch (OperationCanceledException)
            {
                // Release checks _service for null, so a later call from the last continuation
                // does nothing after this one.
                Release();
                throw;
            }
            
            return tcs.Task;
        }

        /// <summary>
        /// The service content must be stored before the login starts, because VimServiceBeginLogin
        /// reads _svrContent.sessionManager from the field.
        /// </summary>
        private Task<UserSession> LogginAndGetUserSession(ServiceContent serviceContent)
        {
            _svrContent = serviceContent;
            return ApmAsyncFactory.FromAsync<UserSession>(VimServiceBeginLogin, VimServiceEndLogin, this);
        }

        /// <summary>
        /// Builds one property filter rooted at the server's root folder. Labels with a numeric
        /// value above 1 use SelectionSpec, and the others use SelectionSpecApi25.
        /// </summary>
        private Task<ObjectContent[]> RetrieveProperties(ConnectorTaskContext taskContext)
        {
            var rootFolder = _svrContent.rootFolder;
            var specSet = new[]{
                new PropertyFilterSpec {
                    propSet  = ConnectorTaskContext.BuildPropertySpecs(ConnectorTaskContext.GetTypeInfo(_apiVersionLbl)),
                    objectSet = new[]
                    {
                        new ObjectSpec
                        {
                            obj  = rootFolder,
                            skip = false,
                            selectSet = (int)_apiVersionLbl > 1 ? ConnectorTaskContext.SelectionSpec() : ConnectorTaskContext.SelectionSpecApi25()
                        }
                    }
                }
            };
            // The request goes to the property collector from the service content, with this as
            // the APM state.
            return ApmAsyncFactory.FromAsync<ManagedObjectReference, PropertyFilterSpec[], ObjectContent[]>(VimServiceBeginRetrieveProperties, VimServiceEndRetrieveProperties, _svrContent.propertyCollector, specSet, this);
        }

        /// <summary>
        /// Wraps the retrieved contents in an ObjectContentList, lets VmwareDataAdapter fill a
        /// VirtualInfrastructure from them using the root folder and API version, then has the
        /// transformer write that tree into topology.Container.
        /// </summary>
        private Models::Topology TransformObjectContentToTopology(Task<ObjectContent[]> task)
        {
            // Create items
            var objContentList = new ObjectContentList(TaskGetResultOrPerformCancellation<ObjectContent[]>(task)); // read objects
            var topology = new Models::Topology();
            var vi = new VirtualInfrastructure();
            var dataAdapter = new VmwareDataAdapter(objContentList, _svrContent.rootFolder, _svrContent.about.apiVersion);
            dataAdapter.Full(vi);
            var transformer = new VirtualInfrastructureToTopologyTransformer(vi, topology.Container);
            transformer.Transform();
            return topology;
        }

        /// <summary>
        /// Runs after login and records the session. A productLineId of vpx in any letter case is
        /// reported as vCenter, and any other value as ESX. A version string that fails to parse is
        /// traced and treated as OTHER. OTHER ends the chain with an UnsupportedVersionFault
        /// exception that carries the raw version string.
        /// </summary>
        private ConnectorTaskContext ValidateApiVersionAndPlatform(Task<UserSession> task)
        {
            _serverSession = TaskGetResultOrPerformCancellation<UserSession>(task);
            // check API version
            _platformStr = "vpx".Equals(_svrContent.about.productLineId, StringComparison.OrdinalIgnoreCase) ? "vCenter" : "ESX";
            _apiVersionStr = _svrContent.about.apiVersion;
            try
            {
                _apiVersionLbl = ConnectorTaskContext.ParseApiVersionStr(_apiVersionStr);
            }
            catch (Exception e)
            {
                _apiVersionLbl = ApiVersionLabel.OTHER;
                NTrace.post(1, TID, e.ToString());
            }

            if (ApiVersionLabel.OTHER == _apiVersionLbl)
            {
                NTrace.post(3, TID, "Unsupported API version. apiVersionStr = " + _apiVersionStr);
                NTrace.post(3, TID, "Cannot continue. Close the connection.");
                throw new ViScannerException<UnsupportedVersionFault>(new UnsupportedVersionFault(_apiVersionStr), Resources.UnsupportedAPI);
            }
            
            return task.AsyncState as ConnectorTaskContext;
        }

        /// <summary>
        /// Reads the platform and version strings stored earlier in the chain; this has to happen
        /// here, because Release sets those fields to null once the last continuation runs.
        /// </summary>
        private ConnectorResult<Models.Topology> PrepareResult(Task<Models.Topology> task)
        {
            var topology = TaskGetResultOrPerformCancellation<Models::Topology>(task);
            var attributes = new Dictionary<string, object>
            {
                {"Platform",_platformStr},
                {"ApiVersion",_apiVersionStr}
            };
            
            return new ConnectorResult<Models.Topology>(topology, attributes);
        }

        // logout go before connection release.
        private void Release()
        {
            // The lock keeps Release from interleaving with a Begin or End call on _service.
            // Logout runs inside the using block, so it comes before disposal. A logout failure is
            // traced and swallowed, and the fields are cleared in every case.
            lock (_sync)
            {
                if (_service != null)
                {
                    try
                    {
                        using (_service)
                        {
                            if (null != _svrContent && null != _serverSession)
                                _service.Logout(_svrContent.sessionManager);
                        }
                    }
                    catch (Exception exc)
                    {
                        NTrace.post(1, TID, exc.ToString());
                    }
                    finally
                    {
                        _service = null;
                        _svrInstRef = null;
                        _svrContent = null;
                        _serverSession = null;
                        _platformStr = null;
                        _apiVersionStr = null;
                    }
                }
            }
        }

        #endregion

        #region VimServices APM methodss

        /// <summary>
        /// Each wrapper holds _sync while it uses _service, so it cannot run during Release; the
        /// Begin wrappers also check for cancellation first, so a canceled task starts no new
        /// request.
        /// </summary>
        private IAsyncResult VimServiceBeginRetrieveServiceContent(ManagedObjectReference thisRef, AsyncCallback callbackMethod, object state)
        {
            lock (_sync)
            {
                ThrowIfCancellationRequested();
                return _service.BeginRetrieveServiceContent(thisRef, callbackMethod, state);    
            }
        }

        private ServiceContent VimServiceEndRetrieveServiceContent(IAsyncResult ar)
        {
            lock (_sync)
            {
                return _service.EndRetrieveServiceContent(ar);    
            }
        }

        private IAsyncResult VimServiceBeginLogin(AsyncCallback callbackMethod, object state)
        {
            lock (_sync)
            {
                ThrowIfCancellationRequested();
                // The SecureString password is converted to a plain string for this call; the null
                // argument is the locale.
                return _service.BeginLogin(_svrContent.sessionManager, Settings.UserName, ConnectorTaskContext.SecureString2String(Settings.Password), null, callbackMethod, state);    
            }
        }

        private UserSession VimServiceEndLogin(IAsyncResult ar)
        {
            lock (_sync)
            {
                return _service.EndLogin(ar);    
            }
        }
        
        private IAsyncResult VimServiceBeginRetrieveProperties(ManagedObjectReference thisRef, PropertyFilterSpec[] propFilterSpec,AsyncCallback callbackMethod,object state)
        {
            lock (_sync)
            {
                ThrowIfCancellationRequested();
                NTrace.post(3,TID,"BeginRetrieveProperties "+ Settings.Host);
                return _service.BeginRetrieveProperties(thisRef, propFilterSpec, callbackMethod, state);
            }
        }

        private ObjectContent[] VimServiceEndRetrieveProperties(IAsyncResult ar)
        {
            lock (_sync)
            {
                NTrace.post(3, TID, "EndRetrieveProperties " + Settings.Host);
                return _service.EndRetrieveProperties(ar);
            }
        }
        #endregion
    }
}

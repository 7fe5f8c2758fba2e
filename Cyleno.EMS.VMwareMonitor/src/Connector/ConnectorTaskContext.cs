/*
 * Checks a connection to a VMware VIM web service by fetching the service content, logging in,
 * checking the reported API version and reducing any failure to an integer result code.
 * ConnectorTaskContext holds the settings, the cancellation wiring, fault classification and
 * static builders for property-collector traversal and property specs. ConnectorTask starts its
 * work lazily, once, behind a Task property. CheckConnectionTask chains the asynchronous calls,
 * sharing the service and session fields under one lock, and Release logs out and clears them when
 * the chain ends. Cancelling the token calls Cancel, which aborts the in-flight request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading;
using System.Web.Services.Protocols;
using System.Xml;
using Cyleno.EMS.Common;
using Cyleno.EMS.Common.Logging;
using Cyleno.EMS.Common.Utils;
using Cyleno.EMS.Core;
using Cyleno.EMS.VMwareMonitor.VMware;
using VimApi50;
using NoPermission = Cyleno.EMS.Core.NoPermission;
using RuntimeFault = Cyleno.EMS.Core.RuntimeFault;
using ParallelExtensions = Cyleno.EMS.Core.ParallelExtensions;

namespace Cyleno.EMS.VMwareMonitor.Connector
{
	internal abstract class ConnectorTaskContext
	{
		/// <summary>
		/// Trace category passed to each NTrace.post call in this class.
		/// </summary>
		private static readonly string TID = "VCONN";
		private const int ConnectionTimeout = 60000;
		/// <summary>
		/// Proxy with no address, used in place of a null Settings.Proxy when the service is built.
		/// </summary>
		protected static readonly WebProxy EmptyProxy = new WebProxy();
		/// <summary>
		/// Set only after Cancel returns without throwing inside PerformCancelation; volatile
		/// because the token callback can write it on another thread while Canceled reads it.
		/// </summary>
		private volatile bool _isCanceled;

		/// <summary>
		/// Left as default when the one-argument constructor is used; such a token never reports
		/// cancellation, so IsCanceled stays false and ThrowIfCancellationRequested does nothing.
		/// </summary>
		private CancellationToken _cancellationToken;

		#region ConnectorTaskContext internal static

		/// <summary>
		/// Each array names a managed object type first and then the property paths to fetch for
		/// it; BuildPropertySpecs reads a one-element array as a request for all properties.
		/// </summary>
		protected static class TypeInfo
		{
			public static string[] ManagedEntity = new string[] { "ManagedEntity", "name", "parent" };
			public static string[] Datacenter = new string[] { "Datacenter" };
			public static string[] ComputeResource = new string[] { "ComputeResource" };
			public static string[] HostSystem = new string[] { "HostSystem", "hardware.cpuInfo.numCpuPackages", "vm", "config.network.pnic", "config.network.vswitch", "config.storageDevice.hostBusAdapter" };
			public static string[] Datastore = new string[] { "Datastore", "summary" };
		}

		#endregion

		#region ConnectorTaskContext protected

		/// <summary>
		/// Runs from the token callback, possibly on a thread other than the one doing the work,
		/// and must stop any request in flight.
		/// </summary>
		protected abstract void Cancel();

		#region protected IsCanceled

		/// <summary>
		/// Reads the token directly, so it can be true before Cancel has run or while _isCanceled
		/// is still false.
		/// </summary>
		protected virtual bool IsCanceled
		{
			get { return _cancellationToken.IsCancellationRequested; }
		}

		#endregion

		#region protected ThrowIfCancellationRequested()

		protected virtual void ThrowIfCancellationRequested()
		{
			_cancellationToken.ThrowIfCancellationRequested();
		}

		#endregion

		#region protected InspectErrors

		/// <summary>
		/// An iterator: nothing is logged or wrapped until the caller enumerates it. SOAP, web and
		/// other errors each become a ViScannerException whose type argument names the fault class.
		/// </summary>
		protected IEnumerable<Exception> InspectErrors(params Exception[] errors)
		{
			for (var i = 0; i < errors.Length; i++)
			{
				var currentError = errors[i];
				NTrace.post(1, TID, StringExt.ConcatNewLine("Error opening connection. Details: " + currentError));

				if (currentError is IErrorCode)
				{
					yield return currentError;
				}
				SoapException soapEx;
				WebException webEx;

				if ((soapEx = currentError as SoapException) != null)
				{

					// The fault kind comes from the SOAP detail element's name, as worked out by
					// GetVIServerFault.
					switch (GetVIServerFault(soapEx))
					{
						case VIServerFault.InvalidLogin:
							yield return new ViScannerException<InvalidCredentials>(new InvalidCredentials(Settings.UserName), soapEx.Message, soapEx);
							break;
						case VIServerFault.NoPermission:
							yield return new ViScannerException<NoPermission>(new NoPermission(), soapEx.Message, soapEx);
							break;
						case VIServerFault.RuntimeFault:
							yield return new ViScannerException<RuntimeFault>(new RuntimeFault(), soapEx.Message, soapEx);
							break;
						case VIServerFault.UnknownFault:
						default:
							yield return new ViScannerException<UnknownFault>(new UnknownFault(), soapEx.Message, soapEx);
							break;
					}
				}
				else if ((webEx = currentError as WebException) != null)
				{
					// Joins the outer and inner messages, e.g. "Unable to connect." with inner
					// "Timed out" gives "Unable to connect. Timed out".
					var msg = webEx.Message ?? string.Empty;
					if (webEx.InnerException != null)
						msg = msg.TrimEnd('.', ' ') + ". " + webEx.InnerException.Message;
					yield return new ViScannerException<CommunicationFault>(new CommunicationFault(), msg, webEx);
				}
				else
				{
					yield return new ViScannerException<UnknownFault>(new UnknownFault(), currentError.Message, currentError);
				}
			}
		}

		#endregion

		#endregion

		#region ConnectorTaskContext internal

		/// <summary>
		/// Chains to the settings constructor first, so Settings is set before the callback can be
		/// registered.
		/// </summary>
		internal ConnectorTaskContext(ConnectorSettings connectorSettings, CancellationToken ct) : this(connectorSettings)
		{
			_cancellationToken = ct;
			// If the token is already cancelled, Register runs PerformCancelation at once, before
			// any derived constructor body has run.
			_cancellationToken.Register(PerformCancelation, this, useSynchronizationContext: false);
		}

		internal ConnectorTaskContext(ConnectorSettings connectorSettings)
		{
			if (connectorSettings == null)
				throw new ArgumentNullException("connectorSettings");

			Settings = connectorSettings;
		}

		#region internal Settings

		protected internal ConnectorSettings Settings { get; private set; }

		#endregion

		#region internal Canceled

		protected internal bool Canceled
		{
			get { return _isCanceled; }
		}

		#endregion

		#region internal static SelectionSpec()

		/// <summary>
		/// Builds the traversal graph rooted at a Folder spec named visitFolders; the bare
		/// SelectionSpec entries refer back to specs by name, so folders recurse through
		/// visitFolders and resource pools through rpToRP. Datacenters are entered through their
		/// network, datastore, host and VM folders.
		/// </summary>
		protected internal static SelectionSpec[] SelectionSpec()
		{
			var trvSpec = BuildTraversalSpec("visitFolders", "Folder", "childEntity", false, new SelectionSpec
			{
				name = "visitFolders"
			},
			 BuildTraversalSpec("dcToNet", "Datacenter", "networkFolder", false, new SelectionSpec
			 {
				 name = "visitFolders"
			 }),
			 BuildTraversalSpec("dcToDS", "Datacenter", "datastoreFolder", false, new SelectionSpec
			 {
				 name = "visitFolders"
			 }),
			 BuildTraversalSpec("dcToHF", "Datacenter", "hostFolder", false, new SelectionSpec
			 {
				 name = "visitFolders"
			 }),
			 BuildTraversalSpec("dcToVF", "Datacenter", "vmFolder", false, new SelectionSpec
			 {
				 name = "visitFolders"
			 }),
			 BuildTraversalSpec("crToH", "ComputeResource", "host", false),
			 BuildTraversalSpec("hostToDatastores", "HostSystem", "datastore", false),
			 BuildTraversalSpec("crToRP", "ComputeResource", "resourcePool", false, new SelectionSpec
			 {
				 name = "rpToRP"
			 }),
			 BuildTraversalSpec("rpToRP", "ResourcePool", "resourcePool", false, new SelectionSpec
			 {
				 name = "rpToRP"
			 }));
			trvSpec.name = "visitFolders";
			return new SelectionSpec[] { trvSpec };
		}

		#endregion

		#region internal static SelectionSpecApi25()

		/// <summary>
		/// Same graph for API 2.5 servers, except that a Datacenter reaches its datastores through
		/// the datastore property rather than datastoreFolder, and no network folder is visited.
		/// </summary>
		protected static SelectionSpec[] SelectionSpecApi25()
		{
			var trvSpec = BuildTraversalSpec("visitFolders", "Folder", "childEntity", false, new SelectionSpec
			{
				name = "visitFolders"
			},
			 BuildTraversalSpec("dcToDS", "Datacenter", "datastore", false),
			 BuildTraversalSpec("dcToHF", "Datacenter", "hostFolder", false, new SelectionSpec
			 {
				 name = "visitFolders"
			 }),
			 BuildTraversalSpec("dcToVF", "Datacenter", "vmFolder", false, new SelectionSpec
			 {
				 name = "visitFolders"
			 }),
			 BuildTraversalSpec("crToH", "ComputeResource", "host", false),
			 BuildTraversalSpec("hostToDatastores", "HostSystem", "datastore", false),
			 BuildTraversalSpec("crToRP", "ComputeResource", "resourcePool", false, new SelectionSpec
			 {
				 name = "rpToRP"
			 }),
			 BuildTraversalSpec("rpToRP", "ResourcePool", "resourcePool", false, new SelectionSpec
			 {
				 name = "rpToRP"
			 }));
			trvSpec.name = "visitFolders";
			return new SelectionSpec[] { trvSpec };
		}

		#endregion

		#region internal static BuildTraversalSpec

		/// <summary>
		/// skipSpecified must be true, or the XML serializer of the generated proxy leaves the skip
		/// value out of the request.
		/// </summary>
		private static TraversalSpec BuildTraversalSpec(string name, string type, string path, bool skip,
			 params SelectionSpec[] selectSet)
		{
			return new TraversalSpec
			{
				name = name,
				type = type,
				path = path,
				skip = skip,
				skipSpecified = true,
				selectSet = selectSet,
			};
		}

		#endregion

		#region internal PerformCancelation

		private void PerformCancelation(object state)
		{
			// state is the instance passed to Register. An exception escaping here would pass to
			// whoever cancelled the token source, so it is logged and swallowed instead.
			try
			{
				((ConnectorTaskContext)state).Cancel();
				_isCanceled = true;
			}
			catch (Exception e)
			{
				NTrace.post(1, TID, e.ToString());
			}
		}

		#endregion

		#region internal GetVIServerFault

		/// <summary>
		/// Example: a detail whose first element is InvalidLoginFault loses the Fault suffix, and
		/// "InvalidLogin" parses to VIServerFault.InvalidLogin. A missing detail, an empty detail
		/// or a name that is not an enum member gives UnknownFault.
		/// </summary>
		protected internal static VIServerFault GetVIServerFault(SoapException soapEx)
		{
			if (soapEx == null)
				throw new ArgumentNullException("soapEx");
			var ret = VIServerFault.UnknownFault;
			if (soapEx.Detail != null)
			{
				// Whitespace nodes are skipped so that formatting inside the detail does not hide
				// the fault element.
				var node = soapEx.Detail.ChildNodes.OfType<XmlNode>().FirstOrDefault(n => !(n is XmlWhitespace));
				if (node != null)
				{
					var name = node.LocalName ?? string.Empty;
					if (name.EndsWith("Fault"))
					{
						name = name.Substring(0, name.Length - "Fault".Length);
					}
					// TryParse overwrites ret on failure, so UnknownFault is set again here.
					if (!Enum.TryParse(name, out ret))
					{
						ret = VIServerFault.UnknownFault;
					}
				}
			}
			return ret;
		}

		#endregion

		/// <summary>
		/// Returns the same five type arrays whatever label is passed.
		/// </summary>
		protected static string[][] GetTypeInfo(ApiVersionLabel apiVersionLabel)
		{
			return new string[][] { 
				TypeInfo.ManagedEntity,
				TypeInfo.Datacenter,
				TypeInfo.ComputeResource,
				TypeInfo.HostSystem,
				TypeInfo.Datastore,
			};
		}

		#region internal static BuildPropertySpecs

		/// <summary>
		/// Example: {"Datacenter"} gives all = true with an empty pathSet, and {"ManagedEntity",
		/// "name", "parent"} gives all = false with pathSet {"name", "parent"}. An empty inner
		/// array throws at index 0.
		/// </summary>
		protected static PropertySpec[] BuildPropertySpecs(string[][] typeInfo)
		{
			var result = new PropertySpec[typeInfo.Length];
			for (var i = 0; i < typeInfo.Length; i++)
			{
				result[i] = new PropertySpec
				{
					type = typeInfo[i][0],
					all = typeInfo[i].Length == 1,
					pathSet = typeInfo[i].Skip(1).ToArray()
				};
			}
			return result;
		}

		#endregion

		/// <summary>
		/// Only the major number is compared except for 2.x: Major 2 with Minor 5 or higher gives
		/// V_25, while 2.0, 3.x or anything above 8 gives OTHER. Parse errors from
		/// VimApiVer2Version reach the caller.
		/// </summary>
		protected internal static ApiVersionLabel ParseApiVersionStr(string apiVersionStr)
		{
			var result = ApiVersionLabel.OTHER;
			var ver = VimClientUtils.VimApiVer2Version(apiVersionStr);
			if (ver.Major == 8)
				result = ApiVersionLabel.V_8;
			else if (ver.Major == 7)
				result = ApiVersionLabel.V_7;
			else if (ver.Major == 6)
				result = ApiVersionLabel.V_6;
			else if (ver.Major == 5)
				result = ApiVersionLabel.V_5;
			else if (ver.Major == 4)
				result = ApiVersionLabel.V_4;
			else if (ver.Major == 2 && ver.Minor >= 5)
				result = ApiVersionLabel.V_25;

			return result;
		}
		#region internal static SecureString2String

		/// <summary>
		/// Copies the secure string into unmanaged Unicode memory, reads it back as a managed
		/// string, and zeroes and frees the unmanaged copy in finally.
		/// </summary>
		protected static string SecureString2String(SecureString str)
		{
			var bstr = IntPtr.Zero;
			try
			{
				bstr = Marshal.SecureStringToGlobalAllocUnicode(str);
				return Marshal.PtrToStringUni(bstr);
			}
			finally
			{
				Marshal.ZeroFreeGlobalAllocUnicode(bstr);
			}
		}

		#endregion

		#endregion
	}

	/// <summary>
	/// ExecutionAndPublication makes CreateAndRunTask run at most once, even under concurrent reads
	/// of Task; later reads return the same task, or rethrow the same exception if creation threw.
	/// </summary>
	internal abstract class ConnectorTask<TResult> : ConnectorTaskContext
	{
		//lazy async initialization
		private Lazy<System.Threading.Tasks.Task<TResult>> m_task;

		#region internal

		internal ConnectorTask(ConnectorSettings connectorSettings, CancellationToken ct)
			: base(connectorSettings, ct)
		{
			m_task = new Lazy<System.Threading.Tasks.Task<TResult>>(CreateAndRunTask, LazyThreadSafetyMode.ExecutionAndPublication);
		}

		internal ConnectorTask(ConnectorSettings connectorSettings)
			: base(connectorSettings)
		{
			m_task = new Lazy<System.Threading.Tasks.Task<TResult>>(CreateAndRunTask, LazyThreadSafetyMode.ExecutionAndPublication);
		}

		#endregion

		#region public

		#region public Task

		/// <summary>
		/// The first read starts the work.
		/// </summary>
		public System.Threading.Tasks.Task<TResult> Task
		{
			get { return m_task.Value; }
		}

		#endregion

		#endregion

		#region protected

		#region abstract CreateAndRunTask

		protected abstract System.Threading.Tasks.Task<TResult> CreateAndRunTask();

		#endregion

		#region protected TaskGetResultOrPerformCancellation

		/// <summary>
		/// Result blocks and rethrows a faulted task's error wrapped in an AggregateException; a
		/// task that succeeded still ends in OperationCanceledException if the token was cancelled
		/// meanwhile.
		/// </summary>
		protected T0 TaskGetResultOrPerformCancellation<T0>(System.Threading.Tasks.Task<T0> task)
		{
			// HACK: in any cases check result of the task to prevent stop debugging - we have separate thread waiting for MachineInfo.Task
			// it looks like VS debugger bug
			var tmp = task.Result;
			ThrowIfCancellationRequested();
			return task.Result;
		}

		#endregion

		#endregion
	}

	/// <summary>
	/// Result codes: 0 success, 1 unknown fault, 2 unsupported version, 3 cancelled. Transport
	/// errors set bit 0x1000000 and carry the WebExceptionStatus in the low bits; server faults set
	/// bit 0x2000000 and carry the VIServerFault value.
	/// </summary>
	internal sealed class CheckConnectionTask : ConnectorTask<ConnectorResult<int>>
	{
		private const int ERROR_OPERATION_SUCCESS = 0;
		private const int ERROR_UNKNOWN_FAULT = 1;
		private const int ERROR_UNSUPPORTED_VERSION = 2;
		private const int ERROR_OPERATION_TIMEOUT = 3;
		/// <summary>
		/// Example: a web error with status ConnectFailure (2) gives 0x1000002.
		/// </summary>
		private const int ERROR_COMMUNICATION_FAULT = 0x1000000;
		private const int ERROR_VISERVER_FAULT = 0x2000000;

		/// <summary>
		/// Guards _service and the session fields shared by the Begin/End wrappers, Cancel and
		/// Release.
		/// </summary>
		private readonly object _sync = new object();
		private static readonly string TID = "VCONN";

		private VimService _service;
		private ServiceContent _svrContent;
		private ManagedObjectReference _svrInstRef;
		private UserSession _serverSession;
		private string _platformStr;
		private string _apiVersionStr;
		private ApiVersionLabel _apiVersionLbl;

		#region internal

		internal CheckConnectionTask(ConnectorSettings connectorSettings, CancellationToken ct)
			: base(connectorSettings, ct)
		{
		}

		internal CheckConnectionTask(ConnectorSettings connectorSettings)
			: base(connectorSettings)
		{
		}
		#endregion

		#region protected

		#region override Cancel

		/// <summary>
		/// Takes the reference under the lock but aborts outside it. The aborted request fails with
		/// status RequestCanceled, which the final continuation counts as cancellation because the
		/// token is set.
		/// </summary>
		protected override void Cancel()
		{
			VimService svc = null;
			lock (_sync)
			{
				svc = _service;
			}
			if (svc != null)
				svc.Abort();
		}

		#endregion

		#region override CreateAndRunTask

		protected override System.Threading.Tasks.Task<ConnectorResult<int>> CreateAndRunTask()
		{
			_svrInstRef = MorFactory.Create("ServiceInstance", "ServiceInstance");
			// The cookie container holds cookies the server sets, so the session from login
			// carries over to Logout.
			_service = new VimService
			{
				Proxy = Settings.Proxy ?? EmptyProxy,
				Url = Settings.Url,
				CookieContainer = new CookieContainer(300, 20, 4096)
			};

			// Completed only through TrySetResult, so the returned task never faults from the
			// connection chain; failures arrive as result codes.
			var tcs = new System.Threading.Tasks.TaskCompletionSource<ConnectorResult<int>>();
			try
			{
				// Passing this as state makes it the AsyncState that ValidateApiVersionAndPlatform
				// later returns.
				var contentTask = ParallelExtensions.ApmAsyncFactory.FromAsync<ManagedObjectReference, ServiceContent>(VimServiceBeginRetrieveServiceContent, VimServiceEndRetrieveServiceContent, _svrInstRef, this);
				// ValidateApiVersionAndPlatform runs whatever the login task's outcome; it reads
				// the result through TaskGetResultOrPerformCancellation, so an earlier failure or
				// cancellation is rethrown there and reaches the last continuation.
				contentTask
					.Then(LogginAndGetUserSession)
					.ContinueWith(ValidateApiVersionAndPlatform, System.Threading.Tasks.TaskContinuationOptions.ExecuteSynchronously)
					.ContinueWith(t =>
					{
						try
						{
							var isCanceled = false;
							var errors = t.Exception;
							System.Collections.ObjectModel.ReadOnlyCollection<Exception> _errors;
							if (errors != null)
							{
								_errors = errors.Flatten().InnerExceptions;
								foreach (var error in _errors)
								{
									var webEx = error as WebException;
									// An aborted request counts as cancellation only while the
									// token is set; any OperationCanceledException counts at once.
									if ((webEx != null && webEx.Status == WebExceptionStatus.RequestCanceled && IsCanceled) || error is OperationCanceledException)
									{
										isCanceled = true;
										break;
									}
								}
							}
							if (errors != null && !isCanceled)
							{
								string errorText;
								// Only the first flattened inner exception picks the code; the
								// aggregate itself is the fallback and maps to
								// ERROR_UNKNOWN_FAULT.
								var errorCode = InspectError(errors.Flatten().InnerExceptions.FirstOrDefault() ?? errors, out errorText);
								tcs.TrySetResult(new ConnectorResult<int>(errorCode, new Dictionary<string, object> { { "ErrorText", errorText } }));
							}
							else if (t.IsCanceled || isCanceled)
							{
								// Cancellation is reported with the timeout code.
								tcs.TrySetResult(new ConnectorResult<int>(ERROR_OPERATION_TIMEOUT, null));
							}
							else
							{
								tcs.TrySetResult(new ConnectorResult<int>(ERROR_OPERATION_SUCCESS, null));
							}
						}
						finally
						{
							// Runs after the result is set, whatever the outcome, so the session
							// is logged out and the fields are cleared.
							Release();
						}
					}, System.Threading.Tasks.TaskContinuationOptions.ExecuteSynchronously);
			}
			catch (OperationCanceledException)
			{
				// Covers an OperationCanceledException thrown while the chain is set up; the
				// service is released and the exception goes on to the reader of Task.
				Release();
				throw;
			}

			return tcs.Task;
		}

		#endregion

		#endregion

		/// <summary>
		/// Example: a SOAP error with an InvalidLoginFault detail gives ERROR_VISERVER_FAULT |
		/// (int)VIServerFault.InvalidLogin. Errors that are none of the three handled kinds keep
		/// their own message and get ERROR_UNKNOWN_FAULT.
		/// </summary>
		private int InspectError(Exception error, out string errorText)
		{
			var errorCode = ERROR_UNKNOWN_FAULT;
			errorText = error.Message;
			var currentError = error;
			NTrace.post(1, TID, StringExt.ConcatNewLine("Error opening connection. Details: " + currentError));
			if (currentError is ViScannerException<UnsupportedVersionFault>)
			{
				errorText = currentError.Message;
				errorCode = ERROR_UNSUPPORTED_VERSION;
			}
			else
			{
				SoapException soapEx;
				WebException webEx;

				if ((soapEx = currentError as SoapException) != null)
				{
					errorText = soapEx.Message;
					var serverFault = GetVIServerFault(soapEx);
					// An unknown server fault gives plain 1 rather than the server-fault bit with
					// the UnknownFault value.
					errorCode = serverFault == VIServerFault.UnknownFault ? ERROR_UNKNOWN_FAULT : ERROR_VISERVER_FAULT | (int)serverFault;
				}
				else if ((webEx = currentError as WebException) != null)
				{
					var msg = webEx.Message ?? string.Empty;
					if (webEx.InnerException != null)
						msg = msg.TrimEnd('.', ' ') + ". " + webEx.InnerException.Message;
					errorText = msg;
					errorCode = ERROR_COMMUNICATION_FAULT | (int)webEx.Status;
				}
			}
			return errorCode;
		}

		private System.Threading.Tasks.Task<UserSession> LogginAndGetUserSession(ServiceContent serviceContent)
		{
			// Kept because login needs its sessionManager, and so does Logout in Release.
			_svrContent = serviceContent;
			return ParallelExtensions.ApmAsyncFactory.FromAsync(VimServiceBeginLogin, VimServiceEndLogin, this);
		}

		private ConnectorTaskContext ValidateApiVersionAndPlatform(System.Threading.Tasks.Task<UserSession> task)
		{
			_serverSession = TaskGetResultOrPerformCancellation(task);
			// A productLineId of "vpx", in any case, means vCenter; any other value is taken as
			// ESX.
			_platformStr = "vpx".Equals(_svrContent.about.productLineId, StringComparison.OrdinalIgnoreCase) ? "vCenter" : "ESX";
			_apiVersionStr = _svrContent.about.apiVersion;
			try
			{
				_apiVersionLbl = ParseApiVersionStr(_apiVersionStr);
			}
			catch (Exception ex)
			{
				_apiVersionLbl = ApiVersionLabel.OTHER;
				NTrace.post(1, TID, ex.ToString());
			}
			// The exception thrown here becomes result code 2 through InspectError.
			if (_apiVersionLbl == ApiVersionLabel.OTHER)
			{
				NTrace.post(3, TID, "Unsupported API version. apiVersionStr = " + _apiVersionStr);
				NTrace.post(3, TID, "Cannot continue. Close the connection.");
				throw new ViScannerException<UnsupportedVersionFault>(new UnsupportedVersionFault(_apiVersionStr), Resources.UnsupportedAPI);
			}

			// AsyncState is this, passed when the login call was started.
			return task.AsyncState as ConnectorTaskContext;
		}

		#region private Release

		/// <summary>
		/// Safe to call more than once: the first call sets _service to null, so later calls do
		/// nothing. Logout runs only once login has produced a session.
		/// </summary>
		private void Release()
		{
			lock (_sync)
			{
				if (_service != null)
				{
					try
					{
						// The service is disposed even if Logout throws; the error is only logged.
						using (_service)
						{
							if (_svrContent != null && _serverSession != null)
							{
								_service.Logout(_svrContent.sessionManager);
							}
						}
					}
					catch (Exception e)
					{
						NTrace.post(1, TID, e.ToString());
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

		/// <summary>
		/// The lock keeps Cancel and Release from reading or clearing _service while a request
		/// starts, and the token check stops a new request once cancellation was asked for.
		/// </summary>
		private IAsyncResult VimServiceBeginRetrieveServiceContent(ManagedObjectReference thisRef, AsyncCallback callbackMethod, object state)
		{
			lock (_sync)
			{
				this.ThrowIfCancellationRequested();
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
				this.ThrowIfCancellationRequested();
				// The password becomes a plain managed string for each login call.
				return _service.BeginLogin(_svrContent.sessionManager, Settings.UserName, SecureString2String(Settings.Password), null, callbackMethod, state);
			}
		}

		private UserSession VimServiceEndLogin(IAsyncResult ar)
		{
			lock (_sync)
			{
				return _service.EndLogin(ar);
			}
		}
	}
}

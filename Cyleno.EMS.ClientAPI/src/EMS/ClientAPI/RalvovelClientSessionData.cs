/*
 * Client-side helpers around the remoting session. Job proxies are wrapped to cache results and to
 * refuse use after disposal. Several ContractHolder subclasses bind a data contract to a
 * ConnectionSession and save it back. ProviderConnector lists contract instances and provider
 * methods from the server, and ProviderMethodClientWrapper invokes those methods. It turns managed
 * results into proxies and, when an identity is set, wraps returned jobs in RealProxyWrapper so
 * each call runs through RemoteMethodInterceptor and IdentityInjection under that Windows
 * identity. RegistryDump writes a registry subtree as text to a stream.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Security.Principal;
using Cyleno.EMS.ClientAPI.Framework;
using Cyleno.EMS.ClientAPI.MethodCalling;
using Cyleno.EMS.ClientAPI.TransactionEx;
using Cyleno.EMS.ClientAPI.Utils;
using Cyleno.EMS.ClientAPI.Workflow;

namespace Cyleno.EMS.ClientAPI
{
    /// <summary>
    /// Wraps a server job proxy; after Dispose or Close every member throws ObjectDisposedException
    /// instead of reaching the server.
    /// </summary>
    internal sealed class ClApiJobWrapper : IClApiJob, IDisposable
	{
		private IClApiJob m_jobProxy;

		private object m_jobResult;

		private bool m_disposed;

		internal ClApiJobWrapper(IClApiJob serverJobProxy)
		{
			if (serverJobProxy == null)
			{
				throw new ArgumentNullException("serverJobProxy");
			}
			m_jobProxy = serverJobProxy;
		}

		public bool Cancel(int timeout)
		{
			CheckNotDisposed();
			return m_jobProxy.Cancel(timeout);
		}

		public void Terminate()
		{
			CheckNotDisposed();
			m_jobProxy.Terminate();
		}

		public object GetResult()
		{
			CheckNotDisposed();
			// Only a non-null result is cached; while the server returns null, each call goes back
			// to it.
			if (m_jobResult == null)
			{
				m_jobResult = m_jobProxy.GetResult();
			}
			return m_jobResult;
		}

		public ClApiJobStatus Status
		{
			get
			{
				CheckNotDisposed();
				return m_jobProxy.Status;
			}
		}

		public JobProgressInfo[] GetProgressInfo(out ClApiJobStatus status)
		{
			CheckNotDisposed();
			return m_jobProxy.GetProgressInfo(out status);
		}

		public JobException GetError()
		{
			CheckNotDisposed();
			return m_jobProxy.GetError();
		}

		public void Close()
		{
			Dispose();
		}

		private void CheckNotDisposed()
		{
			if (m_disposed)
			{
				throw new ObjectDisposedException(typeof(ClApiJobWrapper).FullName);
			}
		}

		public void Dispose()
		{
			if (m_disposed)
			{
				return;
			}
			// The flag is set before closing, so a second Dispose does nothing and a failing Close
			// is not retried.
			m_disposed = true;
			// Errors from closing the remote proxy are traced, not passed on to the caller.
			try
			{
				m_jobProxy.Close();
			}
			catch (Exception ex)
			{
				Trace.WriteLine("Dispose error: " + ex.ToString(), typeof(RalvovelClientSession).FullName);
			}
		}
	}
	/// <summary>
	/// Binds a HyperVServerDataContract to the session it came from; Save hands the contract to the
	/// base SaveInstance.
	/// </summary>
	public class HypervServerWrapper : ContractHolder<HyperVServerDataContract>, IContractProvider<HyperVServerDataContract>
	{
		public HyperVServerDataContract Contract => ContractDataInst;

		public HypervServerWrapper(ConnectionSession session, HyperVServerDataContract contractDataInst)
			: base(contractDataInst)
		{
			Session = session;
		}

		protected override ConnectionSession GetSession()
		{
			return Session;
		}

		public void Save()
		{
			SaveInstance();
		}
	}

	/// <summary>
	/// Also implements ManagerConfigurationDataContract itself, forwarding each member to the held
	/// contract, so the wrapper can stand in wherever that contract is expected.
	/// </summary>
	public class ManagerConfigurationWrapper : ContractHolder<ManagerConfigurationDataContract>, IContractProvider<ManagerConfigurationDataContract>, ManagerConfigurationDataContract, IContract
	{
		public ManagerConfigurationDataContract Contract => ContractDataInst;

		public string Name => Contract.Name;

		public object Value
		{
			get
			{
				return Contract.Value;
			}
			set
			{
				// The new value is written into the held contract object, which Save then passes
				// to SaveInstance.
				Contract.Value = value;
			}
		}

		public object DefaultValue => Contract.DefaultValue;

		public string Description => Contract.Description;

		public string ValidateRegex => Contract.ValidateRegex;

		public Type Type => Contract.Type;

		public ManagerConfigurationWrapper(ConnectionSession session, ManagerConfigurationDataContract dataContract)
			: base(dataContract)
		{
			Session = session;
		}

		protected override ConnectionSession GetSession()
		{
			return Session;
		}

		public void Save()
		{
			SaveInstance();
		}
	}

	public class MonGroupDataWrapper : ContractHolder<MonGroupDataContract>, IContractProvider<MonGroupDataContract>
	{
		public MonGroupDataContract Contract => ContractDataInst;

		public MonGroupDataWrapper(ConnectionSession session, MonGroupDataContract dataContract)
			: base(dataContract)
		{
			Session = session;
		}

		protected override ConnectionSession GetSession()
		{
			return Session;
		}

		public void Save()
		{
			SaveInstance();
		}

		public override string ToString()
		{
			// For a group named Web this gives [MonGroup:Web].
			return "[MonGroup:" + Contract.Name + "]";
		}
	}

	/// <summary>
	/// Sits in front of a remoting proxy for T. Calls on TransparentProxy arrive at Invoke, which
	/// runs the interceptor around forwarding the message to the target's own RealProxy.
	/// </summary>
	internal sealed class RealProxyWrapper<T> : RealProxy
	{
		private RealProxy _targetProxy;

		private T _realProxy;

		private RemoteMethodInterceptor _interceptor;

		public T TransparentProxy => (T)GetTransparentProxy();

		public RealProxyWrapper(T proxy, RemoteMethodInterceptor interceptor)
			: base(typeof(T))
		{
			if (proxy == null)
			{
				throw new ArgumentNullException("proxy");
			}
			if (interceptor == null)
			{
				throw new ArgumentNullException("interceptor");
			}
			_interceptor = interceptor;
			_realProxy = proxy;
			// Messages are later passed straight to the RealProxy behind the given transparent
			// proxy.
			_targetProxy = RemotingServices.GetRealProxy(_realProxy);
		}

		public RealProxyWrapper(string uri, RemoteMethodInterceptor interceptor)
			: base(typeof(T))
		{
			ThrowHelper.CheckArgumenNotEmptyOrNull(uri, "uri");
			if (interceptor == null)
			{
				throw new ArgumentNullException("interceptor");
			}
			_interceptor = interceptor;
			// Activator.GetObject builds a client proxy for the remote object at uri.
			_realProxy = (T)Activator.GetObject(typeof(T), uri);
			_targetProxy = RemotingServices.GetRealProxy(_realProxy);
		}

		public override IMessage Invoke(IMessage msg)
		{
			// The using block makes Leave run after each forwarded call, even when the call
			// throws. The same interceptor serves every call, since its Dispose only calls Leave.
			using (_interceptor)
			{
				_interceptor.Intercept(msg);
				return _targetProxy.Invoke(msg);
			}
		}
	}

	/// <summary>
	/// Brackets a remote call with an injection: Intercept calls Enter and Dispose calls Leave.
	/// Exceptions from either are traced and swallowed, so the call still proceeds when Enter
	/// throws.
	/// </summary>
	internal sealed class RemoteMethodInterceptor : IDisposable
	{
		private IRemoteMethodInjection m_injection;

		public RemoteMethodInterceptor(IRemoteMethodInjection injection)
		{
			this.m_injection = injection;
		}

		public void Intercept(IMessage msg)
		{
			try
			{
				this.m_injection.Enter();
			}
			catch (Exception ex)
			{
				Trace.WriteLine((object)ex, typeof(RemoteMethodInterceptor).FullName);
			}
		}

		public void Dispose()
		{
			try
			{
				this.m_injection.Leave();
			}
			catch (Exception ex)
			{
				Trace.WriteLine((object)ex, typeof(RemoteMethodInterceptor).FullName);
			}
		}
	}

	/// <summary>
	/// Enter starts impersonating the given Windows identity and keeps the context; Leave disposes
	/// that context, which reverts to the previous identity, so Leave needs an earlier successful
	/// Enter.
	/// </summary>
	internal sealed class IdentityInjection : IRemoteMethodInjection
	{
		private sealed class DummyInjection : IRemoteMethodInjection
		{
			public void Enter()
			{
			}

			public void Leave()
			{
			}
		}

		/// <summary>
		/// Shared no-op injection for calls that need no identity change.
		/// </summary>
		public static readonly IRemoteMethodInjection Dummy = new DummyInjection();

		private WindowsIdentity m_identity;

		private WindowsImpersonationContext m_impersonationContext;

		public IdentityInjection(WindowsIdentity identity)
		{
			this.m_identity = identity;
		}

		public void Enter()
		{
			this.m_impersonationContext = this.m_identity.Impersonate();
		}

		public void Leave()
		{
			this.m_impersonationContext.Dispose();
		}
	}

	/// <summary>
	/// Writes a registry subtree as text: from the local registry when the host is "." and
	/// otherwise through the remote registry of that host.
	/// </summary>
	public sealed class RegistryDump
	{
		private string m_host;

		public RegistryDump()
			: this(".")
		{
		}

		public RegistryDump(string hostName)
		{
			ThrowHelper.CheckArgumenNotEmptyOrNull(hostName, "hostName");
			m_host = hostName;
		}

		public void Write(Stream dumpLocation, string regPath)
		{
			if (dumpLocation == null)
			{
				throw new ArgumentNullException("dumpLocation");
			}
			ThrowHelper.CheckStreamWritable(dumpLocation);
			ThrowHelper.CheckArgumenNotEmptyOrNull(regPath, "regPath");
			DumpReg(dumpLocation, regPath);
		}

		private void DumpReg(Stream dumpLocation, string regKey)
		{
			try
			{
				// Exact, case-sensitive match: only "." selects the local registry objects, and
				// any other name goes through OpenRemoteBaseKey.
				bool flag = string.Compare(m_host, ".") == 0;
				Microsoft.Win32.RegistryKey start;
				// The path is split at the first '/' or '\\' into hive and subkey. For
				// HKLM\SOFTWARE\Vendor the hive part is HKLM and the subkey SOFTWARE\Vendor. Both
				// long and short hive names are accepted.
				switch (regKey.Split(new char[2] { '/', '\\' }, 2)[0])
				{
				case "HKEY_CLASSES_ROOT":
				case "HKCR":
					start = (flag ? Microsoft.Win32.Registry.ClassesRoot : Microsoft.Win32.RegistryKey.OpenRemoteBaseKey(Microsoft.Win32.RegistryHive.ClassesRoot, m_host));
					break;
				case "HKEY_CURRENT_CONFIG":
				case "HKCC":
					start = (flag ? Microsoft.Win32.Registry.CurrentConfig : Microsoft.Win32.RegistryKey.OpenRemoteBaseKey(Microsoft.Win32.RegistryHive.CurrentConfig, m_host));
					break;
				case "HKEY_CURRENT_USER":
				case "HKCU":
					start = (flag ? Microsoft.Win32.Registry.CurrentUser : Microsoft.Win32.RegistryKey.OpenRemoteBaseKey(Microsoft.Win32.RegistryHive.CurrentUser, m_host));
					break;
				case "HKEY_DYN_DATA":
				case "HKDD":
					start = (flag ? Microsoft.Win32.Registry.DynData : Microsoft.Win32.RegistryKey.OpenRemoteBaseKey(Microsoft.Win32.RegistryHive.DynData, m_host));
					break;
				case "HKEY_LOCAL_MACHINE":
				case "HKLM":
					start = (flag ? Microsoft.Win32.Registry.LocalMachine : Microsoft.Win32.RegistryKey.OpenRemoteBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, m_host));
					break;
				case "HKEY_PERFORMANCE_DATA":
				case "HKPD":
					start = (flag ? Microsoft.Win32.Registry.PerformanceData : Microsoft.Win32.RegistryKey.OpenRemoteBaseKey(Microsoft.Win32.RegistryHive.PerformanceData, m_host));
					break;
				case "HKEY_USERS":
				case "HKU":
					// HKEY_USERS is opened through OpenRemoteBaseKey even when the host is ".".
					start = Microsoft.Win32.RegistryKey.OpenRemoteBaseKey(Microsoft.Win32.RegistryHive.Users, m_host);
					break;
				default:
					throw new ArgumentException(string.Format(Resources.RegKeyHiveUnknown, regKey));
				}
				// Both the base key and the writer are disposed after the dump. Disposing the
				// StreamWriter also closes dumpLocation, so the caller cannot use that stream
				// afterwards.
				using (Microsoft.Win32.RegistryKey startKey = start)
				{
					using (StreamWriter regDumpWriter = new StreamWriter(dumpLocation))
					{
						// OpenSubKey returns null for a missing key, and dumpRegKey then writes
						// nothing.
						dumpRegKey(regDumpWriter, start.OpenSubKey(regKey.Split(new char[2] { '/', '\\' }, 2)[1]));
					}
				}
			}
			catch (Exception)
			{
				throw;
			}
		}

		/// <summary>
		/// Dumps depth-first. A key's name and values are written only when it has values, and each
		/// subkey follows. Every opened key is disposed once its subtree is done.
		/// </summary>
		private void dumpRegKey(StreamWriter writer, Microsoft.Win32.RegistryKey regkey)
		{
			if (regkey == null)
			{
				return;
			}
			using (regkey)
			{
				string[] valueNames = regkey.GetValueNames();
				if (valueNames.Length > 0)
				{
					writer.WriteLine(regkey.Name);
					string[] array = valueNames;
					foreach (string text in array)
					{
						// Values named Password, in any letter case, are left out of the dump.
						if (string.Compare(text, "Password", ignoreCase: true) != 0)
						{
							// Each line holds the value kind left-aligned in six characters, then
							// the name and value, e.g. "    [String] 'Path' = 'C:\Tools'"; a DWord
							// shows as [DWord ].
							writer.WriteLine("    [{2,-6}] '{0}' = '{1}'", text, regkey.GetValue(text), regkey.GetValueKind(text).ToString());
						}
					}
					writer.WriteLine();
				}
				string[] subKeyNames = regkey.GetSubKeyNames();
				foreach (string name in subKeyNames)
				{
					dumpRegKey(writer, regkey.OpenSubKey(name));
				}
			}
		}
	}
	/// <summary>
	/// This class allows you to operate concret provider class
	/// </summary>
	/// <typeparam name="T">provider contract</typeparam>
	/// <example format="C#">
	/// ProviderConnector&lt;INotifyContract&gt; conn = session.ConnectTo&lt;INotifyContract&gt;();
	/// foreach(INotifyContract notifyContract in conn.Enumerate())
	/// {
	///     Console.WriteLine("Contract: " + notifyContract.Name + ": "+ notifyContract.Enabled);
	/// }
	/// </example>
	public sealed class ProviderConnector<T> where T : class, IContract
	{
		private ConnectionSession m_session;

		private IProxyFactory m_proxyFactory;

		internal ProviderConnector(ConnectionSession session)
		{
			if (session == null)
			{
				throw new ArgumentNullException("session");
			}
			m_session = session;
			m_proxyFactory = session.ProxyFactory;
		}

		/// <summary>
		/// Enumerate all instances of <typeparamref name="T"/> contract on the server.
		/// </summary>
		/// <param name="filter">Filter instances according to type specific fields. 
		/// E.g. filter SMTP &lt;contract&gt; by IsMasterDestination field: "IsMasterDestination = true or false"
		/// </param>
		/// <returns>Proxies of the <typeparamref name="T"/> contract instances</returns>
		public IEnumerable<T> Enumerate(string filter)
		{
			// This is an iterator, so the null check, the server query and proxy creation all wait
			// until enumeration starts. Each new enumeration queries the server again.
			if (filter == null)
			{
				throw new ArgumentNullException("filter");
			}
			IList<ManagementData<T>> list = ResultSet.UnPackManagedData<T>(m_session.ClientSession.GetInstances(typeof(T), filter));
			for (int i = 0; i < list.Count; i++)
			{
				// Each item becomes a proxy only when it is reached, so stopping early skips the
				// rest.
				yield return m_proxyFactory.CreateProxy<T>(list[i], null);
			}
		}

		/// <summary>
		/// Enumerate all instances of <typeparamref name="T"/> contract on the server
		/// </summary>
		/// <returns>Proxies of the <typeparamref name="T"/> contract instances</returns>
		public IEnumerable<T> Enumerate()
		{
			// Without a filter every instance of T is returned; the query still runs only when
			// enumeration starts.
			IList<ManagementData<T>> list = ResultSet.UnPackManagedData<T>(m_session.ClientSession.GetInstances(typeof(T)));
			for (int i = 0; i < list.Count; i++)
			{
				yield return m_proxyFactory.CreateProxy<T>(list[i], null);
			}
		}

		/// <summary>
		/// Gets static (not tied to the specific instance of contract) provider method.
		/// </summary>
		/// <param name="name">name of method</param>
		/// <returns>provider method or null if no method with such name.</returns>
		public ProviderMethodClientWrapper GetStaticMethod(string name)
		{
			ThrowHelper.CheckArgumenNotEmptyOrNull(name, "name");
			// The method list is fetched from the server on every call. The name match is exact
			// and case-sensitive, and the first match wins.
			ProviderMethod[] providerStaticMethods = m_session.ClientSession.GetProviderStaticMethods(typeof(T));
			for (int i = 0; i < providerStaticMethods.Length; i++)
			{
				if (name.Equals(providerStaticMethods[i].Signature.MethodName))
				{
					return new ProviderMethodClientWrapper(providerStaticMethods[i], m_session.ClientSession, typeof(T), m_proxyFactory, m_session.ImpersonateAs);
				}
			}
			return null;
		}

		/// <summary>
		/// Enumerates static (not tied to the specific instance of contract) provider methods.
		/// </summary>
		/// <returns>static provider methods iterator</returns>
		public IEnumerable<ProviderMethodClientWrapper> ProviderStaticMethods()
		{
			// Unlike Enumerate, this runs at once and returns a filled array. Each wrapper carries
			// the session's ImpersonateAs identity, so the jobs it returns are impersonated.
			ProviderMethod[] providerStaticMethods = m_session.ClientSession.GetProviderStaticMethods(typeof(T));
			ProviderMethodClientWrapper[] array = new ProviderMethodClientWrapper[providerStaticMethods.Length];
			for (int i = 0; i < providerStaticMethods.Length; i++)
			{
				array[i] = new ProviderMethodClientWrapper(providerStaticMethods[i], m_session.ClientSession, typeof(T), m_proxyFactory, m_session.ImpersonateAs);
			}
			return array;
		}

		/// <summary>
		/// Enumerates instance (tied to the specific instance of contract) provider methods.
		/// </summary>
		/// <returns>instance provider methods iterator</returns>
		public IEnumerable<ProviderMethodClientWrapper> ProviderInstanceMethods()
		{
			// Instance methods are wrapped the same way; their target object is passed as thisObj
			// when invoking.
			ProviderMethod[] providerInstanceMethods = m_session.ClientSession.GetProviderInstanceMethods(typeof(T));
			ProviderMethodClientWrapper[] array = new ProviderMethodClientWrapper[providerInstanceMethods.Length];
			for (int i = 0; i < providerInstanceMethods.Length; i++)
			{
				array[i] = new ProviderMethodClientWrapper(providerInstanceMethods[i], m_session.ClientSession, typeof(T), m_proxyFactory, m_session.ImpersonateAs);
			}
			return array;
		}
	}
	/// <summary>
	/// Invokes one provider method of a contract type through the client session and shapes the raw
	/// result according to the method's declared return qualifiers.
	/// </summary>
	public sealed class ProviderMethodClientWrapper
	{
		private Type _providerContract;

		private IClientSession _session;

		private IProxyFactory _proxyFactory;

		/// <summary>
		/// When not null, jobs returned by Invoke are wrapped so that calls on them impersonate
		/// this identity.
		/// </summary>
		private WindowsIdentity _identity;

		private readonly ProviderMethod _providerMethod;

		public ProviderMethod ProviderMethod => _providerMethod;

		public string Name => _providerMethod.Signature.MethodName;

		internal ProviderMethodClientWrapper(ProviderMethod providerMethod, IClientSession session, Type providerContract, IProxyFactory proxyFactory, WindowsIdentity identity)
		{
			_providerMethod = providerMethod;
			_session = session;
			_identity = identity;
			_providerContract = providerContract;
			_proxyFactory = proxyFactory;
		}

		/// <summary>
		/// Invokes the provider method, on <paramref name="thisObj"/> when it is given.
		/// </summary>
		/// <param name="args">list of key-value pares ('Parameter name', 'Parameter value')</param>
		public T Invoke<T>(ManagementClass thisObj, params KeyValuePair<string, object>[] args)
		{
			// Casts the untyped result; a result of another type throws InvalidCastException.
			return (T)Invoke(thisObj, args);
		}

		public object Invoke(ManagementClass thisObj, params KeyValuePair<string, object>[] args)
		{
			// Arguments go to the server by name. A duplicate name, or a parameter called "this"
			// given alongside a thisObj, makes Dictionary.Add throw ArgumentException.
			Dictionary<string, object> dictionary = new Dictionary<string, object>(args.Length);
			if (thisObj != null)
			{
				dictionary.Add("this", thisObj);
			}
			for (int i = 0; i < args.Length; i++)
			{
				dictionary.Add(args[i].Key, args[i].Value);
			}
			object result = _session.InvokeProviderMethod(_providerContract, Name, dictionary);
			ReturnValue returnValue = _providerMethod.Signature.ReturnValue;
			// Managed results become proxies of their own contract type. Managed arrays become a
			// typed array of ReturnType, e.g. three ManagementClass items give a ReturnType[3] of
			// proxies. Anything else is returned as is, apart from job wrapping.
			switch (returnValue.Qualifiers)
			{
			case TypeQualifier.Managed:
				return _proxyFactory.CreateProxy((result as ManagementClass).Contract, result, null);
			case TypeQualifier.Managed | TypeQualifier.Array:
			{
				ManagementClass[] array = result as ManagementClass[];
				Array array2 = Array.CreateInstance(returnValue.ReturnType, array.Length);
				for (int j = 0; j < array2.Length; j++)
				{
					array2.SetValue(_proxyFactory.CreateProxy(returnValue.ReturnType, array[j], null), j);
				}
				return array2;
			}
			default:
				return InjectSecurityContextIfNeeded(result);
			}
		}

		private object InjectSecurityContextIfNeeded(object val)
		{
			// Without an identity, every result, jobs included, passes through unchanged.
			if (_identity != null)
			{
				if (val is IClApiJob)
				{
					// Calls on the returned proxy run between Enter and Leave of an
					// IdentityInjection, so each one executes impersonated.
					return new RealProxyWrapper<IClApiJob>((IClApiJob)val, new RemoteMethodInterceptor(new IdentityInjection(_identity))).TransparentProxy;
				}
				if (val is IClApiJob[])
				{
					// Each job in the array gets an injection of its own; null entries are left as
					// they are.
					IClApiJob[] obj = val as IClApiJob[];
					for (int i = 0; i < obj.Length; i++)
					{
						if (obj[i] != null)
						{
							obj[i] = new RealProxyWrapper<IClApiJob>(obj[i], new RemoteMethodInterceptor(new IdentityInjection(_identity))).TransparentProxy;
						}
					}
					// The same array is returned, now holding the wrapped jobs.
					return obj;
				}
			}
			return val;
		}
	}
}

/*
 * Hosts the server side of a remoting client API: a singleton session manager hands out per-client
 * session objects, and each session routes requests to a fixed set of data providers. OpenSession
 * creates and marshals a ClientSessionImpl and records it as Alive in a table shared under one
 * lock. GetSessionState, CloseSession and the periodic ForceMaintenance move records through
 * Expired or Closed and finally remove them. Inside a session, CheckConnection must run first;
 * later calls find a provider by contract type, check license limits, and pass arguments through
 * MethodInvoker, which calls the provider method by reflection and maps failures to client API
 * faults.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Lifetime;
using System.Security;
using System.Security.Principal;
using System.Threading;

using Cyleno.EMS.ClientAPI;
using Cyleno.EMS.ClientAPI.MethodCalling;
using Cyleno.EMS.ClientAPI.Utils;
using Cyleno.EMS.Common.Logging;
using Cyleno.EMS.Common.Utils;
using Cyleno.EMS.Core.Helpers;
using Cyleno.EMS.Core.Licensing;
using Cyleno.ZentaRia.HyperV.Topology;

using IProxyFactory = Cyleno.EMS.ClientAPI.IProxyFactory;

namespace Cyleno.EMS.Core.ClientAPI
{
	/// <summary>
	/// Class that represents the Client API Session Manager.
	/// </summary>
	[SecurityCritical]
	internal sealed class ClientApiSessionManagerImpl: MarshalByRefObject, IClientApiSessionManager
	{
		/// <summary>
		/// Trace identity used by every NTrace call in the manager.
		/// </summary>
		static readonly Tid TID = new Tid(typeof(ClientApiSessionManagerImpl), "RSMNG");

		/// <summary>
		/// Guards m_sessionTable, which is read and written from several remoting calls and from
		/// maintenance at once.
		/// </summary>
		private readonly object Lock = new object();
		/// <summary>
		/// Shared working state handed to every session and its providers; sessions save it when
		/// they close.
		/// </summary>
		private WorkingState m_state;
		
		private FileSharingService m_fileSharingService;
		private IJobService m_JobService;
		/// <summary>
		/// Session records keyed by the session GUID string, so lookups by the id returned from
		/// OpenSession find the record.
		/// </summary>
		private readonly Table<String, TableRecord> m_sessionTable
			= new Table<string, TableRecord>(rec => rec.Session.UUID);

		private TaskServer m_taskServer;

		/// <summary>
		/// A struct, so LookUp hands out a copy; every state change must be written back with Put
		/// or it is lost.
		/// </summary>
		private struct TableRecord
		{
			public ClientSessionImpl Session;
			public SessionState State;
			/// <summary>
			/// UTC time of the last state change; maintenance measures the five-minute grace period
			/// from it.
			/// </summary>
			public DateTime StateLastChange;
		}

		private IProxyFactory m_proxyFactory;
		private ILicenseDispatcher m_licenseDispatcher;
		private IHyperVDataLocator m_hypervLocator;

	    public ClientApiSessionManagerImpl(WorkingState state, IJobService jobservice, TaskServer taskServer,
			IProxyFactory proxyFactory,
            ILicenseDispatcher licenseDispatcher,
            IHyperVDataLocator hypervLocator
		)
		{
			m_state = state;
			m_JobService = jobservice;
			m_proxyFactory = proxyFactory;
		    m_licenseDispatcher = licenseDispatcher;
		    m_hypervLocator = hypervLocator;
			m_taskServer = taskServer;
			// One file sharing service rooted at a FileSharing folder resolved against the
			// process's current directory, shared by all sessions.
			m_fileSharingService = new FileSharingService(System.IO.Path.GetFullPath("FileSharing"));
		}

		#region IClientApiSessionManager Members

		/// <summary>
		/// Returns current server time. Correct working connection guaranteed by the fact that this method is invoked by client.
		/// </summary>
		public String Ping()
		{
			// Server local time formatted with the current culture; reaching this line proves the
			// remoting channel works.
			return DateTime.Now.ToString();
		}

		/// <summary>
		/// Creates a new client session.
		/// Returns session unique identifier.
		/// </summary>
		public string OpenSession()
		{
			// The GUID is both the table key and the last segment of the session's remoting URI.
			Guid sessionId = Guid.NewGuid();
			NTrace.post(3, TID, "Create session. " + sessionId);

			var session = new ClientSessionImpl(sessionId, m_state, m_proxyFactory, m_JobService, m_fileSharingService, m_taskServer, m_licenseDispatcher, m_hypervLocator);
			string uri = "Cyleno/VEM/Client/Session/" + sessionId;
			// Publishes the session at its own well-known URI so the client can connect to it by
			// id; the ObjRef is kept on the session.
			session.m_refObj = RemotingServices.Marshal(session, uri);

			NTrace.post(4, TID, "Uri: " + uri);

			// The record is added only after marshaling succeeds, so a failed Marshal leaves no
			// Alive entry behind.
			lock (Lock)
			{
				m_sessionTable.NewRecord(new TableRecord
				{
					Session = session, State = SessionState.Alive, StateLastChange = DateTime.UtcNow
				});
			}

			return sessionId.ToString();
		}

		/// <summary>
		/// Session state 
		///		- if session is alive - to check session lifetime service if it is expired - mark session as expired
		///		- if session is unaccessible/destroyed - will be returned state Destroyed (state is unknown)
		/// </summary>
		public SessionState GetSessionState(String sessionId)
		{
			lock (Lock)
			{
				NTrace.post(4, TID, "Lookup state for session " + sessionId);

				TableRecord rec;
				if (m_sessionTable.LookUp(sessionId, out rec))
				{
					// Only Alive sessions are checked for lease expiry; Closed or Expired records
					// are returned as stored.
					if (rec.State == SessionState.Alive)
					{
						// Each session lease is 15 minutes, renewed on calls, so Expired here
						// means no client call for that long.
						var leaseTime = (rec.Session.GetLifetimeService() as ILease);
						if (leaseTime != null && leaseTime.CurrentState == LeaseState.Expired)
						{
							rec.State = SessionState.Expired;
							rec.StateLastChange = DateTime.UtcNow;
							// Writes the changed copy back; without this the table would keep
							// reporting Alive.
							m_sessionTable.Put(rec);

							NTrace.post(4, TID, "Mark as expired.");
						}
					}

					NTrace.post(4, TID, "Session state: " + rec.State);
					return rec.State;
				}
				else
				{
					NTrace.post(4, TID, "No record found, session probably destroyed.");
					// Unknown ids, including sessions already removed by ForceMaintenance, are all
					// reported as Destroyed.
					return SessionState.Destroyed;
				}
			}
		}

		/// <summary>
		/// Closes session 
		///		- if session is accessible - session will be disconnected
		///		- if session is unaccessible/destroyed (ex. by VemManager restart) - exception will be thrown
		/// </summary>
		public void CloseSession(String sessionId)
		{
			// Null or empty ids are rejected before the lock is taken.
			Assert.ArgumentNotNullOrEmpty(sessionId, "sessionId");
			NTrace.post(3, TID, "Close session. " + sessionId);
			lock (Lock)
			{
				TableRecord rec;
				if (m_sessionTable.LookUp(sessionId, out rec))
				{
					try
					{
						// Disconnecting the object stops further remote calls on the session URI.
						RemotingServices.Disconnect(rec.Session);
						NTrace.post(4, TID, "Session has been disconnected.");
					}
					finally
					{
						rec.State = SessionState.Closed;
						rec.StateLastChange = DateTime.UtcNow;
						m_sessionTable.Put(rec);

					    // NeedSave is set by Save or CreateInstance, so the working state is saved
					    // only for sessions that changed data.
					    if (rec.Session.NeedSave)
					        rec.Session.SaveState();
					}
				}
				else
				{
					// Unknown ids fail with the id as the message, unlike GetSessionState which
					// answers Destroyed.
					throw new InvalidOperationException(sessionId);
				}
			}
		}

		#endregion

		/// <summary>
		/// A null lease gives the manager an infinite remoting lifetime, so it is never collected
		/// while the server runs.
		/// </summary>
		public override object InitializeLifetimeService()
		{
			return null;
		}

		/// <summary>
		/// Routine maintenance (terminates expired session)  
		/// </summary>
		internal int ForceMaintenance()
		{
			// Grace period a Closed or Expired record stays readable before it is dropped.
			var sessionInactivityInterval = TimeSpan.FromMinutes(5);
			
			int expired = 0;
			lock (Lock)
			{
				// Iterates over a snapshot so that Put and Remove inside the loop do not disturb
				// the enumeration.
				var table = m_sessionTable.CopyToArray();
				NTrace.post(4, TID, "Maintenance -> Table size " + table.Length);

				for (int i = 0; i < table.Length; i++)
				{
					var rec = table[i];

					// Alive records move to Expired at most; they are never removed in the same
					// pass, so expiry and removal take two passes.
					if (rec.State == SessionState.Alive)
					{
						var leaseTime = (rec.Session.GetLifetimeService() as ILease);
						if (leaseTime != null && leaseTime.CurrentState == LeaseState.Expired)
						{
							NTrace.post(4, TID, "Maintenance -> Session  " + rec.Session.UUID + " was expired.");

							expired++;
							rec.State = SessionState.Expired;
							rec.StateLastChange = DateTime.UtcNow;
							m_sessionTable.Put(rec);
						}
					}
					else
					{
						// Example: a session closed at 10:00 is kept by a pass at 10:03 (3
						// minutes) and removed by a pass at 10:05 (5 minutes, which meets the >=
						// test).
						bool exceedInterval = ((DateTime.UtcNow - rec.StateLastChange) >= sessionInactivityInterval);
						NTrace.post(4, TID, "Maintenance -> Session state " + rec.State + ", exceedInterval " + exceedInterval);

						if (exceedInterval)
						{
							// NOTICE: after this action client cannot use session anymore
							bool remove = m_sessionTable.Remove(rec);
							NTrace.post(4, TID, "Maintenance -> Remove session " + rec.Session.UUID + " from table, isok " + remove);
						}
					}
				}
				
				NTrace.post(4, TID, "Maintenance -> Table size " + m_sessionTable.Size);
			}

			return expired;
		}
	}

    /// <summary>
    /// Class represents server part of client API session.
    /// </summary>
    [SecurityCritical]
    internal class ClientSessionImpl: MarshalByRefObject, IClientSession
    {
        /// <summary>
        /// None means CheckConnection has not run yet; every provider call is refused until it
        /// changes.
        /// </summary>
        private enum ClApiClientType
        {
            None,
            Unknown,
            VEShell,
            WebUi
        }

        /// <summary>
        /// Fault code given to clients when a provider call fails on a lock timeout.
        /// </summary>
        private const Int32 ClApiMethodFaultOperationTimeoutErrorCode = 100;
        private readonly static Tid TID = new Tid(typeof(ClientSessionImpl), "CACSI");
        private static ManagementClass[] EMPTY = new ManagementClass[0];
        private const String ThisArgName = "this";
        /// <summary>
        /// A client id that is accepted only when the license edition is EnterprisePlus.
        /// </summary>
        private const String PsClientUUid = "{011E1794-C34B-4E05-A181-2B2F89ADB1C6}";
        /// <summary>
        /// A client id recorded as WebUi without any license check.
        /// </summary>
        private const String WebUiClientUUid = "{C4BB87C9-D5FE-4DEC-AB9E-4C4904F345F5}";
        private WorkingState m_workingState;

        /// <summary>
        /// The session id; UUID and SessionId both return it as a string.
        /// </summary>
        public Guid m_cookie = Guid.Empty;
        public System.Runtime.Remoting.ObjRef m_refObj;

        private IJobService m_jobService;
        private FileSharingService m_fileSharingService;
        private IProxyFactory m_proxyFactory;
        private TaskServer m_taskServer;
        /// <summary>
        /// Set by Save and CreateInstance; read by the manager at close to decide whether to save
        /// the working state.
        /// </summary>
        private bool m_needSave;
        private ILicenseDispatcher m_lsDispatcher = null;
        /// <summary>
        /// Methods refused by CheckAccess when the license edition is not EnterprisePlus.
        /// </summary>
        private List<ProviderMethod> m_featuredMethods = null;

        private ClApiClientType m_clientType = ClApiClientType.None;

        private List<IDataProvider> m_dataProviders = new List<IDataProvider>();

        public ClientSessionImpl(
            Guid cookie,
            WorkingState workingState,
            IProxyFactory proxyFactory,
            IJobService jobService,
            FileSharingService fileSharingService,
            TaskServer taskServer,
            ILicenseDispatcher licenseDispatcher,
            IHyperVDataLocator hypervLocator
        )
        {
            m_cookie = cookie;
            m_workingState = workingState;

            m_jobService = jobService;
            m_proxyFactory = proxyFactory;
            m_taskServer = taskServer;
            m_lsDispatcher = licenseDispatcher;
            m_fileSharingService = fileSharingService;

            // Providers are searched in list order, so if two providers match a query, the earlier
            // one in this list wins.
            var TargetProvider = new TargetDataProvider(workingState, this, m_proxyFactory);
            m_dataProviders.Add(TargetProvider);

            m_dataProviders.Add(new TopologyDataProvider(workingState, this, m_proxyFactory));
            m_dataProviders.Add(new VemSettingDataProvider(workingState, this, m_proxyFactory));
            m_dataProviders.Add(new CollectorDataProvider(workingState, this, m_proxyFactory));
            m_dataProviders.Add(new MonGroupProvider(workingState, this, m_proxyFactory));
            m_dataProviders.Add(new SettingsProvider(workingState, this, m_proxyFactory));
            m_dataProviders.Add(new TaskDataProvider(workingState, this, m_proxyFactory, m_taskServer));
            m_dataProviders.Add(new LicenseDataProvider(workingState, this, m_proxyFactory, licenseDispatcher));
            m_dataProviders.Add(new ManagerDataProvider(this, m_proxyFactory));
            m_dataProviders.Add(new ZentaRia.HyperV.Topology.ClApi.HyperVDataProvider(hypervLocator, workingState, m_proxyFactory));

            // GetProviderMethod is lazy; ToList runs the filter once here, so the stored list
            // holds the cached ProviderMethod objects themselves.
            m_featuredMethods = GetProviderMethod<MonGroupProvider>
            (
                "CreateGroup",
                "ChangeGroupName",
                "Rebalance",
                "RebalanceAll"
            )
            .Concat
            (GetProviderMethod<TargetDataProvider>
            (
                "RegisterViClientPlugin",
                "UnregisterViClientPlugin"
            )).ToList();
        }

        internal Boolean NeedSave { get { return m_needSave; } }

        /// <summary>
        /// Failures are only traced, so closing a session never fails because of a save error.
        /// </summary>
        internal void SaveState()
        {
            try
            {
                m_workingState.Save();
            }
            catch (Exception ex)
            {
                NTrace.Error(TID, ex.ToString());
            }
        }

        internal FileSharingService FileSharing { get { return m_fileSharingService; } }

        internal IJobService JobService
        {
            get { return m_jobService; }
        }

        internal TDataProvider GetProvider<TDataProvider>() where TDataProvider : IDataProvider
        {
            // Returns the first provider assignable to the type; First throws
            // InvalidOperationException when none matches.
            return (TDataProvider)(m_dataProviders.First(provider => provider is TDataProvider));
        }

        #region Lifetime service

        public override object InitializeLifetimeService()
        {
            ILease lease = null;
            lease = (ILease)base.InitializeLifetimeService();
            // Lease settings can only be changed while the lease is in its Initial state.
            if (lease.CurrentState == LeaseState.Initial)
            {
                // A 15-minute lease renewed to at least 15 minutes on each call; sponsors get 30
                // seconds to answer before the lease expires.
                lease.InitialLeaseTime = TimeSpan.FromMinutes(15);
                lease.RenewOnCallTime = TimeSpan.FromMinutes(15);
                lease.SponsorshipTimeout = TimeSpan.FromSeconds(30);
            }
            return lease;
        }

        #endregion

        #region IClientSession

        internal String SessionId
        {
            get { return m_cookie.ToString(); }
        }

        /// <summary>
        /// Must be called before any provider method; it sets the client type that VerifyClientType
        /// checks and returns the id unchanged.
        /// </summary>
        public String CheckConnection(String clientUUid)
        {
            switch (clientUUid)
            {
                case PsClientUUid:
                    // For this client id the license is checked first, so a lower edition throws
                    // and leaves the client type as it was.
                    if (m_lsDispatcher.ActualLicense.LicenseEdition != LicenseEdition.EnterprisePlus)
                    {
                        throw new InvalidOperationException(Resources.ClApiClientVerificationFailed);
                    }

                    m_clientType = ClApiClientType.VEShell;
                    break;

                case WebUiClientUUid:
                    m_clientType = ClApiClientType.WebUi;
                    break;

                default:
                    // Any other id, including null, still unlocks the session, as Unknown.
                    m_clientType = ClApiClientType.Unknown;
                    break;
            }
            return clientUUid;
        }

        public String UUID
        {
            get { return m_cookie.ToString(); }
        }

        public ManagementClass GetInstance(Type providerContract, ManagementClass managementClass)
        {
            VerifyClientType();

            // Throws ArgumentException when no provider has exactly this contract type.
            var provider = GetProviderForContract(providerContract);

            foreach (var eInstance in provider.Enumerate())
            {
                // Culture-aware, case-sensitive key comparison; returns the first enumerated
                // instance with an equal key, or null when none matches.
                if (String.Compare(eInstance.ManagementKey, managementClass.ManagementKey) == 0)
                {
                    return eInstance;
                }
            }

            return null;
        }

        /// <summary>
        /// Returns only the provider's methods flagged Static; GetProviderInstanceMethods returns
        /// the rest, so together they cover every method.
        /// </summary>
        public ProviderMethod[] GetProviderStaticMethods(Type providerContract)
        {
            VerifyClientType();
            var methods = GetProviderForContract(providerContract).GetMethods();
            List<ProviderMethod> retVal = new List<ProviderMethod>();
            for (int i = 0; i < methods.Count; i++)
            {
                if (methods[i].Static)
                    retVal.Add(methods[i]);
            }
            return retVal.ToArray();
        }

        public ProviderMethod[] GetProviderInstanceMethods(Type providerContract)
        {
            VerifyClientType();
            var methods = GetProviderForContract(providerContract).GetMethods();
            List<ProviderMethod> retVal = new List<ProviderMethod>(); ;
            for (int i = 0; i < methods.Count; i++)
            {
                if (!methods[i].Static)
                    retVal.Add(methods[i]);
            }
            return retVal.ToArray();
        }

        public Object InvokeProviderMethod(Type providerContract, String methodName, Dictionary<String, Object> arguments)
        {
            VerifyClientType();

            IDataProvider provider = null;
            try
            {
                // A missing provider surfaces as a client API "provider not found" error rather
                // than a bare ArgumentException.
                provider = GetProviderForContract(providerContract);
            }
            catch (ArgumentException)
            {
                ThrowHelper.ThrowClApiDataProviderNotFound(providerContract.Name);
            }

            // The first method whose name matches exactly (ordinal, case-sensitive) is used, so
            // for overloaded names only the first one can be called.
            ProviderMethod providerMethod = provider.GetMethods().FirstOrDefault
            (
                method => method.Signature.MethodName.Equals(methodName)
            );

            if (providerMethod == null)
            {
                ThrowHelper.ThrowClApiMethodNotFound(methodName);
            }

            MethodInvoker methodInvoker;
            try
            {
                methodInvoker = new MethodInvoker(providerMethod);

                Object thisArgumentValue;
                // The instance argument travels in the dictionary under the name "this"; it is
                // removed before the loop because SetArgument throws for any name not in the
                // signature.
                if (arguments.TryGetValue(ThisArgName, out thisArgumentValue))
                {
                    methodInvoker.This = thisArgumentValue;
                    arguments.Remove(ThisArgName);
                }

                foreach (var argName in arguments.Keys)
                {
                    methodInvoker.SetArgument(argName, arguments[argName]);
                }

                // Binding must come before Invoke, since the provider becomes the reflection call
                // target.
                methodInvoker.BindToProvider(provider);

                // License limits are checked after binding and before the call, so a refused
                // method never runs.
                CheckAccess(methodInvoker);

                var result = methodInvoker.Invoke();
                return result;
            }
            catch (Exception clientException)
            {
                NTrace.post(1, TID, clientException.ToString());

                Exception target = clientException;
                // Reflection wraps provider errors; the inner exception is what gets classified
                // below.
                if (clientException is System.Reflection.TargetInvocationException)
                {
                    target = clientException.InnerException;
                }

                // Lock timeouts become method faults with code 100, client API exceptions are
                // passed on as they are, and all other errors become method faults with code 0.
                if (target is LockTimeoutException)
                {
                    ThrowHelper.ThrowClApiMethodFault(methodName, target, ClApiMethodFaultOperationTimeoutErrorCode);
                }
                else if (target is ClApiException)
                {
                    NTrace.post(1, TID, target.ToString());
                    throw target;
                }
                else
                {
                    ThrowHelper.ThrowClApiMethodFault(methodName, target, 0);
                }

                // Rethrows the original exception if the helper call returns instead of throwing.
                throw;
            }
        }

        public ManagementClass Save(ManagementClass dataInst)
        {
            VerifyClientType();

            // Set before the save is attempted, so the working state is saved at close even when
            // this save fails.
            m_needSave = true;
            try
            {
                return GetProviderForInstance(dataInst).SaveInstance(dataInst);
            }
            catch (Exception)
            {
                throw;
            }
        }

        public ManagementClass CreateInstance(String className, params Object[] args)
        {
            VerifyClientType();

            m_needSave = true;
            try
            {
                // Provider chosen by exact, case-sensitive match of its data contract name with
                // className.
                IDataProvider dataProvider = m_dataProviders.FirstOrDefault(p => p.DataContractName.Equals(className));

                if (dataProvider == null)
                {
                    ThrowHelper.ThrowClApiDataProviderNotFound(className);
                }

                return dataProvider.CrateInstance(args);
            }
            catch (Exception clientException)
            {
                NTrace.post(1, TID, clientException.ToString());
                throw;
            }
        }

        public Object InvokeInstanceMethod(ManagementClass dataInstance, String methodName, Dictionary<String, Object> arguments)
        {
            VerifyClientType();

            try
            {
                // The instance is resolved against the provider of its own contract type to get
                // the object that implements the method.
                var implementor = dataInstance.Resolve(GetProviderForInstance(dataInstance));
                var method = dataInstance.Contract.GetMethod(methodName);
                var attribute = method.GetCustomAttribute<MethodAttribute>(false);
                // The MethodAttribute name, if given, overrides the CLR method name when the
                // implementor is called.
                String methodRealName = String.IsNullOrEmpty(attribute.Name) ? method.Name : attribute.Name;
                var argValues = new List<Object>();
                foreach (var parameter in method.GetParameters())
                {
                    // Arguments are ordered by the contract's parameter declaration; a missing
                    // name throws KeyNotFoundException from the dictionary indexer.
                    argValues.Add(arguments[parameter.Name]);
                }

                var result = ContractHelper.InvokeImplementor(implementor, methodRealName, argValues.ToArray());
                return result;
            }
            catch (Exception ex)
            {
                NTrace.post(1, TID, ex.ToString());
                throw;
            }
        }

        public ResultSet GetInstances(Type contract)
        {
            return GetInstancesInternal(contract, null);
        }

        /// <summary>
        /// A null or empty filter gives the same unfiltered result as the single-argument overload.
        /// </summary>
        public ResultSet GetInstances(Type contract, String filter)
        {
            return GetInstancesInternal(contract, filter);
        }

        #endregion

        #region Server methods

        /// <summary>
        /// Enforces the CheckConnection precondition for every data call.
        /// </summary>
        private void VerifyClientType()
        {
            if (m_clientType == ClApiClientType.None)
            {
                throw new InvalidOperationException();
            }
        }

        private void CheckAccess(MethodInvoker methodInvoker)
        {
            // Limits apply only below EnterprisePlus; at that edition every method is allowed.
            if (LicenseEdition.EnterprisePlus != m_lsDispatcher.ActualLicense.LicenseEdition)
            {
                var method = methodInvoker.ProviderMethod;
                // Blocks SetSettingValue only when its first argument is the string
                // "SplitClusters"; other settings pass through.
                if ((method.Signature.MethodName == "SetSettingValue") && ((String)methodInvoker.MethodParameters[0].Value == "SplitClusters"))
                {
                    ThrowHelper.ThrowClApiMethodFault(method.Signature.MethodName, Resources.LicenceFeatureNotAvailable, 0);
                }
                else if (m_featuredMethods.Exists(m => object.ReferenceEquals(m, method)))
                {
                    ThrowHelper.ThrowClApiMethodFault(method.Signature.MethodName, Resources.LicenceFeatureNotAvailable, 0);
                }
            }
        }

        private ResultSet GetInstancesInternal(Type contract, String filterExpression)
        {
            Assert.ArgumentNotNull(contract, "contract");
            VerifyClientType();

            try
            {
                var provider = GetProviderForContract(contract);
                // The enumeration is copied into a list before packing, so the provider's
                // enumerator is fully consumed inside this try.
                return ResultSet.PackManagedData(contract, new List<ManagementClass>(String.IsNullOrEmpty(filterExpression) ? provider.Enumerate() : provider.Enumerate(filterExpression)));
            }
            catch (LockTimeoutException clientException)
            {
                NTrace.post(1, TID, clientException.ToString());
                // Lock timeouts are turned into an operation timeout error that carries the
                // timeout in milliseconds.
                ThrowHelper.ThrowClApiOperationTimeout(clientException.MillisecondsTimeout);
                throw;
            }
            catch (ClApiException clientException)
            {
                NTrace.post(1, TID, clientException.ToString());
                throw;
            }
            catch (Exception clientException)
            {
                NTrace.post(1, TID, clientException.ToString());
                // Any other failure becomes a generic client API error; the trailing throw only
                // runs if the helper returns.
                ThrowHelper.ThrowClApiUnknownError(clientException);
                throw;
            }
        }

        private IDataProvider GetProviderForInstance(ManagementClass dataInst)
        {
            return GetProviderForContract(dataInst.Contract);
        }

        private IDataProvider GetProviderForContract(Type contract)
        {
            foreach (var oneOfProviders in this.m_dataProviders)
            {
                // Exact Type equality, so a derived or interface type of a contract does not
                // match.
                if (oneOfProviders.DataContract == contract)
                {
                    return oneOfProviders;
                }
            }

            throw new ArgumentException("contract");
        }

        private static IEnumerable<ProviderMethod> GetProviderMethod<T>(params string[] methodNameList) where T : IDataProvider
        {
            // Filters the cached method list of provider type T to the given names; names with no
            // match are simply ignored.
            return ProviderMethod.CashedStorage<T>.ProviderMethods.Where(method => Array.IndexOf(methodNameList, method.Signature.MethodName) >= 0);
        }

        internal static DataContractClassAttribute GetTypeDataContract(Type type)
        {
            DataContractClassAttribute attr = null;
            // Throws unless the type is abstract and carries the attribute; for a non-abstract
            // type the attribute is never read. The type name is stored in the exception Data.
            if (!type.IsAbstract || (attr = type.GetAttribute<DataContractClassAttribute>()) == null)
            {
                throw new InvalidOperationException() { Data = { { "typeFullName", type.FullName } } };
            }
            return attr;
        }



        #endregion
    }

    /// <summary>
    /// Collects a method's arguments by name into positional slots, then calls it by reflection on
    /// the bound provider. The intended order is construct, set This, SetArgument per argument,
    /// BindToProvider, Invoke.
    /// </summary>
    [SecurityCritical]
    sealed class MethodInvoker
    {
        internal MethodInvoker(ProviderMethod method)
        {
            if (method == null)
            {
                throw new ArgumentNullException("method");
            }

            m_method = method;
            m_provider = null;
            m_thisArg = null;
            // One slot per signature parameter; slots never set keep default values and pass null
            // to the call.
            m_methodParameters = new MethodParameter[m_method.Signature.Parameters.Count];
        }

        internal struct MethodParameter
        {
            public readonly ParameterInfo ParameterInfo;
            public readonly Object Value;
            public readonly Boolean IsThisParameter;

            internal MethodParameter(ParameterInfo pInfo, Object value, Boolean isThis)
            {
                ParameterInfo = pInfo;
                Value = value;
                IsThisParameter = isThis;
            }
        }

        ProviderMethod m_method;
        IDataProvider m_provider;

        MethodParameter[] m_methodParameters;
        Object m_thisArg;

        internal ProviderMethod ProviderMethod
        {
            get { return m_method; }
        }

        internal MethodParameter[] MethodParameters
        {
            get { return m_methodParameters; }
        }

        /// <summary>
        /// Null is rejected, so a non-null m_thisArg in Invoke always means an instance was
        /// supplied.
        /// </summary>
        public object This
        {
            set
            {
                if (value == null)
                {
                    throw new ArgumentNullException();
                }

                m_thisArg = value;
            }
            get { return m_thisArg; }
        }

        public void BindToProvider(IDataProvider provider)
        {
            m_provider = provider;
        }

        public void SetArgument(String argName, Object argValue)
        {
            var parameters = m_method.Signature.Parameters;

            bool result = false;
            for (int i = 0; i < parameters.Count; ++i)
            {
                if (parameters[i].Name == argName)
                {
                    // The value is stored at the parameter's declared position, so argument order
                    // in the caller's dictionary does not matter; setting a name twice keeps the
                    // last value.
                    m_methodParameters[parameters[i].Position] = new MethodParameter(parameters[i], argValue, false);
                    result = true;
                    break;
                }
            }

            if (!result)
            {
                // Names that match no parameter fail with the name as the message.
                throw new ArgumentException(argName);
            }
        }

        public Object Invoke()
        {
            if (m_thisArg != null)
            {
                // The instance overwrites slot 0, whatever SetArgument put there.
                m_methodParameters[0] = new MethodParameter(null, m_thisArg, true);
            }

            // Example: with slots for (item, name, count), This = x and arguments name "a" and
            // count 3 give the array [x, "a", 3].
            var parameters = m_methodParameters.Select(param => param.Value).ToArray();

            // The bound provider is the call target; if BindToProvider was never called, the
            // target is null.
            return m_method.MethodInfo.Invoke(m_provider, parameters);
        }
    }
}

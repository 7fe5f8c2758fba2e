/*
 * Wraps the ASP.NET session state in typed properties, each stored under a fixed key. All
 * instances share one static ReaderWriterLock with a 300-second timeout, so every read and write
 * in every session goes through that single lock. Current builds a fresh wrapper over the
 * request's session on each call and throws SessionEndException when there is no HTTP context.
 * Some getters replace a missing value with a default: an empty list for the three trees, true for
 * NeedHypervDiscover, and a SessionEndException for WindowsIdentity.
 */
using System.Web;
using System.Web.SessionState;
using System.Collections.Generic;
using System.Threading;
using System.Security.Principal;

using Cyleno.EMS.ClientAPI;
using Cyleno.Ves.UI.Operations;
using Cyleno.Ves.UI.Utils;

namespace Cyleno.Ves.UI
{
	public sealed class SessionData
	{
		private HttpSessionState _session;

		public SessionData(HttpSessionState session)
		{
			_session = session;
		}

		public static SessionData Current
		{
			get
			{
				if (HttpContext.Current == null) //App was restarted
					throw new SessionEndException();

				HttpSessionState session = HttpContext.Current.Session;
				return new SessionData(session);
			}
		}

		#region Locks

		/// <summary>
		/// Static, so the lock is shared across all sessions and not only across requests of one
		/// user.
		/// </summary>
		private static ReaderWriterLock _lockObject = new ReaderWriterLock();
		/// <summary>
		/// Timeout in milliseconds (300 * 1000 = 5 minutes); ReaderWriterLock throws when a lock is
		/// not granted in that time.
		/// </summary>
		private static int _lockTimeout = 300 * 1000;

		private T GetValue<T>(string name)
		{
			_lockObject.AcquireReaderLock(_lockTimeout);
			T value;
			try
			{
				// Casts the stored object straight to T, so the caller must ask for the type that
				// was stored under that key.
				value = (T)_session[name];
			}
			finally
			{
				_lockObject.ReleaseReaderLock();
			}

			return value;
		}

		private void SetValue(string name, object value)
		{
			_lockObject.AcquireWriterLock(_lockTimeout);
			_session[name] = value;
			_lockObject.ReleaseWriterLock();
		}

		#endregion

		public bool IsOverriden
		{
			get { return GetValue<bool>("IsOverriden"); }
			set { SetValue("IsOverriden", value); }
		}

		public ExportLogs ExportLogs
		{
			get { return GetValue<ExportLogs>("ExportLogs"); }
			set { SetValue("ExportLogs", value); }
		}

		public WindowsIdentity WindowsIdentity
		{
			get
			{
				_lockObject.AcquireReaderLock(_lockTimeout);

				//after restart asp application variable will be null
				if (_session["WindowsIdentity"] == null)
				{
					_lockObject.ReleaseReaderLock();
					throw new SessionEndException();
				}

				_lockObject.ReleaseReaderLock();

				return GetValue<WindowsIdentity>("WindowsIdentity");
			}
			set { SetValue("WindowsIdentity", value); }
		}

		public string VemVersion
		{
			get { return GetValue<string>("VemVersion"); }
			set { SetValue("VemVersion", value); }
		}

		public string UserName
		{
			get
			{
				string name = GetValue<string>("UserName");
				// With no stored name, falls back to the name of the session's Windows identity;
				// ReaderWriterLock lets the same thread take reader locks again, so the nested
				// reads inside WindowsIdentity work while this one is held.
				if (string.IsNullOrEmpty(name))
				{
					_lockObject.AcquireReaderLock(_lockTimeout);
					try
					{
						name = WindowsIdentity.Name;
					}
					finally
					{
						_lockObject.ReleaseReaderLock();
					}
				}
				return name;
			}
			set { SetValue("UserName", value); }
		}

		public VemClientSession VemClientSession
		{
			get { return GetValue<VemClientSession>("VemClientSession"); }
			set { SetValue("VemClientSession", value); }
		}

		public List<ExtTreeNodeView> CollectorsTree
		{
			get
			{
				_lockObject.AcquireReaderLock(_lockTimeout);

				//after restart asp application variable will be null
				if (_session["CollectorsTree"] == null)
				{
					_lockObject.ReleaseReaderLock();
					return new List<ExtTreeNodeView>();
				}

				_lockObject.ReleaseReaderLock();

				return GetValue<List<ExtTreeNodeView>>("CollectorsTree");
			}
			set { SetValue("CollectorsTree", value); }
		}

		public List<ExtTreeNodeView> HypervServersTree
		{
			get
			{
				_lockObject.AcquireReaderLock(_lockTimeout);

				//after restart asp application variable will be null
				if (_session["HypervServersTree"] == null)
				{
					_lockObject.ReleaseReaderLock();
					return new List<ExtTreeNodeView>();
				}

				_lockObject.ReleaseReaderLock();

				return GetValue<List<ExtTreeNodeView>>("HypervServersTree");
			}
			set { SetValue("HypervServersTree", value); }
		}

		public List<ExtTreeNodeView> ServersTree
		{
			get
			{
				_lockObject.AcquireReaderLock(_lockTimeout);

				//after restart asp application variable will be null
				if (_session["ServersTree"] == null)
				{
					_lockObject.ReleaseReaderLock();
					return new List<ExtTreeNodeView>();
				}

				_lockObject.ReleaseReaderLock();

				return GetValue<List<ExtTreeNodeView>>("ServersTree");
			}
			set { SetValue("ServersTree", value); }
		}

		public TopologyElementDataContract[] Topology
		{
			get { return GetValue<TopologyElementDataContract[]>("Topology"); }
			set { SetValue("Topology", value); }
		}

		/// <summary>Objects, monitored by backup server.</summary>
		public List<JsonWizardJob> Jobs
		{
			get { return GetValue<List<JsonWizardJob>>("Jobs"); }
			set { SetValue("Jobs", value); }
		}

		public Dictionary<string, IClApiJob> TestConnections
		{
			get { return GetValue<Dictionary<string, IClApiJob>>("TestConnections"); }
			set { SetValue("TestConnections", value); }
		}

		public bool NeedHypervDiscover
		{
			get
			{
				_lockObject.AcquireReaderLock(_lockTimeout);
				object res = _session["NeedHypervDiscover"];
				_lockObject.ReleaseReaderLock();
				// Defaults to true when the key has never been set.
				return res == null || (bool)res;
			}
			set { SetValue("NeedHypervDiscover", value); }
		}
	}
}

/*
 * Serves the browser's JSON-RPC calls over HTTP. ProcessRequest wraps the current session and
 * feeds the first posted form value to a JsonRpcDispatcher. The dispatcher calls the method whose
 * JsonRpcMethod name matches and writes the reply to the response. Most methods read a few fields
 * from a JsonObject, or take a typed parameter, and pass them to a freshly created operation
 * object, returning its result unchanged. Within this class, state outlives a call in two places:
 * the per-request SessionData, which keeps a log export reachable across the export calls, and an
 * application-wide login lock held in Application state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Web;
using System.Web.SessionState;
using Jayrock.Json;
using Jayrock.JsonRpc;
using Jayrock.JsonRpc.Web;
using Cyleno.Ves.UI.Operations;
using Cyleno.Ves.UI.Utils;
using log4net;

namespace Cyleno.Ves.UI
{
	/// <summary>
	/// Implementing the session marker interfaces makes ASP.NET load session state for this
	/// handler, which ProcessRequest needs before it builds SessionData.
	/// </summary>
	public class JayrockHandler : JsonRpcHandler, IReadOnlySessionState, IRequiresSessionState
	{
		/// <summary>
		/// This is set at the start of ProcessRequest, and RPC methods run only through the
		/// dispatching that follows, so it is in place whenever they use it.
		/// </summary>
		private SessionData SessionData
		{
			get
			{
				return this._sessionData;
			}
		}
		/// <summary>
		/// Sets the shared expiry to three seconds from now, replacing any earlier one. It does
		/// this under Application.Lock so concurrent requests don't interleave their reads and
		/// writes.
		/// </summary>
		private void LockLogin()
		{
			base.Application.Lock();
			base.Application["LoginLockExpiration"] = DateTime.Now.AddSeconds(3.0);
			base.Application.UnLock();
		}
		/// <summary>
		/// Reports whether the shared login lock is still running, and removes an expired entry
		/// while holding Application.Lock, so the read and the remove happen together. Example: a
		/// lock set at t=0 stores t=3 s. A call at t=2 s returns true. A call at t=4 s returns
		/// false and removes the key, and later calls find null and return false at once.
		/// </summary>
		private bool IsLoginLocked()
		{
			bool result = false;
			base.Application.Lock();
			object obj = base.Application["LoginLockExpiration"];
			bool flag = obj != null;
			if (flag)
			{
				DateTime dateTime = (DateTime)base.Application["LoginLockExpiration"];
				// The comparison is inclusive, so a call at exactly the expiry instant still
				// counts as locked.
				result = (DateTime.Now <= dateTime);
				bool flag2 = !result;
				if (flag2)
				{
					base.Application.Remove("LoginLockExpiration");
				}
			}
			base.Application.UnLock();
			return result;
		}
		/// <summary>
		/// There are two request shapes. A POST with form data carries the JSON-RPC request, and a
		/// bare ?proxy query with no form goes to the base handler. Anything else gets 405 Method
		/// Not Allowed.
		/// </summary>
		public override void ProcessRequest()
		{
			this._sessionData = new SessionData(base.Session);
			bool flag = base.Request.Form.Count <= 0;
			if (flag)
			{
				// QueryString[null] gathers query items written without '=', so a URL ending in
				// '?proxy' matches while '?proxy=1' does not.
				bool flag2 = base.Request.QueryString[null] == "proxy";
				if (flag2)
				{
					base.ProcessRequest();
				}
				else
				{
					base.Response.StatusCode = 405;
				}
			}
			else
			{
				// Only the first form field is read as the request. The log gets CutPrivateData's
				// output, while the dispatcher below still reads the raw form value.
				LogManager.GetLogger(base.GetType()).DebugFormat("JayrockHandler request: {0}", new object[]
				{
					Common.CutPrivateData(base.Request.Form[0])
				});
				// Clearing buffered content first leaves the dispatcher's JSON as the whole
				// response body.
				base.Response.ClearContent();
				base.Response.ContentType = "text/plain";
				// The dispatcher invokes methods on this instance, so the RPC method it calls sees
				// the _sessionData set above.
				JsonRpcDispatcher jsonRpcDispatcher = new JsonRpcDispatcher(this);
				jsonRpcDispatcher.Process(new StringReader(base.Request.Form[0]), base.Response.Output);
			}
		}
		/// <summary>
		/// Convert.ToString turns a null collectorID into an empty string, which is passed on as
		/// the id.
		/// </summary>
		[JsonRpcMethod("GetCollectorSettings")]
		public JsonCollectorSettings GetCollectorSettings(JsonObject p)
		{
			string id = Convert.ToString(p["collectorID"]);
			return new CollectorSettings().GetCollectorLevelSettings(id);
		}
		/// <summary>
		/// Uses the same collectorID key as GetCollectorSettings, but the settings are resolved at
		/// the monitoring-group level.
		/// </summary>
		[JsonRpcMethod("GetMGCollectorSettings")]
		public JsonCollectorSettings GetMGCollectorSettings(JsonObject p)
		{
			string id = Convert.ToString(p["collectorID"]);
			return new CollectorSettings().GetMonitoringGroupLevelSettings(id);
		}
		/// <summary>
		/// The true or false result is whatever CollectorSettings reports; the handler adds no
		/// check of its own.
		/// </summary>
		[JsonRpcMethod("SetMGCollectorSettings")]
		public bool SetMGCollectorSettings(JsonCollectorSettings p)
		{
			return new CollectorSettings().SetMonitoringGroupLevelSettings(p);
		}
		[JsonRpcMethod("SetCollectorSettings")]
		public bool SetCollectorSettings(JsonCollectorSettings p)
		{
			return new CollectorSettings().SetCollectorLevelSettings(p);
		}
		/// <summary>
		/// p is part of the call shape but is not read.
		/// </summary>
		[JsonRpcMethod("GetGlobalCollectorSettings")]
		public JsonCollectorSettings GetGlobalCollectorSettings(JsonObject p)
		{
			return new CollectorSettings().GetManagerLevelSettings();
		}
		[JsonRpcMethod("SaveGlobalCollectorSettings")]
		public bool SaveGlobalCollectorSettings(JsonCollectorSettings p)
		{
			return new CollectorSettings().SetManagerLevelSettings(p);
		}
		/// <summary>
		/// p is not read; the values come from ManagerSettings.
		/// </summary>
		[JsonRpcMethod("GetEMSettings")]
		public JsonCollectorSettings GetEMSettings(JsonObject p)
		{
			return new ManagerSettings().GetSettings();
		}
		/// <summary>
		/// Returns nothing, so the client learns only whether the call raised an error.
		/// </summary>
		[JsonRpcMethod("SetEMSettings")]
		public void SetEMSettings(JsonCollectorSettings p)
		{
			new ManagerSettings().SetSettings(p);
		}
		/// <summary>
		/// Gateway data is read and saved through HypervServers.
		/// </summary>
		[JsonRpcMethod("GetGateway")]
		public JsonGateway GetGateway()
		{
			return new HypervServers().GetGateway();
		}
		[JsonRpcMethod("SaveGateway")]
		public void SaveGateway(JsonGateway p)
		{
			new HypervServers().SaveGateway(p);
		}
		[JsonRpcMethod("GetOtherMonGroups")]
		public string[] GetOtherMonGroups(string groupName)
		{
			return new Collectors().GetOtherMonGroups(groupName);
		}
		/// <summary>
		/// p carries the 'from' and 'to' group names; missing values become empty strings.
		/// </summary>
		[JsonRpcMethod("ReplaceFromMonGroup")]
		public void ReplaceFromMonGroup(JsonObject p)
		{
			string fromGroup = Convert.ToString(p["from"]);
			string toGroup = Convert.ToString(p["to"]);
			new Collectors().ReplaceFromMonGroup(fromGroup, toGroup);
		}
		[JsonRpcMethod("RemoveMonGroup")]
		public void RemoveMonGroup(string name)
		{
			new Collectors().RemoveMonGroup(name);
		}
		/// <summary>
		/// The failover-group RPC names map onto the monitoring-group operations of Collectors.
		/// </summary>
		[JsonRpcMethod("CreateFailoverGroup")]
		public void CreateFailoverGroup(string name)
		{
			new Collectors().CreateMonGroup(name);
		}
		[JsonRpcMethod("RenameFailoverGroup")]
		public JsonObjectListChanges RenameFailoverGroup(JsonObject p)
		{
			string name = Convert.ToString(p["name"]);
			string newName = Convert.ToString(p["newName"]);
			return new Collectors().RenameMonGroup(name, newName);
		}
		/// <summary>
		/// The new ExportLogs is stored in the session before ExportFrom runs, replacing any
		/// earlier export. The later progress, end and cancel calls therefore find it even if
		/// ExportFrom throws. Errors come back as the returned string: GetError's text on a normal
		/// run, or the exception message after it is logged.
		/// </summary>
		[JsonRpcMethod("InitExportLogs")]
		public string InitExportLogs(string[] collectorGUIDs)
		{
			string result;
			try
			{
				ExportLogs exportLogs = new ExportLogs();
				this.SessionData.ExportLogs = exportLogs;
				exportLogs.ExportFrom(collectorGUIDs);
				result = exportLogs.GetError();
			}
			catch (Exception ex)
			{
				LogManager.GetLogger(base.GetType()).Error("ExportLogs failed.", ex);
				result = ex.Message;
			}
			return result;
		}
		/// <summary>
		/// The client polls this after InitExportLogs. Progress is read as a percentage and divided
		/// by 100, so 45 becomes 0.45, and end turns true only at exactly 100. Any exception,
		/// including one raised when no export is stored, lands in error with end left false.
		/// </summary>
		[JsonRpcMethod("GetProgressStatus")]
		public JsonExportLogs GetProgressStatus()
		{
			JsonExportLogs jsonExportLogs = new JsonExportLogs();
			try
			{
				bool flag = false;
				int currentProgress = this.SessionData.ExportLogs.GetCurrentProgress();
				bool flag2 = currentProgress == 100;
				bool flag3 = flag2;
				if (flag3)
				{
					flag = true;
				}
				jsonExportLogs.end = flag;
				jsonExportLogs.percents = Convert.ToDouble(currentProgress) / 100.0;
				jsonExportLogs.error = this.SessionData.ExportLogs.GetError();
			}
			catch (Exception ex)
			{
				jsonExportLogs.error = ex.Message;
			}
			return jsonExportLogs;
		}
		[JsonRpcMethod("EndExportLogs")]
		public JsonEndExportLogs EndExportLogs()
		{
			// error and message start as empty strings, so a successful reply carries empty text
			// rather than null.
			JsonEndExportLogs jsonEndExportLogs = new JsonEndExportLogs();
			jsonEndExportLogs.error = "";
			jsonEndExportLogs.message = "";
			try
			{
				jsonEndExportLogs.filePath = this.SessionData.ExportLogs.GetFilePath();
			}
			catch (SessionEndException ex)
			{
				throw ex;
			}
			catch (Exception ex2)
			{
				jsonEndExportLogs.error = ex2.Message;
				return jsonEndExportLogs;
			}
			return jsonEndExportLogs;
		}
		[JsonRpcMethod("CancelExportLogs")]
		public void CancelExportLogs()
		{
			// Does nothing when this session has no stored export.
			bool flag = this.SessionData.ExportLogs != null;
			if (flag)
			{
				this.SessionData.ExportLogs.Cancel();
			}
		}
		/// <summary>
		/// Throttles logins. A login that arrives while a lock is active first waits 3 s, before
		/// its credentials are checked. An empty string from CheckLoginData means success; each
		/// failure starts a new 3 s global lock.
		/// </summary>
		[JsonRpcMethod("CheckLoginData")]
		public string CheckLoginData(JsonObject p)
		{
			// The lock lives in Application state and is shared by every session, so a failure
			// from one client delays the next login of any client. The sleep runs outside
			// Application.Lock, so other requests can still read and set the lock meanwhile.
			bool flag2 = this.IsLoginLocked();
			if (flag2)
			{
				Thread.Sleep(3000);
			}
			string text = new Login().CheckLoginData(p);
			// A successful login leaves an active lock in place; it simply expires on its own.
			bool flag = text != "";
			if (flag)
			{
				this.LockLogin();
			}
			return text;
		}
		[JsonRpcMethod("GetState")]
		public JsonState GetState()
		{
			return new Login().GetState();
		}
		[JsonRpcMethod("GetCurrentStatus")]
		public JsonCurrentStatus GetCurrentStatus()
		{
			return new Dashboard().GetCurrentStatus();
		}
		/// <summary>
		/// Each call builds a new Servers object, so the handler caches nothing between calls.
		/// </summary>
		[JsonRpcMethod("GetServersTreeChanges")]
		public JsonCompareTrees GetServersTreeChanges()
		{
			return new Servers().GetServersTreeChanges();
		}
		[JsonRpcMethod("GetTargetData")]
		public JsonTargetData GetTargetData(string name)
		{
			return new Servers().GetTargetData(name);
		}
		[JsonRpcMethod("GetClusterData")]
		public JsonClusterData GetClusterData(string id)
		{
			return new Servers().GetClusterData(id);
		}
		[JsonRpcMethod("GetHostData")]
		public JsonHostData GetHostData(string id)
		{
			return new Servers().GetHostData(id);
		}
		[JsonRpcMethod("AddToMonitoring")]
		public JsonObjectListChanges AddToMonitoring(JsonCheckedData data)
		{
			return new Servers().AddToMonitoring(data);
		}
		[JsonRpcMethod("RemoveFromMonitoring")]
		public JsonObjectListChanges RemoveFromMonitoring(JsonCheckedData data)
		{
			return new Servers().RemoveFromMonitoring(data);
		}
		[JsonRpcMethod("GetServersData")]
		public JsonServersData GetServersData()
		{
			return new Servers().GetServersData();
		}
		[JsonRpcMethod("RemoveTarget")]
		public void RemoveTarget(string name)
		{
			new Servers().RemoveTarget(name);
		}
		/// <summary>
		/// The start, get and stop test-connection calls share no handle here. Any link between
		/// them lies inside Servers, since each call uses a new instance.
		/// </summary>
		[JsonRpcMethod("StartTestConnections")]
		public void StartTestConnections(string server)
		{
			new Servers().StartTestConnections(server);
		}
		[JsonRpcMethod("GetTestConnections")]
		public JsonTestResult[] GetTestConnections()
		{
			return new Servers().GetTestConnections();
		}
		[JsonRpcMethod("StopTestConnections")]
		public void StopTestConnections()
		{
			new Servers().StopTestConnections();
		}
		[JsonRpcMethod("RegisterPlugin")]
		public string RegisterPlugin(string name)
		{
			return new Servers().RegisterPlugin(name);
		}
		[JsonRpcMethod("UnregisterPlugin")]
		public string UnregisterPlugin(string name)
		{
			return new Servers().UnregisterPlugin(name);
		}
		[JsonRpcMethod("GetWizardData")]
		public JsonWizardData GetWizardData(string name)
		{
			return new TargetWizard().GetWizardData(name);
		}
		[JsonRpcMethod("CheckConnection")]
		public string CheckConnection(JsonWizardData data)
		{
			return new TargetWizard().CheckConnection(data);
		}
		[JsonRpcMethod("SaveTarget")]
		public void SaveTarget(JsonWizardData data)
		{
			new TargetWizard().SaveTarget(data);
		}
		[JsonRpcMethod("GetTopology")]
		public JsonWizardData GetTopology()
		{
			return new TargetWizard().GetTopology();
		}
		[JsonRpcMethod("ValidateSslCertificate")]
		public JsonCertificate ValidateSslCertificate(JsonGetCertificateParams data)
		{
			return new TargetWizard().ValidateSslCertificate(data);
		}
		[JsonRpcMethod("GetLicense")]
		public JsonLicense GetLicense()
		{
			return new License().GetLicense();
		}
		[JsonRpcMethod("GetEMTreeChanges")]
		public JsonCompareTrees GetEMTreeChanges()
		{
			return new Collectors().GetEMTreeChanges();
		}
		/// <summary>
		/// p is not read.
		/// </summary>
		[JsonRpcMethod("GetCollectors")]
		public JsonCollector[] GetCollectors(JsonObject p)
		{
			return new Collectors().GetCollectors();
		}
		[JsonRpcMethod("GetCollectorsData")]
		public JsonCollectorsData GetCollectorsData()
		{
			return new Collectors().GetCollectorsData();
		}
		[JsonRpcMethod("GetMonGroupData")]
		public JsonMonGroupData GetMonGroupData(string name)
		{
			return new Collectors().GetMonGroupData(name);
		}
		[JsonRpcMethod("GetCollectorData")]
		public JsonCollectorData GetCollectorData(string guid)
		{
			return new Collectors().GetCollectorData(guid);
		}
		[JsonRpcMethod("GetDatastoreData")]
		public JsonCollectorData GetDatastoreData(string id)
		{
			return new Collectors().GetDatastoreData(id);
		}
		[JsonRpcMethod("GetNewJobData")]
		public JsonNewJobData GetNewJobData(string id)
		{
			return new Collectors().GetNewJobData(id);
		}
		[JsonRpcMethod("GetCollectorsState")]
		public JsonCollectorsState GetCollectorsState()
		{
			return new Collectors().GetCollectorsState();
		}
		[JsonRpcMethod("UnregisterCollector")]
		public void UnregisterCollector(string guid)
		{
			new Collectors().UnregisterCollector(guid);
		}
		[JsonRpcMethod("GetClusterDataOfCollectors")]
		public JsonClusterData GetClusterDataOfCollectors(string id)
		{
			return new Collectors().GetClusterDataOfCollectors(id);
		}
		/// <summary>
		/// Has the same shape as GetHostData, but is answered by Collectors instead of Servers.
		/// </summary>
		[JsonRpcMethod("GetHostDataOfCollectors")]
		public JsonHostData GetHostDataOfCollectors(string id)
		{
			return new Collectors().GetHostData(id);
		}
		[JsonRpcMethod("StartCollector")]
		public void StartCollector(string guid)
		{
			new Collectors().StartCollector(guid);
		}
		[JsonRpcMethod("StopCollector")]
		public void StopCollector(string guid)
		{
			new Collectors().StopCollector(guid);
		}
		[JsonRpcMethod("RestartCollector")]
		public void RestartCollector(string guid)
		{
			new Collectors().RestartCollector(guid);
		}
		/// <summary>
		/// RebuildFullTopology calls the parameterless overload, while RebuildTopology passes a
		/// single collector GUID.
		/// </summary>
		[JsonRpcMethod("RebuildFullTopology")]
		public void RebuildFullTopology()
		{
			new Collectors().RebuildTopology();
		}
		[JsonRpcMethod("RebuildTopology")]
		public void RebuildTopology(string guid)
		{
			new Collectors().RebuildTopology(guid);
		}
		[JsonRpcMethod("SplitClusters")]
		public void SplitClusters(bool split)
		{
			new Collectors().SplitClusters(split);
		}
		[JsonRpcMethod("MoveToCollector")]
		public void MoveToCollector(JsonMoveItems p)
		{
			// targetId is read as a collector GUID here and as a monitoring-group name in
			// MoveToMonGroup.
			string collectorGUID = p.targetId;
			new Collectors().SetCollector(collectorGUID, p.items);
		}
		[JsonRpcMethod("MoveToMonGroup")]
		public void MoveToMonGroup(JsonMoveItems p)
		{
			string monGroupName = p.targetId;
			new Collectors().SetMonGroup(monGroupName, p.items);
		}
		[JsonRpcMethod("Rebalance")]
		public void Rebalance()
		{
			// Rebalance and RebalanceMonGroup map onto the two Rebalance overloads: without an
			// argument, and with a group name.
			new Collectors().Rebalance();
		}
		[JsonRpcMethod("RebalanceMonGroup")]
		public void RebalanceMonGroup(string groupName)
		{
			new Collectors().Rebalance(groupName);
		}
		[JsonRpcMethod("ChangeNewJobChecked")]
		public void ChangeNewJobChecked(JsonObject p)
		{
			string id = Convert.ToString(p["id"]);
			// A missing 'checked' becomes false, since Convert.ToBoolean maps null to false.
			bool _checked = Convert.ToBoolean(p["checked"]);
			new Collectors().ChangeNewJobChecked(id, _checked);
		}
		[JsonRpcMethod("GetEvents")]
		public JsonEventResult GetEvents(JsonObject p)
		{
			// Absent filters widen the query: each severity flag defaults to true, from to
			// DateTime.MinValue, and to to the current time. Example: {"warning": false} asks for
			// errors and information from the earliest event up to now.
			JsonEventParams jsonEventParams = new JsonEventParams();
			bool flag = p["error"] == null;
			if (flag)
			{
				jsonEventParams.error = true;
			}
			else
			{
				jsonEventParams.error = Convert.ToBoolean(p["error"]);
			}
			bool flag2 = p["information"] == null;
			if (flag2)
			{
				jsonEventParams.information = true;
			}
			else
			{
				jsonEventParams.information = Convert.ToBoolean(p["information"]);
			}
			bool flag3 = p["warning"] == null;
			if (flag3)
			{
				jsonEventParams.warning = true;
			}
			else
			{
				jsonEventParams.warning = Convert.ToBoolean(p["warning"]);
			}
			bool flag4 = p["from"] == null;
			if (flag4)
			{
				jsonEventParams.from = DateTime.MinValue;
			}
			else
			{
				// A value that Convert.ToDateTime can't convert throws here and fails the whole
				// call.
				jsonEventParams.from = Convert.ToDateTime(p["from"]);
			}
			bool flag5 = p["to"] == null;
			if (flag5)
			{
				jsonEventParams.to = DateTime.Now;
			}
			else
			{
				jsonEventParams.to = Convert.ToDateTime(p["to"]);
			}
			// Missing dir or sort values become empty strings.
			jsonEventParams.dir = Convert.ToString(p["dir"]);
			jsonEventParams.sort = Convert.ToString(p["sort"]);
			return new Events().GetEvents(jsonEventParams);
		}
		/// <summary>
		/// The Hyper-V calls mirror the Servers ones but go through HypervServers.
		/// </summary>
		[JsonRpcMethod("GetHypervServersTreeChanges")]
		public JsonCompareTrees GetHypervServersTreeChanges()
		{
			return new HypervServers().GetHypervServersTreeChanges();
		}
		[JsonRpcMethod("AddHypervServersToMonitoring")]
		public JsonObjectListChanges AddHypervServersToMonitoring(JsonCheckedData data)
		{
			return new HypervServers().AddToMonitoring(data);
		}
		[JsonRpcMethod("RemoveHypervServersFromMonitoring")]
		public JsonObjectListChanges RemoveHypervServersFromMonitoring(JsonCheckedData data)
		{
			return new HypervServers().RemoveFromMonitoring(data);
		}
		[JsonRpcMethod("GetHypervServersData")]
		public JsonHypervServersData GetHypervServersData()
		{
			return new HypervServers().GetServersData();
		}
		[JsonRpcMethod("GetHypervClusterData")]
		public JsonHypervObjectData GetHypervClusterData(string nodeId)
		{
			return new HypervServers().GetClusterData(nodeId);
		}
		[JsonRpcMethod("GetHypervVmmData")]
		public JsonHypervObjectData GetHypervVmmData(string nodeId)
		{
			return new HypervServers().GetVmmData(nodeId);
		}
		[JsonRpcMethod("GetHypervHostData")]
		public JsonHypervObjectData GetHypervHostData(string nodeId)
		{
			return new HypervServers().GetHostData(nodeId);
		}
		[JsonRpcMethod("DiscoverHypervHosts")]
		public void DiscoverHypervHosts()
		{
			new HypervServers().Discover();
		}
		[JsonRpcMethod("TestHypervConnection")]
		public string TestHypervConnection()
		{
			return new HypervServers().TestConnection();
		}
		[JsonRpcMethod("GetHypervCurrentStatus")]
		public JsonCurrentStatus GetHypervCurrentStatus(bool withoutDiscover)
		{
			// withoutDiscover is passed to Dashboard unchanged.
			return new Dashboard().GetHypervCurrentStatus(withoutDiscover);
		}
		/// <summary>
		/// Lock length in seconds. LockLogin adds 3.0 s and CheckLoginData sleeps 3000 ms, the same
		/// span.
		/// </summary>
		private const int LOCK_INTERVAL_SEC = 3;
		/// <summary>
		/// Replaced at the start of every ProcessRequest with a wrapper over that request's
		/// session.
		/// </summary>
		private SessionData _sessionData;
	}
}

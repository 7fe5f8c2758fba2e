/*
 * Serves a single manager data contract carrying the product version, and exposes static provider
 * methods for manager-wide tasks. GetActivityLog reads the product's Windows event log and returns
 * the entries that match an optional type and time filter. Other methods return the version, a
 * named branding property or the database file paths, and SetDbFilePath changes the database path
 * through Branding. ExportLogs creates a job through the session's job service, gives it the
 * session's file sharing, and activates it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Cyleno.EMS.ClientAPI;
using Cyleno.EMS.Common.Logging;
using Cyleno.EMS.Common.Utils;

namespace Cyleno.EMS.Core.ClientAPI
{
	internal sealed class ManagerDataProvider:
		ContractProvider<ManagerDataContract, ManagerDataProvider>,
		IDataProvider,
		IProviderMeta,
		IProviderMethods
	{
		#region --IDataProvider--
		public static readonly Tid TID = new Tid(typeof(ManagerDataProvider), "MDP");

		private ClientSessionImpl m_session;
        
        public ManagerDataProvider(ClientSessionImpl session, IProxyFactory proxyFactory)
			:base(proxyFactory)
        {
            // The session is kept for ExportLogs, which needs its job service and file sharing; it
            // is not checked for null here.
            m_session = session;
        }
        
        /// <summary>
        /// Provides vse instance to the data description.
        /// </summary>
        [DataContractProvider(typeof(ManagerDataContract))]
		private class ManagerData:
			ManagerDataContract,
			IContract
		{
			#region --ManagerDataContract--
			public static readonly string id = "VEM";

			public ManagerData()
			{
				// Version is read from branding once, when the snapshot is built.
				this.Version = Branding.Instance.ProductVersion.ToString();
			}

			[DataContractPropertyBinding("Id")]
			public override string Id
			{
				get { return id; }
			}

			[DataContractPropertyBinding("Version")]
			public override string Version
			{
				get;
				protected set;
			}
			#endregion
		}

        public ManagementClass GetInstance(ManagementClass inst)
        {
			// The argument is ignored; each call builds a new snapshot.
			return new ManagementData<ManagerDataContract>(new ManagerData());
        }

        protected override IDataProvider Provider
        {
            get { return this; }
        }


        public ManagementClass SaveInstance(ManagementClass dataInstance)
        {
            // This contract is read-only: save, create and delete all throw NotSupportedException.
            throw new NotSupportedException();
        }

        public ManagementClass CrateInstance(params object[] args)
        {
            throw new NotSupportedException();
        }

        public void DeleteInstance(ManagementClass instance)
        {
            throw new NotSupportedException();
        }

        public IEnumerable<ManagementClass> Enumerate(string filter)
        {
          // The filter is ignored and the single manager instance is returned.
          return  Enumerate();
        }

        public IEnumerable<ManagementClass> Enumerate()
        {
			yield return new ManagementData<ManagerDataContract>(new ManagerData());
        }

		#endregion
		#region --IProviderMethods--
		[ProviderMethod(Static = true, MethodName="GetActivityLog")]
		public List<ActivityLogEntry> GetActivityLog(
			[ProviderMethodParameter("filter")]ActivityLogFilter filter)
		{
			NTrace.post(Static.TraceLvl.Info, TID, "GetActivityLog enter.");
			
			// Without a filter every entry passes; this default lambda never reads its
			// ActivityLogFilter argument, so handing it a null filter does no harm.
			var filterFunc = new Func<EventLogEntry, ActivityLogFilter, bool>((e, f) => true);
			if (filter != null){
				filterFunc = new Func<EventLogEntry, ActivityLogFilter, bool>((e, f) => {
					// Only Error, Information and Warning entries are checked against the type
					// flags; any other entry type skips straight to the time check.
					switch (e.EntryType){
						case EventLogEntryType.Error:
							if (!f.Error)
								return false;
							break;
						case EventLogEntryType.Information:
							if (!f.Information)
								return false;
							break;
						case EventLogEntryType.Warning:
							if (!f.Warning)
								return false;
							break;
					}
					// Both bounds are inclusive: an entry generated exactly at From or exactly at
					// To is kept.
					if (e.TimeGenerated < f.From || e.TimeGenerated > f.To)
						return false;
					return true;
				});
			}

			List<ActivityLogEntry> rt = null;
			// The log is opened on the local machine and disposed once all entries are read.
			using (EventLog eventLog = new EventLog("Cyleno Virtualization Extensions", ".", "Cyleno Virtualization Extensions")) {
				var entries = eventLog.Entries;
				// Capacity is set to the total entry count, which is the upper bound on the number
				// of matches.
				rt = new List<ActivityLogEntry>(entries.Count);
				foreach (EventLogEntry entry in entries) {
					if (filterFunc.Invoke(entry, filter))
						rt.Add(new ActivityLogEntry(entry.EntryType, entry.TimeGenerated, entry.Message));
				}
			}

			NTrace.post(Static.TraceLvl.Info, TID, "GetActivityLog leave.");
			return rt;
		}

        [ProviderMethod(Static = true, MethodName = "GetVersion")]
		public string GetVersion()
		{
			NTrace.post(Static.TraceLvl.Info, TID, "GetVersion enter.");
            string version = global::Cyleno.EMS.Core.Branding.Instance.ProductVersion.ToString();
			NTrace.post(Static.TraceLvl.Info, TID, "GetVersion leave.");
			return version;
		}

        [ProviderMethod(Static=true, MethodName= "GetPropertyValue")]
        public string GetPropertyValue(string propertyName)
        {
			// Null, empty and whitespace-only names are rejected before tracing.
			Assert.ArgumentNotNullEmptyOrWhiteSpace(propertyName, "propertyName");

			NTrace.post(Static.TraceLvl.Info, TID, "GetPropertyValue enter. Name=" + propertyName);
			string rt = null;
			// Only ResourcePool is recognized; any other name returns null rather than raising an
			// error.
			switch(propertyName){
				case "ResourcePool":
				rt = global::Cyleno.EMS.Core.Branding.Instance.ProguctKey.ResourcePool;
				break;
			}
			NTrace.post(Static.TraceLvl.Info, TID, "GetPropertyValue leave.");
			return rt;
        }

		[ProviderMethod(Static = true, MethodName = "GetDbFilePath")]
		public string GetDbFilePath()
		{
			NTrace.post(Static.TraceLvl.Info, TID, "GetDbFilePath enter.");
			string dbFilePath = global::Cyleno.EMS.Core.Branding.Instance.GetDbFileFullPath();
			NTrace.post(Static.TraceLvl.Info, TID, "GetDbFilePath leave.");
			return dbFilePath;
		}

		[ProviderMethod(Static = true, MethodName = "GetDefaultDbFilePath")]
		public string GetDefaultDbFilePath()
		{
			NTrace.post(Static.TraceLvl.Info, TID, "GetDefaultDbFilePath enter.");
			string dbFilePath = global::Cyleno.EMS.Core.Branding.Instance.GetDefaultDbFileFullPath();
			NTrace.post(Static.TraceLvl.Info, TID, "GetDefaultDbFilePath leave.");
			return dbFilePath;
		}

		[ProviderMethod(Static = true, MethodName = "SetDbFilePath")]
		public string SetDbFilePath(string path)
		{
			Assert.ArgumentNotNullEmptyOrWhiteSpace(path, "path");

			NTrace.post(Static.TraceLvl.Info, TID, "SetDbFilePath enter, Args:" + $"[path:{path}]");
			var brand = global::Cyleno.EMS.Core.Branding.Instance;
			string orgDbFilePath = brand.GetDbFileFullPath();
			// string.Equals is ordinal and case-sensitive, so paths that differ only in letter
			// case count as different and trigger an update.
			if (string.Equals(orgDbFilePath, path) == false)
			{
				brand.SetDbFileFullPath(path);
			}
			else 
			{
				NTrace.post(Static.TraceLvl.Warning, TID, "New path is equal to current path. Do nothing.");
			}
			NTrace.post(Static.TraceLvl.Info, TID, "SetDbFilePath leave.");
			// The previous path is returned whether or not it was changed.
			return orgDbFilePath;
		}
		#endregion

		[ProviderMethod(Static = true, MethodName = "ExportLogs")]
		public IClApiJob ExportLogs()
		{
			NTrace.post(Static.TraceLvl.Info, TID, "ExportLogs enter");
			// CreateJob only builds and initializes the job; its arguments must be set before
			// ActivateAndRun calls Run.
			ExportLogsJob job = m_session.JobService.CreateJob<ExportLogsJob>(m_session);
			job.SetArguments(this.m_session.FileSharing);
			NTrace.post(Static.TraceLvl.Info, TID, "ExportLogs leave.");
			// ActivateAndRun returns the same job it was given, now published under its UUID and
			// running.
			return m_session.JobService.ActivateAndRun(job);
		}
	}
}

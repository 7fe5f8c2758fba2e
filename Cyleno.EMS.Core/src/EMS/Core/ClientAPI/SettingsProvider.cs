/*
 * Exposes collector settings at three scopes as management data objects: monitoring group,
 * collector, and the enterprise-wide set held directly on the working state. Each object is tagged
 * with an Owner and a Level property. Enumeration walks the scopes in that fixed order and can
 * filter through a parsed expression that is evaluated against one reusable record. Saving reads
 * Owner and Level back off the submitted instance and writes the value into the matching scope
 * under the state's write lock. It then returns a fresh wrapper with those two properties
 * reattached. Create, delete and single-instance lookup are not supported.
 */
using System;
using System.Collections.Generic;
using VEMS = Cyleno.EMS.ClientAPI;
using Cyleno.EMS.Common.Utils;
using Cyleno.EMS.Core.ClientAPI;
using Cyleno.EMS.Core.Data.Model;
using Cyleno.EMS.Common.Logging;
using Cyleno.EMS.ClientAPI;
using System.Linq;

namespace Cyleno.EMS.Core.ClientAPI
{

	sealed class SettingsProvider : ContractProvider<VEMS.ObjectSettingDataContract, SettingsProvider>, VEMS.IDataProvider
	{
		public static readonly Tid TID = new Tid(typeof(SettingsProvider), "SDP");

		private WorkingState m_state;
		private ClientSessionImpl m_session;

		public SettingsProvider( WorkingState state, ClientSessionImpl session, VEMS.IProxyFactory proxyFactory )
			: base( proxyFactory )
		{
			Assert.ArgumentNotNull( state, "state" );
			m_state = state;
			m_session = session;
		}

		internal WorkingState State { get { return m_state; } }

		protected override VEMS.IDataProvider Provider
		{
			get { return this; }
		}

		public VEMS.ManagementClass GetInstance( VEMS.ManagementClass inst )
		{
			throw new NotSupportedException();
		}

		#region IDataProvider Members

		public VEMS.ManagementClass CrateInstance( params object[] args )
		{
			throw new NotSupportedException();
		}

		public void DeleteInstance( VEMS.ManagementClass instance )
		{
			throw new NotSupportedException();
		}

		public IEnumerable<VEMS.ManagementClass> Enumerate( string filterExprStr )
		{
			ExpressionParser filterExpr;
			ExpressionExcecutor filterExec;
			MonitoringGroup[] monGroups;
			Collector[] collectors;
			ICollectorSetting[] ralvovelSettings;
			// The collections are copied inside the read lock, and the lock is released before any
			// item is yielded, so the caller iterates the copies lazily without holding it.
			using ( m_state.ReadWriteLock.AcquireReadLock( 60000 ) )
			{
				monGroups = m_state.MonitoringGroups.CopyToArray();
				collectors = m_state.Collectors.CopyToArray();
				ralvovelSettings = m_state.CollectorSettings.ToArray();
			}

			// Because this is an iterator body, the filter is parsed only when enumeration begins,
			// not when Enumerate is called.
			filterExpr = new ExpressionParser( filterExprStr );
			filterExec = new ExpressionExcecutor( filterExpr.Parse() );

			// One record is reused for every candidate; its fields are overwritten before each
			// Evaluate call, so the filter sees the same Owner and Level that are then stamped on
			// the yielded object.
			var record = new Record();
			string level = MonGroupLevel;

			for ( int i = 0; i < monGroups.Length; i++ )
			{
				var mg = monGroups[i];

				foreach ( var setting in mg.CollectorSettings )
				{
					record.ManagedObject = setting;
					// Monitoring-group settings are owned by the group name, collector settings
					// below by the collector Guid, and enterprise settings by an empty string.
					record.Owner         = mg.Name;
					record.Level         = level;

					if ( !filterExec.Evaluate( record ) )
						continue;

					var ms = new ManagementData<VEMS.ObjectSettingDataContract>( setting );
					ms[ "Owner" ] = mg.Name;
					ms[ "Level" ] = level;
					yield return ms;
				}

			}

			level = CollectorLevel;

			for ( int i = 0; i < collectors.Length; i++ )
			{
				var mg = collectors[i];

				foreach ( var setting in mg.CollectorSettings )
				{
					record.ManagedObject = setting;
					record.Owner         = mg.Guid;
					record.Level         = level;

					if ( !filterExec.Evaluate( record ) )
						continue;

					var ms = new ManagementData<VEMS.ObjectSettingDataContract>( setting );
					ms[ "Owner" ] = mg.Guid;
					ms[ "Level" ] = level;
					yield return ms;
				}

			}

			level = RalvovelLevel;

			for ( int i = 0; i < ralvovelSettings.Length; i++ )
			{
				record.ManagedObject = ralvovelSettings[i];
				record.Owner         = String.Empty;
				record.Level         = level;

				if ( !filterExec.Evaluate( record ) )
					continue;

				var ms = new ManagementData<VEMS.ObjectSettingDataContract>( ralvovelSettings[i] );
				ms[ "Owner" ] = String.Empty;
				ms[ "Level" ] = level;
				yield return ms;
			}

		}

		/// <summary>
		/// This unfiltered variant iterates the live collections instead of copies; the read lock
		/// is taken on the first MoveNext and stays held until iteration ends or the enumerator is
		/// disposed.
		/// </summary>
		public IEnumerable<VEMS.ManagementClass> Enumerate()
		{
			using ( m_state.ReadWriteLock.AcquireReadLock( 60000 ) )
			{
				string level = MonGroupLevel;

				foreach ( var mg in m_state.MonitoringGroups )
				{

					foreach ( var setting in mg.CollectorSettings )
					{
						var ms = new ManagementData<VEMS.ObjectSettingDataContract>( setting );
						ms[ "Owner" ] = mg.Name;
						ms[ "Level" ] = level;
						yield return ms;
					}

				}

				level = CollectorLevel;

				foreach ( var mg in m_state.Collectors )
				{

					foreach ( var setting in mg.CollectorSettings )
					{
						var ms = new ManagementData<VEMS.ObjectSettingDataContract>( setting );
						ms[ "Owner" ] = mg.Guid;
						ms[ "Level" ] = level;
						yield return ms;
					}

				}

				level = RalvovelLevel;

				foreach ( var setting in m_state.CollectorSettings )
				{
					var ms = new ManagementData<VEMS.ObjectSettingDataContract>( setting );
					ms[ "Owner" ] = String.Empty;
					ms[ "Level" ] = level;
					yield return ms;
				}

			}
		}

		public VEMS.ManagementClass SaveInstance( VEMS.ManagementClass dataInstance )
		{
			using ( m_state.ReadWriteLock.AcquireWriteLock( MIN_TIMEOUT_MS ) )
			{
				var proxy = MakeProxy( dataInstance );
				// Owner and Level are captured before dataInstance is replaced, so they can be
				// reattached to the wrapper built in the switch.
				string owner = dataInstance.GetProperty<string>( "Owner" );
				string level = dataInstance.GetProperty<string>( "Level" );

				// A level that matches none of the three cases leaves dataInstance as submitted,
				// and only Owner and Level are rewritten on it.
				var lvl = level.Parse<SettingsLevel>();

				switch ( lvl )
				{
					case SettingsLevel.EnterpriseManager:
						dataInstance = new VEMS.ManagementData<VEMS.ObjectSettingDataContract>(
							m_state.CollectorSettings.Set( proxy.Name, proxy.Value, proxy.Overriden ) );
						break;
					case SettingsLevel.MonitoringGroup:
						// The group or collector is looked up by the proxy's Owner, and the
						// setting returned by Set becomes the wrapped result.
						dataInstance = new VEMS.ManagementData<VEMS.ObjectSettingDataContract>(
							m_state.MonitoringGroups.FindMonitoringGroup( proxy.Owner )
							.CollectorSettings.Set( proxy.Name, proxy.Value, proxy.Overriden ) );
						break;
					case SettingsLevel.Collector:
						dataInstance = new VEMS.ManagementData<VEMS.ObjectSettingDataContract>(
							m_state.Collectors.FindCollector( proxy.Owner )
							.CollectorSettings.Set( proxy.Name, proxy.Value, proxy.Overriden ) );
						break;

				}

				dataInstance[ "Owner" ] = owner;
				dataInstance[ "Level" ] = level;

				// A change to VM discovery, matched case-insensitively, makes every collector
				// republish its object count while this write lock is still held; the lock object
				// is passed along to each call.
				if("EnableVMDiscovery".Equals(proxy.Name, StringComparison.OrdinalIgnoreCase))
				{
					NTrace.post(Tid.Info, TID, $"EnableVMDiscovery option was changed: {proxy.Value}");

					foreach (var collector in this.m_state.Collectors)
						collector.PublishObjectCount(m_state.ReadWriteLock);
				}

				return dataInstance;

			}
		}

		#endregion

		/// <summary>
		/// The Level strings stamped on enumerated objects come from the same enum that
		/// SaveInstance parses them back into.
		/// </summary>
		private static readonly string MonGroupLevel = SettingsLevel.MonitoringGroup.GetName();
		private static readonly string CollectorLevel = SettingsLevel.Collector.GetName();
		private static readonly string RalvovelLevel = SettingsLevel.EnterpriseManager.GetName();

		#region Record

		/// <summary>
		/// This filter record adds Owner and Level as evaluable names; any other name falls through
		/// to whatever the base record resolves.
		/// </summary>
		private sealed class Record: GenericRecord<VEMS.ObjectSettingDataContract>
		{

			#region Properties

			internal string Owner { get; set; }

			internal string Level { get; set; }
			#endregion

			public override object GetValue( string name )
			{
				switch ( name )
				{
					case "Owner": return Owner;
					case "Level": return Level;
					default: return base.GetValue( name );
				}
			}
		}

		#endregion
	}
}

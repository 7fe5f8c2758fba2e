/*
 * Extends CollectorDataWrapper to expose a collector's contract fields and to reach related data
 * through session connectors. These cover its monitoring group, the settings owned directly by the
 * collector, and its effective settings returned by a provider script call. The three connectors
 * are wrapped in LazyNotThreadSafe factories that call GetSession() only when invoked. Filter
 * strings embed values through StringLiteralEncoder.Encode inside single quotes.
 */
using System;
using System.Linq;

using Cyleno.EMS.ClientAPI;

namespace Cyleno.EMS.ClientApi.Ext.View
{
    /// <summary>
    /// First RalvovelClientApi object model typing on collector data contract
    /// </summary>
    public sealed class RalvovelCollector : CollectorDataWrapper
    {
        private LazyNotThreadSafe<ProviderConnector<MonGroupDataContract>> _monGroupConnector;
        private LazyNotThreadSafe<ProviderConnector<ObjectSettingDataContract>> _settingsConnector;
        private LazyNotThreadSafe<ProviderConnector<CollectorDataContract>> _collectorConnector;

        public RalvovelCollector(ConnectionSession session, CollectorDataContract dataContract)
            : base(session, dataContract)
        {
            _monGroupConnector = new LazyNotThreadSafe<ProviderConnector<MonGroupDataContract>>(
                () => { return this.GetSession().GetConnector<MonGroupDataContract>(); } );

            _settingsConnector = new LazyNotThreadSafe<ProviderConnector<ObjectSettingDataContract>>(
                () => { return this.GetSession().GetConnector<ObjectSettingDataContract>(); });

            _collectorConnector = new LazyNotThreadSafe<ProviderConnector<CollectorDataContract>>(
                () => { return GetSession().GetConnector<CollectorDataContract>(); });
        }

        public MonGroupDataWrapper MonGroup
        {
            get
            {                
                // Each read runs a fresh query for groups whose Name equals this collector's
                // monitoring group; SingleOrDefault gives null when none match and throws
                // InvalidOperationException when more than one does.
                return _monGroupConnector.Value.Enumerate("Name='" 
                    + StringLiteralEncoder.Encode(ContractDataInst.MonitoringGroup) + "'").Select(
                        c => { return new MonGroupDataWrapper(this.GetSession(), c); } ).SingleOrDefault();
            }
        }

        public SettingDataWrapper[] GetEffectiveSetting()
        {
            // The call goes through the DynamicInvoker's Scripting member with this collector's
            // Guid passed as collectorId, and its return value is read as an
            // ObjectSettingDataContract array.
            var scripting = new DynamicInvoker<CollectorDataContract>(CollectorProviderConnector);
            ObjectSettingDataContract[] result = scripting.Scripting.GetEffectiveSetting(collectorId: Guid);

            // The wrappers keep the order of the returned contracts, and an empty result gives an
            // empty array.
            var wrappers = new SettingDataWrapper[result.Length];
            for(int i = 0; i < result.Length; ++i)
            {
                wrappers[i] = new SettingDataWrapper(this.GetSession(), result[i]);
            }

            return wrappers;
        }

        public SettingDataWrapper[] GetSettings()
        {
            ProviderConnector<ObjectSettingDataContract> connector = _settingsConnector.Value;
            // Matches only settings whose Owner is this collector's Guid at Level 'Collector', not
            // the merged view from GetEffectiveSetting.
            return connector.Enumerate("Owner='" + StringLiteralEncoder.Encode(Contract.Guid) + "' AND Level='Collector'").Select(
                       c => { return new SettingDataWrapper(this.GetSession(), c); }).ToArray();
        }

        private ProviderConnector<CollectorDataContract> CollectorProviderConnector
        {
            get { return _collectorConnector.Value; }
        }

        // CollectorDataContract
        public string Guid { get { return base.Contract.Guid; } }
        public string Name { get { return base.Contract.Name; } }
        public string Version { get { return base.Contract.Version; } }
        public string InstallDir { get { return base.Contract.InstallDir; } }
        public bool Available { get { return base.Contract.Available; } }
        /// <summary>
        /// The setter assigns the contract's MonitoringGroup; nothing in this class sends the
        /// change to the provider.
        /// </summary>
        public string MonitoringGroup { get { return base.Contract.MonitoringGroup; }
                                        set { Contract.MonitoringGroup = value; } }
    }
}

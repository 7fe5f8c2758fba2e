/*
 * Wraps a monitoring-group contract and lists the settings owned by that group, using a settings
 * connector taken from the session once in the constructor.
 */
using System.Linq;

using Cyleno.EMS.ClientAPI;


namespace Cyleno.EMS.ClientApi.Ext.View
{
    public sealed class RalvovelMonGroup : MonGroupDataWrapper
    {
        private ProviderConnector<ObjectSettingDataContract> _settingsConnector;

        public RalvovelMonGroup(RalvovelClientSession session, MonGroupDataContract dataContract)
            :base(session, dataContract)
        {
            _settingsConnector = session.GetConnector<ObjectSettingDataContract>();
        }

        public string Name
        {
            get { return Contract.Name; }
        }

        public SettingDataWrapper[] GetSetting()
        {
            // Settings are matched by the group's Name as Owner at Level 'MonitoringGroup',
            // whereas collector settings are matched by Guid.
            return _settingsConnector.Enumerate("Owner='" + StringLiteralEncoder.Encode(Contract.Name)
                        + "' AND Level='MonitoringGroup'")
                .Select(c => { return new SettingDataWrapper(this.GetSession(), c); }).ToArray();
        }
    }
}

/*
 * Reads and writes collector settings at three levels (Enterprise Manager, monitoring group and
 * single collector) through the VEM client API, and turns them into sorted JSON objects for the
 * UI. Each Get method fetches that level's SettingDataWrapper array, converts it with
 * ConvertCollectorSettings and fills parentValue from the level above, so the UI can show the
 * inherited value. The collector and monitoring group getters store the level's override flag in
 * SessionData. The matching Set methods compare the posted flag against that stored flag, so a Get
 * must run before a Set in the same session. Set methods convert the posted values back onto the
 * fetched wrappers and call Save on each one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cyleno.EMS.ClientApi.Ext.View;
using Cyleno.EMS.ClientAPI;
using Cyleno.Ves.UI.Utils;
using System.Web.UI.WebControls;

namespace Cyleno.Ves.UI.Operations
{
    public class CollectorSettings : WebServerOperations
    {
        /// <summary>
        /// Filter passed to Enumerate so that only settings stored at the Enterprise Manager level
        /// come back.
        /// </summary>
        internal const string EnterpriseManagerSettingsFilter = "Level='EnterpriseManager'";

        public JsonCollectorSettings GetManagerLevelSettings()
        {
            SettingDataWrapper[] otherSettings = GetManagerLevelSettingsFromVem();

            var jsonOtherSettings = new JsonCollectorSettings() { overriden = false };
            jsonOtherSettings.settings = ConvertCollectorSettings(otherSettings).ToArray();
            // ConvertCollectorSettings appended a restart sentence for one collector; at manager
            // level it is reworded, because a change here concerns every running collector.
            foreach (var jsonSetting in jsonOtherSettings.settings)
            {
                jsonSetting.description = jsonSetting.description.Replace("If the value is changed, it is necessary to restart the Collector.",
                    "If the value is changed, it is necessary to restart all running Collectors.");
            }
            // The manager level is always reported as overridden, and no parentValue is filled,
            // since no level above it is fetched.
            jsonOtherSettings.overriden = true;
            return jsonOtherSettings;
        }

        public JsonCollectorSettings GetCollectorLevelSettings(string guid)
        {
            // The collector's monitoring group name selects the middle level that can take
            // precedence over the manager value.
            var monGroup = VemApi.GetCollector(guid).MonitoringGroup;

            SettingDataWrapper[] collectorSettings = GetCollectorLevelSettingsFromVem(guid);
            SettingDataWrapper[] managerSettings = GetManagerLevelSettingsFromVem();
            SettingDataWrapper[] monitoringGroupSettings = GetMonitoringGroupLevelSettingsFromVem(monGroup);

            var jsonCollectorSettings = new JsonCollectorSettings() {overriden = false};
            jsonCollectorSettings.settings = ConvertCollectorSettings(collectorSettings).ToArray();
            jsonCollectorSettings.overriden = IsOverriden(collectorSettings);

            foreach (var jsonSetting in jsonCollectorSettings.settings)
            {
                // A group value is inherited only when that group setting is marked Overriden;
                // otherwise a manager value replaces it if one exists. Example: group X=5 not
                // overridden and manager X=3 gives parentValue "3"; group X=5 overridden gives
                // "5"; group X=5 not overridden with no manager X still gives "5".
                var parentSetting = FindSetting(monitoringGroupSettings, jsonSetting.name);
                if (parentSetting == null || !parentSetting.Overriden)
                {
                    var managerSetting = FindSetting(managerSettings, jsonSetting.name);
                    if (managerSetting != null)
                        parentSetting = managerSetting;
                }

                if (parentSetting != null)
                    jsonSetting.parentValue = parentSetting.Value.ToString();
            }

            // Stored so that SetCollectorLevelSettings can tell whether the user toggled the
            // override flag since this read.
            SessionData.IsOverriden = jsonCollectorSettings.overriden;

            return jsonCollectorSettings;
        }

        public JsonCollectorSettings GetMonitoringGroupLevelSettings(string name)
        {
            SettingDataWrapper[] monitoringGroupSettings = GetMonitoringGroupLevelSettingsFromVem(name);
            SettingDataWrapper[] managerSettings = GetManagerLevelSettingsFromVem();
            
            var jsonCollectorSettings = new JsonCollectorSettings() { overriden = false };
            jsonCollectorSettings.settings = ConvertCollectorSettings(monitoringGroupSettings).ToArray();
            // The group counts as overridden if any single one of its settings is overridden.
            jsonCollectorSettings.overriden = IsOverriden(monitoringGroupSettings);

            foreach (var jsonSetting in jsonCollectorSettings.settings)
            {
                // For a monitoring group, only the manager level is consulted as the parent.
                var parentSetting = FindSetting(managerSettings, jsonSetting.name);
                if (parentSetting != null)
                    jsonSetting.parentValue = parentSetting.Value.ToString();
            }

            SessionData.IsOverriden = jsonCollectorSettings.overriden;

            return jsonCollectorSettings;
        }

        private SettingDataWrapper[] GetManagerLevelSettingsFromVem()
        {
            var connector = VemClientSession.GetConnector<ObjectSettingDataContract>();
            // Each enumerated contract is wrapped together with the client session, and a new
            // array is built on every call.
            return connector.Enumerate(EnterpriseManagerSettingsFilter).Select(c => new SettingDataWrapper(VemClientSession, c)).ToArray();
        }

        private SettingDataWrapper[] GetCollectorLevelSettingsFromVem(string guid)
        {
            SettingDataWrapper[] settings = null;

            var collector = VemApi.GetCollector(guid);
            settings = collector.GetSettings();

            // A null result becomes an exception that names the guid; an empty array passes
            // through unchanged.
            if (settings == null)
                throw new Exception(string.Format("Cannot get Collector Settings of Collector level. Collector guid: {0}", guid));

            return settings;
        }

        private SettingDataWrapper[] GetMonitoringGroupLevelSettingsFromVem(string name)
        {
            SettingDataWrapper[] settings = null;

            var monitoringGroup = VemApi.GetMonGroup(name);
            settings = monitoringGroup.GetSetting();

            if (settings == null)
                throw new Exception(string.Format("Cannot get Collector Settings of Monitoring Group level. Monitoring Group name: {0}", name));

            return settings;
        }

        private List<JsonCollectorSetting> ConvertCollectorSettings(SettingDataWrapper[] settings)
        {
            var result = new List<JsonCollectorSetting>();
            foreach (var setting in settings)
            {
                var jsonSetting = new JsonCollectorSetting();
                jsonSetting.name = setting.Name;
                // Values are sent to the UI as strings; ConvertJsonCollectorSettings parses them
                // back using the setting's Type.
                jsonSetting.value = setting.Value.ToString();
                jsonSetting.defaultValue = setting.DefaultValue.ToString();
                jsonSetting.description = setting.Description;
                if (setting.RequireRestart)
                    jsonSetting.description += " If the value is changed, it is necessary to restart the Collector.";
                jsonSetting.displayName = setting.Name.ToString();
                // Any type other than string or int is presented to the UI as a boolean.
                if (setting.Type == typeof(string))
                    jsonSetting.type = SettingType.StringType;
                else if (setting.Type == typeof(int))
                    jsonSetting.type = SettingType.IntType;
                else
                    jsonSetting.type = SettingType.BoolType;
                jsonSetting.validateRegEx = setting.ValidateRegex;

                result.Add(jsonSetting);
            }

            // The direction is fixed to ascending, and the ordinal, case-sensitive comparison puts
            // "Zeta" before "alpha" because uppercase letters sort first.
            SortDirection sortDirection = SortDirection.Ascending;
            result.Sort((x, y) => (sortDirection == SortDirection.Ascending
                ? string.Compare(x.displayName, y.displayName, StringComparison.Ordinal)
                : string.Compare(y.displayName, x.displayName, StringComparison.Ordinal)));
            return result;
        }

        /// <summary>
        /// Stops at the first overridden setting; an empty array yields false.
        /// </summary>
        private bool IsOverriden(SettingDataWrapper[] settings)
        {
            foreach (var setting in settings)
            {
                if (setting.Overriden)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Linear search by exact, case-sensitive name; it returns the first match or null.
        /// </summary>
        public SettingDataWrapper FindSetting(SettingDataWrapper[] settings, string name)
        {
            foreach (var s in settings)
            {
                if (s.Name == name)
                    return s;
            }

            return null;
        }

        public bool SetMonitoringGroupLevelSettings(JsonCollectorSettings p)
        {
            bool restartRequired = false;
            SettingDataWrapper[] monitoringGroupSettings = GetMonitoringGroupLevelSettingsFromVem(p.id);

            var settings = ConvertJsonCollectorSettings(p.settings, monitoringGroupSettings, out restartRequired);

            // The converted values were assigned onto these same wrappers, so when the flag
            // changed, saving the whole array writes the new flag and the new values together.
            // Otherwise only the posted settings are saved.
            if (p.overriden != SessionData.IsOverriden)
            {
                foreach (var setting in monitoringGroupSettings)
                    setting.Overriden = p.overriden;

                SaveSettings(monitoringGroupSettings);
            }
            else
                SaveSettings(settings);

            // True when at least one posted setting requires a restart.
            return restartRequired;
        }

        public bool SetCollectorLevelSettings(JsonCollectorSettings p)
        {
            bool restartRequired = false;
            SettingDataWrapper[] collectorSettings = GetCollectorLevelSettingsFromVem(p.id);

            var settings = ConvertJsonCollectorSettings(p.settings, collectorSettings, out restartRequired);

            // Same override-toggle handling as the monitoring group level, applied to the
            // collector's own settings.
            if (p.overriden != SessionData.IsOverriden)
            {
                foreach (var setting in collectorSettings)
                    setting.Overriden = p.overriden;

                SaveSettings(collectorSettings);
            }
            else
                SaveSettings(settings);

            return restartRequired;
        }

        public bool SetManagerLevelSettings(JsonCollectorSettings p)
        {
            bool restartRequired = false;
            SettingDataWrapper[] managerSettings = GetManagerLevelSettingsFromVem();

            var settings = ConvertJsonCollectorSettings(p.settings, managerSettings, out restartRequired);

            SaveSettings(settings);

            Cyleno.EMS.ClientApi.Ext.View.CollectorClassRepository collectors = new Cyleno.EMS.ClientApi.Ext.View.CollectorClassRepository(VemClientSession);
            // With no collectors present there is nothing to restart, so the flag is cleared.
            if (VemApi.Collectors.Count == 0)
                restartRequired = false;
             
            return restartRequired;
        }

        /// <summary>
        /// Each posted setting is matched by name to a current wrapper, and its string is converted
        /// to the wrapper's Type with Convert.ChangeType ("30" becomes int 30, "True" becomes bool
        /// true). The result is then assigned in place. Text that does not parse throws
        /// FormatException. Returns the matched wrappers in posted order.
        /// </summary>
        private SettingDataWrapper[] ConvertJsonCollectorSettings(JsonCollectorSetting[] jsonSettings,
            SettingDataWrapper[] currentSettings, out bool requireRestart)
        {
            var result = new List<SettingDataWrapper>();
            requireRestart = false;
            foreach (var jsonS in jsonSettings)
            {
                var setting = FindSetting(currentSettings, jsonS.name);
                if (setting.RequireRestart)
                    requireRestart = true;

                object propertyValue = Convert.ChangeType(jsonS.value, setting.Type);
                setting.Value = propertyValue;
                result.Add(setting);
            }

            return result.ToArray();
        }

        /// <summary>
        /// Saves one by one; if a save throws, the earlier saves remain applied.
        /// </summary>
        private void SaveSettings(SettingDataWrapper[] settings)
        {
            foreach (var setting in settings)
                setting.Save();
        }
    }
}

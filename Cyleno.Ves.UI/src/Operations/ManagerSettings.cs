/*
 * Exposes the manager's configuration settings to the UI as JSON and writes edited values back.
 * Both directions start by enumerating every configuration contract and wrapping it. Reading
 * converts the wrappers into JSON entries sorted by name. Writing matches incoming entries to
 * wrappers by name, converts each value to the wrapper's type and sends one set call per matched
 * setting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.UI.WebControls;
using Jayrock.Json;
using Cyleno.EMS.ClientAPI;
using Cyleno.EMS.ClientApi.Ext.View;

namespace Cyleno.Ves.UI.Operations
{
    public class ManagerSettings : WebServerOperations
    {
        public JsonCollectorSettings GetSettings()
        {
            var res = new JsonCollectorSettings();

            var configConnector = VemClientSession.GetConnector<ManagerConfigurationDataContract>();
            var managerconfigurationWrappers = configConnector.Enumerate().Select(
                c => new ManagerConfigurationWrapper(VemClientSession, c)).ToArray();

            var settings = ConvertCollectorSettings(managerconfigurationWrappers);
            res.settings = settings.ToArray();
            // The result is always reported as overridden, whatever the values are.
            res.overriden = true;
            return res;
        }

        public bool SetSettings(JsonCollectorSettings p)
        {
            var result = false;

            var configConnector = VemClientSession.GetConnector<ManagerConfigurationDataContract>();

            var managerconfigurationWrappers = configConnector.Enumerate().Select(
                c => new ManagerConfigurationWrapper(VemClientSession, c)).ToArray();

            // Incoming names with no current setting are dropped here, so only known settings
            // reach SaveSettings.
            var settings = ConvertJsonCollectorSettings(p.settings, managerconfigurationWrappers);
            SaveSettings(settings);

            return result;
        }

        private void SaveSettings(ManagerConfigurationWrapper[] settings)
        {
            var i = new DynamicInvoker<ManagerConfigurationDataContract>(VemClientSession);
            foreach (var newsetting in settings)
            {
                // Settings are sent with one scripting call each, in input order; if a call
                // throws, the earlier calls have already been made.
                i.Scripting.SetSettingValue(newsetting.Name, newsetting.Value);
            }           
        }

        private List<JsonCollectorSetting> ConvertCollectorSettings(ManagerConfigurationWrapper[] settings)
        {
            var jsonSettings = new List<JsonCollectorSetting>();
            foreach (var s in settings)
            {
                var jsonSetting = new JsonCollectorSetting();
                jsonSetting.name = s.Name;
                jsonSetting.value = s.Value.ToString();
                jsonSetting.defaultValue = s.DefaultValue.ToString();
                jsonSetting.description = s.Description;
                // The display name is the setting name itself, which is also the sort key below.
                jsonSetting.displayName = s.Name;
                if (s.Contract.Type == typeof(string))
                {
                    jsonSetting.type = SettingType.StringType;
                }
                else
                    if (s.Contract.Type == typeof(Int32))
                    {
                        jsonSetting.type = SettingType.IntType;
                    }
                    else
                    {
                        // Any type other than string or Int32 is reported as a boolean setting.
                        jsonSetting.type = SettingType.BoolType;
                    }
                jsonSetting.validateRegEx = s.ValidateRegex;
                jsonSettings.Add(jsonSetting);
            }

            // The direction is fixed, so settings always come out in ascending ordinal order of
            // name, with uppercase letters before lowercase.
            SortDirection direction = SortDirection.Ascending;
            jsonSettings.Sort((x, y) =>
            {
                if (direction == SortDirection.Ascending)
                {
                    return String.Compare(x.displayName, y.displayName, StringComparison.Ordinal);
                }
                return String.Compare(y.displayName, x.displayName, StringComparison.Ordinal);
            });
            return jsonSettings;
        }

        private ManagerConfigurationWrapper[] ConvertJsonCollectorSettings(JsonCollectorSetting[] jsonSettings, ManagerConfigurationWrapper[] currentSettings)
        {
            var settings = new List<ManagerConfigurationWrapper>();
            foreach (var jsonSetting in jsonSettings)
            {
                var oldSetting = FindSetting(currentSettings, jsonSetting.name);
                if (oldSetting != null)
                {
                    // This throws for text that does not parse as the setting's type, e.g. "abc"
                    // for an Int32, which aborts the whole save before any value is sent.
                    var newvalue = Convert.ChangeType(jsonSetting.value, oldSetting.Type);
                    // The existing wrapper is updated in place and reused rather than copied.
                    oldSetting.Value = newvalue;
                    settings.Add(oldSetting);
                }
            }
            return settings.ToArray();
        }

        private ManagerConfigurationWrapper FindSetting(ManagerConfigurationWrapper[] settings, string name)
        {
            foreach (var setting in settings)
            {
                // The match is case-sensitive and ordinal; the first wrapper with the name wins,
                // and null means the name is unknown.
                if (setting.Name == name) return setting;
            }
            return null;
        }
    }
}

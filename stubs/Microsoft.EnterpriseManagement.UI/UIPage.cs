// Stand-in for the Operations Manager console's authoring wizard pages: the page base that the
// wizard hosts and the context of the monitor being authored. The wizard (not here; an example or
// a test does its part) sets the context, header and input configuration, calls LoadPageConfig,
// shows the page, calls SavePageConfig on Next and reads OutputConfigurationXml.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Microsoft.EnterpriseManagement.Configuration;

namespace Microsoft.EnterpriseManagement.UI
{
    public class UIPage : UserControl
    {
        ManagementPackClass _targetedType;

        public string HeaderText { get; set; }
        public string InputConfigurationXml { get; set; }
        public string OutputConfigurationXml { get; set; }
        public bool IsConfigValid { get; set; }
        public MonitorContext MonitorContext { get; set; }

        public ManagementGroup ManagementGroup
        {
            get { return MonitorContext?.ManagementGroup; }
        }

        /// <summary>The class chosen on the page, else the monitor's target.</summary>
        public ManagementPackClass TargetedType
        {
            get { return _targetedType ?? MonitorContext?.Monitor.Target; }
            set { _targetedType = value; }
        }

        public virtual void LoadPageConfig()
        {
        }

        public virtual bool SavePageConfig()
        {
            return true;
        }
    }

    public interface IAuthoringContext
    {
        /// <summary>The alias under which the authored pack references the pack, adding the reference if it has none.</summary>
        string AddManagementPackReference(ManagementPack managementPack);
    }

    /// <summary>A monitor being authored into an unsealed pack of a management group.</summary>
    public class MonitorContext : IAuthoringContext
    {
        readonly Dictionary<Guid, string> _aliases;

        public MonitorContext(ManagementGroup managementGroup, ManagementPack managementPack)
        {
            ManagementGroup = managementGroup;
            ManagementPack = managementPack;
            Monitor = new AuthoredMonitor();
            _aliases = managementPack.References.ToDictionary(r => r.Value.Id, r => r.Key);
        }

        public ManagementGroup ManagementGroup { get; private set; }
        public ManagementPack ManagementPack { get; private set; }
        public AuthoredMonitor Monitor { get; private set; }

        /// <summary>A new alias is the first part of the pack's name, numbered if that is taken.</summary>
        public string AddManagementPackReference(ManagementPack managementPack)
        {
            string alias;
            if (!_aliases.TryGetValue(managementPack.Id, out alias))
            {
                var stem = managementPack.Name.Split('.')[0];
                alias = stem;
                for (var n = 2; _aliases.ContainsValue(alias); n++)
                    alias = stem + n;
                _aliases.Add(managementPack.Id, alias);
            }
            return alias;
        }
    }

    public class AuthoredMonitor
    {
        public string DisplayName { get; set; }
        public ManagementPackClass Target { get; set; }
    }
}

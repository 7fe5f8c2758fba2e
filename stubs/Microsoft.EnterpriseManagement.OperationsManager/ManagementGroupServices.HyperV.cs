// Stand-in for the Operations Manager SDK (members that 030's Hyper-V discovery calls): relationship
// classes by name, and the discovery sources of an object. An object of the data file is
// discovered by a rule unless its element names other sources:
//   <Object Class="..." DiscoverySource="DataModification">  (space-separated DiscoverySourceType names)
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Microsoft.EnterpriseManagement.Common;
using Microsoft.EnterpriseManagement.Configuration;
using Microsoft.EnterpriseManagement.Monitoring;

namespace Microsoft.EnterpriseManagement
{
    public sealed partial class EntityTypeManagement
    {
        public ManagementPackRelationship GetRelationshipClass(string name, ManagementPack managementPack)
        {
            lock (_group.Store)
                return _group.Store.Packs.Where(p => managementPack != null && p.Id == managementPack.Id).SelectMany(p => p.Elements)
                           .OfType<ManagementPackRelationship>().FirstOrDefault(r => r.Name == name)
                       ?? throw new ObjectNotFoundException("Relationship class " + name + " is not in " + managementPack?.Name + ".");
        }
    }

    public sealed partial class MonitoringManagement
    {
        public IList<MonitoringDiscoverySource> GetDiscoverySources(MonitoringObject monitoringObject)
        {
            return _group.Store.DiscoverySources(_group.ConnectionSettings.ServerName, monitoringObject.Id)
                .Select(t => new MonitoringDiscoverySource(t)).ToList();
        }
    }

    internal sealed partial class ManagementGroupStore
    {
        Dictionary<Guid, DiscoverySourceType[]> _discoverySources;

        internal DiscoverySourceType[] DiscoverySources(string serverName, Guid objectId)
        {
            lock (this)
            {
                if (_discoverySources == null)
                    _discoverySources = XElement.Load(DataFile(serverName)).Elements("Object").Where(e => e.Attribute("DiscoverySource") != null)
                        .ToDictionary(e => IdOf(e, (string)e.Attribute("Class") + ":" + (string)e.Attribute("DisplayName")),
                            e => ((string)e.Attribute("DiscoverySource")).Split(' ').Select(s => (DiscoverySourceType)Enum.Parse(typeof(DiscoverySourceType), s)).ToArray());
                DiscoverySourceType[] sources;
                return _discoverySources.TryGetValue(objectId, out sources) ? sources : new[] { DiscoverySourceType.Rule };
            }
        }
    }
}

namespace Microsoft.EnterpriseManagement.Monitoring
{
    public enum DiscoverySourceType
    {
        Rule,
        Connector,
        DataModification
    }

    /// <summary>What keeps an object discovered.</summary>
    public class MonitoringDiscoverySource
    {
        internal MonitoringDiscoverySource(DiscoverySourceType sourceType)
        {
            SourceType = sourceType;
        }

        public DiscoverySourceType SourceType { get; private set; }
    }
}

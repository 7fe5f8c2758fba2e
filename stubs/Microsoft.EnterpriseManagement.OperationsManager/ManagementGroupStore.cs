// Stand-in for an Operations Manager management server and its database: one management group
// held in memory, loaded from an XML data file and shared by every connection of this process to
// that file. Discovery data commits and pack imports change it; nothing is written back.
//
// Which file: the setting OpsMgrData (environment variable OPSMGR_DATA, else appSettings key
// OpsMgrData in Microsoft.EnterpriseManagement.OperationsManager.dll.config beside this assembly)
// names a data file, or a folder of files named <server>.xml; "localhost", ".", 127.0.0.1 and this
// machine's name all select localhost.xml. A server with no file is not running.
//
// The data file (see OpsMgrData/localhost.xml):
//   <ManagementGroup Name="..." [Id="guid"]>
//     <ManagementPack>...</ManagementPack>               installed packs, in the pack file format
//                                                         (Configuration/ManagementPack.cs)
//     <Object Class="class" [Id="guid"] [DisplayName="..."]><Property Name="p">value</Property></Object>
//     <Relationship Type="relationship class" Source="object" Target="object" />
//     <ResourcePool Name="..." [Id="guid"]><Member>object</Member></ResourcePool>
//     <PerformanceSample Object="object" Rule="rule" ObjectName="" CounterName="" InstanceName=""
//                        Time="2020-01-01T00:00:00Z" Value="1.5" />
//     <StoredProcedure Name="sdk.X"><Row><Value [Type="System.Guid"]>...</Value></Row></StoredProcedure>
//   </ManagementGroup>
// An object is named by its Id or its display name. Ids left out are made from the names.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using Microsoft.EnterpriseManagement.Common;
using Microsoft.EnterpriseManagement.Configuration;

namespace Microsoft.EnterpriseManagement
{
    internal sealed partial class ManagementGroupStore
    {
        internal const string SettingName = "OpsMgrData";
        internal const string SettingVariable = "OPSMGR_DATA";
        static readonly Dictionary<string, ManagementGroupStore> Stores = new Dictionary<string, ManagementGroupStore>(StringComparer.OrdinalIgnoreCase);

        internal sealed class ObjectRecord
        {
            internal Guid Id;
            internal ManagementPackClass Class;
            internal Dictionary<string, object> Values = new Dictionary<string, object>();
        }

        internal sealed class RelationshipRecord
        {
            internal Guid Id, SourceId, TargetId;
            internal ManagementPackRelationship Class;
        }

        internal sealed class PoolRecord
        {
            internal Guid Id;
            internal string DisplayName;
            internal List<Guid> Members;
        }

        internal sealed class PerformanceSample
        {
            internal Guid ObjectId;
            internal string Rule, ObjectName, CounterName, InstanceName;
            internal DateTime Time;
            internal double Value;
        }

        internal readonly Guid Id;
        internal readonly string Name;
        internal readonly List<ManagementPack> Packs = new List<ManagementPack>();
        internal readonly List<ObjectRecord> Objects = new List<ObjectRecord>();
        internal readonly List<RelationshipRecord> Relationships = new List<RelationshipRecord>();
        internal readonly List<PoolRecord> Pools = new List<PoolRecord>();
        internal readonly List<PerformanceSample> PerformanceSamples = new List<PerformanceSample>();
        internal readonly Dictionary<string, List<object[]>> StoredProcedureResults = new Dictionary<string, List<object[]>>(StringComparer.OrdinalIgnoreCase);

        internal static ManagementGroupStore Open(string serverName)
        {
            var path = DataFile(serverName);
            lock (Stores)
            {
                ManagementGroupStore store;
                if (!Stores.TryGetValue(path, out store))
                    Stores.Add(path, store = new ManagementGroupStore(XElement.Load(path)));
                return store;
            }
        }

        static string DataFile(string serverName)
        {
            string setting = Environment.GetEnvironmentVariable(SettingVariable), folder = Environment.CurrentDirectory;
            if (string.IsNullOrEmpty(setting))
            {
                var config = typeof(ManagementGroupStore).Assembly.Location + ".config";
                folder = Path.GetDirectoryName(config);
                if (File.Exists(config))
                    setting = XElement.Load(config).Descendants("add").Where(a => (string)a.Attribute("key") == SettingName)
                        .Select(a => (string)a.Attribute("value")).FirstOrDefault();
            }
            if (string.IsNullOrEmpty(setting))
                throw new ServiceNotRunningException("No management group data: set " + SettingVariable + " or " + SettingName + ".");
            var path = Path.GetFullPath(Path.Combine(folder, setting));
            if (Directory.Exists(path))
            {
                var server = (serverName ?? "").Trim().ToLowerInvariant();
                if (new[] { "", ".", "localhost", "127.0.0.1", "::1", Environment.MachineName.ToLowerInvariant() }.Contains(server))
                    server = "localhost";
                path = Path.Combine(path, server + ".xml");
            }
            if (!File.Exists(path))
                throw new ServiceNotRunningException("The management server " + serverName + " is not running (no " + path + ").");
            return path;
        }

        ManagementGroupStore(XElement data)
        {
            Name = (string)data.Attribute("Name") ?? "ManagementGroup";
            Id = IdOf(data, Name);
            foreach (var e in data.Elements("ManagementPack"))
                Packs.Add(new ManagementPack(e, this));
            foreach (var e in data.Elements("Object"))
            {
                var record = new ObjectRecord { Class = Required(FindElement<ManagementPackClass>(c => c.Name == (string)e.Attribute("Class")), e) };
                if (e.Attribute("DisplayName") != null)
                    record.Values["DisplayName"] = (string)e.Attribute("DisplayName");
                foreach (var p in e.Elements("Property"))
                {
                    var property = Required(record.Class.FindProperty((string)p.Attribute("Name")), p);
                    record.Values[property.Name] = property.Parse(p.Value);
                }
                record.Id = IdOf(e, record.Class.Name + ":" + DisplayName(record));
                Objects.Add(record);
            }
            foreach (var e in data.Elements("Relationship"))
                Relationships.Add(new RelationshipRecord
                {
                    Id = Guid.NewGuid(),
                    Class = Required(FindElement<ManagementPackRelationship>(r => r.Name == (string)e.Attribute("Type")), e),
                    SourceId = Required(Find((string)e.Attribute("Source")), e).Id,
                    TargetId = Required(Find((string)e.Attribute("Target")), e).Id
                });
            foreach (var e in data.Elements("ResourcePool"))
                Pools.Add(new PoolRecord
                {
                    Id = IdOf(e, (string)e.Attribute("Name")),
                    DisplayName = (string)e.Attribute("Name"),
                    Members = e.Elements("Member").Select(m => Required(Find(m.Value), m).Id).ToList()
                });
            foreach (var e in data.Elements("PerformanceSample"))
                PerformanceSamples.Add(new PerformanceSample
                {
                    ObjectId = Required(Find((string)e.Attribute("Object")), e).Id,
                    Rule = (string)e.Attribute("Rule"),
                    ObjectName = (string)e.Attribute("ObjectName"),
                    CounterName = (string)e.Attribute("CounterName"),
                    InstanceName = (string)e.Attribute("InstanceName"),
                    Time = ((DateTime)e.Attribute("Time")).ToUniversalTime(),
                    Value = (double)e.Attribute("Value")
                });
            foreach (var e in data.Elements("StoredProcedure"))
                StoredProcedureResults[(string)e.Attribute("Name")] = e.Elements("Row").Select(r => r.Elements("Value")
                    .Select(v => v.Attribute("Type") == null ? v.Value : (object)ParseValue(Type.GetType((string)v.Attribute("Type"), true), v.Value)).ToArray()).ToList();
        }

        static T Required<T>(T found, XElement source) where T : class
        {
            return found ?? throw new ObjectNotFoundException("Management group data: nothing matches " + source);
        }

        static Guid IdOf(XElement e, string name)
        {
            return e.Attribute("Id") != null ? Guid.Parse((string)e.Attribute("Id")) : NameId(name);
        }

        /// <summary>The same name always gives the same id.</summary>
        internal static Guid NameId(string name)
        {
            using (var md5 = MD5.Create())
                return new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(name)));
        }

        internal static object ParseValue(Type type, string text)
        {
            if (type == typeof(string)) return text;
            if (type == typeof(Guid)) return Guid.Parse(text);
            if (type == typeof(DateTime)) return DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }

        internal static string DisplayName(ObjectRecord record)
        {
            object name;
            return record.Values.TryGetValue("DisplayName", out name) ? name as string : null;
        }

        internal T FindElement<T>(Func<T, bool> predicate) where T : ManagementPackElement
        {
            return Packs.SelectMany(p => p.Elements).OfType<T>().FirstOrDefault(predicate);
        }

        internal ObjectRecord Get(Guid id)
        {
            return Objects.FirstOrDefault(o => o.Id == id);
        }

        ObjectRecord Find(string idOrDisplayName)
        {
            Guid id;
            return Guid.TryParse(idOrDisplayName, out id) ? Get(id) : Objects.FirstOrDefault(o => DisplayName(o) == idOrDisplayName);
        }

        /// <summary>
        /// Adds the pack, or replaces an older version of it (or an unsealed one of the same
        /// version); every reference must name an imported pack of at least that version.
        /// </summary>
        internal void Import(ManagementPack managementPack)
        {
            lock (this)
            {
                var installed = Packs.FirstOrDefault(p => p.Id == managementPack.Id);
                if (installed != null && (installed.Version > managementPack.Version || installed.Version == managementPack.Version && installed.Sealed))
                    throw new ManagementPackException("Management pack " + installed.Name + " " + installed.Version + " is already imported.");
                foreach (var reference in managementPack.References.Values)
                    if (!Packs.Any(p => p.Id == reference.Id && p.Version >= reference.Version))
                        throw new ManagementPackException("Management pack " + managementPack.Name + " references " + reference.Name + " " + reference.Version + ", which is not imported.");
                var imported = new ManagementPack(managementPack.Source, this);
                Packs.Remove(installed);
                Packs.Add(imported);
                foreach (var o in Objects)
                    o.Class = imported.Elements.OfType<ManagementPackClass>().FirstOrDefault(c => c.Id == o.Class.Id) ?? o.Class;
                foreach (var r in Relationships)
                    r.Class = imported.Elements.OfType<ManagementPackRelationship>().FirstOrDefault(c => c.Id == r.Class.Id) ?? r.Class;
            }
        }

        /// <summary>
        /// Writes discovery data: objects (new ones are matched to stored ones by class and key
        /// properties, or by display name where the class has no key), then relationships, then
        /// removals, which take the objects' relationships and the objects they host with them.
        /// Overwrite replaces an object's values; commit changes only the values it carries.
        /// </summary>
        internal void Commit(IEnumerable<EnterpriseManagementObject> objects, IEnumerable<CreatableEnterpriseManagementRelationshipObject> relationships,
            IEnumerable<EnterpriseManagementObject> removed, bool overwrite)
        {
            lock (this)
            {
                foreach (var o in objects)
                {
                    var record = Match(o);
                    if (record == null)
                        Objects.Add(record = new ObjectRecord { Id = o.IsNew ? Guid.NewGuid() : o.Id });
                    record.Class = o.Class;
                    if (overwrite)
                        record.Values.Clear();
                    foreach (var value in o.Values)
                        record.Values[value.Key] = value.Value;
                }
                foreach (var r in relationships)
                {
                    Guid source = Required(Match(r.SourceObject), r.SourceObject).Id, target = Required(Match(r.TargetObject), r.TargetObject).Id;
                    if (!Relationships.Any(x => x.Class.Id == r.Class.Id && x.SourceId == source && x.TargetId == target))
                        Relationships.Add(new RelationshipRecord { Id = Guid.NewGuid(), Class = r.Class, SourceId = source, TargetId = target });
                }
                foreach (var o in removed)
                    Remove(o.Id);
            }
        }

        static T Required<T>(T found, EnterpriseManagementObject o) where T : class
        {
            return found ?? throw new ObjectNotFoundException("Discovery data: object " + o.FullName + " is neither stored nor committed.");
        }

        ObjectRecord Match(EnterpriseManagementObject o)
        {
            if (o == null || !o.IsNew)
                return o == null ? null : Get(o.Id);
            var keys = o.Class.Lineage.SelectMany(c => c.Properties).Where(p => p.Key).Select(p => p.Name).DefaultIfEmpty("DisplayName").ToList();
            return Objects.FirstOrDefault(r => r.Class.Id == o.Class.Id && keys.All(k => SameKey(r.Values, o.Values, k)));
        }

        static bool SameKey(Dictionary<string, object> stored, Dictionary<string, object> written, string key)
        {
            object a, b;
            stored.TryGetValue(key, out a);
            written.TryGetValue(key, out b);
            return a is string && b is string ? string.Equals((string)a, (string)b, StringComparison.OrdinalIgnoreCase) : Equals(a, b);
        }

        void Remove(Guid id)
        {
            if (Objects.RemoveAll(o => o.Id == id) == 0)
                return;
            var hosted = Relationships.Where(r => r.SourceId == id && r.Class.IsA(SystemRelationship.Hosting)).Select(r => r.TargetId).ToList();
            Relationships.RemoveAll(r => r.SourceId == id || r.TargetId == id);
            foreach (var h in hosted)
                Remove(h);
        }
    }
}

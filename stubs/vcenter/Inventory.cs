// Inventory of the vCenter stand-in: the managed objects (type, id, parent, property values) that
// it serves, read from an XML file. Format (default namespace urn:vim25):
//   <inventory user=".." password="..">
//     <about> AboutInfo elements </about>
//     <object type="Folder" id="group-d1" name="Datacenters">      nesting gives "parent";
//       <prop name="vmFolder" ref="group-v3"/>                      a Folder's "childEntity"
//       <prop name="datastore" refs="datastore-1 datastore-2"/>      is its nested objects
//       <prop name="runtime.powerState" type="VirtualMachinePowerState">poweredOn</prop>
//       <prop name="summary" type="DatastoreSummary"> DatastoreSummary elements </prop>
//       <prop name="guestId">sles11Guest</prop>                      (no type: a string)
//       <file path="vm1/vm1.vmdk" size="1024"/>                      (files of a Datastore)
//     </object>
//   </inventory>
// A prop's type is a VimApi60 type (T or T[]) or int, long, short, boolean, dateTime, string.
// Performance values, CIM instances and events: see Inventory.Collector.cs.
namespace Stubs.VCenter
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Xml.Linq;
    using System.Xml.Serialization;
    using VimApi60;

    public sealed class ManagedObject
    {
        public string Type, Id, Name;
        public ManagedObject Parent;
        public readonly List<ManagedObject> Children = new List<ManagedObject>();
        public readonly Dictionary<string, object> Props = new Dictionary<string, object>();
        public readonly Dictionary<string, long> Files = new Dictionary<string, long>();

        public ManagedObjectReference Ref
        {
            get { return new ManagedObjectReference { type = Type, Value = Id }; }
        }

        public IEnumerable<string> Paths
        {
            get { return new[] { "name", "parent", "childEntity" }.Concat(Props.Keys).Where(p => Get(p) != null); }
        }

        // The value at a property path: a stored property, or a member reached from the longest
        // stored prefix ("summary.runtime.powerState" from a stored "summary"). Null if unset.
        public object Get(string path)
        {
            switch (path)
            {
                case "name": return Name;
                case "parent": return Parent == null ? null : Parent.Ref;
                case "childEntity": return Inventory.IsA(Type, "Folder") ? Children.Select(c => c.Ref).ToArray() : null;
            }
            object value;
            if (Props.TryGetValue(path, out value))
                return value;
            var key = Props.Keys.Where(k => path.StartsWith(k + ".")).OrderByDescending(k => k.Length).FirstOrDefault();
            if (key == null)
                return null;
            value = Props[key];
            foreach (var member in path.Substring(key.Length + 1).Split('.'))
            {
                var property = value == null ? null : value.GetType().GetProperty(member);
                var specified = property == null ? null : value.GetType().GetProperty(member + "Specified");
                if (property == null || (specified != null && !(bool)specified.GetValue(value, null)))
                    return null;
                value = property.GetValue(value, null);
            }
            return value;
        }
    }

    public sealed partial class Inventory
    {
        public const string Vim = "urn:vim25";

        // vim25 managed-object types and their base types, for the type tests of property and traversal specs.
        static readonly Dictionary<string, string> BaseType = new Dictionary<string, string>
        {
            { "Folder", "ManagedEntity" }, { "StoragePod", "Folder" }, { "Datacenter", "ManagedEntity" },
            { "ComputeResource", "ManagedEntity" }, { "ClusterComputeResource", "ComputeResource" },
            { "HostSystem", "ManagedEntity" }, { "VirtualMachine", "ManagedEntity" }, { "ResourcePool", "ManagedEntity" },
            { "VirtualApp", "ResourcePool" }, { "Datastore", "ManagedEntity" }, { "Network", "ManagedEntity" },
            { "DistributedVirtualPortgroup", "Network" }, { "DistributedVirtualSwitch", "ManagedEntity" },
            { "VmwareDistributedVirtualSwitch", "DistributedVirtualSwitch" },
        };

        static readonly Dictionary<string, Type> Primitive = new Dictionary<string, Type>
        {
            { "int", typeof(int) }, { "long", typeof(long) }, { "short", typeof(short) }, { "boolean", typeof(bool) },
            { "dateTime", typeof(DateTime) }, { "string", typeof(string) },
        };

        static readonly Dictionary<Tuple<Type, string>, XmlSerializer> Readers = new Dictionary<Tuple<Type, string>, XmlSerializer>();

        public string User, Password;
        public AboutInfo About;
        public ManagedObject Root;
        public readonly Dictionary<string, ManagedObject> Objects = new Dictionary<string, ManagedObject>();

        /// <summary>
        /// Only the types listed in BaseType have base types here. Any other type, such as Task,
        /// matches only its own name. The chain also stops at ManagedEntity and never reaches its
        /// vim25 base, ExtensibleManagedObject.
        /// </summary>
        public static bool IsA(string type, string wanted)
        {
            for (; type != null; BaseType.TryGetValue(type, out type))
                if (type == wanted)
                    return true;
            return false;
        }

        public ManagedObject Find(ManagedObjectReference mor)
        {
            ManagedObject mo;
            return mor != null && Objects.TryGetValue(mor.Value ?? "", out mo) && mo.Type == mor.type ? mo : null;
        }

        public static Inventory Load(string path)
        {
            var root = XDocument.Load(path).Root;
            XNamespace ns = Vim;
            var inv = new Inventory { User = (string)root.Attribute("user"), Password = (string)root.Attribute("password") };
            var about = root.Element(ns + "about");
            inv.About = about == null ? new AboutInfo() : (AboutInfo)Read(typeof(AboutInfo), about);
            var elements = new List<KeyValuePair<XElement, ManagedObject>>();
            foreach (var e in root.Descendants(ns + "object"))
            {
                var mo = new ManagedObject { Type = (string)e.Attribute("type"), Id = (string)e.Attribute("id"), Name = (string)e.Attribute("name") };
                inv.Objects.Add(mo.Id, mo);
                elements.Add(new KeyValuePair<XElement, ManagedObject>(e, mo));
            }
            foreach (var pair in elements)
            {
                var e = pair.Key;
                var mo = pair.Value;
                if (e.Parent.Name == ns + "object")
                {
                    mo.Parent = inv.Objects[(string)e.Parent.Attribute("id")];
                    mo.Parent.Children.Add(mo);
                }
                else if (inv.Root == null && mo.Type == "Folder")
                    inv.Root = mo;
                foreach (var file in e.Elements(ns + "file"))
                    mo.Files[(string)file.Attribute("path")] = (long?)file.Attribute("size") ?? 0;
                foreach (var prop in e.Elements(ns + "prop"))
                    mo.Props[(string)prop.Attribute("name")] = inv.Value(prop);
            }
            inv.LoadCollectorParts(root);
            return inv;
        }

        object Value(XElement prop)
        {
            var single = (string)prop.Attribute("ref");
            if (single != null)
                return Objects[single].Ref;
            var many = (string)prop.Attribute("refs");
            if (many != null)
                return many.Split((char[])null, StringSplitOptions.RemoveEmptyEntries).Select(id => Objects[id].Ref).ToArray();
            var name = (string)prop.Attribute("type") ?? "string";
            var array = name.EndsWith("[]");
            var element = array ? name.Substring(0, name.Length - 2) : name;
            Type type;
            if (!Primitive.TryGetValue(element, out type))
                type = typeof(DynamicData).Assembly.GetType("VimApi60." + element, true);
            return Read(array ? type.MakeArrayType() : type, prop);
        }

        static object Read(Type type, XElement element)
        {
            XmlSerializer reader;
            var key = Tuple.Create(type, element.Name.LocalName);
            lock (Readers)
                if (!Readers.TryGetValue(key, out reader))
                    Readers[key] = reader = new XmlSerializer(type, new XmlRootAttribute(element.Name.LocalName) { Namespace = Vim });
            using (var xml = element.CreateReader())
                return reader.Deserialize(xml);
        }
    }
}

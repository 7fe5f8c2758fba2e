// Stand-in for the Operations Manager SDK's management pack elements: classes with their
// properties and base class, relationship classes, and the ids of the system packs' elements.
// Element ids are made from "<pack name>!<element name>", so they match those of the real packs
// only in name.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.EnterpriseManagement.Configuration
{
    public abstract class ManagementPackElement
    {
        readonly ManagementPack _managementPack;

        internal ManagementPackElement(ManagementPack managementPack, string name, string subElementName = null)
        {
            _managementPack = managementPack;
            Name = subElementName ?? name;
            Id = ManagementGroupStore.NameId(managementPack.Name + "!" + name + (subElementName == null ? "" : "/" + subElementName));
            DisplayName = managementPack.GetDisplayName(name, subElementName) ?? Name;
        }

        public Guid Id { get; private set; }
        public string Name { get; private set; }
        public string DisplayName { get; private set; }

        public ManagementPack GetManagementPack()
        {
            return _managementPack;
        }

        public override string ToString()
        {
            return Name;
        }
    }

    /// <summary>A class or relationship class: abstract or not, with a base type.</summary>
    public abstract class ManagementPackType : ManagementPackElement
    {
        readonly string _base;

        internal ManagementPackType(ManagementPack managementPack, XElement definition)
            : base(managementPack, (string)definition.Attribute("ID"))
        {
            Abstract = (bool?)definition.Attribute("Abstract") ?? false;
            _base = (string)definition.Attribute("Base");
            Properties = definition.Elements("Property").Select(p => new ManagementPackProperty(managementPack, Name, p)).ToList();
        }

        public bool Abstract { get; private set; }
        internal IList<ManagementPackProperty> Properties { get; private set; }

        /// <summary>This type, its base, its base's base and so on.</summary>
        internal IEnumerable<ManagementPackType> TypeLineage
        {
            get
            {
                for (ManagementPackType type = this; type != null; type = type.GetManagementPack().Resolve<ManagementPackType>(type._base))
                    yield return type;
            }
        }

        /// <summary>Whether this type is the one of that id or derives from it within so many levels.</summary>
        internal bool IsA(Guid typeId, int levels = int.MaxValue)
        {
            return TypeLineage.TakeWhile((type, level) => level <= levels).Any(type => type.Id == typeId);
        }
    }

    public partial class ManagementPackClass : ManagementPackType
    {
        internal ManagementPackClass(ManagementPack managementPack, XElement definition)
            : base(managementPack, definition)
        {
        }

        internal IEnumerable<ManagementPackClass> Lineage
        {
            get { return TypeLineage.Cast<ManagementPackClass>(); }
        }

        internal ManagementPackProperty FindProperty(string name)
        {
            return Lineage.SelectMany(c => c.Properties).FirstOrDefault(p => p.Name == name);
        }
    }

    public partial class ManagementPackRelationship : ManagementPackType
    {
        internal ManagementPackRelationship(ManagementPack managementPack, XElement definition)
            : base(managementPack, definition)
        {
        }
    }

    public partial class ManagementPackProperty : ManagementPackElement
    {
        static readonly Dictionary<string, Type> Types = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase)
        {
            { "int", typeof(int) }, { "decimal", typeof(decimal) }, { "double", typeof(double) },
            { "guid", typeof(Guid) }, { "datetime", typeof(DateTime) }, { "bool", typeof(bool) }
        };

        internal ManagementPackProperty(ManagementPack managementPack, string typeName, XElement definition)
            : base(managementPack, typeName, (string)definition.Attribute("ID"))
        {
            Key = (bool?)definition.Attribute("Key") ?? false;
            Type type;
            ValueType = Types.TryGetValue((string)definition.Attribute("Type") ?? "", out type) ? type : typeof(string);
        }

        public bool Key { get; private set; }
        internal Type ValueType { get; private set; }

        internal object Parse(string text)
        {
            return ManagementGroupStore.ParseValue(ValueType, text);
        }
    }

    public static class SystemRelationship
    {
        public static readonly Guid Hosting = ManagementGroupStore.NameId("System.Library!System.Hosting");
    }

    public static class SystemMonitoringRelationship
    {
        public static readonly Guid HealthServiceShouldManageEntity = ManagementGroupStore.NameId("Microsoft.SystemCenter.Library!Microsoft.SystemCenter.HealthServiceShouldManageEntity");
    }

    public static class SystemManagementPack
    {
        public static readonly Guid SystemCenter = ManagementGroupStore.NameId("Microsoft.SystemCenter.Library");
    }
}

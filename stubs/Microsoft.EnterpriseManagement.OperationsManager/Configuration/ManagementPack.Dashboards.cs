// Stand-in for the Operations Manager SDK (dashboard data providers, 021): a pack's monitors,
// rules and image resources, read from its XML (Monitoring/Monitors with UnitMonitor,
// AggregateMonitor and DependencyMonitor elements (ID, Target, ParentMonitorID); Monitoring/Rules/
// Rule (ID, Target, Category, DataSources/DataSource whose content is the module's configuration);
// Resources/Image (ID, content: the image bytes in base64) and Presentation/ImageReferences/
// ImageReference (ElementID, ImageID)); classes' properties, relationships, base and connection;
// relationship classes' end points; the criteria of monitors, rules and relationship classes.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Xml.Linq;
using Microsoft.EnterpriseManagement.Common;

[assembly: InternalsVisibleTo("Microsoft.EnterpriseManagement.Presentation")]

namespace Microsoft.EnterpriseManagement.Configuration
{
    public partial class ManagementPack
    {
        List<ManagementPackElement> _monitoringElements;

        /// <summary>Monitors, rules and images of the pack.</summary>
        internal IList<ManagementPackElement> MonitoringElements
        {
            get
            {
                if (_monitoringElements == null)
                {
                    var monitoring = Source.Elements("Monitoring").ToList();
                    _monitoringElements = monitoring.Elements("Monitors").Elements().Select(e => (ManagementPackElement)new ManagementPackMonitor(this, e))
                        .Concat(monitoring.Elements("Rules").Elements("Rule").Select(e => new ManagementPackRule(this, e)))
                        .Concat(Source.Elements("Resources").Elements("Image").Select(e => new ManagementPackImage(this, e)))
                        .ToList();
                }
                return _monitoringElements;
            }
        }

        /// <summary>
        /// In this stub the search covers MonitoringElements, so monitors and rules are also found
        /// by name, and the only resources are Image elements. The SDK's GetResource looks up only
        /// the pack's resources.
        /// </summary>
        public T GetResource<T>(string resourceName) where T : ManagementPackElement
        {
            return MonitoringElements.OfType<T>().FirstOrDefault(r => r.Name == resourceName)
                   ?? throw new ObjectNotFoundException("Resource " + resourceName + " is not in " + Name + ".");
        }

        /// <summary>The images the pack's image references give the element.</summary>
        internal IEnumerable<ManagementPackImage> ImagesOf(ManagementPackElement element)
        {
            return Source.Elements("Presentation").Elements("ImageReferences").Elements("ImageReference")
                .Where(r => Resolve<ManagementPackClass>((string)r.Attribute("ElementID")) == element)
                .Select(r => ResolveImage((string)r.Attribute("ImageID"))).Where(i => i != null);
        }

        ManagementPackImage ResolveImage(string qualifiedName)
        {
            var parts = qualifiedName.Split('!');
            ManagementPackReference reference;
            var pack = parts.Length == 1 ? this
                : Store != null && References.TryGetValue(parts[0], out reference) ? Store.Packs.FirstOrDefault(p => p.Id == reference.Id) : null;
            return pack?.MonitoringElements.OfType<ManagementPackImage>().FirstOrDefault(i => i.Name == parts[parts.Length - 1]);
        }
    }

    public enum ManagementPackCategoryType
    {
        Custom,
        Alert,
        EventCollection,
        PerformanceCollection,
        StateCollection
    }

    public enum BaseClassTraversalDepth
    {
        None,
        Recursive
    }

    public class ManagementPackMonitor : ManagementPackElement
    {
        readonly string _target, _parent;

        internal ManagementPackMonitor(ManagementPack managementPack, XElement definition)
            : base(managementPack, (string)definition.Attribute("ID"))
        {
            _target = (string)definition.Attribute("Target");
            _parent = (string)definition.Attribute("ParentMonitorID");
        }

        public ManagementPackClass Target
        {
            get { return GetManagementPack().Resolve<ManagementPackClass>(_target); }
        }

        internal ManagementPackMonitor ParentMonitor
        {
            get
            {
                if (_parent == null)
                    return null;
                var parts = _parent.Split('!');
                var pack = GetManagementPack();
                ManagementPackReference reference;
                if (parts.Length == 2)
                    pack = pack.Store != null && pack.References.TryGetValue(parts[0], out reference) ? pack.Store.Packs.FirstOrDefault(p => p.Id == reference.Id) : null;
                return pack?.MonitoringElements.OfType<ManagementPackMonitor>().FirstOrDefault(m => m.Name == parts[parts.Length - 1]);
            }
        }
    }

    public class ManagementPackRule : ManagementPackElement
    {
        readonly string _target;

        internal ManagementPackRule(ManagementPack managementPack, XElement definition)
            : base(managementPack, (string)definition.Attribute("ID"))
        {
            _target = (string)definition.Attribute("Target");
            ManagementPackCategoryType category;
            // This stub's enumeration has five members, so a rule of any other category reads as
            // Custom, as does a rule with a missing or unrecognised Category. Discovery and
            // Maintenance are examples of categories that a pack file may give. The SDK's
            // enumeration has a member for each of these categories.
            Category = Enum.TryParse((string)definition.Element("Category"), out category) ? category : ManagementPackCategoryType.Custom;
            DataSourceCollection = definition.Elements("DataSources").Elements("DataSource").Select(d => new ManagementPackDataSourceModule(d)).ToList();
        }

        public ManagementPackCategoryType Category { get; private set; }

        /// <summary>The category under the name rule criteria use.</summary>
        public ManagementPackCategoryType CategoryOld
        {
            get { return Category; }
        }

        public IList<ManagementPackDataSourceModule> DataSourceCollection { get; private set; }

        public ManagementPackClass Target
        {
            get { return GetManagementPack().Resolve<ManagementPackClass>(_target); }
        }
    }

    public class ManagementPackDataSourceModule
    {
        internal ManagementPackDataSourceModule(XElement definition)
        {
            Name = (string)definition.Attribute("ID");
            Configuration = string.Concat(definition.Nodes().Select(n => n.ToString()));
        }

        public string Name { get; private set; }

        /// <summary>The module's configuration: the XML of the data source element's content.</summary>
        public string Configuration { get; private set; }
    }

    public class ManagementPackImage : ManagementPackElement
    {
        internal ManagementPackImage(ManagementPack managementPack, XElement definition)
            : base(managementPack, (string)definition.Attribute("ID"))
        {
            Data = Convert.FromBase64String(definition.Value.Trim());
        }

        internal byte[] Data { get; private set; }
    }

    public class ManagementPackElementReference<T> where T : ManagementPackElement
    {
        readonly T _element;

        internal ManagementPackElementReference(T element)
        {
            _element = element;
        }

        public T GetElement()
        {
            return _element;
        }
    }

    public class ManagementPackRelationshipEndpoint
    {
        internal ManagementPackRelationshipEndpoint(ManagementPackClass type)
        {
            Type = type;
        }

        public ManagementPackClass Type { get; private set; }
    }

    public partial class ManagementPackClass
    {
        /// <summary>A connection to the management group the class is imported into.</summary>
        public EnterpriseManagementGroup ManagementGroup
        {
            get
            {
                var store = GetManagementPack().Store ?? throw new InvalidOperationException("The class " + Name + " is not imported into a management group.");
                return new Microsoft.EnterpriseManagement.ManagementGroup(store);
            }
        }

        /// <summary>The base class; null for a class with none.</summary>
        public ManagementPackElementReference<ManagementPackClass> Base
        {
            get
            {
                var baseClass = Lineage.Skip(1).FirstOrDefault();
                return baseClass == null ? null : new ManagementPackElementReference<ManagementPackClass>(baseClass);
            }
        }

        public IList<ManagementPackProperty> GetProperties(BaseClassTraversalDepth traversalDepth)
        {
            return (traversalDepth == BaseClassTraversalDepth.Recursive ? Lineage.SelectMany(c => c.Properties) : Properties).ToList();
        }

        public bool TryGetProperty(Guid id, out ManagementPackProperty property)
        {
            property = Lineage.SelectMany(c => c.Properties).FirstOrDefault(p => p.Id == id);
            return property != null;
        }

        /// <summary>The relationship classes whose source is this class (recursive: or a class it derives from).</summary>
        public IList<ManagementPackRelationship> GetRelationshipsWhereSource(DerivedClassTraversalDepth traversalDepth)
        {
            var store = GetManagementPack().Store;
            if (store == null)
                return new List<ManagementPackRelationship>();
            lock (store)
                return store.Packs.SelectMany(p => p.Elements).OfType<ManagementPackRelationship>()
                    .Where(r => r.Source != null && (traversalDepth == DerivedClassTraversalDepth.None ? r.Source.Type == this : IsA(r.Source.Type.Id)))
                    .ToList();
        }
    }

    public partial class ManagementPackRelationship
    {
        public ManagementPackRelationshipEndpoint Source
        {
            get { return Endpoint("Source"); }
        }

        public ManagementPackRelationshipEndpoint Target
        {
            get { return Endpoint("Target"); }
        }

        ManagementPackRelationshipEndpoint Endpoint(string end)
        {
            var type = GetManagementPack().Source.Descendants("RelationshipType").Where(r => (string)r.Attribute("ID") == Name)
                .Elements(end).Select(e => GetManagementPack().Resolve<ManagementPackClass>((string)e.Attribute("Type"))).FirstOrDefault();
            return type == null ? null : new ManagementPackRelationshipEndpoint(type);
        }
    }

    public partial class ManagementPackProperty
    {
        public Type SystemType
        {
            get { return ValueType; }
        }

        /// <summary>The property's type as the pack names it.</summary>
        public string Type
        {
            get { return (string)Definition.Attribute("Type") ?? "string"; }
        }

        public string Description
        {
            get
            {
                var owner = Owner;
                return GetManagementPack().Source.Elements("LanguagePacks").Elements("LanguagePack").Elements("DisplayStrings").Elements("DisplayString")
                    .Where(d => (string)d.Attribute("ElementID") == owner.Name && (string)d.Attribute("SubElementID") == Name)
                    .Select(d => (string)d.Element("Description")).FirstOrDefault();
            }
        }

        /// <summary>The name an instance's value goes by: the property's name.</summary>
        public string InstanceName
        {
            get { return Name; }
        }

        public int Scale
        {
            get { return (int?)Definition.Attribute("Scale") ?? 0; }
        }

        ManagementPackClass Owner
        {
            get { return GetManagementPack().Elements.OfType<ManagementPackClass>().First(c => c.Properties.Contains(this)); }
        }

        XElement Definition
        {
            get
            {
                var owner = Owner;
                return GetManagementPack().Source.Descendants("ClassType").Where(c => (string)c.Attribute("ID") == owner.Name)
                    .Elements("Property").First(p => (string)p.Attribute("ID") == Name);
            }
        }
    }

    public class ManagementPackRelationshipCriteria : QueryCriteria
    {
        public ManagementPackRelationshipCriteria(string criteria) : base(criteria)
        {
        }
    }

    public class ManagementPackMonitorCriteria : QueryCriteria
    {
        public ManagementPackMonitorCriteria(string criteria) : base(criteria)
        {
        }
    }

    public class ManagementPackRuleCriteria : QueryCriteria
    {
        public ManagementPackRuleCriteria(string criteria) : base(criteria)
        {
        }
    }
}

// Stand-in for the Operations Manager SDK's management pack, its references and its criteria.
// A pack is read from the XML pack file format: ManagementPack/Manifest (Identity ID and Version,
// Name, References/Reference[@Alias] with ID, Version, PublicKeyToken), TypeDefinitions/EntityTypes
// (ClassTypes/ClassType with Property elements, RelationshipTypes/RelationshipType with Source and
// Target) and LanguagePacks (DisplayString names). Sealed packs (.mp) are the same XML here, with
// the signing key's token in Manifest/Identity/PublicKeyToken. Ids are made from the names.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Microsoft.EnterpriseManagement.Common;

namespace Microsoft.EnterpriseManagement.Configuration
{
    public partial class ManagementPack : IDisposable
    {
        internal readonly XElement Source;
        internal readonly ManagementGroupStore Store;
        internal readonly List<ManagementPackElement> Elements;
        readonly Dictionary<string, XElement> _displayStrings;

        /// <summary>Reads a pack file (.xml or .mp).</summary>
        public ManagementPack(string filePath)
            : this(XElement.Load(filePath), null)
        {
        }

        internal ManagementPack(XElement source, ManagementGroupStore store)
        {
            Source = source;
            Store = store;
            var manifest = source.Element("Manifest");
            var identity = manifest.Element("Identity");
            Name = (string)identity.Element("ID");
            Version = Version.Parse((string)identity.Element("Version"));
            KeyToken = (string)identity.Element("PublicKeyToken");
            Id = ManagementGroupStore.NameId(Name);
            References = manifest.Elements("References").Elements("Reference").ToDictionary(r => (string)r.Attribute("Alias"), r => new ManagementPackReference(r));
            var languagePacks = source.Elements("LanguagePacks").Elements("LanguagePack").ToList();
            var languagePack = languagePacks.FirstOrDefault(l => (string)l.Attribute("ID") == "ENU") ?? languagePacks.FirstOrDefault();
            _displayStrings = (languagePack?.Elements("DisplayStrings").Elements("DisplayString") ?? Enumerable.Empty<XElement>())
                .ToDictionary(d => (string)d.Attribute("ElementID") + "/" + (string)d.Attribute("SubElementID"), d => d);
            DisplayName = (string)manifest.Element("Name") ?? GetDisplayName(Name, null) ?? Name;
            var entityTypes = source.Elements("TypeDefinitions").Elements("EntityTypes").ToList();
            Elements = entityTypes.Elements("ClassTypes").Elements("ClassType").Select(e => (ManagementPackElement)new ManagementPackClass(this, e))
                .Concat(entityTypes.Elements("RelationshipTypes").Elements("RelationshipType").Select(e => new ManagementPackRelationship(this, e)))
                .ToList();
        }

        public Guid Id { get; private set; }
        public string Name { get; private set; }
        public string DisplayName { get; private set; }
        public Version Version { get; private set; }
        public string KeyToken { get; private set; }

        public bool Sealed
        {
            get { return !string.IsNullOrEmpty(KeyToken); }
        }

        /// <summary>By alias.</summary>
        public IDictionary<string, ManagementPackReference> References { get; private set; }

        public ManagementPackClass GetClass(string name)
        {
            return Elements.OfType<ManagementPackClass>().FirstOrDefault(c => c.Name == name)
                   ?? throw new ObjectNotFoundException("Class " + name + " is not in " + Name + ".");
        }

        internal string GetDisplayName(string elementId, string subElementId)
        {
            XElement displayString;
            return _displayStrings.TryGetValue(elementId + "/" + subElementId, out displayString) ? (string)displayString.Element("Name") : null;
        }

        /// <summary>
        /// An element named "Alias!Name" (in the referenced pack, once it is in a management group)
        /// or "Name" (in this pack); null when it cannot be found.
        /// </summary>
        internal T Resolve<T>(string qualifiedName) where T : ManagementPackElement
        {
            if (string.IsNullOrEmpty(qualifiedName))
                return null;
            var parts = qualifiedName.Split('!');
            ManagementPackReference reference;
            var pack = parts.Length == 1 ? this
                : Store != null && References.TryGetValue(parts[0], out reference) ? Store.Packs.FirstOrDefault(p => p.Id == reference.Id) : null;
            return pack?.Elements.OfType<T>().FirstOrDefault(e => e.Name == parts[parts.Length - 1]);
        }

        /// <summary>A pack here holds no file or stream open.</summary>
        public void Dispose()
        {
        }

        public override string ToString()
        {
            return Name;
        }
    }

    public class ManagementPackReference
    {
        internal ManagementPackReference(XElement reference)
        {
            Alias = (string)reference.Attribute("Alias");
            Name = (string)reference.Element("ID");
            Version = Version.Parse((string)reference.Element("Version"));
            KeyToken = (string)reference.Element("PublicKeyToken");
            Id = ManagementGroupStore.NameId(Name);
        }

        public string Alias { get; private set; }
        public Guid Id { get; private set; }
        public string Name { get; private set; }
        public Version Version { get; private set; }
        public string KeyToken { get; private set; }
    }

    public class ManagementPackCriteria : QueryCriteria
    {
        public ManagementPackCriteria(string criteria) : base(criteria)
        {
        }
    }
}

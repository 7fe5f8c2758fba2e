// Stand-in for the Operations Manager SDK's service objects of a management group (packs, types,
// objects, administration, type cache): each query reads the in-memory management group.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EnterpriseManagement.Administration;
using Microsoft.EnterpriseManagement.Common;
using Microsoft.EnterpriseManagement.Configuration;
using Microsoft.EnterpriseManagement.Monitoring;

namespace Microsoft.EnterpriseManagement
{
    public sealed class ManagementPackManagement
    {
        readonly EnterpriseManagementGroup _group;

        internal ManagementPackManagement(EnterpriseManagementGroup group)
        {
            _group = group;
        }

        public IList<ManagementPack> GetManagementPacks()
        {
            return GetManagementPacks(new ManagementPackCriteria(string.Empty));
        }

        public IList<ManagementPack> GetManagementPacks(ManagementPackCriteria criteria)
        {
            lock (_group.Store)
                return _group.Store.Packs.Where(criteria.Match).ToList();
        }

        public ManagementPack GetManagementPack(Guid id)
        {
            lock (_group.Store)
                return _group.Store.Packs.FirstOrDefault(p => p.Id == id) ?? throw new ObjectNotFoundException("Management pack " + id + " is not imported.");
        }

        /// <summary>The pack of exactly this name, key token and version.</summary>
        public ManagementPack GetManagementPack(string name, string keyToken, Version version)
        {
            lock (_group.Store)
                return _group.Store.Packs.FirstOrDefault(p => p.Name == name && p.Version == version
                           && string.Equals(p.KeyToken ?? "", keyToken ?? "", StringComparison.OrdinalIgnoreCase))
                       ?? throw new ObjectNotFoundException("Management pack " + name + " " + version + " is not imported.");
        }

        public void ImportManagementPack(ManagementPack managementPack)
        {
            _group.Store.Import(managementPack);
        }
    }

    public sealed partial class EntityTypeManagement
    {
        readonly EnterpriseManagementGroup _group;

        internal EntityTypeManagement(EnterpriseManagementGroup group)
        {
            _group = group;
        }

        public ManagementPackClass GetClass(string name, ManagementPack managementPack)
        {
            lock (_group.Store)
                return _group.Store.Packs.Where(p => p.Id == managementPack.Id).SelectMany(p => p.Elements)
                           .OfType<ManagementPackClass>().FirstOrDefault(c => c.Name == name)
                       ?? throw new ObjectNotFoundException("Class " + name + " is not in " + managementPack.Name + ".");
        }

        public ManagementPackRelationship GetRelationshipClass(Guid id)
        {
            lock (_group.Store)
                return _group.Store.FindElement<ManagementPackRelationship>(e => e.Id == id)
                       ?? throw new ObjectNotFoundException("Relationship class " + id + " is not imported.");
        }
    }

    public sealed partial class EntityObjectManagement
    {
        readonly EnterpriseManagementGroup _group;

        internal EntityObjectManagement(EnterpriseManagementGroup group)
        {
            _group = group;
        }

        /// <summary>The objects of the class and of every class derived from it.</summary>
        public IObjectReader<T> GetObjectReader<T>(ManagementPackClass managementPackClass, ObjectQueryOptions queryOptions)
            where T : EnterpriseManagementObject
        {
            // The queryOptions argument is ignored here, and every object carries all its values,
            // whereas in the SDK the options choose which properties of the objects are loaded.
            return new ObjectReader<T>(_group.Read<T>(r => r.Class.IsA(managementPackClass.Id)));
        }

        public T GetObject<T>(Guid id, ObjectQueryOptions queryOptions) where T : EnterpriseManagementObject
        {
            // As in GetObjectReader, queryOptions is ignored here, whereas the SDK uses it to
            // choose which properties it loads.
            return _group.Read<T>(r => r.Id == id).FirstOrDefault() ?? throw new ObjectNotFoundException("Object " + id + " does not exist.");
        }

        /// <summary>
        /// The relationships of the class (and of classes derived from it, as deep as the derived
        /// depth says) that target the object; recursive traversal follows their sources on.
        /// </summary>
        public IList<EnterpriseManagementRelationshipObject<T>> GetRelationshipObjectsWhereTarget<T>(Guid targetObjectId,
            ManagementPackRelationship relationshipClass, DerivedClassTraversalDepth derivedClassTraversalDepth,
            TraversalDepth traversalDepth, ObjectQueryOptions queryOptions) where T : EnterpriseManagementObject
        {
            var store = _group.Store;
            var result = new List<EnterpriseManagementRelationshipObject<T>>();
            var targets = new Queue<Guid>(new[] { targetObjectId });
            var seen = new HashSet<Guid> { targetObjectId };
            lock (store)
                while (targets.Count > 0)
                {
                    var target = targets.Dequeue();
                    foreach (var relationship in store.Relationships.Where(r => r.TargetId == target && r.Class.IsA(relationshipClass.Id, (int)derivedClassTraversalDepth)))
                    {
                        result.Add(new EnterpriseManagementRelationshipObject<T>(relationship.Id, relationship.Class,
                            _group.Read<T>(store.Get(relationship.SourceId)), _group.Read<T>(store.Get(relationship.TargetId))));
                        if (traversalDepth == TraversalDepth.Recursive && seen.Add(relationship.SourceId))
                            targets.Enqueue(relationship.SourceId);
                    }
                }
            return result;
        }
    }

    public sealed class AdministrationManagement
    {
        readonly EnterpriseManagementGroup _group;

        internal AdministrationManagement(EnterpriseManagementGroup group)
        {
            _group = group;
        }

        public IList<ManagementServicePool> GetManagementServicePools()
        {
            lock (_group.Store)
                return _group.Store.Pools.Select(p => new ManagementServicePool(p.Id, p.DisplayName, (ManagementGroup)_group,
                    p.Members.Select(_group.Store.Get).Where(m => m != null).Select(_group.Read<MonitoringObject>).ToList())).ToList();
        }
    }

    public sealed class TypeCacheManagement
    {
        internal TypeCacheManagement()
        {
        }

        /// <summary>Types are read from the management group on every call: nothing is cached to refresh.</summary>
        public void RefreshTypeCache()
        {
        }
    }
}

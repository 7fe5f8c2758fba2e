// Stand-in for the Operations Manager SDK's instance types: objects with property values read from
// or written to the in-memory management group, relationship objects, object readers and the
// query options and traversal depths of the queries.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EnterpriseManagement.Configuration;

namespace Microsoft.EnterpriseManagement.Common
{
    public enum DerivedClassTraversalDepth
    {
        None = 0,
        OneLevel = 1,
        Recursive = int.MaxValue
    }

    public enum TraversalDepth
    {
        OneLevel,
        Recursive
    }

    public partial class ObjectQueryOptions
    {
        public static ObjectQueryOptions Default
        {
            get { return new ObjectQueryOptions(); }
        }
    }

    public interface IObjectReader<T> : IEnumerable<T>
    {
        int Count { get; }
    }

    /// <summary>
    /// This stub's reader is a plain list that holds every item from the start, whereas the SDK's
    /// object reader fetches its results from the management server as they are read.
    /// </summary>
    internal sealed class ObjectReader<T> : List<T>, IObjectReader<T>
    {
        internal ObjectReader(IEnumerable<T> items) : base(items)
        {
        }
    }

    /// <summary>An object of a class, with its property values by property name.</summary>
    public partial class EnterpriseManagementObject
    {
        internal readonly Dictionary<string, object> Values;
        internal readonly ManagementPackClass Class;

        internal EnterpriseManagementObject(ManagementGroup managementGroup, ManagementPackClass managementPackClass, Guid id, Dictionary<string, object> values, bool isNew)
        {
            ManagementGroup = managementGroup;
            Class = managementPackClass;
            Id = id;
            Values = values;
            IsNew = isNew;
        }

        public Guid Id { get; private set; }
        public ManagementGroup ManagementGroup { get; private set; }
        public bool IsNew { get; private set; }

        public string DisplayName
        {
            get
            {
                object name;
                return Values.TryGetValue("DisplayName", out name) ? name as string : null;
            }
        }

        /// <summary>The key property values, or the display name for a class with no key.</summary>
        public string Name
        {
            get
            {
                var keys = Class.Lineage.SelectMany(c => c.Properties).Where(p => p.Key).Select(p => Convert.ToString(this[null, p.Name].Value)).ToList();
                return keys.Count > 0 ? string.Join(";", keys) : DisplayName;
            }
        }

        public string FullName
        {
            get { return Class.Name + ":" + Name; }
        }

        /// <summary>The property of that name in the class (null: the object's class) or its bases; null where they have none.</summary>
        public EnterpriseManagementSimpleObject this[ManagementPackClass managementPackClass, string propertyName]
        {
            get
            {
                var property = (managementPackClass ?? Class).FindProperty(propertyName);
                return property == null ? null : new EnterpriseManagementSimpleObject(this, property);
            }
        }

        public ManagementPackClass GetLeastDerivedNonAbstractClass()
        {
            return Class.Lineage.Last(c => !c.Abstract);
        }

        public override string ToString()
        {
            return FullName;
        }
    }

    public partial class EnterpriseManagementSimpleObject
    {
        readonly EnterpriseManagementObject _owner;

        internal EnterpriseManagementSimpleObject(EnterpriseManagementObject owner, ManagementPackProperty property)
        {
            _owner = owner;
            Type = property;
        }

        public ManagementPackProperty Type { get; private set; }

        public object Value
        {
            get
            {
                object value;
                return _owner.Values.TryGetValue(Type.Name, out value) ? value : null;
            }
            set { _owner.Values[Type.Name] = value; }
        }
    }

    /// <summary>A new object, written to the management group by discovery data.</summary>
    public class CreatableEnterpriseManagementObject : EnterpriseManagementObject
    {
        public CreatableEnterpriseManagementObject(ManagementGroup managementGroup, ManagementPackClass managementPackClass)
            : base(managementGroup, managementPackClass, Guid.Empty, new Dictionary<string, object>(), true)
        {
        }
    }

    public class EnterpriseManagementRelationshipObject<T> where T : EnterpriseManagementObject
    {
        internal readonly ManagementPackRelationship Class;

        internal EnterpriseManagementRelationshipObject(Guid id, ManagementPackRelationship relationshipClass, T source, T target)
        {
            Id = id;
            Class = relationshipClass;
            SourceObject = source;
            TargetObject = target;
        }

        public Guid Id { get; private set; }
        public T SourceObject { get; protected set; }
        public T TargetObject { get; protected set; }
    }

    /// <summary>A new relationship, written to the management group by discovery data.</summary>
    public class CreatableEnterpriseManagementRelationshipObject : EnterpriseManagementRelationshipObject<EnterpriseManagementObject>
    {
        public CreatableEnterpriseManagementRelationshipObject(ManagementGroup managementGroup, ManagementPackRelationship relationshipClass)
            : base(Guid.Empty, relationshipClass, null, null)
        {
        }

        public void SetSource(EnterpriseManagementObject source)
        {
            SourceObject = source;
        }

        public void SetTarget(EnterpriseManagementObject target)
        {
            TargetObject = target;
        }
    }
}

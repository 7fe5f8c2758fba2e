// Stand-in for the Operations Manager console's presentation data model: data types with named,
// typed properties, data objects holding a value per property, and typed collections of them.
// ObservableDataModel keeps them in memory; its objects and collections announce their changes.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;

namespace Microsoft.EnterpriseManagement.Presentation.DataAccess
{
    /// <summary>
    /// The in-memory model keeps its types in one list, where names are unique and a base type must
    /// exist before a type that extends it is created. A type finds a property first among its own
    /// and then up its chain of base types, and lists its base types' properties ahead of its own.
    /// A data object stores only the values it was given, so an unset property also reads null, and
    /// it raises PropertyChanged after each value is stored. A collection is its own collection
    /// type, named by the type name it was created with, which is null from CreateCollection().
    /// </summary>
    public interface IDataObject
    {
        IDataType Type { get; }

        /// <summary>A property the type does not have reads null; setting one throws.</summary>
        object this[string propertyName] { get; set; }
    }

    public interface IDataObjectCollectionType
    {
        string Name { get; }
    }

    public interface IDataObjectCollection : ICollection<IDataObject>
    {
        IDataObjectCollectionType Type { get; }
    }

    public interface IDataProperty
    {
        string Name { get; }
        Type Type { get; }
    }

    public interface IDataPropertyCollection : IEnumerable<IDataProperty>
    {
        /// <summary>Null when the type has no property of that name.</summary>
        IDataProperty this[string name] { get; }
        IDataProperty FindProperty(string name);
        IDataProperty Create(string name, Type type);
    }

    public interface IDataType
    {
        string Name { get; }

        /// <summary>The type this one extends (its properties are this one's too); null for none.</summary>
        IDataType BaseType { get; }
        IDataPropertyCollection Properties { get; }
    }

    public interface IDataTypeCollection : IEnumerable<IDataType>
    {
        /// <summary>Null when the model has no type of that name.</summary>
        IDataType this[string name] { get; }
        IDataType Create(string name);
        IDataType Create(string name, string baseTypeName);
    }

    public interface IDataModel
    {
        IDataTypeCollection Types { get; }
        IDataObjectCollection CreateCollection();
        IDataObjectCollection CreateCollection(string typeName);
        IDataObject CreateInstance(IDataType type);
    }

    /// <summary>An in-memory data model.</summary>
    public class ObservableDataModel : IDataModel
    {
        readonly DataTypeCollection _types = new DataTypeCollection();

        public IDataTypeCollection Types
        {
            get { return _types; }
        }

        public IDataObjectCollection CreateCollection()
        {
            return CreateCollection(null);
        }

        public virtual IDataObjectCollection CreateCollection(string typeName)
        {
            return new ObservableDataObjectCollection(typeName);
        }

        public virtual IDataObject CreateInstance(IDataType type)
        {
            if (type == null)
                throw new ArgumentNullException("type");
            return new ObservableDataObject(type);
        }

        sealed class DataTypeCollection : IDataTypeCollection
        {
            readonly List<IDataType> _types = new List<IDataType>();

            public IDataType this[string name]
            {
                get
                {
                    lock (_types)
                        return _types.FirstOrDefault(t => t.Name == name);
                }
            }

            public IDataType Create(string name)
            {
                return Create(name, null);
            }

            public IDataType Create(string name, string baseTypeName)
            {
                if (string.IsNullOrEmpty(name))
                    throw new ArgumentNullException("name");
                lock (_types)
                {
                    if (this[name] != null)
                        throw new ArgumentException("The data type " + name + " exists.");
                    var baseType = baseTypeName == null ? null : this[baseTypeName] ?? throw new ArgumentException("No data type " + baseTypeName + ".");
                    var type = new DataType(name, baseType);
                    _types.Add(type);
                    return type;
                }
            }

            public IEnumerator<IDataType> GetEnumerator()
            {
                lock (_types)
                    return _types.ToList().GetEnumerator();
            }

            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
            {
                return GetEnumerator();
            }
        }

        sealed class DataType : IDataType, IDataPropertyCollection
        {
            readonly List<IDataProperty> _properties = new List<IDataProperty>();

            public DataType(string name, IDataType baseType)
            {
                Name = name;
                BaseType = baseType;
            }

            public string Name { get; private set; }
            public IDataType BaseType { get; private set; }

            public IDataPropertyCollection Properties
            {
                get { return this; }
            }

            public IDataProperty this[string name]
            {
                get { return FindProperty(name); }
            }

            public IDataProperty FindProperty(string name)
            {
                lock (_properties)
                    return _properties.FirstOrDefault(p => p.Name == name) ?? BaseType?.Properties.FindProperty(name);
            }

            public IDataProperty Create(string name, Type type)
            {
                if (string.IsNullOrEmpty(name))
                    throw new ArgumentNullException("name");
                lock (_properties)
                {
                    if (FindProperty(name) != null)
                        throw new ArgumentException("The data type " + Name + " has a property " + name + ".");
                    var property = new DataProperty { Name = name, Type = type ?? typeof(object) };
                    _properties.Add(property);
                    return property;
                }
            }

            public IEnumerator<IDataProperty> GetEnumerator()
            {
                lock (_properties)
                    return (BaseType == null ? _properties : BaseType.Properties.Concat(_properties)).ToList().GetEnumerator();
            }

            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
            {
                return GetEnumerator();
            }

            public override string ToString()
            {
                return Name;
            }
        }

        sealed class DataProperty : IDataProperty
        {
            public string Name { get; set; }
            public Type Type { get; set; }
        }

        sealed class ObservableDataObject : IDataObject, INotifyPropertyChanged
        {
            readonly Dictionary<string, object> _values = new Dictionary<string, object>();

            public ObservableDataObject(IDataType type)
            {
                Type = type;
            }

            public event PropertyChangedEventHandler PropertyChanged;

            public IDataType Type { get; private set; }

            public object this[string propertyName]
            {
                get
                {
                    object value;
                    lock (_values)
                        return _values.TryGetValue(propertyName, out value) ? value : null;
                }
                set
                {
                    if (Type.Properties.FindProperty(propertyName) == null)
                        throw new ArgumentException("The data type " + Type.Name + " has no property " + propertyName + ".", "propertyName");
                    lock (_values)
                        _values[propertyName] = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
                }
            }

            public override string ToString()
            {
                return Type.Name;
            }
        }

        sealed class ObservableDataObjectCollection : ObservableCollection<IDataObject>, IDataObjectCollection, IDataObjectCollectionType
        {
            readonly string _typeName;

            public ObservableDataObjectCollection(string typeName)
            {
                _typeName = typeName;
            }

            IDataObjectCollectionType IDataObjectCollection.Type
            {
                get { return this; }
            }

            string IDataObjectCollectionType.Name
            {
                get { return _typeName; }
            }

            bool ICollection<IDataObject>.IsReadOnly
            {
                get { return false; }
            }
        }
    }
}

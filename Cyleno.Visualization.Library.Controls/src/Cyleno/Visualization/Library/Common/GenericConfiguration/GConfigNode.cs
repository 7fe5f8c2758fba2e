/*
 * Builds and converts a tree of named configuration nodes, each holding a Type string and a string
 * Value, to and from the data-access layer's IDataObject and IDataObjectCollection types. Simple
 * values are stored as text under an xsd-style type name. Objects and collections become nodes
 * typed ComplexTypeName; their Value holds the data type name and their children hold the
 * properties or the indexed elements "[0]", "[1]" and so on. Nested converter classes walk a data
 * object's properties recursively, pick one of four strategies per property, and use the
 * XsdSimpleValueType table to map between system types, xsd names and text. AsDataObject and
 * AsDataObjectCollection rebuild data objects from the tree, while ToDataObject flattens it into
 * parent-linked records that the IEnumerable constructor reads back.
 */
using Microsoft.EnterpriseManagement.Presentation.DataAccess;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using Cyleno.Dev.ADT.AbstractTree;
using Cyleno.MP.Toolkit;
namespace Cyleno.Visualization.Library.Common.GenericConfiguration
{
    /// <summary>
    /// The root, built by either public constructor, has no parent, a null Name and an empty Id.
    /// </summary>
    public class GConfigNode :
        GNode<GConfigNode>
    {
        /// <summary>
        /// Joins names into Ids and splits paths in TryGetNode; the Name setter rejects it so that
        /// splitting a path stays unambiguous.
        /// </summary>
        private const char IdPathSeparator = '/';

        /// <summary>
        /// Data type id of the flat per-node records written by ToDataObject; a collection of them
        /// uses this id plus "[]".
        /// </summary>
        internal const string NodeXsd = "xsd://Cyleno.Visualization.Library!Cyleno.Visualization.Library.DataSourceTypes/Node";
        #region Constructors
        public GConfigNode()
            : base(null)
        {
        }

        /// <summary>
        /// Rebuilds a tree under this new root from flat records such as those ToDataObject writes,
        /// each with Parent, Name, Type and Value properties. Records are read in order and every
        /// created node is indexed by its Id, so a record finds its parent only if the parent's
        /// record came earlier. An empty or null Parent, or one not yet seen, attaches the node to
        /// the root. Two records that give the same Id make Dictionary.Add throw ArgumentException.
        /// </summary>
        public GConfigNode(IEnumerable<IDataObject> treeNodes)
            : base(null)
        {
            if (treeNodes == null) throw new ArgumentNullException("treeNodes");

            var parents = new Dictionary<string, GConfigNode>();

            // Copies only when the input is not already a list, so the sequence is enumerated
            // once.
            IList<IDataObject> l = treeNodes as IList<IDataObject> ?? new List<IDataObject>(treeNodes);

            for (int i = 0; i < l.Count; i++)
            {
                string parent = l[i].Property<string>("Parent");

                GConfigNode node = null;
                if (parent == null || parent.Length == 0)
                {
                    node = NewChildInternal(l[i]);
                }
                else
                {
                    parents.TryGetValue(parent, out node);
                    // Example: a record with Parent "" and Name "a", then one with Parent "/a" and
                    // Name "b", give root child "a" with Id "/a", then "b" under it with Id
                    // "/a/b".
                    node = (node ?? this).NewChildInternal(l[i]);
                }
                parents.Add(node.Id, node);
            }
        }

        /// <summary>
        /// Reads one flat record; Name and Type go through their validating setters, so a blank
        /// name or type throws, and a non-null Value is stored via ToString.
        /// </summary>
        private GConfigNode(GConfigNode parent, IDataObject data)
            : base(parent)
        {
            Name = (string)data["Name"];
            Type = (string)data["Type"];

            object value = data["Value"];

            if (value != null)
            {
                Value = value.ToString();
            }
        }

        /// <summary>
        /// Bare constructor for converters and factory methods, which then set Name, Type and Value
        /// through object initializers.
        /// </summary>
        private GConfigNode(GConfigNode parent)
            : base(parent)
        {
        }
        #endregion

        protected override GConfigNode GNodeThis { get { return this; } }

        /// <summary>
        /// Returns the first direct child with the given name; when there is no match it throws
        /// ArgumentException rather than returning null.
        /// </summary>
        public GConfigNode this[string name]
        {
            get
            {
                GConfigNode node = GNodeChildren.FirstOrDefault(a => a.Name == name);

                if (node == null) throw new ArgumentException("name");

                return node;
            }
        }

        /// <summary>
        /// Walks down direct children one path segment at a time, e.g. "a/b" finds child "a" of
        /// this node and then that node's child "b". On failure it returns false with node set to
        /// null. Paths are relative to this node and have no leading separator: the Id form "/a/b"
        /// yields an empty first segment, which a name accepted by the Name setter can never equal.
        /// </summary>
        public bool TryGetNode(string path, out GConfigNode node)
        {
            if (string.IsNullOrWhiteSpace(path)) throw new ArgumentNullException("path");

            bool result = true;
            node = this;

            var splittedPath = path.Split(new char[] { IdPathSeparator });
            for (int i = 0; i < splittedPath.Length; i++)
            {
                node = node.GNodeChildren.FirstOrDefault(a => a.Name == splittedPath[i]);

                if (node == null)
                {
                    result = false;
                    break;
                }
            }

            return result;
        }

        #region Properties
        /// <summary>
        /// Computed on first read and then cached in _nodeid: empty for the root, otherwise the
        /// parent's Id plus '/' plus Name, so a root child "a" gets "/a" and its child "b" gets
        /// "/a/b".
        /// </summary>
        public string Id
        {
            get
            {
                if (_nodeid == null)
                {
                    if (GNodeParent == null)
                    {
                        _nodeid = string.Empty;
                    }
                    else
                    {
                        _nodeid = GNodeParent.Id + IdPathSeparator + Name;
                    }
                }

                return _nodeid;
            }
        }

        public string Name
        {
            get { return _name; }
            private set
            {
                // Whitespace-only names also throw ArgumentNullException, not ArgumentException.
                if (string.IsNullOrWhiteSpace(value))
                    throw new ArgumentNullException("Name");

                if (value.IndexOf(IdPathSeparator) >= 0)
                    throw new ArgumentException("Name cannot contain '/' characters.");

                _name = value;
            }
        }

        public string Type
        {
            get { return _type; }
            private set
            {
                if (string.IsNullOrWhiteSpace(value))
                    throw new ArgumentException("Type");
                _type = value;
            }
        }

        /// <summary>
        /// Holds simple values as text or, for complex nodes, the data type name, which ends with
        /// "[]" for collections.
        /// </summary>
        public string Value
        {
            get { return _value; }
            private set { _value = value; }
        }

        public bool IsRoot { get { return GNodeParent == null; } }

        private bool IsXsdType { get { return Type.StartsWith(XsdProtocol); } }

        private bool IsComplexType { get { return Type == ComplexTypeName; } }

        private bool IsCollectionType { get { return (IsComplexType ? (Value ?? string.Empty) : Type).EndsWith(CollectionTypeSuffix); } }
        #endregion

        /// <summary>
        /// Replaces all children with one child per property of the object's type, each converted
        /// by DataPropertyConverter; this node's own Type and Value stay as they are.
        /// </summary>
        public void SetNodeValue(IDataObject dataObject)
        {
            if (dataObject == null) throw new ArgumentNullException("dataObject");

            // first remove all child nodes
            while (GNodeChildren.Count > 0)
            {
                // Removing the first child on each pass relies on GNodeRemove detaching it from
                // GNodeChildren, which is what ends the loop.
                GNodeChildren.First.GNodeRemove();
            }

            // second create new child nodes from datatype description
            foreach (var item in dataObject.Type.Properties)
            {
                var converter = new DataPropertyConverter(item, dataObject);
                converter.Convert(this, item.Name);
            }
        }

        /// <summary>
        /// Replaces all children with the elements of the collection, named "[0]", "[1]" and so on
        /// in enumeration order.
        /// </summary>
        public void SetNodeValue(IDataObjectCollection collection)
        {
            if (collection == null) throw new ArgumentNullException("collection");

            // first remove all child nodes
            while (GNodeChildren.Count > 0)
            {
                GNodeChildren.First.GNodeRemove();
            }

            using (var enumerator = collection.GetEnumerator())
            {
                if (enumerator.MoveNext())
                {
                    int i = 0;
                    do
                    {
                        IDataObject child = enumerator.Current;
                        // The counter also advances for null elements, so indexes match positions
                        // in the collection.
                        string childts = "[" + i++ + "]";
                        if (child != null)
                        {
                            var converter = new DataObjectConverter(child);
                            converter.Convert(this, childts);
                        }
                        else
                        {
                            // A null element becomes a child with only a name and no Type, Value
                            // or children. The new node is not stored here; its place in the tree
                            // comes from passing this as the parent.
                            new GConfigNode(this) { Name = childts };
                        }
                    }
                    while (enumerator.MoveNext());
                }
            }

            // An existing Value is kept, so the collection's type name is filled in only when none
            // was set.
            if (Value == null)
            {
                Value = collection.Type.Name;
            }
        }

        public void SetNodeValue(bool value)
        {
            Value = value.ToString();
        }

        public void SetNodeValue(string value)
        {
            Value = value;
        }

        public void SetNodeValue(int value)
        {
            Value = value.ToString();
        }

        /// <summary>
        /// Invariant culture matches DoubleValue.ToObj, so the text reads back the same on any
        /// locale; e.g. 1.5 becomes "1.5".
        /// </summary>
        public void SetNodeValue(double value)
        {
            Value = value.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Adds a complex child with Type ComplexTypeName, Value set to the object's type name, and
        /// one grandchild per property.
        /// </summary>
        public GConfigNode NewChild(string nodeName, IDataObject dataObject)
        {
            if (string.IsNullOrWhiteSpace(nodeName)) throw new ArgumentNullException("nodeName");

            if (dataObject == null) throw new ArgumentNullException("dataObject");

            var converter = new DataObjectConverter(dataObject);

            return converter.Convert(this, nodeName);
        }

        /// <summary>
        /// Adds a complex child whose elements are named "[0]", "[1]" and so on;
        /// DataObjectCollectionConverter decides its type name.
        /// </summary>
        public GConfigNode NewChild(string nodeName, IDataObjectCollection dataObjectCollection)
        {
            if (string.IsNullOrWhiteSpace(nodeName)) throw new ArgumentNullException("nodeName");

            if (dataObjectCollection == null) throw new ArgumentNullException("dataObjectCollection");

            var converter = new DataObjectCollectionConverter(dataObjectCollection);

            return converter.Convert(this, nodeName);
        }

        public GConfigNode NewChild(string nodeName, int value)
        {
            if (string.IsNullOrWhiteSpace(nodeName)) throw new ArgumentNullException("nodeName");
            return NewChildInternal(nodeName, value, typeof(int));
        }

        public GConfigNode NewChild(string nodeName, string value)
        {
            if (string.IsNullOrWhiteSpace(nodeName)) throw new ArgumentNullException("nodeName");
            return NewChildInternal(nodeName, value, typeof(string));
        }

        public GConfigNode NewChild(string nodeName, bool value)
        {
            if (string.IsNullOrWhiteSpace(nodeName)) throw new ArgumentNullException("nodeName");
            return NewChildInternal(nodeName, value, typeof(bool));
        }

        public GConfigNode NewChild(string nodeName, double value)
        {
            if (string.IsNullOrWhiteSpace(nodeName)) throw new ArgumentNullException("nodeName");
            return NewChildInternal(nodeName, value, typeof(double));
        }

        /// <summary>
        /// Converts Value using the descriptor for T, not the node's own Type; e.g. Value "42" read
        /// as int gives 42. T must be one of the mapped system types. Array types are found in the
        /// table, but their descriptors do not convert, so ToObj throws InvalidOperationException.
        /// </summary>
        public T GetNodeSimpleValue<T>()
        {
            if (IsComplexType) throw new InvalidOperationException();

            var valueType = XsdSimpleValueType.GetXsdSimpleType(typeof(T));

            if (valueType == null) throw new ArgumentException(typeof(T).FullName);

            return (T)valueType.ToObj(Value);
        }

        /// <summary>
        /// Convert this node into a DataObject
        /// </summary>
        public IDataObject AsDataObject(IDataModel dataModel)
        {
            // Only complex, non-collection nodes qualify; collection nodes go through
            // AsDataObjectCollection.
            if (Type != ComplexTypeName || (Value ?? string.Empty).EndsWith(CollectionTypeSuffix)) throw new InvalidOperationException();

            IDataObject result = null;
            // A null Value, as on a complex node made from a null property, returns null without
            // building anything.
            if (Value != null)
            {
                IDataType typExists = dataModel.Types[Value];
                if (typExists == null)
                {
                    // When the lookup yields no type of that name, one is created that takes this
                    // node's children as its property list.
                    typExists = CreateDataType(dataModel);
                }

                result = dataModel.CreateInstance(typExists);

                // Each child becomes a property of the same name: complex collections and complex
                // objects recurse, and simple nodes are parsed from their text by their xsd Type.
                foreach (GConfigNode property in GNodeChildren)
                {
                    string propName = property.Name;
                    if (property.IsComplexType && property.IsCollectionType)
                    {
                        result[propName] = property.AsDataObjectCollection(dataModel);
                    }
                    else if (property.IsComplexType)
                    {
                        result[propName] = property.AsDataObject(dataModel);
                    }
                    else
                    {
                        result[propName] = NodeSimpleValueToObject(property.Type, property.Value);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Convert this node into a DataObjectCollection
        /// </summary>
        public IDataObjectCollection AsDataObjectCollection(IDataModel dataModel)
        {
            // Requires a complex node whose type name in Value ends with "[]", such as "Foo[]";
            // the collection is created under that name.
            if (Type != ComplexTypeName) throw new InvalidOperationException();
            if (!(Value ?? string.Empty).EndsWith(CollectionTypeSuffix)) throw new InvalidOperationException();

            IDataObjectCollection result = null;

            result = dataModel.CreateCollection(Value);
            // Each child is converted with AsDataObject, so every element must itself be a
            // complex, non-collection node or the call throws InvalidOperationException.
            foreach (GConfigNode element in GNodeChildren)
            {
                result.Add(element.AsDataObject(dataModel));
            }

            return result;
        }

        /// <summary>
        /// Flattens the nodes returned by GNodeTraversal.Traverse into records of type NodeXsd with
        /// NodeId, Name, Parent Id, Type and Value, skipping any node without a parent. Top-level
        /// nodes get Parent "", which the IEnumerable constructor reads as attached to the root.
        /// That constructor links other records to a parent only if the parent's record came
        /// earlier, so the traversal order decides whether the tree reads back whole.
        /// </summary>
        public IDataObjectCollection ToDataObject(IDataModel dataModel)
        {
            if (dataModel == null) throw new ArgumentNullException("dataModel");

            var result = dataModel.CreateCollection(NodeXsd + CollectionTypeSuffix);

            foreach (GConfigNode node in GNodeTraversal.Traverse(this))
            {
                // A parentless node has no parent Id to fill the Parent field.
                if (node.IsRoot) continue;

                result.Add(dataModel.BuildDataObject(NodeXsd, a =>
                    {
                        a.Prop("NodeId", node.Id);
                        a.Prop("Name", node.Name);
                        a.Prop("Parent", node.GNodeParent.Id);
                        a.Prop("Type", node.Type);
                        a.Prop("Value", node.Value);
                    }));
            }

            return result;
        }

        public override string ToString()
        {
            return (Name ?? "<NULL>") + "=" + (Value ?? "<NULL>") + " : " + (Type ?? "<NONE>");
        }


        /// <summary>
        /// Hashes by Id, the cached path from the root.
        /// </summary>
        public override int GetHashCode()
        {
            return Id.GetHashCode();
        }

        #region Helpers
        /// <summary>
        /// Returns null when the value is null, when the xsd name is not in the table (such as the
        /// anySimpleType fallback), or when the type is an array type.
        /// </summary>
        private static object NodeSimpleValueToObject(string xsdType, string value)
        {
            object result = null;

            XsdSimpleValueType valueType = XsdSimpleValueType.GetXsdSimpleType(xsdType);
            if (value != null && valueType != null && !valueType.IsCollectionType)
            {
                result = valueType.ToObj(value);
            }

            return result;
        }

        /// <summary>
        /// Used by the flat-record constructor.
        /// </summary>
        private GConfigNode NewChildInternal(IDataObject dataObject)
        {
            GConfigNode child = new GConfigNode(this, dataObject);

            return child;
        }

        /// <summary>
        /// objectType decides the xsd name, while the text comes from the value's runtime type; the
        /// public overloads pass matching pairs.
        /// </summary>
        private GConfigNode NewChildInternal(string nodeName, object value, Type objectType)
        {
            GConfigNode child = new GConfigNode(this)
            {
                Name = nodeName,
                Type = DataPropertyWrapper.GetXsdTypeName(objectType),
                Value = (value == null ? null : DataPropertyWrapper.SimpleValueAsString(value))
            };

            return child;
        }

        /// <summary>
        /// Registers a new type named after Value with one property per child. Complex collection
        /// children become IDataObjectCollection and other complex children IDataObject. Simple
        /// children get the mapped system type, or object for unknown xsd names.
        /// </summary>
        private IDataType CreateDataType(IDataModel dataModel)
        {
            IDataType type = dataModel.Types.Create(Value);

            foreach (var child in GNodeChildren)
            {
                if (child.IsComplexType)
                {
                    if (child.IsCollectionType)
                    {
                        type.Properties.Create(child.Name, typeof(IDataObjectCollection));
                    }
                    else
                    {
                        type.Properties.Create(child.Name, typeof(IDataObject));
                    }
                }
                else
                {
                    type.Properties.Create(child.Name, DataPropertyWrapper.GetTypeFromXsd(child.Type));
                }
            }

            return type;
        }
        #endregion

        #region IObjectToGNodeConverter
        /// <summary>
        /// Each implementation creates one child under parent, named nodeName, and returns it.
        /// </summary>
        interface IObjectToGNodeConverter
        {
            GConfigNode Convert(GConfigNode parent, string nodeName);
        }

        /// <summary>
        /// Turns one data object into a complex node and recurses through its properties via
        /// DataPropertyConverter.
        /// </summary>
        class DataObjectConverter :
            IObjectToGNodeConverter
        {
            IDataObject _dataObject;

            public DataObjectConverter(IDataObject dataObject)
            {
                if (dataObject == null) throw new ArgumentNullException("dataObject");
                _dataObject = dataObject;
            }

            public GConfigNode Convert(GConfigNode parent, string nodeName)
            {
                GConfigNode result = new GConfigNode(parent)
                {
                    Name = nodeName,
                    Type = ComplexTypeName,
                    Value = _dataObject.Type.Name
                };
                foreach (IDataProperty property in _dataObject.Type.Properties)
                {
                    new DataPropertyConverter(property, _dataObject).Convert(result, property.Name);
                }

                return result;
            }
        }

        /// <summary>
        /// Turns a sequence of data objects into a complex node with one child per element.
        /// </summary>
        class DataObjectCollectionConverter :
            IObjectToGNodeConverter
        {
            IEnumerable<IDataObject> _dataObjectCollection;

            public DataObjectCollectionConverter(IEnumerable<IDataObject> dataObjectCollection)
            {
                if (dataObjectCollection == null) throw new ArgumentNullException("dataObjectCollection");
                _dataObjectCollection = dataObjectCollection;
            }

            public GConfigNode Convert(GConfigNode parent, string nodeName)
            {
                // The type name comes from the collection itself when it is an
                // IDataObjectCollection with a non-empty type name. Otherwise it comes from the
                // first non-null element plus "[]"; e.g. elements of type "Foo" give "Foo[]". An
                // empty plain sequence leaves it null.
                string typeId = null;

                IDataObjectCollection collection = (_dataObjectCollection as IDataObjectCollection);
                if (collection != null && !string.IsNullOrEmpty(collection.Type.Name))
                {
                    typeId = collection.Type.Name;
                }

                GConfigNode result = new GConfigNode(parent)
                {
                    Name = nodeName,
                    Type = ComplexTypeName,
                    Value = typeId
                };

                using (var enumerator = _dataObjectCollection.GetEnumerator())
                {
                    if (enumerator.MoveNext())
                    {
                        int i = 0;
                        do
                        {
                            IDataObject child = enumerator.Current;
                            // Only the first non-null element is consulted; later elements do not
                            // change the name.
                            if (typeId == null && child != null)
                            {
                                typeId = child.Type.Name + CollectionTypeSuffix;
                            }
                            string childts = "[" + i++ + "]";
                            if (child != null)
                            {
                                var converter = new DataObjectConverter(child);
                                converter.Convert(result, childts);
                            }
                            else
                            {
                                // Null elements become name-only children, which keeps the index
                                // sequence aligned with positions.
                                new GConfigNode(result) { Name = childts };
                            }
                        }
                        while (enumerator.MoveNext());
                    }
                }

                // Value is still null here only when the collection gave no name, so the
                // element-derived name, if any, is written now.
                if (result.Value == null)
                {
                    // fill Node.Value if no collection element was providing the type information
                    result.Value = typeId;
                }

                return result;
            }
        }

        /// <summary>
        /// Captures a property's name, declared type and current value from one data object so the
        /// converters can decide how to represent it.
        /// </summary>
        class DataPropertyWrapper
        {
            public readonly string DataPropertyName;
            public readonly Type DataPropertyType;
            public readonly object DataPropertyValue;
            public DataPropertyWrapper(IDataProperty dataProperty, IDataObject dataObject)
            {
                if (dataProperty == null) throw new ArgumentNullException("dataProperty");
                if (dataObject == null) throw new ArgumentNullException("dataObject");

                DataPropertyName = dataProperty.Name;
                DataPropertyType = dataProperty.Type;
                DataPropertyValue = dataObject[dataProperty.Name];
            }

            public Type GetPropertyType()
            {
                if (DataPropertyValue != null && DataPropertyType != DataPropertyValue.GetType())
                {
                    return DataPropertyValue.GetType();
                }

                return DataPropertyType;
            }

            /// <summary>
            /// Decided by the value when one is present, otherwise by the declared type: anything
            /// that is neither an IDataObject nor a sequence of them counts as simple.
            /// </summary>
            public bool IsPropertySimpleValue
            {
                get
                {
                    if (DataPropertyValue != null)
                    {
                        return !(DataPropertyValue is IDataObject)
                            && !(DataPropertyValue is IEnumerable<IDataObject>);
                    }
                    return !typeof(IDataObject).IsAssignableFrom(DataPropertyType)
                        && !typeof(IEnumerable<IDataObject>).IsAssignableFrom(DataPropertyType);
                }
            }

            /// <summary>
            /// Simple values count as collections when they implement ICollection, as arrays do and
            /// string does not. Complex values count as collections when they are sequences of
            /// IDataObject. Without a value, the declared type is checked instead.
            /// </summary>
            public bool IsCollection
            {
                get
                {
                    if (IsPropertySimpleValue)
                    {
                        if (DataPropertyValue == null)
                        {
                            return typeof(System.Collections.ICollection).IsAssignableFrom(DataPropertyType);
                        }
                        return DataPropertyValue is System.Collections.ICollection;
                    }
                    else
                    {
                        if (DataPropertyValue == null)
                        {
                            return typeof(IEnumerable<IDataObject>).IsAssignableFrom(DataPropertyType);
                        }
                        return DataPropertyValue is IEnumerable<IDataObject>;
                    }
                }
            }

            /// <summary>
            /// Unmapped types fall back to XsdAnySimpleType instead of throwing.
            /// </summary>
            public static string GetXsdTypeName(Type type)
            {
                if (type == null) throw new ArgumentNullException("type");
                string result = XsdAnySimpleType;
                var xsdSimpleType = XsdSimpleValueType.GetXsdSimpleType(type);
                if (xsdSimpleType != null)
                {
                    result = xsdSimpleType.XsdTypeName;
                }
                return result;
            }

            /// <summary>
            /// Unknown xsd names, including the anySimpleType fallback, give object.
            /// </summary>
            public static Type GetTypeFromXsd(string xsdTypeName)
            {
                Type result = typeof(object);
                var xsdSimpleType = XsdSimpleValueType.GetXsdSimpleType(xsdTypeName);

                if (xsdSimpleType != null)
                {
                    result = xsdSimpleType.SysType;
                }

                return result;
            }

            /// <summary>
            /// Only the four scalar mapped types can be written; array and unmapped types throw
            /// InvalidOperationException.
            /// </summary>
            public static string SimpleValueAsString(object simpleValue)
            {
                if (simpleValue == null) throw new ArgumentNullException("simpleValue");

                var xsdSimpleType = XsdSimpleValueType.GetXsdSimpleType(simpleValue.GetType());
                if (xsdSimpleType != null && !xsdSimpleType.IsCollectionType)
                {
                    return xsdSimpleType.ToStr(simpleValue);
                }
                else
                {
                    throw new InvalidOperationException();
                }
            }
        }

        /// <summary>
        /// Chooses one of four converters from IsPropertySimpleValue and IsCollection and delegates
        /// to it.
        /// </summary>
        sealed class DataPropertyConverter :
            DataPropertyWrapper,
            IObjectToGNodeConverter
        {
            public DataPropertyConverter(IDataProperty dataProperty, IDataObject dataObject)
                : base(dataProperty, dataObject)
            {
            }

            public GConfigNode Convert(GConfigNode parent, string nodeName)
            {
                IObjectToGNodeConverter converter;
                if (!IsPropertySimpleValue)
                {
                    if (!IsCollection)
                    {
                        converter = new DataPropertyComplexValueConverter(this);
                    }
                    else
                    {
                        converter = new DataPropertyComplexValueCollectionConverter(this);
                    }
                }
                else
                {
                    if (!IsCollection)
                    {
                        converter = new DataPropertySimpleValueConverter(this);
                    }
                    else
                    {
                        converter = new DataPropertySimpleValueCollectionConverter(this);
                    }
                }

                return converter.Convert(parent, nodeName);
            }


            /// <summary>
            /// Holds the wrapped property for the four concrete converters.
            /// </summary>
            abstract class DataPropertyConverterBase
            {
                public DataPropertyWrapper DataProperty { get; private set; }

                public DataPropertyConverterBase(DataPropertyWrapper dataProperty)
                {
                    DataProperty = dataProperty;
                }
            }

            /// <summary>
            /// Writes one scalar property as a leaf whose Type comes from the runtime or declared
            /// type; a null value leaves Value null.
            /// </summary>
            sealed class DataPropertySimpleValueConverter : DataPropertyConverterBase, IObjectToGNodeConverter
            {
                public DataPropertySimpleValueConverter(DataPropertyWrapper dataProperty)
                    : base(dataProperty)
                {
                }

                public GConfigNode Convert(GConfigNode parent, string nodeName)
                {
                    GConfigNode node = new GConfigNode(parent)
                    {
                        Name = nodeName,
                        Type = GetXsdTypeName(DataProperty.GetPropertyType())
                    };

                    if (DataProperty.DataPropertyValue != null)
                    {
                        node.Value = SimpleValueAsString(DataProperty.DataPropertyValue);
                    }
                    return node;
                }
            }

            sealed class DataPropertySimpleValueCollectionConverter : DataPropertyConverterBase, IObjectToGNodeConverter
            {
                public DataPropertySimpleValueCollectionConverter(DataPropertyWrapper dataProperty)
                    : base(dataProperty)
                {
                }

                public GConfigNode Convert(GConfigNode parent, string nodeName)
                {
                    return CollectionToNode(parent, DataProperty);
                }

                /// <summary>
                /// Writes a simple array as a node with one leaf per element. The node takes the
                /// property name rather than the nodeName argument; the shown callers pass the
                /// property name for both.
                /// </summary>
                private static GConfigNode CollectionToNode(GConfigNode parent, DataPropertyWrapper property)
                {
                    GConfigNode node = new GConfigNode(parent)
                    {
                        Name = property.DataPropertyName,
                        Type = GetXsdTypeName(property.GetPropertyType())
                    };

                    // Only values that are IEnumerable are walked; a null value gives a node with
                    // no children.
                    System.Collections.IEnumerable e = property.DataPropertyValue as System.Collections.IEnumerable;
                    System.Collections.IEnumerator en = null;
                    if (e != null)
                    {
                        en = e.GetEnumerator();
                    }
                    if (en != null)
                    {
                        try
                        {
                            if (en.MoveNext())
                            {
                                // remove [..] linting like in string[]
                                string valueType = node.Type.TrimEnd(new char[] { '[', ']' });
                                int i = 0;
                                do
                                {
                                    object current = en.Current;

                                    GConfigNode childNode = new GConfigNode(node)
                                    {
                                        // Name can't contain slashes
                                        Name = "[" + i++ + "]",
                                        Type = valueType
                                    };

                                    // childNode has the same nodeXsdType as node
                                    if (current != null)
                                    {
                                        childNode.Value = SimpleValueAsString(current);
                                    }
                                }
                                while (en.MoveNext());
                            }
                        }
                        finally
                        {
                            // The non-generic IEnumerator does not implement IDisposable, so
                            // disposal is checked at run time.
                            IDisposable disposable = en as IDisposable;
                            if (disposable != null)
                            {
                                disposable.Dispose();
                            }
                        }
                    }

                    return node;
                }
            }

            /// <summary>
            /// A value that is an IDataObject is converted in full. Otherwise the result is an
            /// empty complex node with a null Value, which AsDataObject later turns back into null.
            /// </summary>
            sealed class DataPropertyComplexValueConverter : DataPropertyConverterBase, IObjectToGNodeConverter
            {
                public DataPropertyComplexValueConverter(DataPropertyWrapper dataProperty)
                    : base(dataProperty)
                {
                }

                public GConfigNode Convert(GConfigNode parent, string nodeName)
                {
                    GConfigNode result = null;

                    IDataObject dataObj = (DataProperty.DataPropertyValue as IDataObject);
                    if (dataObj != null)
                    {

                        var converter = new DataObjectConverter(dataObj);

                        result = converter.Convert(parent, nodeName);
                    }
                    else
                    {
                        result = new GConfigNode(parent)
                        {
                            Name = nodeName,
                            Type = ComplexTypeName
                        };
                    }

                    return result;
                }
            }

            /// <summary>
            /// Same pattern for sequences of data objects, falling back to an empty complex node
            /// with no type name.
            /// </summary>
            sealed class DataPropertyComplexValueCollectionConverter : DataPropertyConverterBase, IObjectToGNodeConverter
            {
                public DataPropertyComplexValueCollectionConverter(DataPropertyWrapper dataProperty)
                    : base(dataProperty)
                {
                }

                public GConfigNode Convert(GConfigNode parent, string nodeName)
                {
                    GConfigNode result = null;
                    IEnumerable<IDataObject> dataObjects = (DataProperty.DataPropertyValue as IEnumerable<IDataObject>);
                    if (dataObjects != null)
                    {
                        var converter = new DataObjectCollectionConverter(dataObjects);
                        result = converter.Convert(parent, nodeName);
                    }
                    else
                    {
                        result = new GConfigNode(parent)
                        {
                            Name = nodeName,
                            Type = ComplexTypeName
                        };
                    }

                    return result;
                }
            }
        }
        #endregion

        #region SimpleValueTypes
        /// <summary>
        /// Table of the eight supported simple types, each pairing an xsd-style name with a system
        /// type; lookups scan it in order and return null when nothing matches.
        /// </summary>
        public abstract class XsdSimpleValueType
        {
            private static XsdSimpleValueType[] XsdTypeMap = new XsdSimpleValueType[]
            {
                new StrValue(), new IntValue(), new BooleanValue(), new DoubleValue(),
                new StrArrValue(), new IntArrValue(), new BooleanArrValue(), new DoubleArrValue(),                
            };

            public readonly string XsdTypeName;
            public readonly Type SysType;

            public static XsdSimpleValueType GetXsdSimpleType(string xsdTypeName)
            {
                XsdSimpleValueType result = null;
                for (int i = 0; i < XsdTypeMap.Length; i++)
                {
                    if (XsdTypeMap[i].XsdTypeName == xsdTypeName)
                    {
                        result = XsdTypeMap[i];
                        break;
                    }
                }
                return result;
            }


            /// <summary>
            /// Matches by exact type equality, so derived types and nullable forms such as int? are
            /// not found.
            /// </summary>
            public static XsdSimpleValueType GetXsdSimpleType(Type type)
            {
                XsdSimpleValueType result = null;
                for (int i = 0; i < XsdTypeMap.Length; i++)
                {
                    if (XsdTypeMap[i].SysType == type)
                    {
                        result = XsdTypeMap[i];
                        break;
                    }
                }
                return result;
            }

            public XsdSimpleValueType(string xsdTypeName, Type type)
            {
                XsdTypeName = xsdTypeName;
                SysType = type;
            }

            /// <summary>
            /// True for the four array descriptors, whose names end with "[]".
            /// </summary>
            public bool IsCollectionType { get { return XsdTypeName.EndsWith(CollectionTypeSuffix); } }

            /// <summary>
            /// The base conversions throw, and only scalar descriptors override them, so array
            /// types can be named but not converted as single values.
            /// </summary>
            public virtual string ToStr(object value)
            {
                throw new InvalidOperationException();
            }

            public virtual object ToObj(string value)
            {
                throw new InvalidOperationException();
            }
        }
        public sealed class StrValue : XsdSimpleValueType
        {
            public StrValue()
                : base(XsdProtocol + "string", typeof(string))
            {
            }

            public override string ToStr(object value)
            {
                return value.ToString();
            }

            public override object ToObj(string value)
            {
                return value;
            }
        }
        public sealed class IntValue : XsdSimpleValueType
        {
            public IntValue()
                : base(XsdProtocol + "int", typeof(int))
            {
            }

            public override string ToStr(object value)
            {
                return value.ToString();
            }

            /// <summary>
            /// Throws FormatException for text that is not an integer, and ArgumentNullException
            /// for a null Value.
            /// </summary>
            public override object ToObj(string value)
            {
                return int.Parse(value);
            }
        }
        public sealed class BooleanValue : XsdSimpleValueType
        {
            public BooleanValue()
                : base(XsdProtocol + "boolean", typeof(bool))
            {
            }

            /// <summary>
            /// Writes "True" or "False", which bool.Parse reads back regardless of case.
            /// </summary>
            public override string ToStr(object value)
            {
                return value.ToString();
            }

            public override object ToObj(string value)
            {
                return bool.Parse(value);
            }
        }
        public sealed class DoubleValue : XsdSimpleValueType
        {
            public DoubleValue()
                : base(XsdProtocol + "double", typeof(double))
            {
            }

            /// <summary>
            /// Invariant formatting, paired with ToObj, keeps the decimal point independent of
            /// locale; the value must be a boxed double or the cast throws.
            /// </summary>
            public override string ToStr(object value)
            {
                double a = (double)value;
                return a.ToString(NumberFormatInfo.InvariantInfo);
            }

            public override object ToObj(string value)
            {
                return Convert.ToDouble(value, NumberFormatInfo.InvariantInfo);
            }
        }
        /// <summary>
        /// The array descriptors only name a type and carry the collection suffix; they inherit the
        /// throwing conversions.
        /// </summary>
        public sealed class StrArrValue : XsdSimpleValueType
        {
            public StrArrValue()
                : base(XsdProtocol + "string[]", typeof(string[]))
            {
            }
        }
        public sealed class IntArrValue : XsdSimpleValueType
        {
            public IntArrValue()
                : base(XsdProtocol + "int[]", typeof(int[]))
            {
            }
        }
        public sealed class BooleanArrValue : XsdSimpleValueType
        {
            public BooleanArrValue()
                : base(XsdProtocol + "boolean[]", typeof(bool[]))
            {
            }
        }
        public sealed class DoubleArrValue : XsdSimpleValueType
        {
            public DoubleArrValue()
                : base(XsdProtocol + "double[]", typeof(double[]))
            {
            }
        }
        #endregion

        #region Various
        /// <summary>
        /// Type marker for object and collection nodes, whose data type name is held in Value.
        /// </summary>
        private const string ComplexTypeName = "Complex";
        /// <summary>
        /// Fallback xsd name for system types missing from the table.
        /// </summary>
        private const string XsdAnySimpleType = "xsd://anySimpleType";
        private const string XsdProtocol = "xsd://";
        private const string CollectionTypeSuffix = "[]";
        #endregion

        #region Fields
        /// <summary>
        /// Cache behind Id, filled on first read.
        /// </summary>
        private string _nodeid;
        private string _name;
        private string _type;
        private string _value;
        #endregion
    }
}

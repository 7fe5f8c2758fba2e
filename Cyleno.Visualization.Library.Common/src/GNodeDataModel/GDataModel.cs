/*
 * Keeps a presentation data model whose objects and collections are nodes of one tree. Setting a
 * property on a GDataObject creates a GDataPropertyNode under that object. When the value is an
 * object or collection, Adopt either uses it as given, if it is a parentless node of this model,
 * or copies it into this model, and the result becomes the property node's child. Collections
 * adopt each added item the same way. Replacing a property or removing an item detaches the old
 * node from the tree.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Cyleno.Dev.ADT.AbstractTree;
using Cyleno.MP.Toolkit;
using Microsoft.EnterpriseManagement.Presentation.DataAccess;

namespace Cyleno.Visualization.Library.Common.GNodeDataModel
{
    /// <summary>
    /// An in-memory data model whose objects and collections form a tree: an object holds a node
    /// per property set, and the object or collection a property holds hangs below that node; a
    /// collection holds its items. An object or collection of another model (or one already in a
    /// tree) is copied into this model where it is set or added.
    /// </summary>
    public class GDataModel : ObservableDataModel
    {
        public override IDataObject CreateInstance(IDataType type)
        {
            // Refused here because the object's property checks and ToString read its type.
            if (type == null)
                throw new ArgumentNullException("type");
            return new GDataObject(this, type);
        }

        public override IDataObjectCollection CreateCollection(string typeName)
        {
            // typeName may be null; the collection then prints as "[]".
            return new GDataObjectCollection(this, typeName);
        }

        /// <summary>The value as a node of this model with no parent yet, or null for a simple value.</summary>
        internal DataModelNode Adopt(object value)
        {
            // A parentless node of this model is reused as it is; a node of another model, or one
            // already hanging elsewhere, falls through to be copied.
            var node = value as DataModelNode;
            if (node != null && node.Model == this && node.Parent == null)
                return node;
            var dataObject = value as IDataObject;
            if (dataObject != null)
                return (DataModelNode)dataObject.Clone(this);
            var collection = value as IEnumerable<IDataObject>;
            // Anything else, null included, is a simple value and gets no node.
            if (collection == null)
                return null;
            // Any sequence of data objects is copied into a new collection; the name comes from
            // the source only when it is an IDataObjectCollection, otherwise it is null.
            var copy = (GDataObjectCollection)CreateCollection((value as IDataObjectCollection)?.Type.Name);
            foreach (var item in collection)
                copy.Add(item);
            return copy;
        }
    }

    public abstract class DataModelNode : GNode<DataModelNode>
    {
        /// <summary>
        /// Adopt compares it with itself to decide whether a node can be reused without a copy.
        /// </summary>
        internal readonly GDataModel Model;

        protected DataModelNode(GDataModel model, DataModelNode parent) : base(parent)
        {
            Model = model;
        }

        protected override DataModelNode GNodeThis
        {
            get { return this; }
        }

        internal DataModelNode Parent
        {
            get { return GNodeParent; }
        }

        internal void Attach(DataModelNode child)
        {
            GNodeAdd(child);
        }

        internal void Detach()
        {
            // Detaching a root does nothing, so a second Detach changes nothing.
            if (GNodeParent != null)
                GNodeRemove();
        }
    }

    public sealed class GDataObject : DataModelNode, IDataObject
    {
        readonly Dictionary<string, GDataPropertyNode> _values = new Dictionary<string, GDataPropertyNode>();

        /// <summary>
        /// Objects start as roots; they get a parent only when a property or collection adopts
        /// them.
        /// </summary>
        internal GDataObject(GDataModel model, IDataType type) : base(model, null)
        {
            Type = type;
        }

        public IDataType Type { get; private set; }

        public object this[string propertyName]
        {
            get
            {
                GDataPropertyNode node;
                // An unset property, or a name the type lacks, reads as null instead of throwing.
                return _values.TryGetValue(propertyName, out node) ? node.Value : null;
            }
            set
            {
                // Only writes are checked against the type's properties.
                if (Type.Properties.FindProperty(propertyName) == null)
                    throw new ArgumentException("The data type " + Type.Name + " has no property " + propertyName + ".", "propertyName");
                GDataPropertyNode node;
                // The old value's node leaves the tree before the new one is made, so one name
                // never has two nodes under the object.
                if (_values.TryGetValue(propertyName, out node))
                    node.Detach();
                _values[propertyName] = new GDataPropertyNode(this, propertyName, value);
            }
        }

        public override string ToString()
        {
            return Type.Name;
        }
    }

    public sealed class GDataPropertyNode : DataModelNode
    {
        /// <summary>
        /// The node is created under its owner, then adopts the value; setting an object of another
        /// model stores the copy, not the object passed in.
        /// </summary>
        internal GDataPropertyNode(GDataObject owner, string name, object value) : base(owner.Model, owner)
        {
            Name = name;
            var node = owner.Model.Adopt(value);
            if (node != null)
                Attach(node);
            // Objects and collections are read back as the adopted node, so the property may
            // return a different instance from the one that was set.
            Value = node ?? value;
        }

        public string Name { get; private set; }
        public object Value { get; private set; }

        public override string ToString()
        {
            // Node values print as "name:" with their content below them; simple values print as
            // "name = value" in invariant culture, and null as <NULL>.
            return Value is DataModelNode ? Name + ":" : Name + " = " + (Value == null ? "<NULL>" : Convert.ToString(Value, CultureInfo.InvariantCulture));
        }
    }

    public sealed class GDataObjectCollection : DataModelNode, IDataObjectCollection, IDataObjectCollectionType
    {
        readonly List<IDataObject> _items = new List<IDataObject>();
        readonly string _typeName;

        internal GDataObjectCollection(GDataModel model, string typeName) : base(model, null)
        {
            _typeName = typeName;
        }

        /// <summary>
        /// The collection is its own type object, whose Name is the name given at creation.
        /// </summary>
        public IDataObjectCollectionType Type
        {
            get { return this; }
        }

        string IDataObjectCollectionType.Name
        {
            get { return _typeName; }
        }

        public int Count
        {
            get { return _items.Count; }
        }

        public bool IsReadOnly
        {
            get { return false; }
        }

        public void Add(IDataObject item)
        {
            var node = Model.Adopt(item);
            if (node != null)
                Attach(node);
            // Stores the adopted node, so Contains and Remove find the copy and not an original
            // that was copied on Add; a null item is stored as null.
            _items.Add((IDataObject)node);
        }

        public bool Remove(IDataObject item)
        {
            var node = item as DataModelNode;
            if (!_items.Remove(item))
                return false;
            // Only a node still hanging under this collection is detached.
            if (node != null && node.Parent == this)
                node.Detach();
            return true;
        }

        public void Clear()
        {
            // Iterates over a snapshot because Remove changes the list.
            foreach (var item in _items.ToList())
                Remove(item);
        }

        public bool Contains(IDataObject item)
        {
            return _items.Contains(item);
        }

        public void CopyTo(IDataObject[] array, int arrayIndex)
        {
            _items.CopyTo(array, arrayIndex);
        }

        public IEnumerator<IDataObject> GetEnumerator()
        {
            return _items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public override string ToString()
        {
            // For example, a collection named VM with 3 items prints "VM (3)", and an empty
            // unnamed one prints "[] (0)".
            return (_typeName ?? "[]") + " (" + _items.Count + ")";
        }
    }

    /// <summary>Prints a tree of the data model, a node per line.</summary>
    public class GDataObject2StringWriter : GNodeToStringWriter<DataModelNode>
    {
        public GDataObject2StringWriter(DataModelNode rootNode) : base(rootNode)
        {
        }
    }
}

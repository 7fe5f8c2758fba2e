using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Cyleno.EMS.Common.ADT
{
    /// <summary>
    /// Named value held by a node of type T.
    /// </summary>
    public class NodeAttribute<T>
    {
        public NodeAttribute(string name, object value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; private set; }

        public object Value { get; set; }

        public override string ToString()
        {
            return Name + "=" + Value;
        }
    }

    /// <summary>
    /// Attributes of one node, unique by name (ordinal).
    /// </summary>
    public class AttributeCollection<T> : Collection<NodeAttribute<T>>
    {
        public AttributeCollection(T owner)
        {
            Owner = owner;
        }

        protected T Owner { get; private set; }

        /// <summary>
        /// Makes the attribute stored by Add(name, value); a derived collection may store its own
        /// attribute type.
        /// </summary>
        protected virtual NodeAttribute<T> CreateAttribute(string name, object value)
        {
            return new NodeAttribute<T>(name, value);
        }

        protected override void InsertItem(int index, NodeAttribute<T> item)
        {
            if (Find(item.Name) != null)
                throw new ArgumentException(item.Name);
            base.InsertItem(index, item);
        }

        public NodeAttribute<T> Add(string name, object value)
        {
            var attr = CreateAttribute(name, value);
            Add(attr);
            return attr;
        }

        /// <summary>
        /// Replaces the value of the named attribute, or adds it.
        /// </summary>
        public void Set(string name, object value)
        {
            var attr = Find(name);
            if (attr == null)
                Add(name, value);
            else
                attr.Value = value;
        }

        /// <summary>
        /// Reading a missing name throws KeyNotFoundException; writing adds it.
        /// </summary>
        public object this[string name]
        {
            get
            {
                var attr = Find(name);
                if (attr == null)
                    throw new KeyNotFoundException(name);
                return attr.Value;
            }
            set { Set(name, value); }
        }

        public bool TryGetValue<V>(string name, out V value)
        {
            var attr = Find(name);
            if (attr != null && attr.Value is V)
            {
                value = (V)attr.Value;
                return true;
            }
            value = default(V);
            return false;
        }

        /// <summary>
        /// The value as V, or default(V) when the name is missing or holds another type.
        /// </summary>
        public V GetValue<V>(string name)
        {
            V value;
            TryGetValue(name, out value);
            return value;
        }

        public bool Remove(string name)
        {
            var attr = Find(name);
            return attr != null && Remove(attr);
        }

        public List<TOutput> ConvertAll<TOutput>(Converter<NodeAttribute<T>, TOutput> converter)
        {
            var result = new List<TOutput>(Count);
            foreach (var attr in this)
                result.Add(converter(attr));
            return result;
        }

        /// <summary>
        /// Sets every attribute of this collection into dest, which may belong to another node
        /// type.
        /// </summary>
        public void CopyTo<TDest>(AttributeCollection<TDest> dest)
        {
            foreach (var attr in this)
                dest.Set(attr.Name, attr.Value);
        }

        private NodeAttribute<T> Find(string name)
        {
            foreach (var attr in this)
                if (string.Equals(attr.Name, name, StringComparison.Ordinal))
                    return attr;
            return null;
        }
    }
}

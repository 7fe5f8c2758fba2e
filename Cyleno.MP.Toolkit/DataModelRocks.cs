using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.EnterpriseManagement.Presentation.DataAccess;

namespace Cyleno.MP.Toolkit
{
    /// <summary>Builds, copies, compares and collects data objects of the presentation data model.</summary>
    public static class DataModelRocks
    {
        /// <summary>
        /// A new object of the named type, with the properties the constructor sets. The type is
        /// created in the model when it has none of that name, and given the properties it lacks.
        /// </summary>
        public static IDataObject BuildDataObject(this IDataModel dataModel, string typeName, Action<DataObjectConstructor> constructor)
        {
            var values = new DataObjectConstructor();
            constructor(values);
            var type = dataModel.Types[typeName] ?? dataModel.Types.Create(typeName);
            foreach (var value in values.Values)
                if (type.Properties.FindProperty(value.Item1) == null)
                    type.Properties.Create(value.Item1, value.Item2);
            var result = dataModel.CreateInstance(type);
            foreach (var value in values.Values)
                result[value.Item1] = value.Item3;
            return result;
        }

        /// <summary>The value of the property as T (converted where it is of another simple type); default when unset.</summary>
        public static T Property<T>(this IDataObject dataObject, string propertyName)
        {
            var value = dataObject[propertyName];
            if (value == null)
                return default(T);
            if (value is T)
                return (T)value;
            var type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            if (type == typeof(string))
                return (T)(object)Convert.ToString(value, CultureInfo.InvariantCulture);
            if (type == typeof(Guid))
                return (T)(object)Guid.Parse(value.ToString());
            return (T)Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }

        /// <summary>A deep copy in the model: nested objects and collections are copied as well.</summary>
        public static IDataObject Clone(this IDataObject dataObject, IDataModel dataModel)
        {
            var type = dataModel.Types[dataObject.Type.Name] ?? dataModel.Types.Create(dataObject.Type.Name);
            foreach (var property in dataObject.Type.Properties)
                if (type.Properties.FindProperty(property.Name) == null)
                    type.Properties.Create(property.Name, property.Type);
            var result = dataModel.CreateInstance(type);
            foreach (var property in dataObject.Type.Properties)
                result[property.Name] = CloneValue(dataObject[property.Name], dataModel);
            return result;
        }

        static object CloneValue(object value, IDataModel dataModel)
        {
            var dataObject = value as IDataObject;
            if (dataObject != null)
                return dataObject.Clone(dataModel);
            var items = value as IEnumerable<IDataObject>;
            if (items == null)
                return value;
            var collection = value as IDataObjectCollection;
            var result = dataModel.CreateCollection(collection != null ? collection.Type.Name : null);
            foreach (var item in items)
                result.Add(item == null ? null : item.Clone(dataModel));
            return result;
        }

        /// <summary>Whether both objects have the same type name and equal values, nested ones compared the same way.</summary>
        public static bool IsEquals(this IDataObject dataObject, IDataObject other)
        {
            if (ReferenceEquals(dataObject, other))
                return true;
            if (dataObject == null || other == null || dataObject.Type.Name != other.Type.Name)
                return false;
            var names = dataObject.Type.Properties.Select(p => p.Name).Union(other.Type.Properties.Select(p => p.Name));
            return names.All(name => ValueEquals(dataObject[name], other[name]));
        }

        static bool ValueEquals(object a, object b)
        {
            if (a is IDataObject || b is IDataObject)
                return (a as IDataObject).IsEquals(b as IDataObject);
            if (a is IEnumerable<IDataObject> || b is IEnumerable<IDataObject>)
                return SequenceEquals(a as IEnumerable<IDataObject>, b as IEnumerable<IDataObject>);
            return Equals(a, b);
        }

        internal static bool SequenceEquals(IEnumerable<IDataObject> a, IEnumerable<IDataObject> b)
        {
            if (ReferenceEquals(a, b))
                return true;
            if (a == null || b == null)
                return false;
            List<IDataObject> x = a.ToList(), y = b.ToList();
            return x.Count == y.Count && x.Zip(y, (i, j) => i.IsEquals(j)).All(e => e);
        }

        /// <summary>
        /// A one-item collection (typed "&lt;type&gt;[]") of the object; settable: of a copy of it
        /// in the model, which can be changed without changing the object.
        /// </summary>
        public static IDataObjectCollection ToDataObjectCollection(this IDataObject dataObject, IDataModel dataModel, bool settable = false)
        {
            var result = dataModel.CreateCollection(dataObject.Type.Name + "[]");
            result.Add(settable ? dataObject.Clone(dataModel) : dataObject);
            return result;
        }

        /// <summary>A collection of the items, of the same type name as the source collection; settable: of copies in the model.</summary>
        public static IDataObjectCollection ToDataObjectCollection(this IEnumerable<IDataObject> items, IDataModel dataModel, bool settable = false)
        {
            var collection = items as IDataObjectCollection;
            var first = items.FirstOrDefault(i => i != null);
            var result = dataModel.CreateCollection(collection != null ? collection.Type.Name : first != null ? first.Type.Name + "[]" : null);
            foreach (var item in items)
                result.Add(settable && item != null ? item.Clone(dataModel) : item);
            return result;
        }

        /// <summary>
        /// A collection in the model of the items, typed after the first one; with none the
        /// collection is untyped, or, where at least one is required, an error.
        /// </summary>
        public static IDataObjectCollection MakeCollection(this IEnumerable<IDataObject> items, IDataModel dataModel, bool atLeastOneRequired)
        {
            var list = items.ToList();
            if (list.Count == 0 && atLeastOneRequired)
                throw new InvalidOperationException("The collection needs at least one item.");
            var result = dataModel.CreateCollection(list.Count > 0 ? list[0].Type.Name + "[]" : null);
            foreach (var item in list)
                result.Add(item);
            return result;
        }

        public static IDataObjectCollection MakeCollection(this IDataModel model, IEnumerable<IDataObject> items, IDataModel dataModel, bool atLeastOneRequired)
        {
            return items.MakeCollection(dataModel, atLeastOneRequired);
        }

        /// <summary>
        /// Merges the source over the collection: an item of the source takes the place of the
        /// collection's item of the same NodeId (or Id), and is added where there is none.
        /// </summary>
        public static void SimpleMerge(this IDataObjectCollection collection, IEnumerable<IDataObject> source)
        {
            foreach (var item in source.ToList())
            {
                var key = item.Type.Properties.FindProperty("NodeId") != null ? "NodeId" : "Id";
                var existing = collection.FirstOrDefault(c => c != null && Equals(c[key], item[key]) && c[key] != null);
                if (existing != null)
                    collection.Remove(existing);
                collection.Add(item);
            }
        }
    }

    /// <summary>The properties of an object to build: name, type and value.</summary>
    public sealed class DataObjectConstructor
    {
        internal readonly List<Tuple<string, Type, object>> Values = new List<Tuple<string, Type, object>>();

        public DataObjectConstructor Prop(string name, Type type, object value)
        {
            Values.RemoveAll(v => v.Item1 == name);
            Values.Add(Tuple.Create(name, type ?? typeof(object), value));
            return this;
        }

        /// <summary>The property's type is that of the value (data objects and collections as their interfaces).</summary>
        public DataObjectConstructor Prop(string name, object value)
        {
            return Prop(name, value is IDataObjectCollection ? typeof(IDataObjectCollection) : value is IDataObject ? typeof(IDataObject)
                : value == null ? typeof(object) : value.GetType(), value);
        }

        public DataObjectConstructor Prop<T>(string name, T value)
        {
            return Prop(name, typeof(T), value);
        }
    }
}

// Stand-in for the console's keyed observable collection of data objects: items are kept by the
// key a key finder gives them; merges, removals and snapshots raise collection changes.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using Microsoft.EnterpriseManagement.Presentation.DataAccess;

namespace Microsoft.EnterpriseManagement.Presentation.Collections
{
    public interface IKeyFinder<TKey, TValue>
    {
        TKey GetKey(TValue item);
    }

    /// <summary>A data object's key is the value of the named property.</summary>
    public class DataObjectKeyFinder : IKeyFinder<object, IDataObject>
    {
        readonly string _propertyName;

        public DataObjectKeyFinder(string propertyName)
        {
            _propertyName = propertyName;
        }

        public object GetKey(IDataObject item)
        {
            return item[_propertyName];
        }
    }

    public enum SnapshotScope
    {
        /// <summary>The items are the whole new content.</summary>
        Global,

        /// <summary>The items replace those of their keys; others stay.</summary>
        Item
    }

    public class ObservableDictionary<TKey, TValue> : IEnumerable<TValue>, INotifyCollectionChanged
    {
        readonly IKeyFinder<TKey, TValue> _keyFinder;
        readonly List<KeyValuePair<TKey, TValue>> _items = new List<KeyValuePair<TKey, TValue>>();

        public ObservableDictionary(IKeyFinder<TKey, TValue> keyFinder)
        {
            _keyFinder = keyFinder;
        }

        public event NotifyCollectionChangedEventHandler CollectionChanged;

        /// <summary>Adds the items of new keys and replaces those of known keys.</summary>
        public void Merge(IEnumerable<TValue> items)
        {
            var added = new List<TValue>();
            var replaced = new List<TValue>();
            var replacements = new List<TValue>();
            foreach (var item in items)
            {
                var key = _keyFinder.GetKey(item);
                var index = _items.FindIndex(i => Equals(i.Key, key));
                if (index < 0)
                {
                    _items.Add(new KeyValuePair<TKey, TValue>(key, item));
                    added.Add(item);
                }
                else
                {
                    replaced.Add(_items[index].Value);
                    replacements.Add(item);
                    _items[index] = new KeyValuePair<TKey, TValue>(key, item);
                }
            }
            if (added.Count > 0)
                Raise(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, added));
            if (replaced.Count > 0)
                Raise(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Replace, replacements, replaced));
        }

        /// <summary>Removes the items of the items' keys.</summary>
        public void Remove(IEnumerable<TValue> items)
        {
            var keys = items.Select(_keyFinder.GetKey).ToList();
            var removed = _items.Where(i => keys.Contains(i.Key)).Select(i => i.Value).ToList();
            _items.RemoveAll(i => keys.Contains(i.Key));
            if (removed.Count > 0)
                Raise(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, removed));
        }

        public void Snapshot(SnapshotScope scope, IEnumerable<TValue> items)
        {
            var list = items.ToList();
            if (scope == SnapshotScope.Global)
            {
                var keys = list.Select(_keyFinder.GetKey).ToList();
                Remove(_items.Where(i => !keys.Contains(i.Key)).Select(i => i.Value).ToList());
            }
            Merge(list);
        }

        public void Clear()
        {
            _items.Clear();
            Raise(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }

        void Raise(NotifyCollectionChangedEventArgs e)
        {
            CollectionChanged?.Invoke(this, e);
        }

        public IEnumerator<TValue> GetEnumerator()
        {
            return _items.Select(i => i.Value).ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public static class NotifyCollectionChangedEventArgsExtensions
    {
        public static IEnumerable<T> NewItems<T>(this NotifyCollectionChangedEventArgs e)
        {
            return e.NewItems == null ? Enumerable.Empty<T>() : e.NewItems.Cast<T>().ToList();
        }

        public static IEnumerable<T> OldItems<T>(this NotifyCollectionChangedEventArgs e)
        {
            return e.OldItems == null ? Enumerable.Empty<T>() : e.OldItems.Cast<T>().ToList();
        }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;

namespace Cyleno.EMS.Common.Utils
{
    /// <summary>
    /// Records keyed by a key read from each record; not thread-safe.
    /// </summary>
    public class Table<K, V>
    {
        private readonly Dictionary<K, V> _records = new Dictionary<K, V>();
        private readonly Func<V, K> _keyOf;

        public Table(Func<V, K> keyOf)
        {
            _keyOf = keyOf;
        }

        /// <summary>
        /// Adds a record; throws ArgumentException when its key is taken.
        /// </summary>
        public void NewRecord(V record)
        {
            _records.Add(_keyOf(record), record);
        }

        public bool LookUp(K key, out V record)
        {
            return _records.TryGetValue(key, out record);
        }

        /// <summary>
        /// Stores the record under its key, replacing the one there.
        /// </summary>
        public void Put(V record)
        {
            _records[_keyOf(record)] = record;
        }

        public bool Remove(V record)
        {
            return _records.Remove(_keyOf(record));
        }

        public V[] CopyToArray()
        {
            return _records.Values.ToArray();
        }

        public int Size
        {
            get { return _records.Count; }
        }
    }

    /// <summary>
    /// Several values per key.
    /// </summary>
    public class MultiDictionary<K, V> : GenericFlowGraph.MultiValueDictionary<K, V>
    {
        /// <summary>
        /// A copy of the key's values; false when the key has none.
        /// </summary>
        public bool TryGetValue(K key, out V[] values)
        {
            var list = TryGet(key);
            values = list == null ? null : list.ToArray();
            return values != null && values.Length > 0;
        }

        public bool Delete(K key, V value)
        {
            var list = TryGet(key);
            return list != null && list.Remove(value);
        }
    }
}

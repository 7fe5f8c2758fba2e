using System;
using System.Collections.Generic;
using Cyleno.EMS.Common.Utils;

namespace Cyleno.EMS.Common.GenericFlowGraph
{
    /// <summary>
    /// add the corresponding value to the inner 'List' wrapped into a 'Dictionary'
    /// Usage
    ///          var dic = new MultiValueDictionary&lt;Example, int&gt;();
    ///          var exampleObj = new Example();
    ///          var lst = dic.Add(exampleObj, 0);
    ///          lst.Add(1);
    ///          Assert.AreEqual(2, dic.Get(exampleObj).Count);
    ///          Assert.AreEqual(1, dic.Count);
    /// </summary>
    public class MultiValueDictionary<K, V>
    {
        /// <summary>
        /// One list per key; a key is present only after its first Add, so a stored list is never
        /// empty through Add alone.
        /// </summary>
        private Dictionary<K, List<V>> _container;

        public MultiValueDictionary()
        {
            _container = new Dictionary<K, List<V>>();
        }

        public MultiValueDictionary(int initialCapacity)
        {
            Assert.ArgumentGreaterOrEqualZero(initialCapacity, "initialCapacity");

            _container = new Dictionary<K, List<V>>(initialCapacity);
        }

        public List<V> this[K key]
        {
            get { return Get(key); }
        }

        /// <summary>
        /// Creates the list on the first value for a key. The returned list is the stored list
        /// itself, so adding to it changes the dictionary.
        /// </summary>
        public IList<V> Add(K key, V value)
        {
            List<V> lst;
            lst = TryGet(key);
            if (lst == null)
            {
                lst = new List<V>();
                _container.Add(key, lst);
            }

            lst.Add(value);

            return lst;
        }

        /// <summary>
        /// throws 'KeyNotFoundException' if the key is not found in the underlying dictionary
        /// </summary>
        public List<V> Get(K key)
        {
            var lst = _container[key];

            return lst;
        }

        /// <summary>
        /// Returns null rather than throwing for a missing key; the returned list is the live
        /// stored list.
        /// </summary>
        public List<V> TryGet(K key)
        {
            List<V> lst;
            if (!_container.TryGetValue(key, out lst))
            {
                lst = null;
            }

            return lst;
        }

        /// <summary>
        /// Number of distinct keys, not the total number of values.
        /// </summary>
        public int Count
        {
            get { return _container.Count; }
        }

        public void Clear()
        {
            _container.Clear();
        }
    }
}

/*
 * Wraps an inner Dictionary so that each member holds a ReaderWriterLockSlim: a read lock for
 * lookups and a write lock for changes. Keys and Values return copies, and enumerating the wrapper
 * itself throws, so callers iterate over those copies. UpdateSpec and RemoveSpec replace or remove
 * a key and return the value it held, in one locked step. As a ShutdownListener it releases any
 * hold on the lock that the calling thread still has.
 */
using System.Collections.Generic;
using System.Threading;
using ixtaNex.Listeners;

namespace ixtaNex.ThreadSafeDictionary
{
    public class SynchronizationDictionary<TKey, TValue> : IDictionary<TKey, TValue>, ShutdownListener
    {
        //internally keeps a reference to a standard dictionary
        private IDictionary<TKey, TValue> _dictionary = new Dictionary<TKey, TValue>();

        /// <summary>
        /// With NoRecursion, a thread that already holds this lock and enters it again gets
        /// LockRecursionException, so no member may call another member of the same instance while
        /// inside a lock.
        /// </summary>
        private ReaderWriterLockSlim _lock = new ReaderWriterLockSlim(LockRecursionPolicy.NoRecursion);

        public SynchronizationDictionary<TKey, TValue> Clone()
        {
            SynchronizationDictionary<TKey, TValue> result = new SynchronizationDictionary<TKey, TValue>();
            // The copy's Add takes the copy's own lock, a different object, so nesting it inside
            // this read lock is allowed.
            using (new ReadLock(_lock))
            {
                foreach (TKey key in _dictionary.Keys)
                {
                    TValue value = _dictionary[key];
                    result.Add(key, value);
                }
            }

            return result;
        }

        /// <summary>
        /// After this, every call goes through the given instance, which takes its own lock inside
        /// this one; changes made through either object are seen by both.
        /// </summary>
        public void Rewrite(SynchronizationDictionary<TKey, TValue> value)
        {
            using (new WriteLock(_lock))
            {
                _dictionary = value;
            }
        }

        /// <summary>
        /// Adds or replaces the value and returns the previous one, or default(TValue) if the key
        /// was absent: with "a" mapped to 1, UpdateSpec("a", 2) returns 1 and leaves 2.
        /// </summary>
        public TValue UpdateSpec(TKey key, TValue value)
        {
            TValue oldSpec = default(TValue);
            using (new WriteLock(_lock))
            {
                if (_dictionary.TryGetValue(key, out oldSpec))
                {
                    _dictionary.Remove(key);
                }
                _dictionary.Add(key, value);
            }

            return oldSpec;
        }

        /// <summary>
        /// Returns the removed value, or default(TValue) when the key is absent, so a stored
        /// default cannot be told apart from a missing key.
        /// </summary>
        public TValue RemoveSpec(TKey key)
        {
            TValue oldSpec = default(TValue);
            using (new WriteLock(_lock))
            {
                if (_dictionary.TryGetValue(key, out oldSpec))
                {
                    _dictionary.Remove(key);
                }
            }
            
            return oldSpec;
        }

        #region IDictionary<TKey,TValue> Members

        /// <summary>
        /// Throws ArgumentException if the key is already present; UpdateSpec and the indexer
        /// setter replace instead.
        /// </summary>
        public void Add(TKey key, TValue value)
        {
            using (new WriteLock(_lock))
            {
                _dictionary.Add(key, value);
            }
        }

        public bool ContainsKey(TKey key)
        {
            using (new ReadLock(_lock))
            {
                return _dictionary.ContainsKey(key);
            }
        }

        public ICollection<TKey> Keys
        {
            get
            {
                using (new ReadLock(_lock))
                {
                    // Returns a copy of the keys taken under the lock, so later writes do not
                    // change it during use.
                    return new List<TKey>(_dictionary.Keys);
                }
            }
        }

        public bool Remove(TKey key)
        {
            using (new WriteLock(_lock))
            {
                return _dictionary.Remove(key);
            }
        }

        public bool TryGetValue(TKey key, out TValue value)
        {
            using (new ReadLock(_lock))
            {
                return _dictionary.TryGetValue(key, out value);
            }
        }

        public ICollection<TValue> Values
        {
            get
            {
                using (new ReadLock(_lock))
                {
                    // Same as Keys: the returned collection is a copy taken under the lock.
                    return new List<TValue>(_dictionary.Values);
                }
            }
        }

        /// <summary>
        /// The getter throws KeyNotFoundException for a missing key; the setter adds or replaces.
        /// </summary>
        public TValue this[TKey key]
        {
            get
            {
                using (new ReadLock(_lock))
                {
                    return _dictionary[key];
                }
            }
            set
            {
                using (new WriteLock(_lock))
                {
                    _dictionary[key] = value;
                }
            }
        }

        #endregion
        #region ICollection<KeyValuePair<TKey,TValue>> Members
        public void Add(KeyValuePair<TKey, TValue> item)
        {
            using (new WriteLock(_lock))
            {
                _dictionary.Add(item);
            }
        }

        public void Clear()
        {
            using (new WriteLock(_lock))
            {
                _dictionary.Clear();
            }
        }

        public bool Contains(KeyValuePair<TKey, TValue> item)
        {
            using (new ReadLock(_lock))
            {
                return _dictionary.Contains(item);
            }
        }

        public void CopyTo(KeyValuePair<TKey, TValue>[] array, int arrayIndex)
        {
            using (new WriteLock(_lock))
            {
                _dictionary.CopyTo(array, arrayIndex);
            }
        }

        /// <summary>
        /// The count may be outdated as soon as the lock is released.
        /// </summary>
        public int Count
        {
            get
            {
                using (new ReadLock(_lock))
                {
                    return _dictionary.Count;
                }
            }
        }

        public bool IsReadOnly
        {
            get
            {
                using (new ReadLock(_lock))
                {
                    return _dictionary.IsReadOnly;
                }
            }
        }

        public bool Remove(KeyValuePair<TKey, TValue> item)
        {
            using (new WriteLock(_lock))
            {
                return _dictionary.Remove(item);
            }
        }

        #endregion

        #region IEnumerable<KeyValuePair<TKey,TValue>> Members
        /// <summary>
        /// Always throws, so foreach or LINQ directly over this object fails; iterate over the
        /// copies from Keys or Values instead.
        /// </summary>
        public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator()
        {
            throw new System.Exception("method is not thread safe, use key and value collections");
        }

        #endregion
        #region IEnumerable Members

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            throw new System.Exception("method is not thread safe, use collections keys and values");
        }

        #endregion
        #region ShutdownListener Members

        /// <summary>
        /// Releases only holds owned by the calling thread, at most one write hold and one read
        /// hold; the lock itself is not disposed.
        /// </summary>
        public void shutdown()
        {
            Lock.DisposeAllLock(_lock);
        }

        #endregion
    }
}

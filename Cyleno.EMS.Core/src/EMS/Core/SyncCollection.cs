/*
 * Generic list that wraps every mutation in the owning WorkingState's write lock and every copy or
 * enumeration in its read lock. Subclasses override Add and Remove to add checks, then call the
 * base methods to make the locked change.
 */
using System;
using System.Collections;
using System.Collections.Generic;
namespace Cyleno.EMS.Core
{
    public abstract class SyncCollection<T> : IEnumerable<T>
    {
        private List<T> m_collection = new List<T>();
        private int m_version;
        private WorkingState m_state;
        protected List<T> Collection { get { return m_collection; } }

        internal WorkingState State { get { return m_state; } }
        private IReadWriteAccessProvider Lock { get { return m_state.ReadWriteLock; } }

        internal event Action<T> ItemRemoved;

        public SyncCollection(WorkingState state)
        {
            this.m_state = state;
        }

        public virtual void Add(T item)
        {
            using (State.WriteLock())
            {
                Collection.Add(item);
                ++m_version;
            }
        }

        public virtual void Remove(T item)
        {
            using (State.WriteLock())
            {
                Collection.Remove(item);
                ++m_version;
                // The handler is copied to a local so that unsubscribing on another thread cannot
                // null it between the check and the call. Handlers run while the write lock is
                // still held, and they fire even if the item was not in the list.
                var onItemRemoved = ItemRemoved;
                if (onItemRemoved != null) { onItemRemoved(item); }
            }
        }

        /// <summary>
        /// Read without taking any lock.
        /// </summary>
        public int Count { get { return Collection.Count; } }
        public virtual void Clear()
        {
            using (State.WriteLock())
            {
                Collection.Clear();
                ++m_version;
            }
        }
        public List<T> CopyToList()
        {
            List<T> copy;
            using (State.ReadLock())
            {
                copy = new List<T>(Collection);
            }
            return copy;
        }

        public T[] CopyToArray()
        {
            T[] copy;
            using (State.ReadLock())
            {
                copy = Collection.ToArray();
            }
            return copy;
        }

        /// <summary>
        /// Because this is an iterator, the read lock is taken on the first MoveNext and held until
        /// the enumerator is disposed, at the end of foreach or on break or return.
        /// </summary>
        public IEnumerator<T> GetEnumerator()
        {
            using (var readLock = State.ReadLock())
            {
                foreach (var item in Collection)
                {
                    yield return item;
                }
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }
    }
}

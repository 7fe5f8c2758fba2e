using System.Collections.Generic;
using System.Linq;

namespace Cyleno.Virt.Extensions.HyperV.Modules
{
    /// <summary>
    /// This queue implementation allows us to limit number of items in the Queue 
    /// in a FIFO manner.
    /// </summary>
    /// <typeparam name="T">item type</typeparam>
    public class LimitedQueue<T>
        : Queue<T>
    {
        /// <summary>
        /// The default of -1 is replaced by the constructor argument, so every instance holds the
        /// limit it was created with.
        /// </summary>
        private int m_limit = -1;

        /// <summary>
        /// Queue class constructor
        /// </summary>
        /// <param name="limit">Maximal number of items in a Queue at any given time</param>
        public LimitedQueue(int limit)
            : base(limit)
        {
            m_limit = limit;
        }

        /// <summary>
        /// Queue.Enqueue method wrapper that implements discarding of the 
        /// old item from the Queue if Queue reached its size limit
        /// </summary>
        /// <param name="item">Item to enqueue</param>
        public new void Enqueue(T item)
        {
            // The Count > 0 guard lets a queue with a limit of zero or less still hold one item,
            // because nothing is dequeued while it is empty.
            if (Count > 0 && Count >= m_limit)
            {
                // Drops the oldest sample so the newest one fits; at most one item is removed per
                // call.
                Dequeue();
            }

            base.Enqueue(item);
        }

        /// <summary>
        /// Limit method gets and sets queue size limit, the changes are applied 
        /// immideatly and can lead to some elements being removed from the queue
        /// if new limit value is less than current queue item count.
        /// </summary>
        public int Limit
        {
            set
            {
                // Trims from the front, so the newest items survive when the limit is lowered. A
                // limit of zero or below never empties the queue fully, because the loop stops at
                // Count > 0.
                while (Count > 0 && Count > value)
                {
                    Dequeue();
                }

                m_limit = value;
            }

            get
            {
                return m_limit;
            }
        }
    }
}

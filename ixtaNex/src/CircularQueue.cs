using System;
using System.Collections;  // Queue
using System.Threading;

namespace ixtaNex
{
    /// <summary>
    /// Creates a circular queue with a fixed size. New entries replace the oldest one 
    /// if the queue wraps around
    /// 
    /// This implementation overwrites the data when the queue wraps around. The underlying class
    /// retains old data unless it is explicitly overwritten with a new entry
    /// </summary>
    public class CircularQueue
    {
        private const string TID = "CQUE";

        private object _lock = new Object();
        private string _name = null;
        private int _capacity = 0;
        private volatile object[] _queue = null;
        private volatile int _head = 0;
        private volatile int _tail = 0;
        private bool shutDownFlag = false;

        /// <summary>Constructor, create a circular queue</summary>
        public CircularQueue(string name, int capacity)
        {
            _name = name;
            // A registry value under Collector/Q, named after the queue, overrides the capacity
            // argument.
            _capacity = RegistryAccess.getInstance().getInt("Collector/Q", name, capacity);
            _queue = new object[_capacity];
        }

        /// <summary>Current number of entries in queue</summary>
        public int getQueueSize()
        {
            lock (_lock)
            {
                // Head and tail are running counts, not indexes; their difference is the depth.
                return (_head - _tail);
            }
        }

        /// <summary>Maximum number of entries in queue</summary>
        public int getCapacity()
        {
            return _capacity;
        }

        /// <summary>Add an item to the Queue</summary>
        public void enQueue(object data)
        {
            lock (_lock)
            {
                if (!shutDownFlag)
                {
                    NTrace.post(NTrace.LEVEL_VERBOSE, TID, "enQueue[" + _name + "]: begin");

                    // A full queue drops the new item rather than overwriting the oldest. The
                    // sleep slows the producer while it still holds the lock.
                    if (getQueueSize() >= _capacity)
                    {
                        Tally.addToCounter("Data Tossed " + _name, 1);
                        NTrace.error("CQ100", TID, "Tossing data, queue capacity reached [" + _name + "] size=" + _capacity);
                        Thread.Sleep(25);
                        return;
                    }

                    // wrap the head and tail pointers manually
                    if (_tail >= _capacity)
                    {
                        _head -= _capacity;
                        _tail -= _capacity;
                    }
                    _queue[_head++ % _capacity] = data;
                    Tally.waterMark("Queue Depth " + _name, getQueueSize());

                    NTrace.post(NTrace.LEVEL_CONFIG, TID, "enQueue[" + _name + "]: end, queue depth=" + getQueueSize());

                    // Wakes one consumer blocked in deQueue.
                    Monitor.Pulse(_lock);
                }
            }
        }

        /// <summary>Get the next available queue entry or null if none left</summary>
        public object deQueue()
        {
            object req = null;

            NTrace.post(NTrace.LEVEL_VERBOSE, TID, "deQueue[" + _name + "]: Waiting for data");

            lock (_lock)
            {
                // Loops because a waiter can wake with no data to take.
                while (!shutDownFlag && getQueueSize() == 0)
                {
                    Monitor.Wait(_lock);
                }

                // After shutdown this returns null even if entries remain.
                if (!shutDownFlag)
                {
                    int i = _tail++ % _capacity;
                    req = _queue[i];
                    // Clears the slot so the queue no longer references the item.
                    _queue[i] = null;
                    NTrace.post(NTrace.LEVEL_CONFIG, TID, "deQueue[" + _name + "]: end, queue depth=" + getQueueSize());
                }
            }

            return req;
        }

        /// <summary>shutdown queue and release anyone waiting</summary>
        public void shutdown()
        {
            lock( _lock)
            {
                try
                {
                    // PulseAll releases every waiting consumer; each sees the flag and returns
                    // null. Later enQueue calls are ignored.
                    shutDownFlag = true;
                    Monitor.PulseAll(this._lock);
                }
                catch
                {
                }
            }
        }
    }
}

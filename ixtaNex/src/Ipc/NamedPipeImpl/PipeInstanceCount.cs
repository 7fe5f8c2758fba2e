using System.Threading;

namespace ixtaNex.Ipc.NamedPipeImpl
{
    /// <summary>
    /// The number of server pipe instances alive, listening or connected.
    /// </summary>
    internal sealed class PipeInstanceCount
    {
        private int _count;
        private readonly AutoResetEvent _released = new AutoResetEvent(false);

        public int Count
        {
            get { return Volatile.Read(ref _count); }
        }

        public void Increment()
        {
            Interlocked.Increment(ref _count);
        }

        public void Decrement()
        {
            Interlocked.Decrement(ref _count);
            _released.Set();
        }

        /// <summary>
        /// Waits up to timeout ms for an instance to be released.
        /// </summary>
        public bool WaitForRelease(int timeout)
        {
            return _released.WaitOne(timeout);
        }
    }
}

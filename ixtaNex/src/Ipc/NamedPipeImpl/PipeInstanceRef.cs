/*
 * Ties one PipeInstanceCount increment to this object's lifetime: the constructor increments, and
 * the first of Dispose or the finalizer decrements.
 */
using System.Threading;

namespace ixtaNex.Ipc.NamedPipeImpl
{
    internal sealed class PipeInstanceRef : System.IDisposable
    {
        private int _disposed = 0;

        private PipeInstanceCount _pipeInstanceCount;

        public PipeInstanceRef(PipeInstanceCount c)
        {
            _pipeInstanceCount = c;
            _pipeInstanceCount.Increment();
        }

        ~PipeInstanceRef()
        {
            this.Dispose(false);
        }

        private void Dispose(bool disposing)
        {
            // Exchange lets only the first caller, on any thread, decrement; later calls read 1
            // and do nothing.
            if (System.Threading.Interlocked.Exchange(ref _disposed, 1) == 0)
            {
                _pipeInstanceCount.Decrement();
                if (disposing)
                {
                    System.GC.SuppressFinalize(this);
                }
            }
        }

        public void Dispose()
        {
            this.Dispose(true);
        }
    }
}

using System;
using Cyleno.EMS.Common.Logging;

namespace Cyleno.EMS.Core
{
    /// <summary>
    /// Base for locks over a shared read/write access provider; after Dispose the provider
    /// reference is dropped and Lock refuses use.
    /// </summary>
    public abstract class ThreadLock : ILock, IDisposable
    {
        #region Protected fields

        /// <summary>
        /// ReadWriteAccessProvider instance.
        /// </summary>
        protected IReadWriteAccessProvider m_rwLock;

        #endregion

        #region Private fields

        /// <summary>
        /// Determine whether the object is disposed.
        /// </summary>
        private bool _disposed;

        #endregion

        #region Constructor

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="lock">
        /// <see cref="IReadWriteAccessProvider"/> instance to work with.
        /// </param>
        public ThreadLock(IReadWriteAccessProvider @lock)
        {
            m_rwLock = @lock;
        }

        #endregion

        #region Public properties

        /// <summary>
        /// Determine whether the class is disposed.
        /// </summary>
        public bool Disposed
        {
            get { return _disposed; }
        }

        #endregion

        #region Protected members

        /// <summary>
        /// Gets the underlying read/write access provider.
        /// </summary>
        protected IReadWriteAccessProvider Lock
        {
            get
            {
                // Throws ObjectDisposedException once disposed instead of handing out the cleared
                // null reference.
                CheckNotDisposed();
                return m_rwLock;
            }
        }

        private void CheckNotDisposed()
        {
            if (Disposed)
                throw new ObjectDisposedException(GetType().FullName);
        }

        /// <summary>
        /// Finalizer.
        /// </summary>
        ~ThreadLock()
        {
            Dispose(false);
        }

        protected virtual void Dispose(bool disposing)
        {
            try
            {
                // Makes repeated Dispose calls no-ops after the first.
                if (!Disposed)
                {
                    _disposed = true;
                    m_rwLock = null;
                    // Only the explicit Dispose path suppresses finalization; the finalizer passes
                    // false.
                    if (disposing)
                        GC.SuppressFinalize(this);
                }
            } catch (Exception e)
            {
                // Errors are logged, not rethrown, so disposal and finalization never propagate an
                // exception.
                NTrace.Error(typeof(ThreadLock).Name, e.ToString());
            }
        }

        #endregion

        public void Dispose()
        {
            Dispose(true);
        }
    }
}

using System;
using System.Diagnostics.CodeAnalysis;

namespace Cyleno.EMS.Common.Concurrent
{
    public abstract class Locker : IDisposable
    {
        protected IReadWriteAccessProvider m_rwLock;
        private bool _disposed;

        /// <summary>
        ///  Class constructor
        /// </summary>
        /// <param name="lock">Lock object to manage</param>
        public Locker(IReadWriteAccessProvider @lock)
        {
            m_rwLock = @lock;
        }

        /// <summary>
        ///     Check whether the locker get disposed
        /// </summary>
        public bool Disposed => _disposed;

        /// <summary>
        ///     Returns Lock of locker object
        /// </summary>
        protected IReadWriteAccessProvider Lock
        {
            get
            {
                // Derived classes get the lock through this check, so after disposal they see
                // ObjectDisposedException rather than a null lock.
                CheckNotDisposed();
                return m_rwLock;
            }
        }

        /// <summary>
        ///     Checks whether the locker is disposed
        ///     throws ObjectDisposedException if the locker is already disposed
        /// </summary>
        private void CheckNotDisposed()
        {
            if (Disposed)
                throw new ObjectDisposedException(GetType().FullName);
        }

        /// <summary>
        ///     Locker destructor
        /// </summary>
        ~Locker()
        {
            Dispose(disposing: false);
        }

        /// <summary>
        ///     Dispose the associated sync lock object
        ///     Child classes can override this method to perform
        ///     additional resource disposal actions, but they should
        ///     call the base implementation, otherwise code analyzer
        ///     start shouting
        /// </summary>
        /// <param name="disposing"></param>
        protected virtual void Dispose(bool disposing)
        {
            if (!Disposed)
            {
                // Set the flag first so a repeated call, including the finalizer after an explicit
                // Dispose, finds the locker already disposed and does nothing.
                _disposed = true;
                if (disposing)
                    GC.SuppressFinalize(this);
                // Only the reference is dropped; the lock object itself is not disposed here.
                m_rwLock = null;
            }
        }

        /// <summary>
        ///     Public implementation of Dispose pattern callable by consumers.
        /// </summary>
        public void Dispose()
        {
            try
            {
                // Any exception from an overriding Dispose is swallowed, so this call never throws
                // to the caller.
                Dispose(disposing: true);
            }
            catch (Exception)
            {
                // There is no sense in reporting failed disposal
            }
        }
    }
}

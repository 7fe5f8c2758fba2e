/*
 * Scoped lock objects. Constructing a ReadLock or WriteLock acquires access from an
 * IAccessProvider and throws LockTimeoutException if the timeout passes; Dispose or the finalizer
 * releases that access. The base Lock runs the release step only once, clears the provider, and
 * then calls the handler set through SetDisposeHandler with its state. A ReadLock made upgradeable
 * can take write access on top of its read access, and at dispose it gives back each upgrade
 * before its read access.
 */
using System;
using System.Runtime.ConstrainedExecution;

namespace Cyleno.ZentaRia
{
    /// <summary>
    /// Deriving from CriticalFinalizerObject makes the runtime treat the finalizer as critical, so
    /// a lock that is never disposed is still released.
    /// </summary>
    internal abstract class Lock : CriticalFinalizerObject, ILock
    {
        private System.Action<object> m_OnLockDispose;
        private object m_state;
        protected IAccessProvider m_accessProvider;
        private readonly Cyleno.EMS.Core.Helpers.InterlockedBoolean m_disposed = new Cyleno.EMS.Core.Helpers.InterlockedBoolean(false);

        public Lock(IAccessProvider accessProvider)
        {
            m_accessProvider = accessProvider;
        }

        public void SetDisposeHandler(Action<object> OnLockDispose, object state)
        {
            m_OnLockDispose = OnLockDispose;
            m_state = state;
        }

        public bool Disposed { get { return m_disposed; } }

        protected IAccessProvider AccessProvider { get { return m_accessProvider; } }

        ~Lock()
        {
            Dispose(false);
        }

        protected void Dispose(bool disposing)
        {
            try
            {
                // Only the first call that gets past TrySet releases access, so a second Dispose,
                // or Dispose followed by the finalizer, does nothing more.
                if (m_disposed.TrySet(true))
                {
                    if (disposing)
                        GC.SuppressFinalize(this);
                    DisposeInternal();
                    m_accessProvider = null;
                    var handler = m_OnLockDispose;
                    m_OnLockDispose = null;
                    if (handler != null)
                        handler(m_state);
                }
            }
            catch (Exception ex)
            {
                // Errors from the release step or the handler are logged and swallowed, because
                // this method can run on the finalizer thread.
                Cyleno.EMS.Common.Logging.NTrace.post(1, Cyleno.EMS.Common.Logging.Tid<Lock>.Instance, ex.ToString());
            }
        }

        public abstract LockType LockType { get; }
        public abstract bool TryUpgrageToWrite(int millisecondsTimeout);

        protected abstract void DisposeInternal();

        public void Dispose()
        {
            Dispose(true);
        }
    }

    internal sealed class ReadLock : Lock
    {
        private readonly bool m_upgradeable;
        private int m_writeUpgrades;

        internal ReadLock(IAccessProvider @lock, bool upgradeable = false)
            : this(@lock, -1, upgradeable)
        {
        }

        internal ReadLock(IAccessProvider @lock, int timeoutInMiliseconds, bool upgradeable = false)
            : base(@lock)
        {
            m_upgradeable = upgradeable;
            try
            {
                if (!AccessProvider.TryAcquireReadLock(timeoutInMiliseconds, m_upgradeable))
                    throw new Cyleno.EMS.Core.LockTimeoutException(timeoutInMiliseconds);
            }
            catch (Exception)
            {
                // The lock was never acquired, so suppressing finalization keeps the finalizer
                // from releasing access this object does not hold.
                GC.SuppressFinalize(this);
                throw;
            }
        }

        public override LockType LockType { get { return m_upgradeable ? LockType.UpgradeableRead : LockType.Read; } }
        public override bool TryUpgrageToWrite(int millisecondsTimeout = -1)
        {
            if (!m_upgradeable)
                throw new InvalidOperationException();

            if (!AccessProvider.TryAcquireWriteLock(millisecondsTimeout))
                return false;
            // Each upgrade adds one level of write access under the recursive lock, so it is
            // counted here for release at dispose.
            m_writeUpgrades++;
            return true;
        }

        protected override void DisposeInternal()
        {
            try
            {
                var lockObj = AccessProvider;
                if (lockObj != null)
                {
                    // Releases one write level per counted upgrade, stopping early if write access
                    // is no longer held, then releases the read access. For example, two upgrades
                    // give two write releases followed by one read release.
                    for (; m_writeUpgrades > 0 && lockObj.IsWriteAccessGranted; m_writeUpgrades--)
                        lockObj.ReleaseWriteAccess();
                    lockObj.ReleaseReadAccess();
                }
            }
            catch (Exception ex)
            {
                Cyleno.EMS.Common.Logging.NTrace.post(1, Cyleno.EMS.Common.Logging.Tid<ReadLock>.Instance, ex.ToString());
            }
        }
    }

    internal sealed class WriteLock : Lock
    {
        internal WriteLock(IAccessProvider @lock)
            : this(@lock, -1)
        {
        }
        internal WriteLock(IAccessProvider @lock, int timeoutInMiliseconds)
            : base(@lock)
        {
            try
            {
                if (!AccessProvider.TryAcquireWriteLock(timeoutInMiliseconds))
                    throw new Cyleno.EMS.Core.LockTimeoutException(timeoutInMiliseconds);
            }
            catch (Exception)
            {
                GC.SuppressFinalize(this);
                throw;
            }
        }

        public override LockType LockType { get { return LockType.Write; } }
        /// <summary>
        /// A write lock already holds write access, so an upgrade always succeeds at once.
        /// </summary>
        public override bool TryUpgrageToWrite(int millisecondsTimeout)
        {
            return true;
        }

        protected override void DisposeInternal()
        {
            try
            {
                var lockObj = AccessProvider;
                if (lockObj != null && lockObj.IsWriteAccessGranted) lockObj.ReleaseWriteAccess();
            }
            catch (Exception ex)
            {
                Cyleno.EMS.Common.Logging.NTrace.post(
                    1, Cyleno.EMS.Common.Logging.Tid<WriteLock>.Instance, ex.ToString());
            }
        }
    }
}

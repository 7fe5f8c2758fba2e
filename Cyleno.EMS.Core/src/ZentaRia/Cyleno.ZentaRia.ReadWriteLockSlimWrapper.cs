/*
 * Adapts a recursion-capable ReaderWriterLockSlim to IAccessProvider, mapping read, upgradeable
 * read and write access onto its Try and Exit methods; a timeout of -1 waits without limit.
 */
using System.Threading;
using System.Runtime.ConstrainedExecution;

namespace Cyleno.ZentaRia
{
    internal class ReadWriteLockWrapper : IAccessProvider
    {
        private readonly ReaderWriterLockSlim RWLock;
        public ReadWriteLockWrapper()
        {
            RWLock = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);
        }

        public bool TryAcquireReadLock(int millisecondsTimeout, bool supportUpgrageToWriteLock)
        {
            if (supportUpgrageToWriteLock)
                return RWLock.TryEnterUpgradeableReadLock(millisecondsTimeout);
            return RWLock.TryEnterReadLock(millisecondsTimeout);
        }
        public bool TryAcquireWriteLock(int millisecondsTimeout)
        {
            return RWLock.TryEnterWriteLock(millisecondsTimeout);
        }

        /// <summary>
        /// When an upgradeable read lock is held, it is released ahead of a plain read lock, so
        /// callers releasing read access need not say which kind they took.
        /// </summary>
        public void ReleaseReadAccess()
        {
            if (RWLock.IsUpgradeableReadLockHeld)
                RWLock.ExitUpgradeableReadLock();
            else
                RWLock.ExitReadLock();
        }
        public void ReleaseWriteAccess()
        {
            RWLock.ExitWriteLock();
        }
        public bool IsReadAccessGranted { get { return RWLock.IsReadLockHeld; } }
        public bool IsWriteAccessGranted { get { return RWLock.IsWriteLockHeld; } }
    }
}

/*
 * Lock contract with timed attempts to take read access (optionally upgradeable) or write access,
 * status checks, and matching release calls.
 */
namespace Cyleno.ZentaRia
{
    interface IAccessProvider
    {
        bool TryAcquireReadLock(int millisecondsTimeout, bool upgradeable = false);
        bool TryAcquireWriteLock(int millisecondsTimeout);

        bool IsReadAccessGranted { get; }
        bool IsWriteAccessGranted { get; }

        void ReleaseWriteAccess();
        void ReleaseReadAccess();
    }
}

/*
 * Takes a write lock as an ILock, with or without a millisecond timeout.
 */
namespace Cyleno.EMS.Core
{
    public interface IWriteConsumer
    {
        ILock AcquireWriteLock();
        ILock AcquireWriteLock(int millisecondsTimeout);
    }
}

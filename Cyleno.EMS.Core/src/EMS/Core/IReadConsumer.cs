/*
 * Takes a read lock as an ILock, with or without a millisecond timeout.
 */
namespace Cyleno.EMS.Core
{
    public interface IReadConsumer
    {
        ILock AcquireReadLock();        
        ILock AcquireReadLock(int millisecondsTimeout);
    }
}

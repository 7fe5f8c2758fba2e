/*
 * Combines read and write acquisition that returns ILock objects with direct timed access calls,
 * status flags and explicit releases.
 */
namespace Cyleno.EMS.Core
{
    public interface IReadWriteAccessProvider : IReadConsumer, IWriteConsumer
    {
        void WriterAccess(int millisecondsTimeout);
        void ReadAccess(int millisecondsTimeout);

        bool IsReadAccessGranted { get; }
        bool IsWriteAccessGranted { get; }

        void ReleaseWriteAccess();
        void ReleaseReadAccess();
    }
}

/*
 * Declares a disposable lock handle that reports its lock type and can try to upgrade to a write
 * lock within a timeout.
 */
using System;

namespace Cyleno.ZentaRia
{
    internal enum LockType
    {
        Read,
        UpgradeableRead,
        Write
    }
    internal interface ILock : IDisposable
    {
        LockType LockType { get; }

        bool TryUpgrageToWrite(int millisecondsTimeout);
    }
}

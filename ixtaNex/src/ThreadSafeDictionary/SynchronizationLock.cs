/*
 * Acquire and release helpers for ReaderWriterLockSlim, plus ReadLock and WriteLock wrappers that
 * take the lock in their constructor and release it in Dispose, for use in using blocks.
 */
using System;
using System.Threading;

namespace ixtaNex.ThreadSafeDictionary
{
    public static class Lock
    {
        public static void ReadLock(ReaderWriterLockSlim inlock)
        {
            bool lockTaken = false;
            // Retries with a 1 ms timeout until the lock is taken, so it never gives up or returns
            // without the lock.
            while (!lockTaken)
            {
                lockTaken = inlock.TryEnterReadLock(1);
            }
        }
        public static void DisposeReadLock(ReaderWriterLockSlim inlock)
        {
            inlock.ExitReadLock();
        }
        public static void WriteLock(ReaderWriterLockSlim inlock)
        {
            bool lockTaken = false;
            while (!lockTaken)
            {
                lockTaken = inlock.TryEnterWriteLock(1);
            }
        }
        public static void DisposeWriteLock(ReaderWriterLockSlim inlock)
        {
            inlock.ExitWriteLock();
        }
        /// <summary>
        /// Checks only the calling thread's holds and releases one of each kind; another thread's
        /// hold is left in place.
        /// </summary>
        public static void DisposeAllLock(ReaderWriterLockSlim inlock)
        {
            if (inlock.IsWriteLockHeld)
                DisposeWriteLock(inlock);
            if (inlock.IsReadLockHeld)
                DisposeReadLock(inlock);
        }
    }
    public abstract class LockWraper : IDisposable
    {
        protected ReaderWriterLockSlim _lock;
        public abstract void Dispose(); 
        public LockWraper(ReaderWriterLockSlim inLock)
        {
            _lock = inLock;
        }
    }
    public class ReadLock : LockWraper
    {
        public ReadLock(ReaderWriterLockSlim inlock): base(inlock)
        {
            Lock.ReadLock(inlock);
        }
        /// <summary>
        /// Each wrapper must be disposed exactly once, on the thread that created it, since exiting
        /// a lock not held there throws SynchronizationLockException.
        /// </summary>
        public override void Dispose()
        {
            Lock.DisposeReadLock(_lock);
        }
    }
    public class WriteLock : LockWraper
    {
        public WriteLock(ReaderWriterLockSlim inlock)
            : base(inlock)
        {
            Lock.WriteLock(inlock);
        }
        public override void Dispose()
        {
            Lock.DisposeWriteLock(_lock);
        }
    }
}

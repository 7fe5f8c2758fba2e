/*
 * Adapts a ReaderWriterLock to disposable lock tokens. AcquireReadLock and AcquireWriteLock build
 * a ThreadMultiLock, which takes access in its constructor and gives it back on Dispose; the
 * provider methods forward to the underlying lock. Overloads without a timeout wait indefinitely,
 * and a timed-out acquisition surfaces as LockTimeoutException carrying the timeout.
 * ReaderWriterLock tracks ownership per thread, so a token should be disposed on the thread that
 * acquired it.
 */
using System;
using System.Threading;

using Cyleno.EMS.Common.Logging;

namespace Cyleno.EMS.Core
{
   /// <summary>
   /// Обертка над стандартным ReaderWriteLock, не нужно вызывать AcquireReaderLock и AcquireWriterLock напрямую, 
   /// нужно брать блокировки при помощи  методов обертки AcquireReadLock и AcquireWriteLock
   /// </summary>
   class ReadWriteLockWrapper : IReadWriteAccessProvider, IReadConsumer, IWriteConsumer
   {
      private readonly ReaderWriterLock RWLock;
      public ReadWriteLockWrapper()
      {
         RWLock = new ReaderWriterLock();
      }

      public ILock AcquireReadLock()
      {
         return AcquireReadLock(Timeout.Infinite);
      }
      public ILock AcquireReadLock(int millisecondsTimeout)
      {
         return new ThreadMultiLock(this, LockKind.READ,millisecondsTimeout);
      }

      public ILock AcquireWriteLock()
      {
         return AcquireWriteLock(Timeout.Infinite);
      }
      public ILock AcquireWriteLock(int millisecondsTimeout)
      {
         return new ThreadMultiLock(this, LockKind.WRITE,millisecondsTimeout);
      }

      /// <summary>
      /// ReaderWriterLock reports a timeout as ApplicationException; it is rethrown with the
      /// timeout and the original exception as cause.
      /// </summary>
      public void WriterAccess(int millisecondsTimeout)
      {
         try
         {
            RWLock.AcquireWriterLock(millisecondsTimeout);
         }
         catch(ApplicationException ex)
         {
            throw new LockTimeoutException(millisecondsTimeout, ex);
         }
      }

      public void ReadAccess(int millisecondsTimeout)
      {
         try
         {
            RWLock.AcquireReaderLock(millisecondsTimeout);
         }
         catch (ApplicationException ex)
         {
            throw new LockTimeoutException(millisecondsTimeout, ex);
         }
      }
      public void ReleaseReadAccess()
      {
         RWLock.ReleaseReaderLock();
      }
      public void ReleaseWriteAccess()
      {
         RWLock.ReleaseWriterLock();
      }
      /// <summary>
      /// Both flags describe the calling thread only, not other holders.
      /// </summary>
      public bool IsReadAccessGranted { get { return RWLock.IsReaderLockHeld; } }
      public bool IsWriteAccessGranted { get {  return RWLock.IsWriterLockHeld; } }

      /// <summary>
      /// Returned through ILock, so callers hold a boxed copy and its disposed flag lives in that
      /// box; disposing the same ILock twice releases only once.
      /// </summary>
      private struct ThreadMultiLock : ILock
      {
         private IReadWriteAccessProvider m_rwLock;
         private bool _disposed;
         private readonly LockKind m_lockKind;

         public ThreadMultiLock(IReadWriteAccessProvider @lock, LockKind lockKind,int timeoutInMiliseconds)
         {
            _disposed = false;
            m_lockKind = lockKind;
            m_rwLock = @lock;

            if (LockKind.WRITE == m_lockKind)
            {
               TryGetWriteLock(timeoutInMiliseconds);
            }
            else
            {
               TryGetReadLock(timeoutInMiliseconds);
            }
         }
         public bool Disposed
         {
            get { return _disposed; }
         }

         private IReadWriteAccessProvider Lock
         {
            get
            {
               CheckNotDisposed();
               return m_rwLock;
            }
         }
         
         /// <summary>
         /// A thread that holds read access and asks for write access gets a deadlock exception at
         /// once. Waiting for the writer lock would block on the thread's own reader lock.
         /// </summary>
         private void TryGetWriteLock(int timeoutInMiliseconds)
         {
            if(Lock.IsReadAccessGranted)
            {
               NTrace.Error(typeof(ThreadWriteLock).Name, "DeadlockException throwed.");
               ThrowHelper.ThrowDeadlockException();
            }
            Lock.WriterAccess(timeoutInMiliseconds);
         }

         private void TryGetReadLock(int timeoutInMiliseconds)
         {
            Lock.ReadAccess(timeoutInMiliseconds);
         }
         private void CheckNotDisposed()
         {
            if(Disposed)
               throw new ObjectDisposedException(GetType().FullName);
         }

         private void BaseDispose()
         {
            try
            {
               if (!_disposed)
               {
                  _disposed = true;
                  // Clearing the reference makes the Lock property throw ObjectDisposedException
                  // from here on.
                  m_rwLock = null;
               }
            }
            catch (Exception e)
            {
               NTrace.Error(typeof(ThreadLock).Name, e.ToString());
            }
         }

         public void Dispose()
         {
            if (!Disposed)
            {
               try
               {
                  // A write token releases only if the thread still holds write access, while a
                  // read token always releases. Release errors are logged, and BaseDispose in
                  // finally marks the token disposed even after a failed release.
                  if (LockKind.WRITE == m_lockKind)
                  {
                     if (Lock.IsWriteAccessGranted)
                        Lock.ReleaseWriteAccess();
                  }
                  else
                  {
                     Lock.ReleaseReadAccess();
                  }
               }
               catch (Exception e)
               {
                  NTrace.Error(typeof(ThreadMultiLock).Name, e.ToString());
               }
               finally
               {
                  BaseDispose();
               }
            }
         }
      }
   }
}

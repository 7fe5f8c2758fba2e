/*
 * Write-access token built on ThreadLock. The constructor will not wait for write access while the
 * calling thread already holds read access; it logs and throws DeadlockException instead.
 * Otherwise it waits, with -1 meaning no limit. Dispose releases only if write access is still
 * held, logs release errors, and always completes the base disposal.
 */
using System;
using Cyleno.EMS.Common.Logging;

namespace Cyleno.EMS.Core
{
   public class ThreadWriteLock : ThreadLock
   {

      internal ThreadWriteLock(IReadWriteAccessProvider @lock)  : this(@lock,-1)
      {
      }

      public ThreadWriteLock(IReadWriteAccessProvider @lock,int timeoutInMiliseconds) : base(@lock)

      {
         if (Lock.IsReadAccessGranted)
         {
            NTrace.Error(typeof(ThreadWriteLock).Name, "DeadlockException throwed.");
            throw new DeadlockException(Resources.DeadlockExceptionMsg);
         }
         Lock.WriterAccess(timeoutInMiliseconds);
      }
      
      protected override void Dispose(bool disposing)
      {
         if (!Disposed)
         {
            try
            {
               try
               {
                  if (Lock.IsWriteAccessGranted)
                     Lock.ReleaseWriteAccess();
               }
               catch (Exception e)
               {
                  NTrace.Error(typeof(ThreadWriteLock).Name, e.ToString());
               }
            }
            finally
            {
               base.Dispose(disposing);
            }
         }
      }
   }
}

/*
 * Read-access token built on ThreadLock. The constructor waits for read access, with -1 meaning no
 * time limit. Dispose releases it once, logging any release error, and always finishes the base
 * disposal.
 */
using System;

using Cyleno.EMS.Common.Logging;

namespace Cyleno.EMS.Core
{
   public class ThreadReadLock : ThreadLock
   {
      internal ThreadReadLock(IReadWriteAccessProvider @lock) : this(@lock, -1)
      {
      }

      internal ThreadReadLock(IReadWriteAccessProvider @lock,int timeoutInMiliseconds)  : base(@lock)

      {
         Lock.ReadAccess(timeoutInMiliseconds);
      }

      protected override void Dispose(bool disposing)
      {
         if (!Disposed)
         {
            try
            {
               try
               {
                  Lock.ReleaseReadAccess();
               }
               catch (Exception e)
               {
                  NTrace.Error(typeof(ThreadReadLock).Name, e.ToString());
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

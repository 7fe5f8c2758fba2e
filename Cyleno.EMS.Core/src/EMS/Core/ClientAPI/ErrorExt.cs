/*
 * Lazily yields an exception and then each inner exception in turn, outermost first; a null start
 * yields nothing.
 */
using System;
using System.Collections.Generic;
using Error = Cyleno.EMS.ClientAPI.Error;

namespace Cyleno.EMS.Core.ClientAPI
{
   internal static class ErrorExt
   {
      internal static IEnumerable<Exception> GetExceptionChain(this Exception exception)
      {
         while (exception != null)
         {
            yield return exception;
            exception = exception.InnerException;
         }
      }
   }
}

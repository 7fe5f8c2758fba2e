/*
 * Logs a licensing error with the full text of its cause, then creates the requested
 * LicenseException subtype through its (message, cause, reason) constructor; cause must not be
 * null.
 */
using System;

using Cyleno.EMS.Common.Logging;

namespace Cyleno.EMS.Core.Licensing
{
   internal static class ErrorAssistent
   {
      private const string TID = LicenseManager.TID;

      public static T LogNew<T>(string errorMsg, Exception cause, ErrorReason errReason) where T : LicenseException
      {
         NTrace.Error(TID, Common.Utils.StringExt.ConcatNewLine(new[] { errorMsg, "Details: ", cause.ToString() }));
         return Activator.CreateInstance(typeof(T), errorMsg, cause, errReason) as T;
      }
   }
}

/*
 * Builds licensing exceptions, each tagged with a fixed ErrorReason and a message taken from
 * Resources. The first three methods throw themselves, so a call to any of them ends the caller's
 * path. Unxecpected only returns the exception and leaves the caller to write throw.
 */
using System;
using System.Runtime.InteropServices;

using Cyleno.EMS.Common.Utils;

namespace Cyleno.EMS.Core.Licensing
{
   internal static class ThrowHelper
   {
      public static void LicenseIsExpired(string licExpDate)
      {
         throw new LicenseException(StringExt.SaveConcat(new object[] { Resources.LicExpired + licExpDate }), ErrorReason.LicenceExpired);         
      }

      public static void PropertyNotFound(string propertyName)
      {
         throw new LicenseException(string.Format(Resources.LicPropertyNotFound, propertyName),
                                    ErrorReason.PropertyNotFound);
      }

      public static void PropertyTypeMismatch(string propertyName, Type expectedType, COMException cause)
      {
         // Keeps the COM exception as the inner cause and names the expected type by its full
         // name.
         throw new LicenseException(string.Format(Resources.LicPropertyTypeMismatch, propertyName, expectedType.FullName),
                                    cause, ErrorReason.PropertyTypeMismatch);
      }

      public static LicenseException Unxecpected(Exception cause)
      {
         return new LicenseException(Resources.LicUnexpectedError, cause, ErrorReason.Unknown);   
      }
   }

}

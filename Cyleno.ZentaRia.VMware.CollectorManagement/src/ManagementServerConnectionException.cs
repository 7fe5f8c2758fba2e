/*
 * Exception for failed connections to a management server: the constructor maps the cause's type
 * to a ManagementServerConnectionError, and Message chooses a resource text by that reason.
 */
using System;
using Microsoft.EnterpriseManagement.Common;

namespace Cyleno.ZentaRia.VMware.CollectorManagement
{
   [Serializable]
   public class ManagementServerConnectionException : ZentaRiaException
   {
      public ManagementServerConnectionError Reason;

      public ManagementServerConnectionException(Exception cause) :
         base(String.Empty, cause)
      {
         // Service-not-running and unauthorized-access causes get their own reasons; any other
         // cause, including null, becomes the unknown error.
         if (cause is ServiceNotRunningException)
            Reason = ManagementServerConnectionError.ManagementServerNotRunning;
         else if (cause is UnauthorizedAccessEnterpriseManagementException)
            Reason = ManagementServerConnectionError.ManagementServerUnauthorizedAccess;
         else
            Reason = ManagementServerConnectionError.ManagementServerUnknownError;
      }

      public override String Message
      {
         get
         {
            // Reason is a public writable field, so Message follows any later change to it.
            switch (Reason)
            {
               case ManagementServerConnectionError.ManagementServerNotRunning:
                  return Resources.ErrorManagementServerConnectServerNotRunning;

               case ManagementServerConnectionError.ManagementServerUnauthorizedAccess:
                  return Resources.ErrorManagementServerConnectUnauthorizedAccess;

               default:
                  // Only the unknown case includes the inner exception's message, formatted into
                  // the resource text.
                  return String.Format(Resources.ErrorManagementServerConnectUnknownError, InnerException.Message);
            };
         }
      }
   }
}

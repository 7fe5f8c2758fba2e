/*
 * Exception with the RunAsProfileNotValid resource text as its message and no inner exception.
 */
using System;

namespace Cyleno.ZentaRia.VMware.CollectorManagement
{
   [Serializable]
   public class RunAsProfileException : ZentaRiaException
   {
      public RunAsProfileException() :
         base(Resources.RunAsProfileNotValid, null)
      {
      }
   }
}

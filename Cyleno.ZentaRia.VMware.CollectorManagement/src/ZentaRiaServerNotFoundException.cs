/*
 * Exception with the ZentaRiaServerNotFound resource text as its message and no inner exception.
 */
using System;

namespace Cyleno.ZentaRia.VMware.CollectorManagement
{
   [Serializable]
   public class ZentaRiaServerNotFoundException : ZentaRiaException
   {
      public ZentaRiaServerNotFoundException() :
         base(Resources.ZentaRiaServerNotFound, null)
      {
      }
   }
}

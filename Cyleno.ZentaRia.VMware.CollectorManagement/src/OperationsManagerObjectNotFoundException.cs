/*
 * Wraps an ObjectNotFoundException, keeping its message and recording in ProjectionType the type
 * the lookup was made for.
 */
using System;
using Microsoft.EnterpriseManagement.Common;

namespace Cyleno.ZentaRia.VMware.CollectorManagement
{
   [Serializable]
   public class OperationsManagerObjectNotFoundException : ZentaRiaException
   {
      public readonly Type ProjectionType;

      public OperationsManagerObjectNotFoundException(ObjectNotFoundException error, Type projectionType) :
         base(error.Message, error)
      {
         ProjectionType = projectionType;
      }
   }
}

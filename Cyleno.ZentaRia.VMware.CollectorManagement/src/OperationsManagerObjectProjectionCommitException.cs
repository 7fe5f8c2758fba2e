/*
 * Wraps a failure while committing one object, keeping the inner error's message and recording
 * that object's id and management pack class name.
 */
using System;
using System.Xml.Serialization;
using Microsoft.EnterpriseManagement.Common;

namespace Cyleno.ZentaRia.VMware.CollectorManagement
{
   [Serializable]
   public class OperationsManagerObjectProjectionCommitException : ZentaRiaException
   {
      public readonly String ManagementPackClassName;
      public readonly Guid ObjectId;

      /// <summary>
      /// A null error throws NullReferenceException while reading error.Message.
      /// </summary>
      public OperationsManagerObjectProjectionCommitException(Exception error, Guid objectId, String managementPackClassName) :
         base(error.Message, error)
      {
         ObjectId = objectId;
         ManagementPackClassName = managementPackClassName;
      }
   }
}

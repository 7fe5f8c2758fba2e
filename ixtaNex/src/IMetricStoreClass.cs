/*
 * Lets an implementer report the class Type it is associated with.
 */
using System;

namespace ixtaNex
{
  internal interface IMetricStoreClass
  {
    Type ClassType
    {
      get;
    }
  }
}

/*
 * Base for argument transformations that PowerShell applies before binding. Transform is sealed
 * and forwards to Decorate, so subclasses implement only Decorate.
 */
using System;
using System.Management.Automation;
using Cyleno.Psves.Helpers;

namespace Cyleno.Psves
{
  [AttributeUsage(AttributeTargets.Property, AllowMultiple = true)]
  public abstract class PsvesArgumentDecoratorAttribute : ArgumentTransformationAttribute
  {
    public sealed override object Transform(EngineIntrinsics engineIntrinsics, object inputData)
    {
      return Decorate(inputData, engineIntrinsics);
    }

    protected


    abstract object Decorate(object inputData, EngineIntrinsics engineIntrinsics);
  }
}

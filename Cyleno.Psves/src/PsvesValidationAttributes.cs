/*
 * Parameter validators that throw through ThrowHelper. One rejects null, empty or white-space
 * strings, whether given alone or in a string collection; the other keeps a port within 0 through
 * 65535.
 */
using System;
using System.Management.Automation;
using System.Management.Automation.Internal;
using Cyleno.Psves.Helpers;

namespace Cyleno.Psves
{
  [AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
  public sealed class ValidateNotNullEmptyOrWhiteSpaceAttribute :
    ValidateArgumentsAttribute
  {
    public ValidateNotNullEmptyOrWhiteSpaceAttribute()
    {
    }

    protected override void Validate(object arguments, EngineIntrinsics engineIntrinsics)
    {
      // AutomationNull.Value is PowerShell's empty-pipeline result, and it is rejected the same
      // way as null.
      if (arguments == null || arguments == AutomationNull.Value)
      {
        ThrowHelper.ArgumentExceptionNullArg();
      }

      string str;
      System.Collections.Generic.IEnumerable<string> enumerable;
      // Collections are tested before single strings; a string is not an IEnumerable<string>, so
      // it reaches the second branch. Every element of a string[] is checked, and an empty array
      // passes because there is nothing to check.
      if ((enumerable = arguments as System.Collections.Generic.IEnumerable<string>) != null)
      {
        foreach (string str_ in enumerable)
        {
          ValidateStringNotNullEmptyOrWhiteSpace(str_);
        }
      }
      else if ((str = arguments as string) != null)
      {
        ValidateStringNotNullEmptyOrWhiteSpace(str);
      }
      else
      {
        // Anything that is neither a string nor a string collection, such as an int, is reported
        // as a type mismatch against string.
        ThrowHelper.ArgumentExceptionArgTypeMismatch(null, typeof(string));
      }
    }

    static void ValidateStringNotNullEmptyOrWhiteSpace(string str)
    {
      // A null element inside a collection is caught here.
      if (string.IsNullOrEmpty(str))
      {
        ThrowHelper.ArgumentExceptionNullOrEmpty();
        return;
      }

      if (StringUtils.IsWhiteSpace(str))
      {
        ThrowHelper.ArgumentExceptionWhiteSpaceString();
      }
    }
  }

  [AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
  public sealed class ValidatePortAttribute : ValidateArgumentsAttribute
  {
    public ValidatePortAttribute()
    {
    }

    protected override void Validate(object arguments, EngineIntrinsics engineIntrinsics)
    {
      if (arguments == null || arguments == AutomationNull.Value)
      {
        ThrowHelper.ArgumentExceptionNullArg();
      }

      int iResult = 0;
      // Accepts 0 through 65535 inclusive. 70000, whether given as an int or as the text "70000",
      // throws an ArgumentException that names the range and the value.
      if (arguments is int)
      {
        iResult = (int)arguments;
        if (iResult < 0 || iResult > ushort.MaxValue)
        {
          ThrowHelper.ArgumentOutOfRange(0, ushort.MaxValue, iResult);
          return;
        }
      }
      else if (int.TryParse(arguments as string, out iResult))
      {
        if (iResult < 0 || iResult > ushort.MaxValue)
        {
          ThrowHelper.ArgumentOutOfRange(0, ushort.MaxValue, iResult);
        }
      }
    }
  }
}

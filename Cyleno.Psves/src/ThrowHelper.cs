/*
 * Builds and throws ArgumentExceptions for the parameter validators. Every method throws, so code
 * after a call to one of them does not run. Each message is a resource text, with ". Argument
 * name: " and the name appended when a name is given.
 */
using System;
using Cyleno.Psves.Helpers;

namespace Cyleno.Psves
{
  static class ThrowHelper
  {
#region "Argument related exceptions"
    static readonly string ArgNullOrEmpty = Resources.ArgNullOrEmptyEx;
    static readonly string ArgIsNull = Resources.ArgIsNullEx;
    static readonly string ArgTypeMismatch = Resources.ArgTypeMismatchEx;
    static readonly string ArgWhiteSpaceStr = Resources.ArgWhiteSpaceStringEx;
    static readonly string ArgOutOfRange = Resources.ArgumentOutOfRangeEx;

    internal static void ArgumentOutOfRange(object min, object max, object actual, string argName = null)
    {
      // The range part appears only when both bounds are given: with 0 and 65535 it reads ".
      // Range: 0 : 65535", and the part built from actual follows it.
      string detailsStr = string.Empty;
      if (min != null && max != null)
      {
        detailsStr = ". Range: " + min.ToString() + " : " + max.ToString();
      }

      detailsStr += Expr.FuncIfNotNull(actual, a => ". Actual value: " + a.ToString());

      throw new ArgumentException(ArgOutOfRange + detailsStr + Expr.FuncIfNotNull(argName, a => ". Argument name: " + a));
    }

    internal static void ArgumentExceptionNullOrEmpty(string argName = null)
    {
      if (argName == null) throw new ArgumentException(ThrowHelper.ArgNullOrEmpty);
      throw new ArgumentException(ThrowHelper.ArgNullOrEmpty + ". Argument name: " + argName);
    }

    internal static void ArgumentExceptionNullArg(string argName = null)
    {
      if (argName == null) throw new ArgumentException(ArgIsNull);
      throw new ArgumentException(ArgIsNull + ". Argument name: " + argName);
    }

    internal static void ArgumentExceptionArgTypeMismatch(string argName = null, Type expectedType = null)
    {
      // expectedType is dereferenced in both branches, so callers must pass it despite its null
      // default.
      if (argName == null) throw new ArgumentException(string.Format(ArgTypeMismatch, expectedType.Name));
      throw new ArgumentException(string.Format(ArgTypeMismatch, expectedType.Name) + ". Argument name: " + argName);
    }

    internal static void ArgumentExceptionWhiteSpaceString(string argName = null)
    {
      if (argName == null) throw new ArgumentException(ArgWhiteSpaceStr);
      throw new ArgumentException(ArgWhiteSpaceStr + ". Argument name: " + argName);
    }
#endregion
  }
}

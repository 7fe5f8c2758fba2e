/*
 * Trims leading and trailing spaces, tabs, carriage returns and line feeds from string arguments,
 * and warns the user when it does so.
 */
using System;
using System.Management.Automation;

namespace Cyleno.Psves
{
  [AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
  public sealed class TrimWriteSpaceDecoratorAttribute : PsvesArgumentDecoratorAttribute
  {
    public TrimWriteSpaceDecoratorAttribute()
    {
    }

    protected override object Decorate(object inputData, EngineIntrinsics engineIntrinsics)
    {
      string str = inputData as string;
      if (!string.IsNullOrEmpty(str))
      {
        // Only the first and last characters are tested. For example, " esx1" or "esx1\n" triggers
        // the trim, "es x1" is returned unchanged, and non-string input passes through as it is.
        if (str.IndexOfAny(WhiteSpaceChars, 0, 1) >= 0 ||
            str.IndexOfAny(WhiteSpaceChars, str.Length - 1, 1) >= 0)
        {
          // The null-conditional skips the warning when no command invoker is available; the trim
          // still happens.
          engineIntrinsics.InvokeCommand?.InvokeScript("Write-Warning -Message 'Remove leading and trailing white space characters from input argument.'");
          return str.Trim(WhiteSpaceChars);
        }
      }

      return inputData;
    }

    static readonly char[] WhiteSpaceChars = { ' ', '\t', '\n', '\r' };
  }
}

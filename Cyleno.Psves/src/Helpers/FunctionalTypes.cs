/*
 * Declares parameterless and one-argument result-returning delegate types for helpers.
 */
using System;

namespace Cyleno.Psves.Helpers
{
    internal delegate TResult Func<TResult>();

    internal delegate TResult Func<T, TResult>(T arg);
}

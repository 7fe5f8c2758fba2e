/*
 * Small helpers used across the module: string tests, sequence operations that finish at once into
 * arrays, bounds-checked array reads, a shared empty array per type, conversions between
 * PSCredential and plain user name and password, wildcard include and exclude filters, and
 * call-site details read from the stack. The helpers share no state except the one empty array
 * kept for each element type.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Management.Automation;
using System.Reflection;
using System.Security;

namespace Cyleno.Psves.Helpers
{
    internal static class StringUtils
    {
        internal static bool IsNullEmptyOrWhitespace(string str)
        {
            // The null and empty test runs first because IsWhiteSpace reads str.Length and would
            // throw on null.
            return string.IsNullOrEmpty(str) || IsWhiteSpace(str);
        }

        /// <summary>
        /// True when every character is white space (also for an empty string).
        /// </summary>
        internal static bool IsWhiteSpace(string str)
        {
            for (int i = 0; i < str.Length; i++)
            {
                if (!char.IsWhiteSpace(str[i]))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Removes every trailing dot, not just one: "Done..." becomes "Done".
        /// </summary>
        internal static string TrimEndDot(string str)
        {
            return str.TrimEnd('.');
        }
    }

    /// <summary>
    /// Sequence helpers that give arrays.
    /// </summary>
    internal static class EnumUtils
    {
        /// <summary>
        /// Runs the selector on every element at once rather than deferring, so the source is
        /// enumerated exactly once and the result is a fresh array.
        /// </summary>
        internal static TResult[] SelectToArray<T, TResult>(this IEnumerable<T> source, Func<T, TResult> selector)
        {
            var result = new List<TResult>();
            foreach (T item in source)
            {
                result.Add(selector(item));
            }
            return result.ToArray();
        }

        /// <summary>
        /// Evaluates eagerly into an array, so the predicate runs once per element, in order,
        /// before the method returns; RemoveDuplicates depends on that.
        /// </summary>
        internal static T[] Where<T>(this IEnumerable<T> source, Func<T, bool> predicate)
        {
            var result = new List<T>();
            foreach (T item in source)
            {
                if (predicate(item))
                {
                    result.Add(item);
                }
            }
            return result.ToArray();
        }

        /// <summary>
        /// Stops at the first match; with no match it gives default(T), which is null for reference
        /// types and 0 for int.
        /// </summary>
        internal static T FirstOrDefault<T>(this IEnumerable<T> source, Func<T, bool> predicate)
        {
            foreach (T item in source)
            {
                if (predicate(item))
                {
                    return item;
                }
            }
            return default(T);
        }

        /// <summary>
        /// The only element, the default when there is none; more than one throws.
        /// </summary>
        internal static T SingleOrDefaut<T>(this IEnumerable<T> source)
        {
            return System.Linq.Enumerable.SingleOrDefault(source);
        }

        /// <summary>
        /// Runs action on each element in enumeration order.
        /// </summary>
        internal static void ForEach<T>(this IEnumerable<T> source, System.Action<T> action)
        {
            foreach (T item in source)
            {
                action(item);
            }
        }

        /// <summary>
        /// The first of each set of equal elements, in order.
        /// </summary>
        internal static T[] RemoveDuplicates<T>(this T[] source, IEqualityComparer<T> comparer)
        {
            // HashSet.Add returns false for an element already held under the comparer, so only
            // the first of each equal group passes the filter; with
            // StringComparer.OrdinalIgnoreCase, { "a", "A", "b" } gives { "a", "b" }. A null
            // comparer makes the set use the default equality.
            var seen = new HashSet<T>(comparer);
            return source.Where(item => seen.Add(item));
        }
    }

    internal static class ArrayUtils
    {
        internal static T At<T>(this T[] array, int index)
        {
            return At(array, index, default(T));
        }

        /// <summary>
        /// The element at index, or defaultValue when the array is null or too short.
        /// </summary>
        internal static T At<T>(this T[] array, int index, T defaultValue)
        {
            // A negative or too-large index gives defaultValue instead of throwing: At(new[] { 1,
            // 2 }, 5, -1) returns -1.
            return array != null && index >= 0 && index < array.Length ? array[index] : defaultValue;
        }
    }

    internal static class EmptyArray<T>
    {
        /// <summary>
        /// A zero-length array has no elements to change, so one instance per T can be handed to
        /// every caller.
        /// </summary>
        internal static readonly T[] Instance = new T[0];
    }

    internal static class PSCredentialUtils
    {
        internal static string GetUserName(PSCredential credential)
        {
            return credential.UserName;
        }

        internal static string GetPassword(PSCredential credential)
        {
            // GetNetworkCredential exposes the SecureString password as a plain string.
            return credential.GetNetworkCredential().Password;
        }

        internal static PSCredential NewPSCredential(string userName, string password)
        {
            // The SecureString is filled one character at a time because it has no constructor
            // that takes a string.
            var securePassword = new SecureString();
            foreach (char c in password)
            {
                securePassword.AppendChar(c);
            }
            return new PSCredential(userName, securePassword);
        }
    }

    internal static class WildcardUtils
    {
        /// <summary>
        /// With no patterns every name is included.
        /// </summary>
        internal static bool MatchInclude(string name, WildcardPattern[] patterns)
        {
            // A null or empty pattern list includes every name; otherwise a name needs at least
            // one matching pattern.
            return patterns == null || patterns.Length == 0 || MatchAny(name, patterns);
        }

        /// <summary>
        /// With no patterns no name is excluded.
        /// </summary>
        internal static bool MatchExclude(string name, WildcardPattern[] patterns)
        {
            // An empty array also excludes nothing, because MatchAny's loop runs zero times and
            // returns false.
            return patterns != null && MatchAny(name, patterns);
        }

        private static bool MatchAny(string name, WildcardPattern[] patterns)
        {
            for (int i = 0; i < patterns.Length; i++)
            {
                // A null name is matched as the empty string, so a pattern such as "*" still
                // matches it.
                if (patterns[i].IsMatch(name ?? string.Empty))
                {
                    return true;
                }
            }
            return false;
        }
    }

    internal static class DebugUtils
    {
        /// <summary>
        /// The method frameOffset frames above the caller of this method.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static MethodCallContext GetCallingMethodContext(int frameOffset, bool stackTrace)
        {
            // Adding 1 skips this method's own frame, and NoInlining keeps that frame on the
            // stack, so frameOffset 0 gives the caller and 1 gives the caller's caller; false
            // leaves out file and line details.
            var trace = new StackTrace(frameOffset + 1, false);
            StackFrame frame = trace.GetFrame(0);
            // Gives null when the stack is shallower than the requested offset, so there is no
            // frame or method to report.
            return frame == null || frame.GetMethod() == null ? null : new MethodCallContext(frame.GetMethod(), stackTrace ? trace : null);
        }
    }

    internal sealed class MethodCallContext
    {
        private readonly MethodBase m_method;
        private readonly StackTrace m_stackTrace;

        internal MethodCallContext(MethodBase method, StackTrace stackTrace)
        {
            m_method = method;
            m_stackTrace = stackTrace;
        }

        internal string GetMethodFullName()
        {
            // Gives "Namespace.Type.Method"; when DeclaringType is null, only the method name is
            // returned.
            return (m_method.DeclaringType != null ? m_method.DeclaringType.FullName + "." : string.Empty) + m_method.Name;
        }

        internal string GetStackTrace()
        {
            // Empty when the context was created with stackTrace false.
            return m_stackTrace != null ? m_stackTrace.ToString() : string.Empty;
        }
    }
}

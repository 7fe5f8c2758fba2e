using System;

namespace Cyleno.MP.Toolkit.Functional
{
    public static partial class Functional
    {
        /// <summary>The function of the value, or the default of its result when the value is null.</summary>
        public static TResult IfNotNull<T, TResult>(this T value, Func<T, TResult> function)
        {
            return value == null ? default(TResult) : function(value);
        }

        /// <summary>The value, or the function's value when it is null.</summary>
        public static T IfNull<T>(this T value, Func<T> function)
        {
            return value == null ? function() : value;
        }

        /// <summary>The value; runs the action first when it is null.</summary>
        public static T IfNull<T>(this T value, Action action)
        {
            if (value == null)
                action();
            return value;
        }
    }
}

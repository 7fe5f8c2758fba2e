using System;

namespace Cyleno.MP.Toolkit.ThrowAssistant
{
    public static class ThrowHelper
    {
        /// <summary>An action that throws ArgumentNullException for the parameter.</summary>
        public static Action ThrowArgumentNull(string paramName)
        {
            return () => { throw new ArgumentNullException(paramName); };
        }
    }
}

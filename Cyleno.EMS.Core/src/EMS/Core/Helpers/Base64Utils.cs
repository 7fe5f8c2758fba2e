/*
 * Encodes a string's UTF-8 bytes as Base64.
 */
using System;
using System.Text;

namespace Cyleno.EMS.Core.Helpers
{
    internal static class Base64Utils
    {
        /// <exception cref="ArgumentNullException">Thrown when valueStr equals null.</exception>
        internal static string ToBase64UTF8String(string valueStr)
        {
            if (valueStr == null)
                throw new ArgumentNullException(nameof(valueStr));

            // For "hé" the bytes are 68 C3 A9, encoded as "aMOp"; an empty string gives an empty
            // result.
            var rawStr = Encoding.UTF8.GetBytes(valueStr.ToCharArray());
            return Convert.ToBase64String(rawStr);
        }
    }
}

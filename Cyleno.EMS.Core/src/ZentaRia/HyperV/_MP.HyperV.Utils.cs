/*
 * Copies a plain string into a SecureString character by character, then seals it.
 */
using System;
using System.Security;

namespace Cyleno.ZentaRia.HyperV
{
    public static class SecureStringExt
    {
        public static SecureString Create(string text)
        {
            if (text == null)
                throw new ArgumentNullException(nameof(text));

            var retval = new SecureString();
            foreach (var c in text)
                retval.AppendChar(c);

            // After MakeReadOnly, any further change to the returned value throws.
            retval.MakeReadOnly();

            return retval;
        }
    }
}

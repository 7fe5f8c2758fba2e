/*
 * Throws FileNotFoundException whose message is the resource format string filled with fileName.
 */
namespace Cyleno.EMS.Common.Utils
{
    public static class ThrowHelper
    {
        public static void ThrowFileNotFound( string fileName )
        {
            throw new System.IO.FileNotFoundException( string.Format( Resources.FileNotFoundExceptionMsg, fileName ), fileName );
        }
    }
}

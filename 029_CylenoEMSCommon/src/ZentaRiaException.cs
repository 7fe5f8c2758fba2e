using System;
using System.Runtime.Serialization;

namespace Cyleno
{
    /// <summary>
    /// Base of the product's own exceptions (030, 015).
    /// </summary>
    [Serializable]
    public class ZentaRiaException : Exception
    {
        public ZentaRiaException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        protected ZentaRiaException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}

using System;

namespace Cyleno.Ves.UI.Utils
{
    /// <summary>
    /// Thrown when a target, collector, group, server or topology node named by the client does not exist.
    /// </summary>
    public class ObjectNotFoundException : Exception
    {
        public ObjectNotFoundException(string message)
            : base(message)
        {
        }

        public ObjectNotFoundException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}

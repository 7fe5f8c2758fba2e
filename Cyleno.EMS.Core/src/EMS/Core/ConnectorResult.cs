using System.Collections.Generic;

namespace Cyleno.EMS.Core
{
    /// <summary>
    /// What a VI connector returns: the result and named facts about it (e.g. "Platform",
    /// "ApiVersion", "ErrorText"); the properties may be null.
    /// </summary>
    public sealed class ConnectorResult<T>
    {
        public ConnectorResult(T result, IDictionary<string, object> properties)
        {
            Result = result;
            Properties = properties;
        }

        public T Result { get; private set; }

        public IDictionary<string, object> Properties { get; private set; }
    }
}

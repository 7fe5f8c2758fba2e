using System;
using System.Runtime.Serialization;

namespace ixtaNex.Collectors
{
    [Serializable]
    public sealed class ConnectionLostExeption : Exception
    {
        public ConnectionLostExeption(string message = null, Exception innerException = null) 
        : base(message, innerException)
        {}
        
        public ConnectionLostExeption(string message) : this(message, null) 
        {}

        [System.Security.Permissions.SecurityPermission(
            System.Security.Permissions.SecurityAction.Demand, SerializationFormatter = true)]
        private ConnectionLostExeption(SerializationInfo info, StreamingContext context) 
        : base(info, context)
        {}
    }
}

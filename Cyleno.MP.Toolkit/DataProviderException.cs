using System;

namespace Cyleno.MP.Toolkit
{
    /// <summary>A data provider's error whose message is meant for the user.</summary>
    [Serializable]
    public class DataProviderException : Exception
    {
        public DataProviderException(string message) : base(message)
        {
        }
    }
}

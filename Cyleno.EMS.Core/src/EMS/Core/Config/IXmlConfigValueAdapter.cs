using System.Linq;

namespace Cyleno.EMS.Core.Config
{
    /// <summary>
    /// Interface provides convertation approach from T to string type.
    /// It should be implemented on each config parameter and corresponding to parser.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public interface IXmlConfigValueAdapter<T>
    {
        /// <summary>
        /// Provides no-lost string to T convertaion helper
        /// </summary>
        /// <param name="value">string to convert</param>
        /// <returns>converted object</returns>
        T FromString(string value);
        /// <summary>
        /// Provides no-lost T to string convertation helper
        /// </summary>
        /// <param name="value">T to convert</param>
        /// <returns>converted string</returns>
        string ToString(T value);
    }
}

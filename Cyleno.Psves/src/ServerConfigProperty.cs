/*
 * Holds the manager configuration data contract passed at construction and returns that same
 * reference from GetData.
 */
using Cyleno.EMS.ClientAPI;

namespace Cyleno.Psves
{
    public sealed class ServerConfigProperty
    {
        ManagerConfigurationDataContract _data;

        /// <summary>
        /// Internal, so only code in this assembly can create one.
        /// </summary>
        internal ServerConfigProperty(ManagerConfigurationDataContract data)
        {
            _data = data;
        }

        public ManagerConfigurationDataContract GetData()
        {
            return _data;
        }
    }
}

using System.Management.Automation;
using System.Security.Principal;
using Cyleno.EMS.ClientAPI;
using Cyleno.Psves.Helpers;


namespace Cyleno.Psves
{
    #region Combined Enums

    /// <summary>
    /// Numeric values are explicit, so reordering members does not change stored or compared
    /// values.
    /// </summary>
    public enum ConnectionStatus
    {
        /// <summary> Connection is open. </summary>
        Open = 0,

        /// <summary> Connection is closed. </summary>
        Closed = 1,

        /// <summary> Connection is expired. </summary>
        Expired = 2
    }

    /// <summary>
    /// The connection scope - local only or across Cyleno EMS Server.
    /// </summary>
    public enum ConnectionScope
    {
        /// <summary> Connection is open only for local powershell session. </summary>
        Global = 0,

        /// <summary> Connection is open for other PS sessions. </summary>
        Local = 1
    }

    #endregion
}

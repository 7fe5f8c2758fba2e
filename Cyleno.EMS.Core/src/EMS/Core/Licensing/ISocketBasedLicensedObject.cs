namespace Cyleno.EMS.Core.Licensing
{
    /// <summary>
    /// Specialized interface to be used in license accounting
    /// </summary>
    public interface ISocketBasedLicensedObject
    {
        /// <summary>Returns an object name for the license in format {server_name}.{cluster_name}.{object_name}</summary>
        string LicensingObjectName { get; }
        /// <summary>Returns the count of sockets or -1 if obect is removed OR object not yet initialized</summary>
        int Sockets { get; }
    }
}

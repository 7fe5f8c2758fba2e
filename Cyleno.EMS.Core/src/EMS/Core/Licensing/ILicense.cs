
namespace Cyleno.EMS.Core.Licensing
{
    /// <summary>
    /// Interface to provide license API
    /// </summary>
    public interface ILicense
    {
        /// <summary>
        /// License expiry state and signature.
        /// </summary>
        bool Expired { get; }
        string Signature { get; }
    }
}


namespace Cyleno.EMS.Core.Licensing
{
    public enum ErrorReason
    {
        Unknown = 0,

        /// <summary>
        /// Either actual license missed or currently installed license
        /// is expired
        /// </summary>
        LicenceExpired,
        /// <summary>
        /// There is potentially an error in a way how each ESX could be
        /// counted for a license purposes
        /// </summary>
        CannotGetSockets,

        /// <summary>
        /// License property has a type other than expected.
        /// </summary>
        PropertyTypeMismatch,

		#region licensing library error codes
		/// <summary>
		/// Licensing library: License is too large to be valid.
		/// </summary>
		LicenseTooLarge					= -2136604665,

		/// <summary>
		/// Licensing library: Property not found.
		/// </summary>
		PropertyNotFound				= -2136604671,

		/// <summary>
		/// Licensing library: Invalid signature.
		/// </summary>
		InvalidSignature				= -2136604666,

		/// <summary>
		/// Licensing library: Licence with requested Id is not found.
		/// </summary>
		ProductLicenceNotFound			= -2136604668,

		/// <summary>
		/// Licensing library: License is corrupted.
		/// </summary>
		LicenseCorrupted				= -2136604670,

		/// <summary>
		/// Licensing library: Failed to initialize MSXML.
		/// </summary>
		FailedToCreateMsxml             = -2136604667
		#endregion

    }
}

namespace Cyleno.EMS.Core.Licensing
{
    /// <summary>
    /// Defines the license counting strategy.
    /// </summary>
    public enum LicenseEdition
    {
		/// <summary>
		/// Hyper-v objects don't accounted.
		/// </summary>
        Enterprise,

		/// <summary>
		/// Hyper-v objects accounted as ESX objects.
		/// </summary>
        EnterprisePlus,
    }
}

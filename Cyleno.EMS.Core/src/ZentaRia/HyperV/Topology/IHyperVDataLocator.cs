namespace Cyleno.ZentaRia.HyperV.Topology
{
    /// <summary>
    /// Transport Agent interface providing raw topology
    /// </summary>
    public interface IHyperVDataLocator
	{
        /// <summary>
        /// Raw topology
        /// </summary>
		HVInfrastructure HyperVInfrastructureData { get; }
	}
}

using System;

namespace Cyleno.ZentaRia.HyperV.Topology
{
    /// <summary>
    /// Disposable session giving access to the raw topology
    /// </summary>
    public interface IWorkSession : IDisposable
	{
        /// <summary>
        /// True if worksession has been took by read-only lock
        /// </summary>
		bool ReadOnly { get; }

        /// <summary>
        /// Raw topology
        /// </summary>
		HVInfrastructure HyperVInfrastructureData { get; }
	}
}

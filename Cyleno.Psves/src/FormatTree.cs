using System.Management.Automation;

using Cyleno.EMS.ClientAPI;

namespace Cyleno.Psves
{
    /// <summary>
    /// This command formats str representation of the topology tree
    /// </summary>
    [Cmdlet(VerbsData.Out, "TopologyTree")]
    public sealed class FormatTree : PsvesBaseCmdlet
    {
        #region Parameters
        /// <summary>
        /// The Topology element represents the virtual infrastructure topology.
        /// </summary>
        [Parameter(Mandatory = true, Position = 0, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true)]
        [ValidateNotNull()]
        public Topology Topology { get; set; }
        #endregion

        /// <summary>
        /// Writes a single object per topology; the rows are produced when that object is
        /// enumerated.
        /// </summary>
        protected override void ProcessRecord()
        {
            WriteObject(new FormattedTopology(Topology));
        }
    }
}

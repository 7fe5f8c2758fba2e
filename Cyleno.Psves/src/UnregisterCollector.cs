using System.Management.Automation;
using Cyleno.EMS.ClientAPI;
using Cyleno.Psves.Helpers;

namespace Cyleno.Psves
{
    /// <summary>
    /// Unregisters a specified collector from VES
    /// </summary>
    [Cmdlet("Unregister", "Collector", DefaultParameterSetName = "LocalhostServerParamSet")]
    public sealed class UnregisterCollector : CommonConnectionParametersCmdlet
    {
        /// <summary>
        /// Gets and sets collector id to be unregister
        /// </summary>
        [Parameter(Mandatory = true, Position = 0, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true)]
        [ValidateNotNullEmptyOrWhiteSpace]
        public string CollectorId { get; set; }

        /// <summary>
        /// Performs record-by-record processing functionlity for the cmdlet.
        /// Processes input CollectorID/CollectorGuid and executes ClApi Unregister function.
        /// </summary>
        protected override void Process()
        {
            // The id is passed to the server unchecked here; an unknown id is reported through
            // ErrorHandler.
            ExecutionContext.ClApiInterface.GetInvoker<CollectorDataContract>("Unregister", ErrorHandler)
                .Arg("collectorGuid", CollectorId)
                .Invoke();
        }
    }
}

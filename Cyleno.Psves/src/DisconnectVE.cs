using System;
using System.Management.Automation;

namespace Cyleno.Psves
{
    /// <summary>
    /// Disconnects cyleno server
    /// </summary>
    [Cmdlet(VerbsCommunications.Disconnect, "VE")]
    public sealed class DisconnectVE : PsvesBaseCmdlet
    {
        /// <summary>
        /// Gets and sets ClApi connection session object to perform disconnection
        /// </summary>
        [Parameter(Mandatory = true, Position = 0, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true)]
        [ValidateNotNull()]
        public VesConnection ConnectionSession { get; set; }

        /// <summary>
        /// Performs record-by-record processing functionlity for the cmdlet.
        /// Tries to perform connection close to monitoring server
        /// </summary>
        protected override void ProcessRecord()
        {
            DebugLog.Assert(ConnectionSession != null, "Connection object is not specified", true);
            WriteVerbose(Resources.DisconnectVEHeaderMsg, ConnectionSession.ComputerName, ConnectionSession.Port);
            try
            {
                // Any failure while closing ends the cmdlet as a lost connection.
                ConnectionSession.Close();
            }
            catch(Exception exception)
            {
                ThrowTerminatingError(PsvesErrors.ClApi.ConnectionLost(ConnectionSession, exception));
            }
            
            // The session object is returned after closing so it can be reopened with Connect-VE.
            WriteObject(ConnectionSession);
        }
    }
}

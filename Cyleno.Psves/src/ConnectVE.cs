using System;
using System.Management.Automation;

namespace Cyleno.Psves
{
    /// <summary>
    /// Establishes remote connection to a cyleno ONE monitoring server
    /// </summary>
    [Cmdlet(VerbsCommunications.Connect, "VE")]
    public sealed class ConnectVE : PsvesBaseCmdlet
    {
        /// <summary>
        /// Gets and sets ClApi connection session object to perform connection
        /// </summary>
        [ValidateNotNull()]
        [Parameter(Mandatory = true, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true, Position = 0)]
        public VesConnection ConnectionSession { get; set; }

        /// <summary>
        /// Performs record-by-record processing functionlity for the cmdlet.
        /// Tries to perform connection to monitoring server
        /// </summary>
        protected override void ProcessRecord()
        {
            // Logs the target, user and port before opening so a failed attempt can be traced.
            DebugLog.Assert(ConnectionSession != null, "Connection object is not specified", true);
            WriteVerbose(Resources.ConnectVEHeaderMsg, ConnectionSession.ComputerName, ConnectionSession.ClApiRawConnection.Identity.Name, ConnectionSession.Port.ToString());
            try
            {
                ConnectionSession.Open();
            }
            catch (Cyleno.EMS.ClientAPI.ClientVerificationFailedException exception)
            {
                ThrowTerminatingError(PsvesErrors.ClientVerificationFailed(exception));
            }
            catch (Exception exception)
            {
                ThrowTerminatingError(PsvesErrors.ClApi.OpenConnectionFailed(ConnectionSession, exception));
            }

            WriteObject(ConnectionSession);
        }

    }
}

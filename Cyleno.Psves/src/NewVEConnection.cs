using Cyleno.EMS.ClientAPI;
using Cyleno.Psves.Helpers;
using System.Management.Automation;
using System.Net;
using System.Security.Principal;

namespace Cyleno.Psves
{
    /// <summary>
    /// Creates a new connection object to perform connection to server
    /// </summary>
    [Cmdlet(VerbsCommon.New, "VEConnection")]
    public sealed class NewVEConnection : PsvesBaseCmdlet
    {
        /// <summary>
        /// Default port when -Port is not given.
        /// </summary>
        private int _port = 8084;

        /// <summary>
        /// Gets and sets cyleno server name to create new connection 
        /// </summary>
        [ValidateNotNullOrEmpty]
        [Parameter(Mandatory = true, Position = 0)]
        public string ComputerName { get; set; }

        /// <summary>
        /// Gets and sets port value
        /// </summary>
        [Parameter(Mandatory = false, Position = 1)]
        [ValidatePort()]
        public int Port
        {
            get { return _port; }
            set { _port = value; }
        }
        /// <summary>
        /// Gets and sets credentials for the connection 
        /// </summary>
        [Parameter(Mandatory = false, Position = 2, ValueFromPipeline = true)]
        [ValidateNotNull()]
        [Credential()]
        public PSCredential Credential { get; set; }

        /// <summary>
        /// Performs record-by-record processing functionlity for the cmdlet.
        /// Returns a new connection object
        /// </summary>
        protected override void ProcessRecord()
        {
            // "." is taken to mean the local machine.
            string computerName = ComputerName == "." ? "localhost" : ComputerName;

            WindowsIdentity identity = null;
            if (Credential != null)
            {
                NetworkCredential networkCredential = Credential.GetNetworkCredential();
                // With explicit credentials a logon is done for that user against the target;
                // otherwise the caller's own identity is used.
                identity = LogonUserApi.CreateWindowsIdentity(networkCredential.UserName, networkCredential.Domain, networkCredential.Password, computerName);
            }
            else
            {
                identity = WindowsIdentity.GetCurrent();
            }
            // Connections made here are Global, so VesConnection.Release leaves their session
            // undisposed.
            WriteObject(new VesConnection(new VemClientSession(computerName, Port, identity), ConnectionScope.Global));
        }
    }
}

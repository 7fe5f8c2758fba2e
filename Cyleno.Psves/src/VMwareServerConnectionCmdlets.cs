using System.Collections.Generic;
using System.Management.Automation;

using Cyleno.EMS.ClientAPI;

using Credential = System.Management.Automation.PSCredential;

namespace Cyleno.Psves
{
    /// <summary>
    /// This command lists VMware servers already registered in the ENTERPRISE MANAGER Repository.
    /// </summary>
    [Cmdlet(VerbsCommon.Get, "VMwareServer")]
    public sealed class GetVMwareServer : CommonConnectionParametersCmdlet
    {
        #region Parameters
        /// <summary>
        /// This optional parameter defines the filter string for the vCenter ServerName or IP address.
        /// </summary>
        [Parameter(Mandatory = false, Position = 0)]
        [ValidateNotNullOrEmpty()]
        public string[] Include
        {
            get { return m_include.Wildcard; }
            set { m_include.InitParameter(value); }
        }
        #endregion
        /// <summary>
        /// Writes one server object for each registered target whose host name matches the Include
        /// wildcards, ignoring case.
        /// </summary>
        protected override void Process()
        {
            var targets = ExecutionContext.ClApiInterface.GetInstances<TargetDataContract>();
            foreach (var vmwareServerInfo in targets)
            {
                if (m_include.Match(vmwareServerInfo.HostName))
                {
                    WriteObject(new VMwareServer(vmwareServerInfo, GetTopologyNodes(vmwareServerInfo.HostName)));
                }
            }
        }
        private IList<TopologyElementDataContract> GetTopologyNodes(string targetName)
        {
            DebugLog.Assert(!Helpers.StringUtils.IsNullEmptyOrWhitespace(targetName), "host argument not specified.", true);
            // Backslashes and single quotes are escaped before the host name is placed in the
            // quoted query. For example, a'b becomes TargetId='a\'b'.
            var wqlQuery = string.Format("TargetId='{0}'", (targetName ?? string.Empty).Replace("\\", "\\\\").Replace("'", "\\'"));
            // The enumeration is copied into a list so the topology builder gets a fixed list it
            // can index.
            return new List<TopologyElementDataContract>(ExecutionContext.ClApiConnection.GetConnector<TopologyElementDataContract>().Enumerate(wqlQuery));
        }
        private readonly IncludeParameter m_include = new IncludeParameter(WildcardOptions.IgnoreCase);
    }

    /// <summary>
    /// This command modifies VMware server connection settings.
    /// </summary>
    [Cmdlet(VerbsCommon.Set, "VMwareServerConnectionSettings", DefaultParameterSetName = "LocalhostServerParamSet")]
    public sealed class SetVMwareServerConnectionSettings : CommonConnectionParametersCmdlet
    {
        #region Parameters
        /// <summary>
        /// This parameter defines the FullQualifiedName or IP address of VMware server
        /// </summary>
        [ValidateNotNullEmptyOrWhiteSpace()]
        [Parameter(Mandatory = true, Position = 0, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true)]
        [TrimWriteSpaceDecorator]
        public string Server { get; set; }

        /// <summary>
        /// This optional parameter defines the nonstandard HTTP port of the VMware server.
        /// </summary>
        [ValidatePort()]
        [Parameter(Mandatory = false, Position = 1)]
        public int Port
        {
            get { return m_port; }
            set { m_port = value; }
        }

        /// <summary>
        /// This parameter defines a PSCredential object is used, the credentials for the VMware server, use the Get-Credential (PowerShell 2.0) or New-PSCredential (PowerShell 1.0) cmdlets to generate such an object.
        /// </summary>
        [Parameter(Mandatory = true)]
        [ValidateNotNull()]
        [System.Management.Automation.Credential()]
        public Credential Credential { get; set; }
        #endregion
        /// <summary>
        /// Sends the host, the port and the credential's user name and password in a single call.
        /// </summary>
        protected override void Process()
        {
            WriteVerbose(Resources.SetVMwareServerConnectionSettingsHeaderMsg, Server);
            ExecutionContext.ClApiInterface
                .GetInvoker<TargetDataContract>("SetTargetSettings")
                    .Arg("host", Server)
                        .Arg("port", Port)
                            .Arg("user", Helpers.PSCredentialUtils.GetUserName(Credential))
                                .Arg("pswd", Helpers.PSCredentialUtils.GetPassword(Credential))
                                    .Invoke();
        }
        /// <summary>
        /// When Port is not given, -1 is sent as the port value.
        /// </summary>
        private int m_port = -1;
    }

    /// <summary>
    /// This command removes VMware servers already registered in the ENTERPRISE MANAGER Repository.
    /// </summary>
    [Cmdlet(VerbsCommon.Remove, "VMwareServer", DefaultParameterSetName = "LocalhostServerParamSet")]
    public sealed class RemoveVMwareServer : CommonConnectionParametersCmdlet
    {
        #region Parameters
        /// <summary>
        /// This mandatory parameter defines the FQName or IP address of the VMware server Cyleno Backup &amp; Replication manages.
        /// </summary>
        [TrimWriteSpaceDecorator()]
        [ValidateNotNullEmptyOrWhiteSpace()]
        [Parameter(Mandatory = true, Position = 0, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true)]
        public string[] ServerName { get; set; }
        #endregion
        /// <summary>
        /// Names are only gathered here, once per pipeline input; removal happens once in
        /// EndProcess.
        /// </summary>
        protected override void Process()
        {
            //compare servers ignoring case, prevent servers registration doubling
            for (int i = 0; i < ServerName.Length; i++)
            {
                object server;
                // The dictionary compares keys ignoring case, so "Srv" and "srv" count as one
                // server. A repeated name is only logged as verbose output.
                if (!m_serverNameList.TryGetValue(ServerName[i], out server))
                {
                    m_serverNameList.Add(ServerName[i], null);
                }
                else
                {
                    WriteVerbose(Resources.RemoveVMwareServerDuplicateServerNameParameter, ServerName[i]);
                }
            }
        }
        /// <summary>
        /// Every distinct name gathered from the whole pipeline is removed in a single call. If no
        /// input arrived, an empty array is passed.
        /// </summary>
        protected override void EndProcess()
        {
            string[] serverNameList = new string[m_serverNameList.Count];
            m_serverNameList.Keys.CopyTo(serverNameList, 0);

            WriteHeaderVerbose(serverNameList);
            ExecutionContext.ClApiInterface
                .GetInvoker<TargetDataContract>("RemoveMonitoringTarget", this.ErrorHandler)
                    .Arg("monitoringTargetId", serverNameList)
                        .Invoke();
            WriteVerbose(Resources.RemoveVMwareServerSuccessMsg);
        }

        private void WriteHeaderVerbose(string[] serverNameList)
        {
            System.Text.StringBuilder stb = new System.Text.StringBuilder(Resources.RemoveVMwareServerHeaderMsg);
            foreach (string server in m_serverNameList.Keys)
            {
                stb.AppendLine(" " + server);
            }
            WriteVerbose(stb.ToString());
        }
        /// <summary>
        /// The values are unused; the dictionary acts as a case-insensitive set.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, object> m_serverNameList = new System.Collections.Generic.Dictionary<string, object>(System.StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// This command sets the VMware server proxy settings.
    /// </summary>
    [Cmdlet(VerbsCommon.Set, "VMwareServerProxySettings", DefaultParameterSetName = "LocalhostServerParamSet")]
    public sealed class SetMwareServerProxySettings : CommonConnectionParametersCmdlet
    {
        #region Parameters
        /// <summary>
        /// This parameter defines the FullQualifiedName or IP address of VMware server
        /// </summary>
        [Parameter(Mandatory = true, Position = 0, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true)]
        [TrimWriteSpaceDecorator()]
        [ValidateNotNullEmptyOrWhiteSpace()]
        [Alias("ServerName")]
        public string Server { get; set; }

        /// <summary>
        /// This mandatory parameter defines a string that specifies the Proxy server domain name 
        /// </summary>
        [Parameter(Mandatory = true)]
        [TrimWriteSpaceDecorator()]
        [ValidateNotNullEmptyOrWhiteSpace()]
        public string ProxyServer { get; set; }

        /// <summary>
        /// This parameter defines an Integer number specifies the Proxy server port.
        /// </summary>
        [Parameter(Mandatory = true)]
        [ValidatePort()]
        public int ProxyPort { get; set; }

        /// <summary>
        /// This parameter defines a PSCredential object is used, the credentials for the proxy server, use the Get-Credential (PowerShell 2.0) or New-PSCredential (PowerShell 1.0) cmdlets to generate such an object.
        /// </summary>
        [Parameter(Mandatory = true)]
        [ValidateNotNull()]
        [System.Management.Automation.Credential()]
        public Credential ProxyCredential { get; set; }
        #endregion
        protected override void Process()
        {
            ExecutionContext.ClApiInterface
                .GetInvoker<TargetDataContract>("SetProxySettings")
                    .Arg("host", Server)
                        .Arg("proxyHost", ProxyServer)
                            .Arg("proxyPort", ProxyPort)
                                .Arg("proxyUser", Helpers.PSCredentialUtils.GetUserName(ProxyCredential))
                                    .Arg("proxyPswd", Helpers.PSCredentialUtils.GetPassword(ProxyCredential))
                                        .Invoke();
        }
    }
}

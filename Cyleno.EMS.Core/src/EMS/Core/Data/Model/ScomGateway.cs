/*
 * Holds one gateway's enabled flag, host and login, with user and password kept inside a
 * Credential and exposed only through read-only properties bound by name to a data contract. The
 * repository builds it from a table row and copies these properties back into the row on save.
 */
using Cyleno.EMS.ClientAPI;
using Cyleno.EMS.Common.Utils;
using Cyleno.EMS.Core.Data.Repository;

namespace Cyleno.EMS.Core.Data.Model
{
	[DataContractProvider(typeof(ScomGatewayContract))]
    public sealed class ScomGateway : EntityBase
    {
		private bool m_enabled;
		private string m_host;
		private Credential m_credential;

		public ScomGateway()
		{
			// An empty credential keeps User and Password readable on an unconfigured gateway
			// instead of dereferencing null.
			this.m_credential = Credential.Create(string.Empty, string.Empty);
		}

		public ScomGateway(bool enabled, string host, string user, string password)
		{
			this.m_enabled = enabled;
			this.m_host = host;
			this.m_credential = Credential.Create(user, password);
		}

		[DataContractPropertyBinding("Enabled")]
		public bool Enabled
		{
			get
			{
				return this.m_enabled;
			}
			protected set
			{
				this.m_enabled = value;
			}
		}

		[DataContractPropertyBinding("Host")]
		public string Host
		{
			get
			{
				return this.m_host;
			}
			protected set
			{
				this.m_host = value;
			}
		}

		[DataContractPropertyBinding("User")]
		public string User
		{
			get
			{
				return this.m_credential.Username;
			}
		}

		[DataContractPropertyBinding("Password")]
        public string Password
        {
            get
            {
                return this.m_credential.GetPasswordStringCopy();
            }
        }
    }
}

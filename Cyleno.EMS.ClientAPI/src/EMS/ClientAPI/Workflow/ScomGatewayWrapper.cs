/*
 * Binds a ScomGatewayContract to its connection session. Enabled, Host, User and Password are
 * exposed read-only, and Save hands the contract to the base SaveInstance.
 */
using System.Diagnostics.CodeAnalysis;
using Cyleno.EMS.ClientAPI.Framework;
using Cyleno.EMS.ClientAPI.Utils;

namespace Cyleno.EMS.ClientAPI.Workflow
{
	public class ScomGatewayWrapper : ContractHolder<ScomGatewayContract>, IContractProvider<ScomGatewayContract>
	{
		public ScomGatewayContract Contract => ContractDataInst;

		public bool Enabled => Contract.Enabled;

		public string Host => Contract.Host;

		public string User => Contract.User;

		public string Password => Contract.Password;

		public ScomGatewayWrapper(ConnectionSession session, ScomGatewayContract dataContract)
			: base(dataContract)
		{
			Session = session;
		}

		protected override ConnectionSession GetSession()
		{
			return Session;
		}

		public void Save()
		{
			SaveInstance();
		}
	}
}

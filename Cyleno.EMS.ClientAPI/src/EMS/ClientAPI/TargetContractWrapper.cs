/*
 * Wraps a target contract and implements TargetDataContract itself, forwarding every member to the
 * held instance from Contract, the AssignMonitoringGroup call included. The constructor stores the
 * session, which the GetSession override returns; Save goes through the base SaveInstance. Only
 * Notes, MonitoringGroup and AutoBalance can be set through the wrapper, matching the contract's
 * writable members.
 */
using Cyleno.EMS.ClientAPI.Framework;

namespace Cyleno.EMS.ClientAPI
{
    public class TargetContractWrapper : ContractHolder<TargetDataContract>, IContractProvider<TargetDataContract>, TargetDataContract
    {
        /// <summary>
        /// Session is assigned after the base constructor has already taken targetData, so it is
        /// unset during that constructor.
        /// </summary>
        public TargetContractWrapper(ConnectionSession session, TargetDataContract targetData)
            : base(targetData)
        {
            Session = session;
        }

        
        protected override ConnectionSession GetSession()
        {
            return Session;
        }

        public void Save()
        {
            base.SaveInstance();
        }

        #region TargetDataContract Members

        public TargetDataContract Contract
        {
            get { return ContractDataInst; }
        }

        public string HostName
        {
            get { return Contract.HostName; }
        }

        public bool Available
        {
            get { return Contract.Available; }
        }

        public string Notes
        {
            get { return Contract.Notes; }
            set { Contract.Notes = value; }
        }

        public string MonitoringGroup
        {
            get { return Contract.MonitoringGroup; }
            set { Contract.MonitoringGroup = value; }
        }

        public bool Metric
        {
            get { return Contract.Metric; }
        }

        public string Platform
        {
            get { return Contract.Platform; }
        }

        public bool AutoBalance
        {
            get { return Contract.AutoBalance; }
            set { Contract.AutoBalance = value; }
        }

        /// <summary>
        /// User, Password and the proxy credentials are read-only here, as in the contract, so they
        /// cannot be changed through this wrapper.
        /// </summary>
        public string User
        {
            get { return Contract.User; }
        }

        public string Password
        {
            get { return Contract.Password; }
        }

        public int Port
        {
            get { return Contract.Port; }
        }

        public string ProxyServer
        {
            get { return Contract.ProxyServer; }
        }

        public string ProxyUser
        {
            get { return Contract.ProxyUser; }
        }

        public string ProxyPassword
        {
            get { return Contract.ProxyPassword; }
        }

        public int ProxyPort
        {
            get { return Contract.ProxyPort; }
        }


        /// <summary>
        /// The call is passed straight to the held contract, where it is declared as a method
        /// rather than a property.
        /// </summary>
        public void AssignMonitoringGroup(string monGroupName)
        {
            Contract.AssignMonitoringGroup(monGroupName);
        }
        #endregion
    }
}

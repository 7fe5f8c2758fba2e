/*
 * Serves the current license as a read-only managed data contract and exposes license installation
 * through provider methods. Each GetInstance or Enumerate call reads the dispatcher's actual
 * license and copies it into a new LicenseData snapshot wrapped in ManagementData, so results
 * reflect whichever license the dispatcher holds at that moment. InstallLicense parses new license
 * bytes and refuses a downgrade from a full EnterprisePlus license to Enterprise. It then writes
 * the license to the registry, hands it to the dispatcher and logs event 1103.
 */
using System;
using System.Collections.Generic;
using Cyleno.EMS.ClientAPI;
using Cyleno.EMS.Common.Logging;
using Cyleno.EMS.Common.Utils;
using Cyleno.EMS.Core.Licensing;
using Cyleno.EMS.Core.EventLogProcessing;

using System.Diagnostics;

namespace Cyleno.EMS.Core.ClientAPI
{
	internal sealed class LicenseDataProvider :
		ContractProvider<LicenseDataContract, LicenseDataProvider>,
		IDataProvider,
		IProviderMeta,
		IProviderMethods
    {
		public static readonly Tid TID = new Tid(typeof(LicenseDataProvider), "LDP");
        #region --IDataProvider--

        private WorkingState m_state;
		private ClientSessionImpl m_session;
		private ILicenseDispatcher m_licenseDispatcher;

		public LicenseDataProvider(WorkingState state, ClientSessionImpl session, IProxyFactory proxyFactory, ILicenseDispatcher licenseDispatcher)
			:base(proxyFactory)
		{
			// State, session and license dispatcher must all be non-null; the proxy factory is
			// passed to the base class without a check here.
			Assert.ArgumentNotNull(state, "state");
			Assert.ArgumentNotNull(session, "session");
			Assert.ArgumentNotNull(licenseDispatcher, "licenseDispatcher");

			m_state = state;
			m_session = session;
			m_licenseDispatcher = licenseDispatcher;
		}

        /// <summary>
        /// Provides license instance to the data description.
        /// </summary>
        [DataContractProvider(typeof(LicenseDataContract))]
		private class LicenseData:
			LicenseDataContract,
			IContract
		{
			#region --LicenseDataContract--
			public static readonly string id = "VEM License";

			/// <summary>
			/// Copies each license field once, so the contract does not follow later changes to the
			/// license object; Edition is the enum value's name.
			/// </summary>
			public LicenseData(License lic)
			{
				this.Company = lic.Company;
				this.Product = lic.ProductName;
				this.Description = lic.Description;
				this.Email = lic.Email;
				this.ExpirationDate = lic.ExpirationDate;
				this.SupExprDate = lic.SupportExpDate;
				this.FirstName = lic.FirstName;
				this.LastName = lic.LastName;
				this.Version = lic.Version;
				this.Expired = lic.Expired;
				this.SupportExpired = lic.SupportExpired;
				this.CpuNumber = lic.vSphereCpuNumber;
				this.UsedCPUs = lic.SocketsInUse;
				this.HypervCpuNumber = lic.HyperVCpuNumber;
				this.HypervUsedCPUs = lic.HypervSocketsInUse;
				this.LicenseType = lic.LicenseTypeStr;
				this.SupportID = lic.SupportID;
				this.Edition = lic.LicenseEdition.ToString();
                // Must run after ExpirationDate is assigned, since it reads that property. Only
                // whole days count: expiry in 28 days 23 hours gives 28 and is flagged as
                // expiring, while 29 days gives 29 and is not; a past date gives a negative number
                // and is flagged too.
                this.Expiring = (ExpirationDate - DateTime.UtcNow).Days <= 28;
			}

            [DataContractPropertyBinding("Id")]
			public override string Id
			{
				// Every snapshot reports the same fixed id, so the license always appears as a
				// single object.
				get { return LicenseData.id; }
			}

            [DataContractPropertyBinding("Company")]
            public override string Company
            { get; protected set; }

            [DataContractPropertyBinding("Product")]
            public override string Product
            { get; protected set; }

            [DataContractPropertyBinding("Description")]
            public override string Description
            { get; protected set; }

            [DataContractPropertyBinding("Email")]
            public override string Email
            { get; protected set; }

            [DataContractPropertyBinding("ExpirationDate")]
            public override DateTime ExpirationDate
            { get; protected set; }

            [DataContractPropertyBinding("SupExprDate")]
            public override DateTime SupExprDate
            { get; protected set; }

            [DataContractPropertyBinding("FirstName")]
            public override string FirstName
            { get; protected set; }

            [DataContractPropertyBinding("LastName")]
            public override string LastName
            { get; protected set; }

            [DataContractPropertyBinding("Version")]
            public override string Version
            { get; protected set; }

            [DataContractPropertyBinding("LicenseType")]
            public override string LicenseType
            { get; protected set; }
            
            [DataContractPropertyBinding("Expired")]
            public override bool Expired
            { get; protected set; }

            [DataContractPropertyBinding("Expiring")]
            public override bool Expiring
            { get; protected set; }

            [DataContractPropertyBinding("SupportExpired")]
            public override bool SupportExpired
            { get; protected set; }

            [DataContractPropertyBinding("CpuNumber")]
            public override int CpuNumber
            { get; protected set; }

            [DataContractPropertyBinding("UsedCPUs")]
            public override int UsedCPUs
            { get; protected set; }

            [DataContractPropertyBinding("HypervCpuNumber")]
            public override int HypervCpuNumber
            { get; protected set; }

            [DataContractPropertyBinding("HypervUsedCPUs")]
            public override int HypervUsedCPUs
            { get; protected set; }

            [DataContractPropertyBinding("SupportID")]
            public override string SupportID
            { get; protected set; }

            [DataContractPropertyBinding("Edition")]
            public override string Edition
            { get; protected set; }

			#endregion
		}

        /// <summary>
        /// The inst argument is ignored; a fresh snapshot of the dispatcher's current license is
        /// built on every call.
        /// </summary>
        public ManagementClass GetInstance(ManagementClass inst)
        {
			License lic = m_licenseDispatcher.ActualLicense;
			return new ManagementData<LicenseDataContract>(new LicenseData(lic));
        }

        protected override IDataProvider Provider
        {
            get { return this; }
        }

        public ManagementClass SaveInstance(ManagementClass dataInstance)
        {
            // Returns the given instance unchanged; nothing is written back to the license.
            return dataInstance;
        }

        public ManagementClass CrateInstance(params object[] args)
        {
            // Within this provider, licenses cannot be created or deleted as instances; a license
            // changes through InstallLicense instead.
            throw new NotSupportedException();
        }

        public void DeleteInstance(ManagementClass instance)
        {
            throw new NotSupportedException();
        }

        public IEnumerable<ManagementClass> Enumerate(string filter)
        {
            // The filter is ignored, so the result is the same single license as the parameterless
            // overload.
            return Enumerate();
        }

        public IEnumerable<ManagementClass> Enumerate()
        {
			License lic = m_licenseDispatcher.ActualLicense;
			// Yields exactly one element, built from the license that is current when enumeration
			// starts.
			yield return new ManagementData<LicenseDataContract>(new LicenseData(lic));
        }

		private WorkingState State
		{
			get { return m_state; }
		}
		#endregion
		#region --IProviderMethods--

		[ProviderMethod(Static = true, MethodName = "InstallLicense")]
		public void InstallLicense([ProviderMethodParameter("licenseByteArray")] byte[] licenseByteArray)
		{
			// Null or empty byte arrays are rejected before any parsing or tracing.
			Assert.ArgumentNotNullOrEmpty(licenseByteArray, "licenseByteArray");

			NTrace.post(Static.TraceLvl.Info, TID, "InstallLicense enter, Args: "
				+ $"licenseByteArray[{licenseByteArray.Length}]");

			// Parsing comes first so that the downgrade check can compare the new edition with the
			// active one.
			License newLicense = LicenseManager.Instance.Instantiate(licenseByteArray);
			// The downgrade check applies only when the new license is Enterprise and the active
			// one is a full EnterprisePlus license. Other edition pairs pass, and so does a
			// non-full EnterprisePlus license.
			if (newLicense.LicenseEdition == LicenseEdition.Enterprise
				&& m_licenseDispatcher.ActualLicense.LicenseEdition == LicenseEdition.EnterprisePlus
				&& m_licenseDispatcher.ActualLicense.IsFullLicense)
			{
				// The downgrade is reported through ThrowHelper as a method fault for
				// InstallLicense with code 1000.
				ThrowHelper.ThrowClApiMethodFault("InstallLicense", new InvalidOperationException(Resources.LicDowngradeNotSupported), 1000);
			}

			// The license is stored in the registry first and then handed to the dispatcher, whose
			// ActualLicense is what every read in this provider uses.
			LicenseManager.Instance.InstallToRegistry(newLicense);
			m_licenseDispatcher.DistributeLicense(newLicense);
			// Event 1103 records the CPU count, the expiration date and whether the license is
			// full.
			Log.Write(1103, EventLogEntryType.Information, newLicense.vSphereCpuNumber, newLicense.ExpirationDate, newLicense.IsFullLicense);

			NTrace.post(Static.TraceLvl.Verbose, TID, "InstallLicense leave.");
		}
        
        [ProviderMethod(Static = true, MethodName = "GetOwnershipToken")]
        public string[] GetOwnershipToken()
        {
			NTrace.post(Static.TraceLvl.Info, TID, "GetOwnershipToken enter");
			// Index 0 holds the server name from branding; index 1 holds the active license's
			// signature.
			string[] token = new string[2];
			token[0] = Branding.Instance.VEServerName;
			token[1] = this.m_licenseDispatcher.ActualLicense.Signature;
			NTrace.post(Static.TraceLvl.Info, TID, "GetOwnershipToken leave.");
			return token;
        }
        #endregion
    }
}

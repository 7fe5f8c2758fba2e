/*
 * Holds a topology element contract for a session, with Save and Update going to the base
 * SaveInstance and UpdateInstance. Its namespace is spelled ClientApi rather than ClientAPI, C#
 * names are case-sensitive, and there is no using for ClientAPI, so every type from it is written
 * out in full.
 */
using System;
using Cyleno.EMS.ClientAPI.Framework;

namespace Cyleno.EMS.ClientApi
{
    public sealed class TopologyElementWrapper : ContractHolder
        <Cyleno.EMS.ClientAPI.TopologyElementDataContract>,
        Cyleno.EMS.ClientAPI.IContractProvider<Cyleno.EMS.ClientAPI.TopologyElementDataContract>
    {
        public TopologyElementWrapper(Cyleno.EMS.ClientAPI.ConnectionSession session, Cyleno.EMS.ClientAPI.TopologyElementDataContract dataContract)
            : base(dataContract)
        {
            Session = session;
        }

        public Cyleno.EMS.ClientAPI.TopologyElementDataContract Contract
        {
            get { return ContractDataInst; }
        }

        public void Save()
        {
            SaveInstance();
        }

        public void Update()
        {
            base.UpdateInstance();
        }

        protected override Cyleno.EMS.ClientAPI.ConnectionSession GetSession()
        {
            return Session;
        }

        public override String ToString()
        {
            // For Type "Disk", ElementId "7" and Name "C" this gives "[Disk:7:C]".
            return String.Format("[{0}:{1}:{2}]", Contract.Type, Contract.ElementId, Contract.Name);
        }
    }
}

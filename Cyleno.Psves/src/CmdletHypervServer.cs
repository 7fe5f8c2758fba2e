/*
 * Implements a Get-HypervServer cmdlet that lists Hyper-V server contracts from the pipeline
 * context. When -Refresh is given, it runs server discovery first. It wraps each contract in a
 * HypevServer output object, built on a generic holder that rejects null data.
 */
using System.Management.Automation;

using Cyleno.EMS.ClientAPI;


namespace Cyleno.Psves
{
    [Cmdlet(VerbsCommon.Get, "HypervServer")]
    public sealed class GetHypevServer : CommonConnectionParametersCmdlet
    {
        [Parameter]
        public SwitchParameter Refresh { get; set; }
        protected override void Process()
        {
            // Discovery runs before the listing, so when no cached list exists yet, the
            // enumeration sees its results.
            if (this.Refresh)
                this.HyperVServerDataContractRefresh();

            // The enumeration goes through the context cache, so within one shared cache the
            // server list is fetched only once.
            foreach (HyperVServerDataContract hypeserv in ExecutionContext.ClApiInterface.GetInstances<HyperVServerDataContract>())
            {
                WriteObject(new HypevServer(hypeserv));
            }
        }


        // Cmdlet metods
        void HyperVServerDataContractRefresh()
        {
            // The server's Hyper-V discovery, with the topology updated and 0 as the options value.
            ExecutionContext.
                ClApiInterface.
                GetInvoker<HyperVServerDataContract>("DiscoverHyperVData").
                    Arg("updateTopology", true).
                    Arg("options", 0).
                    Invoke();
        }
    }

    public class DCWrapper<T> where T : Cyleno.EMS.ClientAPI.IContract
    {
        private T _data;

        public DCWrapper(T data)
        {
            this.RefreshData(data);
        }

        public T GetData()
        {
            return this._data;
        }

        /// <summary>
        /// Protected so that derived wrappers can replace the held contract; a null value throws
        /// ArgumentNullException.
        /// </summary>
        protected void RefreshData(T data)
        {
            if (data == null)
            {
                throw new System.ArgumentNullException("data");
            }
            this._data = data;
        }
    }

    public sealed class HypevServer : DCWrapper<HyperVServerDataContract>
    {
        internal HypevServer(HyperVServerDataContract hypervServer)
            : base(hypervServer)
        { }
    }
}

/*
 * Holds a task contract and exposes it through Contract; the constructor stores the session for
 * the GetSession override, and Save calls the base SaveInstance. It does not implement
 * TaskDataContract itself, so task members are read through Contract.
 */
using Cyleno.EMS.ClientAPI.Framework;

namespace Cyleno.EMS.ClientAPI
{
    public class TaskWrapper : ContractHolder<TaskDataContract>, IContractProvider<TaskDataContract>
    {
        public TaskWrapper(ConnectionSession session, TaskDataContract contractDataInst)
            : base(contractDataInst)
        {
            Session = session;
        }
        
        protected override ConnectionSession GetSession()
        {
            return Session;
        }

        public TaskDataContract Contract
        {
            get
            {
                return ContractDataInst;
            }
        }

        public void Save()
        {
            SaveInstance();
        }
    }
}

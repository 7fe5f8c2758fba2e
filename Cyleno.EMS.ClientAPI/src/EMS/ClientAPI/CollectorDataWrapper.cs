/*
 * Holds a collector data contract together with the connection session it was built with, and
 * hands that session to the base class through GetSession so that Save can delegate to
 * SaveInstance.
 */
using System.Runtime.Remoting.Messaging;

using Cyleno.EMS.ClientAPI.Framework;

namespace Cyleno.EMS.ClientAPI
{
   public class CollectorDataWrapper : ContractHolder<CollectorDataContract>, IContractProvider<CollectorDataContract>
   {
      public CollectorDataWrapper(ConnectionSession session, CollectorDataContract contractDataInst)
         : base(contractDataInst)
      {
         Session = session;
      }

      protected override ConnectionSession GetSession() { return Session; }
      public CollectorDataContract Contract { get { return ContractDataInst; } }
      public void Save()
      {
         SaveInstance();
      }
   }
}

/*
 * Requests a topology resend by writing TopoNow=1 under the collector's global settings in the
 * registry. Any write failure is rethrown as an ApplicationException that keeps the original
 * exception as its inner exception.
 */
using System;
using System.Windows.Forms;
using System.Management;

namespace ixtaNex.CmdServer.Tasks
{
    public class TopologyResendTask : ITask
    {
        public void Execute()
        {
            try
            {
                NTrace.post(3, "TopologyResendTask", "ResendServiceMap: Setting TopoNow=1");
                RegistryAccess.getInstance().setInt("Collector\\GlobalSettings", "TopoNow", 1);
            }
            catch (Exception ex)
            {
                throw new ApplicationException("There was an error saving this setting.", ex);
            }
        }
    }
}

/*
 * Declares the callback shape for reporting PowerShell error records, terminating by default.
 */
using System.Management.Automation;

using Cyleno.EMS.ClientAPI;

namespace Cyleno.Psves
{
    internal delegate void ErrorHandler(ErrorRecord errorRecord, bool terminating);

    public interface IPsvesErrorHandler
    {
        void HandleError(ErrorRecord errorRecord, bool terminating = true);
    }
}

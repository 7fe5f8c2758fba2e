/*
 * Object set up from an argument string, activated, and exposing its Task.
 */
using System.Threading.Tasks;
using Cyleno.EMS.ClientAPI;

namespace Cyleno.EMS.Core.ClientAPI
{
    internal interface ITaskCctor
    {
        void InitArgs(string args);
        void Activate();
        Task Task { get; }
    }
}

/*
 * Creates a typed job bound to a client session, and activates and runs a job.
 */
using System.Runtime.Remoting.Lifetime;
using Cyleno.EMS.ClientAPI;

namespace Cyleno.EMS.Core.ClientAPI
{
    internal interface IJobService
    {
        T CreateJob<T>(IClientSession clientSesson) where T : ClApiJobBase, new();

        ClApiJobBase ActivateAndRun(ClApiJobBase job);
    }
}

using System;
using Cyleno.EMS.Core.Data.Model;

namespace Cyleno.EMS.Core
{
    /// <summary>
    /// Interface provides digest for BO related to GUI requests.
    /// </summary>
    public interface ITargetManagerAppView
    {
        /// <summary>
        /// Request GUI target with actual status
        /// </summary>
        void SetTargetAvailable(Target target);
        /// <summary>
        /// Request GUI target with non-actual status (like unable to connect)
        /// </summary>
        /// <param name="target">Target to set as non-available</param>
        /// <param name="cause">cause of disable operation</param>
        void SetTargetUnavailable(Target target, Exception cause);
        /// <summary>
        /// Request GUI target with updated topology
        /// </summary>
        /// <param name="target">target to update</param>
        /// <param name="actual">new topology</param>
        void UpdateTopologyToActual(Target target, Topology actual);
        /// <summary>
        /// Commit all stached into persistance storage
        /// </summary>
        void SaveChanges();
    }

}

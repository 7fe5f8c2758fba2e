namespace Cyleno.EMS.Core.HealthManagement
{
    /// <summary>
    /// Contains the state and state machine implementations
    /// </summary>
    public interface IAutomat
    {
        /// <summary>
        /// Wather new allert awailable
        /// </summary>
        void ProcessAlert(Alert alert);
        /// <summary>
        /// Allows to alter contains of automat at the runtime
        /// </summary>
        void SetState(IAutomatState newState);
    }
    /// <summary>
    /// Defines state management within how we proccess new alerts in each state of the automat.
    /// Could react on the alert (internal subscription)
    /// </summary>
    public interface IAutomatState
    {
        /// <summary>
        /// Handles an alert while the automat is in this state.
        /// </summary>
        void ProcessAlert(Alert alert);
    }
}

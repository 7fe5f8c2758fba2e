namespace Cyleno.EMS.Core
{
    public interface IQuartzSubscriber
    {
        /// <param name="tick">
        /// Time elapsed since some event occured, measured in milliseconds with caller precision.
        /// E.g. since startup
        /// </param>
        void QuartzHeartbeat(long tick);
    }

    /// <summary>
    /// Delegate form of the heartbeat callback; tick is in milliseconds.
    /// </summary>
    public delegate void QuartzHeartbeat(long tick);
}

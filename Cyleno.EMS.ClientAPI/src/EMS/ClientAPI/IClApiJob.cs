using System.Runtime.Remoting.Messaging;

namespace Cyleno.EMS.ClientAPI
{
    /// <summary>
    /// A handle to a server job; Close releases it once finished.
    /// </summary>
    public interface IClApiJob
    {
        bool Cancel(int timeout);
        void Terminate();
        object GetResult();
        ClApiJobStatus Status { get; }
        /// <summary>
        /// Returns the status together with the progress so the two are read at the same moment.
        /// </summary>
        JobProgressInfo[] GetProgressInfo(out ClApiJobStatus status);
        JobException GetError();
        /// <summary>
        /// One-way, as the EM's job declares it: the call returns without waiting for the EM.
        /// </summary>
        [OneWay]
        void Close();
    }
}

/*
 * A disposable connection that is opened and closed explicitly and reports its State.
 */
using System;
namespace Cyleno.EMS.ClientAPI
{
    public interface IConnectionSession : IDisposable
    {
        void Connect();

        void Disconnect();

        SessionState State { get; }
    }
}

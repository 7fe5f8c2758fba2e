/*
 * Defines pipe-based IPC. A client connects to obtain a pipe, a server invokes its callback with a
 * pipe for each client that connects, and pipes exchange packets.
 */
using System;

namespace ixtaNex.Ipc
{
  public delegate void ClientConnected(IpcPipe pipe);

  public interface IpcClient : IDisposable
  {
    IpcPipe Connect();
  }

  public interface IpcPipe
  {
    void Send(IpcPacket packet);
    IpcPacket Receive();
    void Close();
  }

  public interface IpcServer
  {
    void Start(ClientConnected ClientConnectedCallback);
    bool Running
    {
      get;
    }
    void Stop();
  }
}

using System.IO.Pipes;

namespace ixtaNex.Ipc.NamedPipeImpl
{
    /// <summary>
    /// One connected end of a named pipe; the server end also holds its place in the server's
    /// instance count until it is closed.
    /// </summary>
    internal sealed class NamedPipe : IpcPipe
    {
        private readonly PipeStream _stream;
        private readonly PipeInstanceRef _instanceRef;

        public NamedPipe(PipeStream stream, PipeInstanceRef instanceRef)
        {
            _stream = stream;
            _instanceRef = instanceRef;
        }

        public void Send(IpcPacket packet)
        {
            packet.write(_stream);
        }

        public IpcPacket Receive()
        {
            return IpcPacket.read(_stream);
        }

        public void Close()
        {
            _stream.Dispose();
            if (_instanceRef != null)
                _instanceRef.Dispose();
        }
    }
}

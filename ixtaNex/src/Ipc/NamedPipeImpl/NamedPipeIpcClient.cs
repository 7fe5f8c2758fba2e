using System.IO.Pipes;

namespace ixtaNex.Ipc.NamedPipeImpl
{
    public class NamedPipeIpcClient : IpcClient
    {
        private const int CONNECT_TIMEOUT = 10000;

        private readonly string _name;
        private NamedPipeClientStream _stream;

        public NamedPipeIpcClient(string name)
        {
            _name = name;
        }

        /// <summary>
        /// Connects to the server's pipe on this machine, waiting up to 10 s for a free instance.
        /// </summary>
        public IpcPipe Connect()
        {
            _stream = new NamedPipeClientStream(".", _name, PipeDirection.InOut);
            _stream.Connect(CONNECT_TIMEOUT);
            return new NamedPipe(_stream, null);
        }

        public void Dispose()
        {
            if (_stream != null)
            {
                _stream.Dispose();
                _stream = null;
            }
        }
    }
}

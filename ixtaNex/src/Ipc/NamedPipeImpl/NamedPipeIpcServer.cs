/*
 * Runs one background listener thread that keeps offering a new pipe instance, waits for a client,
 * and queues the connected pipe to the thread pool for the callback. A shared PipeInstanceCount
 * limits the live instances; the listener pauses while the limit is reached. Stop clears the flag
 * and makes a connection of its own to wake a listener blocked in WaitForConnection.
 */
using System;
using System.IO.Pipes;
using System.Threading;

namespace ixtaNex.Ipc.NamedPipeImpl
{
    /// <summary>
    /// Listens on a named pipe with at most maxClients instances; each connected client is handed
    /// to the callback on a pool thread, and the callback closes its pipe.
    /// </summary>
    public class NamedPipeIpcServer : IpcServer
    {
        private const string TID = "IPCSR";

        private readonly string _name;
        private readonly int _maxClients;
        /// <summary>
        /// Each PipeInstanceRef created on this count holds one place until it is disposed, by
        /// NamedPipe.Close or by close here.
        /// </summary>
        private readonly PipeInstanceCount _instances = new PipeInstanceCount();
        private ClientConnected _callback;
        private Thread _thread;
        /// <summary>
        /// volatile because Stop writes it on the caller's thread while listen reads it on its own
        /// thread.
        /// </summary>
        private volatile bool _running;

        public NamedPipeIpcServer(string name, int maxClients)
        {
            _name = name;
            _maxClients = maxClients;
        }

        public bool Running
        {
            get { return _running; }
        }

        public void Start(ClientConnected ClientConnectedCallback)
        {
            _callback = ClientConnectedCallback;
            _running = true;
            _thread = new Thread(listen);
            _thread.IsBackground = true;
            _thread.Name = "IpcServer " + _name;
            _thread.Start();
        }

        /// <summary>
        /// Stops listening; pipes already handed out stay with their callbacks.
        /// </summary>
        public void Stop()
        {
            // Stop before Start, or a second Stop, returns here.
            if (!_running)
                return;
            _running = false;
            // A connection of our own wakes the listener out of its wait.
            using (NamedPipeClientStream wake = new NamedPipeClientStream(".", _name, PipeDirection.InOut))
            {
                try
                {
                    // Connect can fail when the listener is waiting for a free instance rather
                    // than a client. The error is ignored, because the listener rechecks _running
                    // within its 1 s wait.
                    wake.Connect(1000);
                }
                catch (Exception)
                {
                }
            }
            // Waits at most 5 s. The listener is a background thread, so one that is still blocked
            // does not keep the process alive.
            _thread.Join(5000);
        }

        private void listen()
        {
            while (_running)
            {
                // At the limit no new instance is offered; the 1 s wait bounds how late a Stop or
                // a release is noticed.
                if (_instances.Count >= _maxClients)
                {
                    _instances.WaitForRelease(1000);
                    continue;
                }
                NamedPipeServerStream stream = null;
                PipeInstanceRef instanceRef = null;
                try
                {
                    // maxClients is also passed as the OS instance limit, so the OS refuses
                    // instances beyond it as well.
                    stream = new NamedPipeServerStream(_name, PipeDirection.InOut, _maxClients,
                        PipeTransmissionMode.Byte, PipeOptions.None, Constants.BUFFER_SIZE, Constants.BUFFER_SIZE);
                    instanceRef = new PipeInstanceRef(_instances);
                    // Blocks until a client connects; Stop's own wake connection ends this wait
                    // too.
                    stream.WaitForConnection();
                }
                catch (Exception e)
                {
                    NTrace.post(1, TID, "Listening on pipe " + _name + " failed, " + NTrace.getMessage(e));
                    // Both are released so the failed instance does not stay counted. The 1 s
                    // pause keeps a repeating failure from spinning.
                    close(stream, instanceRef);
                    if (_running)
                        Thread.Sleep(1000);
                    continue;
                }
                // A connection that arrives after Stop is taken as the wake connection and closed.
                if (!_running)
                {
                    close(stream, instanceRef);
                    break;
                }
                NamedPipe pipe = new NamedPipe(stream, instanceRef);
                // pipe is a new variable on each pass, so each work item gets its own pipe.
                ThreadPool.QueueUserWorkItem(state => serve(pipe));
            }
        }

        private void serve(NamedPipe pipe)
        {
            try
            {
                // On success the callback owns the pipe; the server closes it only when the
                // callback throws.
                _callback(pipe);
            }
            catch (Exception e)
            {
                NTrace.post(1, TID, "Client of pipe " + _name + " failed, " + NTrace.getMessage(e));
                pipe.Close();
            }
        }

        private static void close(NamedPipeServerStream stream, PipeInstanceRef instanceRef)
        {
            if (stream != null)
                stream.Dispose();
            if (instanceRef != null)
                instanceRef.Dispose();
        }
    }
}

/*
 * Serves a shared file to one peer over a short-lived TCP listener guarded by a random token, and
 * downloads such a file into a local folder. The serving side is FileDescriptor: InitiateTransfer
 * starts a background listener and returns once it is bound. FileDownloader.Save calls
 * InitiateTransfer, then connects to the advertised host and port, sends the token and copies the
 * incoming stream into a file. If the copy fails, the partial file is deleted. The listener must
 * be running before the downloader connects, which is why Save makes those two calls in that
 * order.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Threading;
using Cyleno.EMS.ClientAPI;
using System.Diagnostics;

namespace Cyleno.EMS.ClientAPI
{
    /// <summary>
    /// Derives from MarshalByRefObject, so it can be passed across remoting boundaries by reference
    /// rather than copied.
    /// </summary>
    public class FileDescriptor : MarshalByRefObject, IFileHandle
    {
        /// <summary>
        /// Used as the category for every trace line written by this class.
        /// </summary>
        private static readonly string TID = typeof(FileDescriptor).FullName;

        /// <summary>
        /// Each descriptor gets its own token, but every descriptor advertises the same machine
        /// name and fixed port 7257.
        /// </summary>
        public FileDescriptor(SharedFile fileInfoEntry) {
            m_sharedFile = fileInfoEntry;
            // The token goes to the client with the connection info; only a peer that sends it
            // back gets the file.
            byte[] token = new byte[16];
            // A cryptographic generator is used so the 16-byte token cannot be predicted from
            // earlier tokens.
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) {
                rng.GetBytes(token);
            }
            m_connectionInfo = new FileTransferConnectionInfo(Environment.MachineName, 7257, token);
        }
        internal SharedFile File
        {
            get { return m_sharedFile; }
        }
        public string Name
        {
            get { return File.Name; }
        }
        public long Size
        {
            get { return File.Length; }
        }

        /// <summary>
        /// Returns the same object on every call, so the token stays fixed for the descriptor's
        /// lifetime.
        /// </summary>
        public FileTransferConnectionInfo GetConnectionInfo() {
            return m_connectionInfo;
        }

       

        /// <summary>
        /// Blocks for at most 5 seconds, until the worker has bound the listener. If binding fails,
        /// the worker returns without signalling and this method throws a timeout. After it is
        /// signalled, the worker waits 20 seconds for one client, checks the token and streams the
        /// file.
        /// </summary>
        public void InitiateTransfer() {
            Trace.WriteLine("InitiateTransfer Enter", TID);
            const int timeoutInSec = 5;
            using (ManualResetEvent startListen = new ManualResetEvent(false)) {
                ThreadPool.QueueUserWorkItem(state => {
                    Trace.WriteLine("Transfer start", TID);
                    
                    SharedFile sf = (SharedFile)state;
                    TcpListener listener = null;
                    try {
                        listener = new TcpListener(IPAddress.Any, m_connectionInfo.Port);
                        // A backlog of 1 is enough because this listener accepts exactly one
                        // connection.
                        listener.Start(1);
                    }
                    catch (SocketException e) {
                        Trace.WriteLine(e, TID);
                        return;
                    }
                    // If the caller has already timed out, the event is disposed and Set throws
                    // ObjectDisposedException. The worker then releases the port and gives up.
                    try {
                        startListen.Set();
                    }
                    catch (ObjectDisposedException) {
                        listener.Stop();
                        return;
                    }

                    Trace.WriteLine("Accept connection", TID);
                    // The accept is asynchronous so that its wait handle can bound the wait to 20
                    // seconds instead of blocking forever.
                    IAsyncResult accept = listener.BeginAcceptTcpClient(null, null);
                    TcpClient client = null;
                    using (WaitHandle accepted = accept.AsyncWaitHandle) {
                        if(!accepted.WaitOne(TimeSpan.FromSeconds(20), false))  {
                            listener.Stop();
                            return;
                        }

                        client = listener.EndAcceptTcpClient(accept);
                    }
                    Trace.WriteLine("OK", TID);
                    try {
                        // 20000 ms. A peer that stalls while sending the token raises an
                        // exception, which the catch below logs.
                        client.ReceiveTimeout = 20000;
                        using (NetworkStream nstream = client.GetStream()) {
                            byte[] token = new byte[m_connectionInfo.Token.Length];
                            int read = 0, size;
                            // Reads until all token bytes arrive or the peer closes the stream
                            // (Read returns 0). For example, chunks of 10 and then 6 bytes take
                            // read from 0 to 10 to 16.
                            while (read < token.Length && (size = nstream.Read(token, read, token.Length - read)) > 0)
                                read += size;
                            // A short or mismatched token sends nothing. The connection is simply
                            // closed when the stream is disposed.
                            if (read == token.Length && token.SequenceEqual(m_connectionInfo.Token)) {
                                // Hands the authenticated network stream to the shared file.
                                sf.OpenRead(nstream);
                                Trace.WriteLine("Transfer done", TID);
                            }
                        }
                        client.Close();
                    }
                    catch (Exception e) {
                        try {
                            Trace.WriteLine(e, TID);
                            if (client != null) client.Close();
                        } catch (Exception){}
                    }
                    finally {
                        // Runs on every path after a successful bind, so each InitiateTransfer
                        // serves at most one connection.
                        if (listener != null) listener.Stop();
                    }
                }, m_sharedFile);

                TimeSpan waitTimeout = TimeSpan.FromSeconds(timeoutInSec);

                // Leaving the using block disposes the event. A later Set from the worker then
                // takes the ObjectDisposedException path above.
                if (!startListen.WaitOne(waitTimeout)) {
                    ThrowHelper.ThrowTimeoutException(waitTimeout);
                }
            }
            Trace.WriteLine("InitiateTransfer Leave", TID);
        }
        /// <summary>
        /// Asks the OS for an ephemeral port by binding port 0 on loopback, then releases it.
        /// Returns the port, or -1 on failure.
        /// </summary>
        private static int GetFreeTcpPort() {
            TcpListener l = null;
            try {
                l = new TcpListener(IPAddress.Loopback, 0);
                l.Start();
                int port = ((IPEndPoint)l.LocalEndpoint).Port;
                l.Stop();
                return port;
            }
            catch (Exception) {
                if (l != null) l.Stop();
                
            }
            return -1;
        }

        #region Private fields

        /// <summary>
        /// Assigned once in the constructor and read by both the caller and the worker thread.
        /// </summary>
        private FileTransferConnectionInfo m_connectionInfo;
        private readonly SharedFile m_sharedFile;
        #endregion
    }

    /// <summary>
    /// Downloads files over the file transfer protocol.
    /// </summary>
    public sealed class FileDownloader
    {
        private readonly string TID = typeof(FileDownloader).FullName;

        /// <summary>
        /// Throws ArgumentNullException for a null handle.
        /// </summary>
        public FileDownloader(IFileHandle fileHandler) {
            if(fileHandler == null) throw new ArgumentNullException("fileHandler");
            m_fileHandler = fileHandler;
        }
        /// <summary>
        /// The remote file's name is used as the local file name. It is still checked by
        /// GetPathInsideFolder.
        /// </summary>
        public void SaveTo(string folderPath) {
            SaveTo(folderPath, m_fileHandler.Name);
        }

        public void SaveTo(string folderPath, string fileName) {
            Save(GetPathInsideFolder(folderPath, fileName));
        }

        public void Save() {
            Save(GetPathInsideFolder(string.Empty, m_fileHandler.Name));
        }

        /// <summary>
        /// Null or empty folderPath means the current directory. The resolved path must start with
        /// the base folder plus a separator. With base C:\dl, "a.txt" gives C:\dl\a.txt and is
        /// accepted. "..\x.txt" resolves to C:\x.txt and throws. The trailing separator also
        /// rejects C:\dl2\x.
        /// </summary>
        private static string GetPathInsideFolder(string folderPath, string fileName) {
            string baseDir = Path.GetFullPath(string.IsNullOrEmpty(folderPath) ? "." : folderPath);
            string fullPath = Path.GetFullPath(Path.Combine(baseDir, fileName));
            string prefix = baseDir.EndsWith(Path.DirectorySeparatorChar.ToString()) ? baseDir : baseDir + Path.DirectorySeparatorChar;
            if (!fullPath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("The file name must refer to a location inside the target folder.", "fileName");
            return fullPath;
        }

        /// <summary>
        /// InitiateTransfer must return, with the listener bound, before DownloadTo tries to
        /// connect.
        /// </summary>
        private void Save(string fullPath) {
            Trace.WriteLine("Initiate Transfering", TID);
            m_fileHandler.InitiateTransfer();
            DownloadTo(fullPath);
            Trace.WriteLine("Download complete.", TID);
        }

        /// <summary>
        /// Raised through the callback given to DownloadFileProgressEventArgs, on the thread that
        /// does the copy.
        /// </summary>
        public event EventHandler<DownloadFileProgressEventArgs> DownloadProgress;
         
        private IFileHandle m_fileHandler;

        void NotifyProgressChanged(DownloadFileProgressEventArgs eventArgs) {
            // Copying the delegate first keeps an unsubscribe between the null check and the call
            // from causing a null invocation.
            var handler = DownloadProgress;
            if (handler != null) handler(this, eventArgs);
        }
        private void DownloadTo(string path) {
            FileTransferConnectionInfo info = m_fileHandler.GetConnectionInfo();
            long fileSize = m_fileHandler.Size;
            using (TcpClient client = new TcpClient()) {
                Trace.WriteLine("Connecting to " + info.Host, TID);
                // Connects asynchronously so the attempt can be bounded at 30 seconds.
                IAsyncResult connectAsync = client.BeginConnect(info.Host, info.Port, null, null);
                WaitHandle connectResult = connectAsync.AsyncWaitHandle;
                try {
                    TimeSpan waitTimeout = TimeSpan.FromSeconds(30);
                    if (!connectResult.WaitOne(waitTimeout, false)) {
                        client.Close();
                        ThrowHelper.ThrowTimeoutException(waitTimeout);
                    }
                    client.EndConnect(connectAsync);
                }
                finally {
                    // Closes the wait handle on both the success and the timeout path.
                    if (connectResult != null) connectResult.Close();
                }
                Trace.WriteLine("Connection established", TID);
                DownloadFileProgressEventArgs eventArgs = new DownloadFileProgressEventArgs(fileSize, NotifyProgressChanged);
                
                using (NetworkStream nstream = client.GetStream()) {
                    // The token must be written before anything is read, because the sender sends
                    // no file bytes until it has matched all of it.
                    nstream.Write(info.Token, 0, info.Token.Length);
                    Trace.WriteLine("Start downloading...", TID);
                    StreamForwarder forwarder = new StreamForwarder(nstream, StreamHelper._32K);
                    FileInfo finfo = null;
                    try {
                        finfo = new FileInfo(path);
                        // FileMode.Create truncates any existing file. FileShare.None keeps other
                        // readers out during the copy.
                        using (FileStream dstStream = File.Open(path, FileMode.Create, FileAccess.Write, FileShare.None)) {
                            forwarder.ForvardTo(dstStream, eventArgs);
                        }
                    }
                    catch (Exception e) {
                        Trace.WriteLine("Some error when transfer file ...", TID);
                        Trace.WriteLine(e, TID);
                        if (finfo != null) {
                            finfo.Refresh();
                            if (finfo.Exists) {
                                Trace.WriteLine("File has been partially saved. Cleanup ...", TID);
                                try { 
                                    finfo.Delete();
                                    Trace.WriteLine("DONE. " + finfo.Name, TID);
                                }catch(Exception ex) {
                                    Trace.WriteLine(ex, TID);
                                }
                            }
                        }
                        throw;
                    }
                }
                Trace.WriteLine("DONE.", TID);
            }
        }
    }
}

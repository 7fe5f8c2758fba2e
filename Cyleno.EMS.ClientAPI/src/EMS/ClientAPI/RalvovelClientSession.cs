/*
 * Connects a client to the enterprise manager over .NET Remoting TCP. Connect registers one
 * secured client channel per AppDomain, opens a server session through the session manager, binds
 * a proxy to that session's own URL and verifies the client, and only then builds the proxy
 * factory and marks itself Connected. Disconnect and Dispose move the state back to Disconnected
 * and then to Destroyed, after which the public operations throw. Every remoted call passes
 * through ClApiBinaryClientFormatterSink, which serializes the call with the binary formatter and
 * turns any failure into a return message.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Security;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Principal;

namespace Cyleno.EMS.ClientAPI
{
    /// <summary>
    /// A connection to the enterprise manager through which contracts are enumerated and provider
    /// methods are called.
    /// </summary>
    public abstract class ConnectionSession
    {
        /// <summary>
        /// Each connector is built around the session itself, so it reads ClientSession and
        /// ProxyFactory through the internal members below.
        /// </summary>
        public abstract ProviderConnector<T> GetConnector<T>() where T : class, IContract;

        internal abstract IClientSession ClientSession { get; }

        internal abstract IProxyFactory ProxyFactory { get; }

        /// <summary>
        /// The Windows identity under which remote calls run, or null for the current one.
        /// </summary>
        internal abstract WindowsIdentity ImpersonateAs { get; }
    }

    /// <summary>
    /// Client session of the enterprise manager's client API: opens a server session over .NET
    /// Remoting TCP at tcp://host:port/Cyleno/VEM/Client and makes every call under the given
    /// Windows identity, when there is one.
    /// </summary>
    public class RalvovelClientSession : ConnectionSession, IConnectionSession
    {
        /// <summary>
        /// Used by the one-argument constructor when no port is given.
        /// </summary>
        public const int DefaultPort = 8084;

        private const string ServiceUri = "Cyleno/VEM/Client";

        private static readonly object ChannelLock = new object();

        /// <summary>
        /// Shared by every session in the AppDomain and set only under ChannelLock.
        /// </summary>
        private static IChannel s_channel;

        private IClientApiSessionManager m_manager;

        private IClientSession m_session;

        private IProxyFactory m_proxyFactory;

        private string m_sessionId;

        /// <summary>
        /// Moves from Disconnected to Connected and back; Destroyed is final.
        /// </summary>
        private SessionState m_state = SessionState.Disconnected;

        public RalvovelClientSession(string host)
            : this(host, DefaultPort)
        {
        }

        public RalvovelClientSession(string host, int port)
            : this(host, port, null)
        {
        }

        public RalvovelClientSession(string host, int port, WindowsIdentity identity)
        {
            // The host must be neither null nor empty; the port is taken as given.
            ThrowHelper.CheckArgumenNotEmptyOrNull(host, "host");
            ComputerName = host;
            Port = port;
            Identity = identity;
        }

        public string ComputerName { get; private set; }

        public int Port { get; private set; }

        public WindowsIdentity Identity { get; private set; }

        /// <summary>
        /// Identifies the kind of client to the server, which checks it on Connect.
        /// </summary>
        public string ClientUUId { get; set; }

        /// <summary>
        /// While connected, the state is the server's view of the session (it may have expired or
        /// been destroyed by a server restart).
        /// </summary>
        public SessionState State
        {
            get
            {
                // Without a connection the local state is returned, with no call to the server.
                if (m_state != SessionState.Connected)
                {
                    return m_state;
                }
                // Each read is a remote call, so a session that has expired on the server shows up
                // here even though the local state says Connected.
                return m_manager.GetSessionState(m_sessionId);
            }
        }

        /// <summary>
        /// Does nothing when already connected, so callers may ensure a connection by calling it.
        /// </summary>
        public void Connect()
        {
            CheckNotDisposed();
            if (m_state == SessionState.Connected)
            {
                return;
            }
            // Registration must happen before the first proxy call goes over TCP.
            RegisterChannel();
            string url = "tcp://" + ComputerName + ":" + Port + "/" + ServiceUri;
            // Without an identity the dummy injection leaves calls under the caller's own
            // identity.
            IRemoteMethodInjection injection = Identity != null ? new IdentityInjection(Identity) : IdentityInjection.Dummy;
            m_manager = new RealProxyWrapper<IClientApiSessionManager>(url, new RemoteMethodInterceptor(injection)).TransparentProxy;
            // The server assigns the session id; the session proxy below is addressed by it.
            m_sessionId = m_manager.OpenSession();
            m_session = new RealProxyWrapper<IClientSession>(url + "/Session/" + m_sessionId, new RemoteMethodInterceptor(injection)).TransparentProxy;
            try
            {
                // If the server rejects ClientUUId, or the call fails, the server session just
                // opened is closed again.
                m_session.CheckConnection(ClientUUId);
            }
            catch (Exception ex)
            {
                // If this call throws, that exception replaces the wrapped verification failure.
                m_manager.CloseSession(m_sessionId);
                m_session = null;
                throw new ClientVerificationFailedException(ex.Message, ex);
            }
            m_proxyFactory = ContractProxyBuilder.MakeFactory(m_session);
            // The state is set last, so a failed Connect leaves the session Disconnected and
            // Connect can be tried again.
            m_state = SessionState.Connected;
        }

        public void Disconnect()
        {
            CheckNotDisposed();
            if (m_state == SessionState.Connected)
            {
                try
                {
                    // The finally block below resets the local state even when the server cannot
                    // be reached, though the exception still reaches the caller.
                    m_manager.CloseSession(m_sessionId);
                }
                finally
                {
                    m_session = null;
                    m_state = SessionState.Disconnected;
                }
            }
        }

        public void Dispose()
        {
            // Dispose may be called repeatedly; later calls do nothing.
            if (m_state == SessionState.Destroyed)
            {
                return;
            }
            try
            {
                Disconnect();
            }
            catch (Exception ex)
            {
                // Disconnect errors are only traced, so Dispose does not throw and the state still
                // becomes Destroyed.
                Trace.WriteLine("Dispose error: " + ex, typeof(RalvovelClientSession).FullName);
            }
            m_state = SessionState.Destroyed;
        }

        public override ProviderConnector<T> GetConnector<T>()
        {
            CheckNotDisposed();
            // Does not require a connection; only disposal is checked here.
            return new ProviderConnector<T>(this);
        }

        internal override IClientSession ClientSession
        {
            // Null before the first successful Connect and after Disconnect.
            get { return m_session; }
        }

        internal override IProxyFactory ProxyFactory
        {
            get { return m_proxyFactory; }
        }

        internal override WindowsIdentity ImpersonateAs
        {
            get { return Identity; }
        }

        private void CheckNotDisposed()
        {
            if (m_state == SessionState.Destroyed)
            {
                // Raised by Connect, Disconnect and GetConnector once Dispose has run.
                throw new ObjectDisposedException(GetType().FullName);
            }
        }

        /// <summary>
        /// One client channel per AppDomain, registered secure. Where the runtime cannot secure a
        /// TCP channel (Mono), it is registered the same way without the security options.
        /// </summary>
        private static void RegisterChannel()
        {
            lock (ChannelLock)
            {
                // The static guard keeps this to one channel; a second registration under the same
                // channel name would be rejected.
                if (s_channel != null)
                {
                    return;
                }
                Hashtable properties = new Hashtable();
                properties["name"] = "ClApiClient";
                // Secure with EncryptAndSign encrypts and signs the traffic; the Impersonation
                // level lets the server act as the calling Windows account.
                properties["secure"] = true;
                properties["protectionLevel"] = ProtectionLevel.EncryptAndSign;
                properties["tokenImpersonationLevel"] = TokenImpersonationLevel.Impersonation;
                // The sink provider puts this file's formatter sink at the front of the client
                // sink chain.
                IChannel channel = new TcpClientChannel(properties, new ClApiBinaryClientFormatterSinkProvider());
                try
                {
                    // The second argument asks the runtime to enforce security on the channel; on
                    // runtimes other than Mono a RemotingException here is not caught.
                    ChannelServices.RegisterChannel(channel, true);
                }
                catch (RemotingException) when (Type.GetType("Mono.Runtime") != null)
                {
                    // The same name and formatter are kept, so only the security options differ on
                    // the fallback.
                    properties.Remove("secure");
                    properties.Remove("protectionLevel");
                    properties.Remove("tokenImpersonationLevel");
                    channel = new TcpClientChannel(properties, new ClApiBinaryClientFormatterSinkProvider());
                    ChannelServices.RegisterChannel(channel, false);
                }
                // Set only after a successful registration, so a failed attempt is retried on the
                // next Connect.
                s_channel = channel;
            }
        }
    }

    /// <summary>
    /// The name the web console, the PowerShell module and the collectors use for the client
    /// session.
    /// </summary>
    public class VemClientSession : RalvovelClientSession
    {
        /// <summary>
        /// Each constructor only forwards its arguments to the base class.
        /// </summary>
        public VemClientSession(string host) : base(host) { }

        public VemClientSession(string host, int port) : base(host, port) { }

        public VemClientSession(string host, int port, WindowsIdentity identity) : base(host, port, identity) { }
    }

    /// <summary>
    /// Keeps connected client sessions that pooled sessions hand back, for reuse.
    /// </summary>
    public sealed class ConnectionPool
    {
        private readonly Stack<RalvovelClientSession> m_idle = new Stack<RalvovelClientSession>();

        /// <summary>
        /// The push happens under a lock on the stack, so sessions returned from several threads at
        /// once do not corrupt it.
        /// </summary>
        internal void BackToPoll(RalvovelClientSession session)
        {
            lock (m_idle)
            {
                m_idle.Push(session);
            }
        }
    }

    /// <summary>
    /// First sink of the client channel: serializes calls with the binary formatter and reads
    /// replies binding the client API's types to this assembly.
    /// </summary>
    internal sealed class ClApiBinaryClientFormatterSink : IClientFormatterSink
    {
        private readonly IClientChannelSink m_next;

        public ClApiBinaryClientFormatterSink(IClientChannelSink next)
        {
            m_next = next;
        }

        public IMessage SyncProcessMessage(IMessage msg)
        {
            IMethodCallMessage call = (IMethodCallMessage)msg;
            try
            {
                ITransportHeaders requestHeaders;
                // The request is serialized before sending; the next sink supplies the stream or a
                // memory stream is used.
                Stream requestStream = Serialize(call, out requestHeaders);
                ITransportHeaders responseHeaders;
                Stream responseStream;
                // The next sink sends the request and receives the reply over the transport.
                m_next.ProcessMessage(msg, requestHeaders, requestStream, out responseHeaders, out responseStream);
                // The Remoting streaming context is used for reading as it is for writing, so
                // types that check the context see the same value in both directions.
                BinaryFormatter reader = new BinaryFormatter(null, new StreamingContext(StreamingContextStates.Remoting));
                reader.Binder = DeserializationBinder.Instance;
                // The original call is passed in so the response is read as the reply to that
                // method, including its out parameters.
                return (IMessage)reader.DeserializeMethodResponse(responseStream, null, call);
            }
            catch (Exception ex)
            {
                // Any failure, in transport or in deserialization, becomes a return message, so
                // the transparent proxy rethrows it to the original caller.
                return new ReturnMessage(ex, call);
            }
        }

        /// <summary>
        /// Only one-way calls (a job's Close) come this way: the request is sent and no reply is read.
        /// </summary>
        public IMessageCtrl AsyncProcessMessage(IMessage msg, IMessageSink replySink)
        {
            IMethodCallMessage call = (IMethodCallMessage)msg;
            // Only methods marked one-way are accepted; any other asynchronous call throws
            // NotSupportedException.
            if (!RemotingServices.IsOneWay(call.MethodBase))
            {
                throw new NotSupportedException();
            }
            ITransportHeaders requestHeaders;
            Stream requestStream = Serialize(call, out requestHeaders);
            // The reply sink is wrapped in a sink stack so lower sinks can report back to it.
            m_next.AsyncProcessRequest(new ClientChannelSinkStack(replySink), msg, requestHeaders, requestStream);
            // No IMessageCtrl is returned, so a sent call cannot be cancelled.
            return null;
        }

        private Stream Serialize(IMethodCallMessage call, out ITransportHeaders requestHeaders)
        {
            requestHeaders = new TransportHeaders();
            // The request URI header tells the server which object, manager or session, receives
            // the call.
            requestHeaders["__RequestUri"] = call.Uri;
            requestHeaders["Content-Type"] = "application/octet-stream";
            // A lower sink may supply its own stream; otherwise the call is buffered in memory.
            Stream requestStream = m_next.GetRequestStream(call, requestHeaders) ?? new MemoryStream();
            new BinaryFormatter(null, new StreamingContext(StreamingContextStates.Remoting)).Serialize(requestStream, call);
            // A buffered stream is rewound so the next sink reads it from the start; a stream
            // supplied by the next sink is left as written.
            if (requestStream is MemoryStream)
            {
                requestStream.Position = 0;
            }
            return requestStream;
        }

        public IMessageSink NextSink
        {
            // This sink is the only message sink; after it, only channel sinks follow.
            get { return null; }
        }

        public IClientChannelSink NextChannelSink
        {
            // The next channel sink, which carries the serialized stream to the transport.
            get { return m_next; }
        }

        public IDictionary Properties
        {
            // No sink properties are exposed.
            get { return null; }
        }

        public void ProcessMessage(IMessage msg, ITransportHeaders requestHeaders, Stream requestStream, out ITransportHeaders responseHeaders, out Stream responseStream)
        {
            // This sink takes messages, not streams, so every stream-level entry point throws
            // NotSupportedException.
            throw new NotSupportedException();
        }

        public void AsyncProcessRequest(IClientChannelSinkStack sinkStack, IMessage msg, ITransportHeaders headers, Stream stream)
        {
            throw new NotSupportedException();
        }

        public void AsyncProcessResponse(IClientResponseChannelSinkStack sinkStack, object state, ITransportHeaders headers, Stream stream)
        {
            throw new NotSupportedException();
        }

        public Stream GetRequestStream(IMessage msg, ITransportHeaders headers)
        {
            throw new NotSupportedException();
        }
    }
}

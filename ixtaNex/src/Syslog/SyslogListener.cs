/*
 * Receives syslog datagrams on a UDP port in a background thread and pushes each one onto a
 * CircularQueue as text, together with the sender's address and port. An enable flag read from the
 * registry decides whether packets are queued or dropped, and it is reloaded whenever settings
 * change. startListener must be called before shutdown, which uses the queue that startListener
 * set.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using ixtaNex.Listeners;


namespace ixtaNex.Syslog {
    public class SyslogListener : SettingsListener {
        const string TID = "SYSLG";
        private Socket _socket;
        private int _port;
        private Boolean _okToRun;
        private Thread _listener;
        private Boolean _enable;
		CircularQueue _queue;
		/// <summary>
		/// Reads settings before registering, so the flag is set even if no change notice ever
		/// arrives.
		/// </summary>
		public SyslogListener () {
			_okToRun = true;
			_enable = false;
			onSettingsChange ();

            Notify.addSettingsListener("Syslog Listener", this);
		}
		
		public void onSettingsChange () {
			RegistryAccess reg = RegistryAccess.getInstance ();
			_enable = reg.getBoolean ("Collector/GlobalSettings", 
						"EnableSyslog", false);
			Profile.getInstance().setProperty ("SyslogEnabled", 
						_enable.ToString ());
			NTrace.post (NTrace.Level.Med, TID, "_enableSyslog set to: " + _enable.ToString ());
		}
		
		/// <summary>
		/// A bind failure, for example a port already in use, closes the socket and is rethrown as
		/// ArgumentException; the thread starts only after a successful bind.
		/// </summary>
		public void startListener (CircularQueue queue, int port) {
			NTrace.post (NTrace.Level.Med, TID, "Listener starting, port " + port);
			_queue = queue;
			_port = port;
            try {
                _socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                _socket.Bind(new IPEndPoint(IPAddress.Any, _port));
            } catch (Exception e) {
                if (_socket != null) {
                    _socket.Close();
                    _socket = null;
                }
                throw new ArgumentException("SyslogListener.startListener: " + NTrace.getMessage(e));
            }
			
			_listener = new Thread(new ThreadStart (listener));
			_listener.Name = "SyslogListener: listener";
			_listener.Start ();
		}
		
        private void listener () {
			NTrace.post (NTrace.Level.Med, TID, "Listener thread starting, port " + _port);
			// Datagrams longer than this buffer are cut to 1024 bytes.
			int BUFF_SZ = 1024;
			byte[] buff = new byte [BUFF_SZ];

			IPEndPoint sender = new IPEndPoint (IPAddress.Any, 0);
			EndPoint Remote = (EndPoint)(sender);
			int n = 0, port = 0;
			String ip = "";
			
            while (_okToRun == true) {
                try {
                    // Polls every 100 ms and then reads until no data is waiting, so each pause
                    // empties the socket's buffer.
                    Thread.Sleep(100);
                    while (_socket.Available > 0) {
                        bool truncated = false;
                        try {
                            n = _socket.ReceiveFrom(buff,
                                buff.Length,
                                SocketFlags.None,
                                 ref Remote);
                            NTrace.post(NTrace.Level.High, TID, "Listener: Received " + n + " bytes");
                            sender = (IPEndPoint)Remote;
                            port = sender.Port;
                            ip = sender.Address.ToString();
                        } catch (SocketException e) {
                            NTrace.post(NTrace.Level.Med, TID,
                                "ReceiveFrom failed, [" + e.ErrorCode + "]" + e.Message);
                            /* error 10040 is message truncated - ie buffer overrun */
                            if (e.ErrorCode == 10040) {
                                truncated = true;
                                n = buff.Length;
                                sender = (IPEndPoint)Remote;
                                port = sender.Port;
                                ip = sender.Address.ToString();
                            } else {
                                throw (e);
                            }
                        }
                        
                        // When disabled, packets are still read and then discarded, so the socket
                        // buffer does not fill.
                        if (_enable) {
                            if (truncated)
                                NTrace.post(NTrace.Level.Med, TID, "packet truncated");
                            NTrace.post(NTrace.Level.High, TID, "Listener: Queuing " + n + " bytes");
                            // Each byte becomes one char of the same value, 0 to 255, with no
                            // UTF-8 decoding, so a multi-byte character arrives as several chars.
                            char[] chars = new char[n];
                            for (int i = 0; i < n; i++)
                                chars[i] = (char)buff[i];
                            // Queued as message, ip, port, the argument order of
                            // Parser.parsePacket.
                            _queue.enQueue(new object [] { new string(chars), ip, port });
                        }
                    }
                } catch (Exception e) {
                    // After shutdown clears the flag and closes the socket, the errors that follow
                    // are not logged.
                    if (_okToRun) {
                        NTrace.error("SL210", TID, "Unexpected exception, " + e.Message);
                    }
                }
            }
			if (_socket != null)
				_socket.Close ();
        }
        
        /// <summary>
        /// Stops the queue first, then clears the flag, closes the socket and aborts the thread,
        /// waiting at most 20 ms for it to end.
        /// </summary>
        public void shutdown () {
			NTrace.post (NTrace.Level.Med, TID, "Shutting down");
            _queue.shutdown ();
			_okToRun = false;
			if (_socket != null) {
				_socket.Close ();
			    _socket = null;
			}
			if (_listener != null) {
				_listener.Abort ();
				_listener.Join (20);
				_listener = null;

			}
		}
    }
}

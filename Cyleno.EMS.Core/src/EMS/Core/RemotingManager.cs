/*
 * Sets up .NET Remoting for the server process. A lazily built singleton turns off custom errors,
 * builds one TCP server channel and registers it, and afterwards registers well-known service
 * types on it. The channel settings come from a static constructor that reads the listening port
 * from the registry, falls back to 8084, and asks for an encrypted, signed channel that
 * impersonates callers. Each request on that channel passes the custom server sink from
 * ServerSinkCustomProvider before it reaches the binary formatter sink.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Net.Security;
using Microsoft.Win32;
using Cyleno.EMS.Common;
using Cyleno.EMS.Common.Logging;
using Cyleno.EMS.Common.Utils;

namespace Cyleno.EMS.Core
{
	/// <summary>
	/// Helper class encapsulating various server needs when dealing with remoting. 
	/// It is meant to be used as a singleton, hence naming is "manager" and not "factory".
	/// </summary>
	public class RemotingManager
	{
		#region Constants

		private const int DEFAULT_PORT = 8084;
		#endregion
		#region Constructors & Destructors

		static RemotingManager()
		{
			// Static field initializers, including TID used for logging here, run before this
			// body, so the registry lookup can log its failures.
			DefaultChannelPropertyes = GetDefaultChannelPropertyes();
		}

		/// <summary>
		/// Prevents a default instance of the <see cref="RemotingManager"/> class from being created.
		/// </summary>
		private RemotingManager()
		{
			// Off sends full exception details to remote callers instead of the generic remoting
			// error text.
			RemotingConfiguration.CustomErrorsMode = CustomErrorsModes.Off;
			RegisterChannel(CreateDefaultChannel());
		}

		#endregion

		#region Properties

		private static IDictionary DefaultChannelPropertyes;

		/// <summary>
		/// Returns an instance of this class.
		/// Instance is constructed on first access.
		/// </summary>
		public static RemotingManager Instance
		{
			get
			{
				// The lock makes concurrent first accesses build exactly one instance, so the
				// channel is registered only once.
				lock (singletonLock)
				{
					if (instance == null)
					{
						instance = new RemotingManager();
					}
				}
				return instance;
			}
		}

		#endregion

		public void RegisterType(Type type, string remoteObjectUri)
		{
			if (type == null)
				throw new ArgumentNullException("type");

			if (_wellKnownServiceTypeTypeList.IndexOf(type) != -1)
				throw new ArgumentException("type");

			// Singleton mode means one server object answers calls from every client at
			// remoteObjectUri.
			RemotingConfiguration.RegisterWellKnownServiceType(
										type,
										remoteObjectUri,
										WellKnownObjectMode.Singleton);
		}

		private void RegisterChannel(IChannel channel)
		{
			if (channel == null)
				throw new ArgumentNullException("channel");

			if (_remotingChannels.IndexOf(channel) != -1)
				throw new ArgumentException("channel");

			try
			{
				ChannelServices.RegisterChannel(channel, true);
			}
			catch (RemotingException) when (Type.GetType("Mono.Runtime") != null)
			{
				// Platform adaptation: Mono cannot secure a TCP channel ("not securable"), so
				// there the channel is registered without security.
				ChannelServices.RegisterChannel(channel, false);
			}
			_remotingChannels.Add(channel);
		}

		private bool UnregisterChannel(IChannel channel)
		{
			if (channel == null)
				throw new ArgumentNullException("channel");

			int itemIndex = _remotingChannels.IndexOf(channel);

			// Returns false without touching ChannelServices when the channel was not registered
			// through this manager.
			if (itemIndex != -1)
			{
				_remotingChannels.RemoveAt(itemIndex);
				ChannelServices.UnregisterChannel(channel);
			}

			return (itemIndex != -1);
		}

		private IList<IChannel> GetChannelList()
		{
			return _remotingChannels.AsReadOnly();
		}

		private IChannel CreateDefaultChannel()
		{
			ServerSinkCustomProvider serverProv = new ServerSinkCustomProvider();
			// The custom provider builds its sink around the sink from this formatter provider, so
			// the custom sink sees each request first.
			serverProv.Next = new BinaryServerFormatterSinkProvider();
			TcpServerChannel channel = new TcpServerChannel(DefaultChannelPropertyes, serverProv);
			return channel;
		}

		private List<IChannel> _remotingChannels = new List<IChannel>();
		private List<Type> _wellKnownServiceTypeTypeList = new List<Type>();

		private static IDictionary GetDefaultChannelPropertyes()
		{
			int port = DEFAULT_PORT;
			try
			{
				string path = Branding.Instance.RegPath;
				var parameteresKey = Registry.LocalMachine.OpenSubKey(path);
				if (parameteresKey != null)
				{
					var regValue = parameteresKey.GetValue("Port");
					// Only a REG_DWORD value unboxes to int. A string value or a missing value
					// keeps the default port and is logged.
					if (regValue is int)
					{
						port = (int)regValue;
					}
					else
					{
						NTrace.Error(TID, string.Format("Failed to get value from registry. Reason: Not exist or type is mismatch (expected 32 bit integer), Path: {0}\\{1}", path, "Port"));
					}
				}
			}
			catch (Exception e)
			{
				NTrace.Error(TID, StringExt.ConcatNewLine("Unexpected error occurs while read configuration. Error details:", e));
			}

			// For example, a Port value of 9000 gives a channel that listens on 9000 with
			// encryption and signing. It uses the machine name rather than the IP address in
			// object references and impersonates callers.
			return new Dictionary<string, object>
			{
				{"port", port},
				{"secure", true},
				{"protectionLevel", ProtectionLevel.EncryptAndSign},
				{"useIpAddress", false},
				{"impersonate", true}
			};
		}

		private static RemotingManager instance = null;
		private static object singletonLock = new object();
		public static readonly string TID = "REMMG";
	}
}

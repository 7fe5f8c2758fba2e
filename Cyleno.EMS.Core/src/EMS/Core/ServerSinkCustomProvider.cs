/*
 * Plugs ServerCustomSink into a remoting server channel's sink chain. Each CreateSink call first
 * builds the next provider's sink, then returns it wrapped in a new ServerCustomSink.
 */
using System;
using System.Collections;
using System.Runtime.Remoting.Channels;
using System.Security.Permissions;

namespace Cyleno.EMS.Core
{
	/// <summary>
	/// Creates instances of our sink
	/// </summary>
	internal sealed class ServerSinkCustomProvider : IServerChannelSinkProvider
	{
		#region Construction
		/// <summary>
		/// The (IDictionary, ICollection) signature is the one remoting configuration uses for sink
		/// providers. Both arguments are ignored.
		/// </summary>
		public ServerSinkCustomProvider(IDictionary properties, ICollection providerData)
		{
		}

		public ServerSinkCustomProvider()
		{
		}

		#endregion
		
		#region IServerChannelSinkProvider Members

		[SecurityPermission(SecurityAction.LinkDemand, 
			Flags = SecurityPermissionFlag.Infrastructure)]
		public IServerChannelSink CreateSink(IChannelReceiver channel)
		{
			System.Diagnostics.Trace.WriteLine("Creating sink instance", typeof(ServerSinkCustomProvider).FullName);
			// Next must be set before the channel calls this, otherwise nextProvider is null here.
			IServerChannelSink nextSink = nextProvider.CreateSink(channel);
			return new ServerCustomSink(nextSink);
		}
		/// <summary>
		/// Adds no channel data of its own.
		/// </summary>
		[SecurityPermission(SecurityAction.LinkDemand, 
			Flags = SecurityPermissionFlag.Infrastructure)]
		public void GetChannelData(IChannelDataStore channelData)
		{
		}

		public IServerChannelSinkProvider Next
		{
			[SecurityPermission(SecurityAction.LinkDemand, 
				Flags = SecurityPermissionFlag.Infrastructure)]
			get { return nextProvider; }
			[SecurityPermission(SecurityAction.LinkDemand, 
				Flags = SecurityPermissionFlag.Infrastructure)]
			set { nextProvider = value; }
		}

		#endregion

		private IServerChannelSinkProvider nextProvider;
	}
}

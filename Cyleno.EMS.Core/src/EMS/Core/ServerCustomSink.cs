using System;
using System.ComponentModel;
using System.IO;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Messaging;
using System.Security;
using System.Security.Permissions;
using System.Security.Principal;
using System.Threading;
using Cyleno.EMS.Common;
using Cyleno.EMS.Common.Logging;

namespace Cyleno.EMS.Core
{
	/// <summary>
	/// Intercepts messages. Implemented for remoting security purpose
	/// </summary>
	internal sealed class ServerCustomSink : BaseChannelSinkWithProperties, IServerChannelSink
	{
		#region Construction
		[SecurityPermission(SecurityAction.LinkDemand)]
		public ServerCustomSink(IServerChannelSink sink)
		{
			if (sink == null)
			{
				throw new ArgumentNullException("sink");
			}

			nextSink = sink;
		}

		#endregion

		#region IServerChannelSink Members

		[SecurityPermission(SecurityAction.LinkDemand, 
			Flags = SecurityPermissionFlag.Infrastructure)]
		public Stream GetResponseStream(IServerResponseChannelSinkStack sinkStack, Object state, IMessage message, 
			ITransportHeaders responseHeaders)
		{
			// Returning null leaves creating the response stream to the channel.
			return null;
		}
		[SecurityPermission(SecurityAction.LinkDemand, 
			Flags = SecurityPermissionFlag.Infrastructure)]
		public ServerProcessing ProcessMessage(IServerChannelSinkStack sinkStack, IMessage requestMessage,
			ITransportHeaders requestHeaders, Stream requestStream, out IMessage responseMessage,
			out ITransportHeaders responseHeaders, out Stream responseStream)
		{
			//Code here is run on the server!
			WindowsIdentity originalIdentity = WindowsIdentity.GetCurrent();
			// The identity is captured before reverting. With impersonation on, the current
			// identity is the caller, and capturing it afterwards would check the service account
			// instead.
			SecurityGuard.RevertToSelf();
			// An unauthorized caller is rejected here, before the message reaches the formatter or
			// any remoted object.
			SecurityGuard.ValidateIdentity(originalIdentity);

			// Pushing onto the stack routes the response back through this sink.
			sinkStack.Push(this, null); // push self onto the stack to get server response
			
			ServerProcessing p = nextSink.ProcessMessage(sinkStack,
				requestMessage, requestHeaders, requestStream,
				out responseMessage, out responseHeaders, out responseStream);

			return p;
		}
		[SecurityPermission(SecurityAction.LinkDemand, 
			Flags = SecurityPermissionFlag.Infrastructure)]
		public void AsyncProcessResponse(IServerResponseChannelSinkStack sinkStack, Object state,
			IMessage message, ITransportHeaders responseHeaders, Stream responseStream)
		{
			// This sink does not implement an AsyncProcessResponse method
			// since its ProcessMessage implementation does not forward the
			// call to the next sink asynchronously.
			Debug.Assert(false);
			throw new NotImplementedException();
		}

		/// <summary>
		/// Next sink in chain
		/// </summary>
		public IServerChannelSink NextChannelSink
		{
			[SecurityPermission(SecurityAction.LinkDemand, 
				Flags = SecurityPermissionFlag.Infrastructure)]
			get { return nextSink; }
		}

		#endregion

		private IServerChannelSink nextSink;

		private sealed class SecurityGuard
		{
			/// <summary>
			/// IsInRole with a string resolves it as a Windows group name on this machine.
			/// </summary>
			private const string AUTHORIZED_GROUP_NAME = "Cyleno Virtualization Extensions Users";
			public static void ValidateIdentity(WindowsIdentity identity)
			{
				// The denial is held and thrown after the try block, so the catch below cannot
				// turn it into a ThrowHelper error.
				UnauthorizedAccessException ex = null;
				try
				{
					var principal = new WindowsPrincipal(identity);
					if (!principal.IsInRole(AUTHORIZED_GROUP_NAME))
					{
						NTrace.Error("SGRD", "User '" + identity.Name + "' is not allowed to access the Cyleno Virtualization Extensions.");
						ex = new UnauthorizedAccessException(String.Format(Resources.ClApiUnauthorizedAccessEx, identity.Name));
					}
				}
				catch (Exception e)
				{
					NTrace.Error("SGRD", e.ToString());
					// Failures while resolving the principal or group are reported through
					// ThrowHelper instead of an access denial.
					ThrowHelper.ThrowClApiInvalidUser(e);
				}

				if (ex != null)
					throw ex;
			}

			public static void RevertToSelf()
			{
				// Platform adaptation: on Mono nothing impersonates the client (and advapi32 does
				// not exist), so there is nothing to revert.
				if (Type.GetType("Mono.Runtime") == null && !Native.RevertToSelf())
					throw new Win32Exception();

				/* Rebuilding of the principal is necessary to avoid wrong role detection 
				 * for impersonated users
				 */

				var winIdentity = WindowsIdentity.GetCurrent();

				// We must set a correct principal if the client asked for impersonation
				var winPrincipal = new WindowsPrincipal(winIdentity);

				using (winIdentity.Impersonate())
				{
					// Thread.CurrentPrincipal now reflects the service account. The caller is
					// checked separately, through the identity captured before reverting.
					System.Threading.Thread.CurrentPrincipal = winPrincipal;
				}
			}

			private static class Native
			{
				/// <summary>
				/// SetLastError lets the parameterless Win32Exception pick up the error code from a
				/// failed call.
				/// </summary>
				[DllImport("advapi32", SetLastError = true)]
				public static extern Boolean RevertToSelf();
			}
		}
	}
}

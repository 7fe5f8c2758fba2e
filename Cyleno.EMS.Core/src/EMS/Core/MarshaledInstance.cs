using System;
using System.Runtime.Remoting;
using Cyleno.EMS.Common.Utils;

namespace Cyleno.EMS.Core
{
	/// <summary>
	/// Sealed class able to dispose of a MarshalByRefObject instance. 
	/// It notifies the remote host process when the object isn't used anymore, 
	/// then wrapped instance can be collected.
	/// </summary>
	public sealed class MarshaledInstance<T> : IDisposable where T : MarshalByRefObject
	{
		#region Construction

		/// <summary>
		/// Constructor for MarshaledInstance.
		/// </summary>
		/// <param name="inst">Remotable instance to Marshal.</param>
		/// <param name="oref">Used when un-advertising the instance.</param>
		public MarshaledInstance(T inst, ObjRef oref)
		{
			Assert.ArgumentNotNull(inst, "inst");
			Assert.ArgumentNotNull(oref, "oref");

			this.m_objref = oref;
			this.m_obj = inst;
		}

		#endregion

		/// <summary>
		/// Instance of wrapped remotable type.
		/// </summary>
		public T Instance { get { return m_obj; } }

		/// <summary>
		/// Indicates is current instance is connected to reference object 
		/// in remoting framework.
		/// </summary>
		private bool Connected { get { return !disposed; } }

		/// <summary>
		/// Disconnecting detaches the object from the remoting layer, so remote clients can no
		/// longer reach it and, once no local references remain, it can be collected.
		/// </summary>
		public void Dispose()
		{
			if (!disposed)
			{
				try
				{
					// Both references are cleared before the disconnect, so the wrapper drops them
					// even if Disconnect throws; any such failure is swallowed here.
					T temp = m_obj;
					m_obj = null;
					m_objref = null;
					RemotingServices.Disconnect(temp);
				}
				catch (Exception)
				{
				}
			}
		}

		#region Data

		private ObjRef m_objref;
		private T m_obj;

		/// <summary>
		/// Dispose state.
		/// </summary>
		private bool disposed;

		#endregion
	}
}

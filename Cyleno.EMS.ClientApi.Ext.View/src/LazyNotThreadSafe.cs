#region

using System;

#endregion

namespace Cyleno.EMS.ClientApi.Ext.View
{
	/// <summary>
	///     Shows lazy initialization without additional locking.
	/// </summary>
	/// <typeparam name="T">An object to initialize lazily.</typeparam>
	public sealed class LazyNotThreadSafe<T> : Lazy<T>
	{
		/// <summary>
		///     Creates new instance of the LazyNotThreadSafe class.
		/// </summary>
		/// <param name="valueFactory">A function returning a desired object.</param>
		public LazyNotThreadSafe(Func<T> valueFactory) : base(valueFactory, false)
		{
		}
	}
}

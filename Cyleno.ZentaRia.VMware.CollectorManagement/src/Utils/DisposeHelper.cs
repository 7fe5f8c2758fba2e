using System;

namespace Cyleno.ZentaRia.VMware.CollectorManagement.Utils
{
	internal static class DisposeHelper
	{
		public static void NullSafeDispose(IDisposable disposable)
		{
			if (disposable != null)
				disposable.Dispose();
		}
	}

	/// <summary>
	/// Holds an object and disposes of it with the given action.
	/// </summary>
	internal sealed class DisposeContainer<T> : IDisposable
	{
		private readonly Action<T> m_dispose;

		public DisposeContainer(Action<T> dispose, T obj)
		{
			m_dispose = dispose;
			Obj = obj;
		}

		public T Obj { get; private set; }

		public void Dispose()
		{
			m_dispose(Obj);
		}
	}
}

/*
 * Writes script events through the late-bound MOM.ScriptAPI COM object; if that ProgID is not
 * registered, the object is null and logging does nothing. Dispose releases a present COM object
 * and marks the wrapper disposed, after which LogScriptEvent throws ObjectDisposedException.
 */
using System;
using System.Runtime.InteropServices;

namespace Cyleno.ZentaRia.VMware.CollectorManagement
{
	internal sealed class MomApiWrapper : IDisposable
	{
		private Object m_momApi;
		private Boolean m_disposed;

		internal MomApiWrapper()
			: this(NewMomScriptAPI())
		{
		}

		internal MomApiWrapper(Object momApi)
		{
			m_momApi = momApi;
		}

		public void LogScriptEvent(String scriptName, Int32 eventID, LogScriptEventSeverity severity, String description)
		{
			CheckNotDisposed();

			dynamic momApi = m_momApi;
			if (momApi != null)
				momApi.logscriptevent(scriptName, eventID, (Int32)severity, description);
		}

		private static Object NewMomScriptAPI()
		{
			Object momApi = null;

			// Passing false returns null instead of throwing when the ProgID is not registered.
			Type momApiType = Type.GetTypeFromProgID("MOM.ScriptAPI", false);
			if (momApiType != null)
				momApi = Activator.CreateInstance(momApiType);

			return momApi;
		}

		private void CheckNotDisposed()
		{
			if (m_disposed)
				throw new ObjectDisposedException(GetType().FullName);
		}

		public void Dispose()
		{
			dynamic momApi = m_momApi;
			if (momApi != null && !m_disposed)
			{
				m_disposed = true;
				// Drops all runtime references to the COM object at once.
				Marshal.FinalReleaseComObject(momApi);
				m_momApi = null;
			}
		}
	}
}

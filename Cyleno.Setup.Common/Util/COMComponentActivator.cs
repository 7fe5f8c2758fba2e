/*
 * Loads the library at most once per instance and keeps it loaded until Dispose. Each Windows call
 * gets the library's DllGetClassObject, asks it for the class factory of the class id, then has
 * the factory create the object with the requested interface. Under Mono the iid is not used.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Cyleno.Setup.Common.Util
{
    /// <summary>
    /// Creates a COM object from a COM library file without registration: loads the library and
    /// asks its class factory for the class. Mono has no COM: there the library file is a managed
    /// assembly that stands in for it, and the object is the assembly's class with that class id.
    /// </summary>
    public class COMComponentActivator : IDisposable
    {
        /// <summary>
        /// The GUID is that of COM's IClassFactory; the methods are declared in the order of its
        /// table after IUnknown.
        /// </summary>
        [ComImport, Guid("00000001-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IClassFactory
        {
            [return: MarshalAs(UnmanagedType.Interface)]
            object CreateInstance([MarshalAs(UnmanagedType.IUnknown)] object outer, ref Guid iid);
            void LockServer(bool lockServer);
        }

        /// <summary>
        /// The export returns an HRESULT, which is turned into an exception where it is called.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int DllGetClassObject(ref Guid clsid, ref Guid iid, [MarshalAs(UnmanagedType.Interface)] out IClassFactory classFactory);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr LoadLibrary(string fileName);

        [DllImport("kernel32.dll", CharSet = CharSet.Ansi)]
        private static extern IntPtr GetProcAddress(IntPtr module, string procName);

        [DllImport("kernel32.dll")]
        private static extern bool FreeLibrary(IntPtr module);

        private readonly string m_libraryPath;
        private IntPtr m_library;

        public COMComponentActivator(string libraryPath)
        {
            m_libraryPath = libraryPath;
        }

        public object CreateInstance(Guid clsid, Guid iid)
        {
            if (Type.GetType("Mono.Runtime") != null)
            {
                // First throws when no class in the assembly has this GUID.
                Type type = Assembly.LoadFrom(m_libraryPath).GetTypes().First(t => t.IsClass && t.GUID == clsid);
                return Activator.CreateInstance(type);
            }

            // The library loaded here is kept for later calls on this instance.
            if (m_library == IntPtr.Zero)
            {
                m_library = LoadLibrary(m_libraryPath);
                if (m_library == IntPtr.Zero)
                    throw new COMException("Cannot load " + Path.GetFileName(m_libraryPath) + ".", Marshal.GetHRForLastWin32Error());
            }
            // The entry point is looked up again on every call.
            var getClassObject = (DllGetClassObject)Marshal.GetDelegateForFunctionPointer(GetProcAddress(m_library, "DllGetClassObject"), typeof(DllGetClassObject));
            Guid classFactoryId = typeof(IClassFactory).GUID;
            IClassFactory classFactory;
            Marshal.ThrowExceptionForHR(getClassObject(ref clsid, ref classFactoryId, out classFactory));
            // A null outer object means the new object is not aggregated; the iid picks the
            // interface that is returned.
            return classFactory.CreateInstance(null, ref iid);
        }

        public void Dispose()
        {
            if (m_library != IntPtr.Zero)
                FreeLibrary(m_library);
            // The handle is cleared, so a second Dispose frees nothing and a later CreateInstance
            // loads the library again.
            m_library = IntPtr.Zero;
        }
    }
}

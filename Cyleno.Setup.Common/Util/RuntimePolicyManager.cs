using System;
using System.Runtime.InteropServices;

namespace Cyleno.Setup.Common.Util
{
    public static class RuntimePolicyManager
    {
        /// <summary>
        /// ICLRRuntimeInfo of the CLR hosting API, its methods in table order.
        /// </summary>
        [ComImport, Guid("BD39D1D2-BA2F-486a-89B0-B4B0CB466891"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface ICLRRuntimeInfo
        {
            void GetVersionString();
            void GetRuntimeDirectory();
            void IsLoaded();
            void LoadErrorString();
            void LoadLibrary();
            void GetProcAddress();
            void GetInterface();
            void IsLoadable();
            void SetDefaultStartupFlags();
            void GetDefaultStartupFlags();
            [PreserveSig]
            int BindAsLegacyV2Runtime();
        }

        /// <summary>
        /// Binds the process's runtime as the one that serves .NET 2.0 components (mixed-mode
        /// assemblies of older libraries); false when it cannot, as where the CLR hosting API does
        /// not exist.
        /// </summary>
        public static bool TryBindAsLegacyV2Runtime()
        {
            try
            {
                var runtimeInfo = (ICLRRuntimeInfo)RuntimeEnvironment.GetRuntimeInterfaceAsObject(Guid.Empty, typeof(ICLRRuntimeInfo).GUID);
                return runtimeInfo.BindAsLegacyV2Runtime() == 0;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}

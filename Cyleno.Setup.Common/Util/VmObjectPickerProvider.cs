/*
 * Shows the Windows directory object picker over a parent window, limited to user accounts of this
 * computer and of the domain it has joined, and returns the first chosen account as "DOMAIN\name".
 * It returns null on Mono, when the dialog is cancelled or fails, and when nothing was chosen.
 * GetAccountFromObjectPicker creates the picker through COM and copies one scope description into
 * unmanaged memory. The init structure carries that memory's address, and Initialize runs before
 * InvokeDialog. The selection comes back as a data object whose registered format is read as a
 * global memory block; the block is locked, parsed for the first ADsPath, then unlocked and
 * released before the scope memory and the COM object are freed.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace Cyleno.Setup.Common.Util
{
    /// <summary>
    /// The Windows object picker for one user account of this computer or its domain. Mono has
    /// no COM and no object picker: there no account is picked.
    /// </summary>
    public static class VmObjectPickerProvider
    {
        /// <summary>
        /// Bits of the scope's flType: the target computer and its joined domain are set together,
        /// so the single scope covers both.
        /// </summary>
        private const uint DSOP_SCOPE_TYPE_TARGET_COMPUTER = 0x1;
        private const uint DSOP_SCOPE_TYPE_UPLEVEL_JOINED_DOMAIN = 0x2;
        private const uint DSOP_SCOPE_FLAG_STARTING_SCOPE = 0x1;
        private const uint DSOP_SCOPE_FLAG_WANT_PROVIDER_WINNT = 0x2;
        /// <summary>
        /// User filters: one for both modes of uplevel scopes and one for downlevel scopes.
        /// </summary>
        private const uint DSOP_FILTER_USERS = 0x2;
        private const uint DSOP_DOWNLEVEL_FILTER_USERS = 0x80000001;

        /// <summary>
        /// Marshaled field by field in the native order; cbSize is its marshaled size and the
        /// strings go over as Unicode pointers, left null here.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct DSOP_SCOPE_INIT_INFO
        {
            public uint cbSize, flType, flScope, flBothModes, flMixedModeOnly, flNativeModeOnly, flDownlevel;
            public string pwzDcName, pwzADsPath;
            public int hr;
        }

        /// <summary>
        /// aDsScopeInfos points at cDsScopeInfos scope structures in unmanaged memory; the target
        /// computer, options and attribute fields are left zero or null.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct DSOP_INIT_INFO
        {
            public uint cbSize;
            public string pwzTargetComputer;
            public uint cDsScopeInfos;
            public IntPtr aDsScopeInfos;
            public uint flOptions, cAttributesToFetch;
            public IntPtr apwzAttributeNames;
        }

        /// <summary>
        /// With an IUnknown interface the vtable order is the declaration order, so Initialize must
        /// stay before InvokeDialog.
        /// </summary>
        [ComImport, Guid("0c87e64e-3b7a-11d2-b9e0-00c04fd8dbf7"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IDsObjectPicker
        {
            void Initialize(ref DSOP_INIT_INFO initInfo);
            /// <summary>
            /// Keeps the HRESULT as the return value: a non-zero result such as a cancel comes back
            /// as a number instead of being thrown.
            /// </summary>
            [PreserveSig]
            int InvokeDialog(IntPtr parent, out IDataObject selections);
        }

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern short RegisterClipboardFormat(string format);

        public static string GetAccountFromObjectPicker(IntPtr parentHandle)
        {
            // The type Mono.Runtime exists only under Mono, which has no COM picker, so null means
            // no account.
            if (Type.GetType("Mono.Runtime") != null)
                return null;

            var picker = (IDsObjectPicker)Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid("17d6ccd8-3b7b-11d2-b9e0-00c04fd8dbf7")));
            var scope = new DSOP_SCOPE_INIT_INFO
            {
                cbSize = (uint)Marshal.SizeOf(typeof(DSOP_SCOPE_INIT_INFO)),
                flType = DSOP_SCOPE_TYPE_TARGET_COMPUTER | DSOP_SCOPE_TYPE_UPLEVEL_JOINED_DOMAIN,
                flScope = DSOP_SCOPE_FLAG_STARTING_SCOPE | DSOP_SCOPE_FLAG_WANT_PROVIDER_WINNT,
                flBothModes = DSOP_FILTER_USERS,
                flDownlevel = DSOP_DOWNLEVEL_FILTER_USERS
            };
            // The scope must live in unmanaged memory because the init structure holds only its
            // address; the outer finally frees it.
            IntPtr scopes = Marshal.AllocHGlobal(Marshal.SizeOf(scope));
            try
            {
                // false: the block is new, so there is no old structure in it to free first.
                Marshal.StructureToPtr(scope, scopes, false);
                // cDsScopeInfos = 1 matches the one structure written at scopes.
                var initInfo = new DSOP_INIT_INFO { cbSize = (uint)Marshal.SizeOf(typeof(DSOP_INIT_INFO)), cDsScopeInfos = 1, aDsScopeInfos = scopes };
                picker.Initialize(ref initInfo);
                IDataObject selections;
                // Any non-zero result, a cancel included, or a missing data object means no
                // account.
                if (picker.InvokeDialog(parentHandle, out selections) != 0 || selections == null)
                    return null;

                // lindex -1 asks for all of the data, and TYMED_HGLOBAL makes unionmember a global
                // memory handle, which GlobalLock turns into a pointer.
                var format = new FORMATETC { cfFormat = RegisterClipboardFormat("CFSTR_DSOP_DS_SELECTION_LIST"), dwAspect = DVASPECT.DVASPECT_CONTENT, lindex = -1, tymed = TYMED.TYMED_HGLOBAL };
                STGMEDIUM medium;
                selections.GetData(ref format, out medium);
                // The pointer stays valid only until GlobalUnlock in the finally below.
                IntPtr list = GlobalLock(medium.unionmember);
                try
                {
                    // DS_SELECTION_LIST: two counts, then the selections; the first one's ADsPath
                    // is "WinNT://DOMAIN/name" or "WinNT://DOMAIN/COMPUTER/name".
                    if (Marshal.ReadInt32(list) == 0)
                        return null;
                    // The offset skips the two 4-byte counts and the first selection's name
                    // pointer: with 8-byte pointers the ADsPath pointer sits at 16, with 4-byte
                    // pointers at 12.
                    string path = Marshal.PtrToStringUni(Marshal.ReadIntPtr(list, 8 + IntPtr.Size));
                    string[] parts = path.Substring(path.IndexOf("//", StringComparison.Ordinal) + 2).Split('/');
                    return parts[parts.Length - 2] + "\\" + parts[parts.Length - 1];
                }
                finally
                {
                    // Unlocked before the medium is released, because releasing frees the block
                    // that the selection list lives in.
                    GlobalUnlock(medium.unionmember);
                    ReleaseStgMedium(ref medium);
                }
            }
            finally
            {
                // Runs on every return after the picker is created, the early null returns
                // included.
                Marshal.FreeHGlobal(scopes);
                Marshal.ReleaseComObject(picker);
            }
        }

        [DllImport("kernel32.dll")]
        private static extern IntPtr GlobalLock(IntPtr memory);

        [DllImport("kernel32.dll")]
        private static extern bool GlobalUnlock(IntPtr memory);

        [DllImport("ole32.dll")]
        private static extern void ReleaseStgMedium(ref STGMEDIUM medium);
    }
}

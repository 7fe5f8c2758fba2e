/*
 * P/Invoke declarations for the native opcapi.dll. A data handle is an IntPtr that opcdata_create
 * fills in through ref; the setters and send functions take it by value, and clear and free take
 * it by ref.
 */
using System;
using System.Runtime.InteropServices;
using ixtaNex.FrontEnds;

namespace ixtaNex.FrontEnds
{
    /// <summary>
    /// The functions of the operations agent's native message API (opcapi) that SubmitMessage and
    /// SubmitMonitor call. Each returns 0 on success.
    /// </summary>
    internal static class opcapi
    {
        private const string DLL = "opcapi.dll";

        [DllImport(DLL)]
        public static extern int opcdata_create(OVDataType type, ref IntPtr data);

        /// <summary>
        /// Strings are marshalled as ANSI, so they are converted to the system code page.
        /// </summary>
        [DllImport(DLL, CharSet = CharSet.Ansi)]
        public static extern int opcdata_set_str(IntPtr data, OVMsgAttrib attribute, string value);

        /// <summary>
        /// The value is typed as OVSeverity, so the enum's integer value is passed.
        /// </summary>
        [DllImport(DLL)]
        public static extern int opcdata_set_long(IntPtr data, OVMsgAttrib attribute, OVSeverity value);

        [DllImport(DLL)]
        public static extern int opcdata_set_double(IntPtr data, OVMsgAttrib attribute, double value);

        [DllImport(DLL)]
        public static extern int opcagtmsg_send(IntPtr message);

        [DllImport(DLL)]
        public static extern int opcagtmon_send(IntPtr monitor);

        [DllImport(DLL)]
        public static extern int opcdata_clear(ref IntPtr data);

        [DllImport(DLL)]
        public static extern int opcdata_free(ref IntPtr data);
    }
}

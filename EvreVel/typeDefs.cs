/*
 * Declares COM interop types for a licensing component: a status enum and four ComImport
 * interfaces, each bound to its interface ID by GuidAttribute. The manager interface opens a
 * license store from the registry, a file or a byte array, and can save a store back. The store
 * returns a CylenoLicense for a product name. The license interface looks up properties and runs
 * version and date checks that return CheckResult objects. ICheckResult exposes a status and a
 * message. Strings cross the boundary as BSTRs and property values as VARIANTs.
 */
namespace EvreVel {
    using System.Runtime.InteropServices;
    
    
    /// <summary>
    /// The CS_ names are aliases of the cs names, so CS_EXPIRED and csError are both 2 and compare
    /// equal. ToString on a value that has two names may return either name.
    /// </summary>
    public enum CheckStatus {
        
        csSuccess = 0,
        
        csWarning = 1,
        
        csError = 2,

        CS_OK = csSuccess,

        CS_WARNING = csWarning,

        CS_EXPIRED = csError,
    }
    
    /// <summary>
    /// None of these interfaces has an InterfaceType attribute, so interop treats each one as dual.
    /// Calls go through vtable slots in declaration order, while the DispIds serve late-bound
    /// callers. Reordering or inserting members would make calls land on the wrong slots.
    /// </summary>
    [System.Runtime.InteropServices.ComImportAttribute()]
    [System.Runtime.InteropServices.GuidAttribute("627BB9DA-1AA5-494A-B522-F23BA5A4DC48")]
    public interface ICheckResult {
        
        CheckStatus Status {
            [System.Runtime.InteropServices.DispIdAttribute(1)]
            get;
        }

        string Message {
            [System.Runtime.InteropServices.DispIdAttribute(2)]
            [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.BStr)]
            get;
        }
    }
    
    /// <summary>
    /// Takes the product name as a BSTR and returns the result as a COM interface pointer.
    /// </summary>
    [System.Runtime.InteropServices.ComImportAttribute()]
    [System.Runtime.InteropServices.GuidAttribute("EDF04440-BDF9-430F-BC52-6F8E1EFF7071")]
    public interface ICylenoLicenseStore {
        
        [System.Runtime.InteropServices.DispIdAttribute(1)]
        [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.Interface)]
        CylenoLicense GetLicenseForProduct([System.Runtime.InteropServices.InAttribute()] [System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.BStr)] string i_ProductName);
    }
    
    /// <summary>
    /// Declaration order, not DispId, fixes the vtable here. GetProperty must stay last even though
    /// its DispId of 11 falls between FindProperty's 10 and the checks' 20 to 22.
    /// </summary>
    [System.Runtime.InteropServices.ComImportAttribute()]
    [System.Runtime.InteropServices.GuidAttribute("A9D80C30-CD75-4EF2-B73E-DD6A50565A29")]
    public interface ICylenoLicense {
        
        /// <summary>
        /// Returns whether the named property exists and passes its value out as a VARIANT
        /// marshalled to object. The bool, not the out value, tells whether anything was found.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(10)]
        bool FindProperty([System.Runtime.InteropServices.InAttribute()] [System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.BStr)] string i_Name, [System.Runtime.InteropServices.OutAttribute()] [System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.Struct)] out object o_Value);
        
        /// <summary>
        /// Major and minor are passed by value as plain ints, and the outcome comes back as a
        /// CheckResult interface.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(20)]
        [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.Interface)]
        CheckResult CheckVersion([System.Runtime.InteropServices.InAttribute()] int i_Major, [System.Runtime.InteropServices.InAttribute()] int i_Minor);
        
        /// <summary>
        /// Takes no arguments, and like the other checks it reports its outcome through the
        /// returned CheckResult rather than by throwing.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(21)]
        [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.Interface)]
        CheckResult CheckExpDate();

        [System.Runtime.InteropServices.DispIdAttribute(22)]
        [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.Interface)]
        CheckResult CheckSuppExpDate();

        /// <summary>
        /// Like FindProperty, for a property that must be present.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(11)]
        [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.Struct)]
        object GetProperty([System.Runtime.InteropServices.InAttribute()] [System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.BStr)] string i_Name);
    }
    
    [System.Runtime.InteropServices.ComImportAttribute()]
    [System.Runtime.InteropServices.GuidAttribute("9637024E-5028-4A41-8C14-E95B372CA51D")]
    public interface ICylenoLicenseManager {
        
        /// <summary>
        /// Both the key name and the value name are BSTRs. SaveToRegistry takes the same three
        /// arguments after the store.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(2)]
        [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.Interface)]
        CylenoLicenseStore OpenFromRegistry([System.Runtime.InteropServices.InAttribute()] bool i_ForCurrentUser, [System.Runtime.InteropServices.InAttribute()] [System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.BStr)] string i_KeyName, [System.Runtime.InteropServices.InAttribute()] [System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.BStr)] string i_ValueName);
        
        [System.Runtime.InteropServices.DispIdAttribute(3)]
        [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.Interface)]
        CylenoLicenseStore OpenFromFile([System.Runtime.InteropServices.InAttribute()] [System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.BStr)] string i_FileName);

        /// <summary>
        /// A byte array in a COM interface is marshalled as a SAFEARRAY by default, since no
        /// MarshalAs is given here.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(4)]
        [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.Interface)]
        CylenoLicenseStore OpenFromByteStream([System.Runtime.InteropServices.InAttribute()] byte[] i_Bytes);

        /// <summary>
        /// Writes the store under the key and value that OpenFromRegistry reads.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(5)]
        void SaveToRegistry([System.Runtime.InteropServices.InAttribute()] [System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.Interface)] CylenoLicenseStore i_Store, [System.Runtime.InteropServices.InAttribute()] bool i_ForCurrentUser, [System.Runtime.InteropServices.InAttribute()] [System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.BStr)] string i_KeyName, [System.Runtime.InteropServices.InAttribute()] [System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.BStr)] string i_ValueName);
    }
}

// Class interfaces of the licence engine's type library over the interfaces of typeDefs.cs.
using System.Runtime.InteropServices;

namespace EvreVel
{
    [ComImport, Guid("A9D80C30-CD75-4EF2-B73E-DD6A50565A29")]
    public interface CylenoLicense : ICylenoLicense
    {
    }

    [ComImport, Guid("EDF04440-BDF9-430F-BC52-6F8E1EFF7071")]
    public interface CylenoLicenseStore : ICylenoLicenseStore
    {
    }

    [ComImport, Guid("627BB9DA-1AA5-494A-B522-F23BA5A4DC48")]
    public interface CheckResult : ICheckResult
    {
    }
}

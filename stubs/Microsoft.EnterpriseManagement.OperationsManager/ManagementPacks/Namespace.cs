// Stand-in for the Operations Manager SDK namespace Microsoft.EnterpriseManagement.ManagementPacks,
// which 014 imports and takes no type from.
namespace Microsoft.EnterpriseManagement.ManagementPacks
{
    internal static class Namespace
    {
    }
}

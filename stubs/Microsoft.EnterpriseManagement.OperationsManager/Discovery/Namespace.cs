// Stand-in for the Operations Manager SDK namespace Microsoft.EnterpriseManagement.Discovery,
// which 012 and 015 import and take no type from.
namespace Microsoft.EnterpriseManagement.Discovery
{
    internal static class Namespace
    {
    }
}

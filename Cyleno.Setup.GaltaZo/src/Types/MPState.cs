/*
 * Integer states a management pack can be in, from no information to dependency errors.
 */
namespace Cyleno.Setup.GaltaZo.Types
{
    public enum MPState : int
    {
        NoInfo = 0,
        Installed = 1,
        UpgradeRequired = 2,
        Downgrade = 3,
        CyclicDependency = 4,
        UnresolvedDependency = 5
    }
}

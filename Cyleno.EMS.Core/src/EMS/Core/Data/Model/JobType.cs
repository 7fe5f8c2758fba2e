/*
 * Kinds of collection job: solid or split cluster, split or standalone host, and datastores.
 */
namespace Cyleno.EMS.Core.Data.Model
{
    /// <summary>
    /// Job types
    /// </summary>
    public enum JobType
    {
        SolidCluster = 0,
        SplittedCluster = 1,
        SplittedHost = 2,
        StandaloneHost = 3,
        Datastores = 4
    }
}

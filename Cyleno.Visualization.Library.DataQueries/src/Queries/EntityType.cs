/*
 * Marks an entity id as a group or a single instance in queries.
 */
namespace Cyleno.Visualization.Library.DataQueries.Queries
{
    internal enum EntityType
    {
        Group,
        Instance
    }
}

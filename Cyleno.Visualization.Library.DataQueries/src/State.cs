/*
 * Object state values, with Unknown as the default zero value.
 */
namespace Cyleno.Visualization.Library.DataQueries
{
    internal enum State
    {
        Unknown,
        Success,
        Warning,
        Error,
        MaintenanceMode
    }
}

/*
 * Exposes two read-only dependencies, a connection manager and a data command context, for
 * consumers to read.
 */
using Microsoft.EnterpriseManagement.Presentation.DataAccess;
using Microsoft.EnterpriseManagement.Presentation.Security;

namespace Cyleno.Visualization.Library.DataProviders.Automation
{
    public interface IUnityDependencies
    {
        IOMConnectionManager ConnectionManager
        { get; }

        IDataCommandContext DataContext
        { get; }
    }
}

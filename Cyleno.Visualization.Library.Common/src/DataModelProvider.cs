/*
 * Exposes one static ObservableDataModel, created with the class, as the shared model into which
 * several components here clone and build their data objects.
 */
using Microsoft.EnterpriseManagement.Presentation.DataAccess;
using Cyleno.MP.Toolkit;

namespace Cyleno.Visualization.Library.Common
{
    /// <summary>
    /// Data model provider
    /// </summary>
    public static class DataModelProvider
    {
        static ObservableDataModel ObservableDataModel = new ObservableDataModel();

        /// <summary>
        /// Data provider
        /// </summary>
        public static IDataModel Default
        {
            get
            {
                return ObservableDataModel;
            }
        }
    }
}

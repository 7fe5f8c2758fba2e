using Cyleno.MP.Toolkit;
using Microsoft.EnterpriseManagement.Presentation.DataAccess;

namespace Cyleno.Visualization.Library.Common.SCOM
{
    /// <summary>The busy state and error objects that dashboard components publish.</summary>
    public static class SCOMCommonXsdTypes
    {
        public const string BusyStateXSD = "xsd://Cyleno.Visualization.Library!DataSourceTypes/BusyState";
        public const string ErrorXSD = "xsd://Cyleno.Visualization.Library!DataSourceTypes/Error";

        public static IDataObject GetBusyDataObject(bool isBusy)
        {
            return DataModelProvider.Default.BuildDataObject(BusyStateXSD, c => c.Prop("IsBusy", isBusy));
        }

        public static IDataObject GetErrorDataObject(string header, string details)
        {
            // Header and details go into Prop just as they are given; nothing here checks them or
            // replaces a null.
            return DataModelProvider.Default.BuildDataObject(ErrorXSD, c => c.Prop("Header", header).Prop("Details", details));
        }
    }
}

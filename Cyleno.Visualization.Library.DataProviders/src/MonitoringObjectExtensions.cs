/*
 * Shortcuts that query the object's own management group for related objects, plus a converter
 * that turns a monitoring object into an mpinstance data object identified by its Id.
 */
using Microsoft.EnterpriseManagement.Configuration;
using Microsoft.EnterpriseManagement.Monitoring;
using Microsoft.EnterpriseManagement.Common;
using System.Collections.Generic;
using Microsoft.EnterpriseManagement.Presentation.DataAccess;
using Cyleno.MP.Toolkit;

namespace Cyleno.Visualization.Library.DataProviders
{
	internal static class MonitoringObjectExtensions
	{
		public static IList<T> GetRelatedObjects<T>(this PartialMonitoringObject monObj, TraversalDepth traversalDepth)
			where T : EnterpriseManagementObject
		{
			// Always uses the default query options and applies no class filter.
			return monObj.ManagementGroup.EntityObjects.GetRelatedObjects<T>(monObj.Id, traversalDepth, ObjectQueryOptions.Default);
		}

		public static IList<T> GetRelatedObjects<T>(this PartialMonitoringObject monObj, ManagementPackClass managementPackClass, TraversalDepth traversalDepth, ObjectQueryOptions queryOptions)
			where T : EnterpriseManagementObject
		{
			// A null queryOptions falls back to ObjectQueryOptions.Default.
			return monObj.ManagementGroup.EntityObjects.GetRelatedObjects<T>(monObj.Id, managementPackClass, traversalDepth, queryOptions ?? ObjectQueryOptions.Default);
		}

		public readonly static string PerformanceDataCollectionType = "xsd://Microsoft.SystemCenter.Visualization.Library!Microsoft.SystemCenter.Visualization.DataProvider/PerformanceDataCollection";

		public static IDataObject ToMPInstance(this PartialMonitoringObject monObj, IDataModel dataModel)
		{
			// The type name is built from the object's least derived non-abstract class and its
			// pack, e.g. "mpinstance:P!C" for pack P and class C. Only the Id property is set.
			var mpClass = monObj.GetLeastDerivedNonAbstractClass();
			var mpName = mpClass.GetManagementPack().Name;

			return DataModelRocks.BuildDataObject(dataModel, string.Format(@"mpinstance:{0}!{1}", mpName, mpClass.Name), c =>
			{
				c.Prop("Id", monObj.Id.ToString());
			});
		}
	}
}

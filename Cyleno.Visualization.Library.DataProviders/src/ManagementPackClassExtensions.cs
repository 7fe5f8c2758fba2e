/*
 * Converts a management pack class into a BaseManagementPackType data object. The only property it
 * sets is the class's fully qualified name.
 */
using Microsoft.EnterpriseManagement.Common;
using Microsoft.EnterpriseManagement.Configuration;
using Microsoft.EnterpriseManagement.Monitoring;
using Microsoft.EnterpriseManagement.Presentation.DataAccess;
using System;
using Cyleno.MP.Toolkit;

namespace Cyleno.Visualization.Library.DataProviders
{
		internal static class ManagementPackClassExtensions
		{
				private const string BaseManagementPackTypeXSD = "xsd://Microsoft.SystemCenter.Visualization.Library!Microsoft.SystemCenter.Visualization.OperationalDataTypes/BaseManagementPackType";
				private const string ManagementPackTypeXSD = "xsd://Microsoft.SystemCenter.Visualization.Library!Microsoft.SystemCenter.Visualization.OperationalDataTypes/ManagementPackType";

				public static IDataObject ToBaseManagementPackTypeXSD(this ManagementPackClass managementPackClass, IDataModel model)
				{
						// Both arguments are checked before any lookup, so a null argument raises
						// ArgumentNullException instead of failing deeper in the call.
						if (null == managementPackClass)
								throw new ArgumentNullException("managementPackClass");
						if (null == model)
								throw new ArgumentNullException("model");
						// The name comes from the pack that declares the class, and the two are
						// joined with "!". For example, pack "A.B" and class "A.B.Server" give
						// "A.B!A.B.Server".
						var managementPackName = managementPackClass.GetManagementPack().Name;

						return DataModelRocks.BuildDataObject(model, BaseManagementPackTypeXSD, c =>
						{
								c.Prop("FullyQualifiedName", string.Format(@"{0}!{1}", managementPackName, managementPackClass.Name));
						});
				}
		}
}

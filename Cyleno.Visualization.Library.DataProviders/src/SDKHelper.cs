/*
 * Looks up a management pack by name in a management group. A missing object is reported with
 * ObjectNotFoundException, which records the object's type and name beside the message.
 */
using System;
using System.Linq;
using Microsoft.EnterpriseManagement.Configuration;
using Microsoft.EnterpriseManagement.Presentation.DataAccess;
using Cyleno.MP.Toolkit;
using Cyleno.Visualization.Library.Common;
using Cyleno.Visualization.Library.Common.Extensions;

namespace Cyleno.Visualization.Library.DataProviders
{
		/// <summary>
		/// Use this static class to retrieve items from the SDK and do not directly call the SDK
		/// </summary>
		internal static class SdkHelper
		{
				internal static ManagementPack GetManagementPackByName(this Microsoft.EnterpriseManagement.ManagementGroup managementGroup, string managmentPackName)
				{
						// A blank name throws before any query is sent.
						if (string.IsNullOrWhiteSpace(managmentPackName))
						{
								throw new ArgumentException("managmentPackName");
						}
						// The name is placed in a Name='...' criteria and the first matching pack
						// is taken. If nothing matches, the method throws instead of returning
						// null.
						var criteria = "Name='{0}'".ToCriteria<ManagementPackCriteria>(managmentPackName);
						var mp = managementGroup.ManagementPacks.GetManagementPacks(criteria).FirstOrDefault();
						if (mp == null)
						{
								throw new ObjectNotFoundException(typeof(ManagementPack), managmentPackName);
						}
						return mp;
				}
		}

		[Serializable]
		public sealed class ObjectNotFoundException : VLibException
		{
				public readonly Type ObjectType;
				public readonly string Name;

				/// <summary>
				/// For type ManagementPack and name X, the message reads "An object of class
				/// Microsoft.EnterpriseManagement.Configuration.ManagementPack with name X was not
				/// found." A null objectType fails while the message is built.
				/// </summary>
				public ObjectNotFoundException(Type objectType, string name, Exception innerException = null)
						: base(string.Format(@"An object of class {0} with name {1} was not found.", objectType.FullName, name), innerException)
				{
						ObjectType = objectType;
						Name = name;
				}
		}
}

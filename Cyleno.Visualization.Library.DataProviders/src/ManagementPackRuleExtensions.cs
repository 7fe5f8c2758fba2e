/*
 * Reads performance counter settings from the first data source of a performance collection rule.
 * GetPerfCounterInfo wraps that source's configuration in a root element and parses it.
 * PerfCounterInfo then looks up a setting by name, falling back to a second name.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using Microsoft.EnterpriseManagement.Configuration;

namespace Cyleno.Visualization.Library.DataProviders
{
	internal static class ManagementPackRuleExtensions
	{
		internal static PerfCounterInfo GetPerfCounterInfo(this ManagementPackRule self)
		{
			// A rule of any other category throws. Null is returned only when the rule has no data
			// source or its configuration is not valid XML.
			if (self.Category != ManagementPackCategoryType.PerformanceCollection)
			{
				throw new InvalidOperationException("Wrong ManagementPackCategoryType value. Expected PerformanceCollection, actual " + self.Category.ToString());
			}
			XDocument doc = null;
			var firstDataSourceModule = self.DataSourceCollection.FirstOrDefault();
			if (firstDataSourceModule != null)
			{
				try
				{
					// The configuration may hold several top-level elements, so it is wrapped in
					// one config root to parse as a single document.
					doc = XDocument.Parse("<config>" + firstDataSourceModule.Configuration + "</config>");
					return new PerfCounterInfo(doc);
				}
				catch (System.Xml.XmlException)
				{
				}
			}
			return null;
		}
	}

	internal sealed class PerfCounterInfo
	{
		private static string[] PerfCounterConfigKnownElements = new string[] { "OutputCounterName", "CounterName", "OutputInstanceName", "InstanceName", "OutputObjectName", "ObjectName" };
		private XDocument _xmlDoc;

		internal PerfCounterInfo(XDocument xmlDoc)
		{
			this._xmlDoc = xmlDoc;
		}

		/// <summary>
		/// The argument's numeric value indexes the name array, and the entry at index plus one is
		/// the fallback. For an index of 0 this tries OutputCounterName, then CounterName.
		/// </summary>
		public bool TryGetElement(PerfCounterConfigKnownElements elementName, out string value)
		{
			int idx = (int)elementName;
			// Descendants searches at any depth and takes the first match in document order.
			var element = _xmlDoc.Descendants(PerfCounterConfigKnownElements[idx]).FirstOrDefault()
				?? _xmlDoc.Descendants(PerfCounterConfigKnownElements[idx + 1]).FirstOrDefault();
			if (element != null)
			{
				value = element.Value;
				return true;
			}
			value = null;
			return false;
		}
	}
}

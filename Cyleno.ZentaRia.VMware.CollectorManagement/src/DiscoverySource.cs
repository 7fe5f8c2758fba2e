/*
 * Collects the objects of one management pack class that a discovery run creates and writes them
 * to the management group. Commit first removes stored objects in the given set whose key is not
 * among the created ones, then overwrites with every created object and its relationships. The
 * health service class and the list of health service instances are each loaded on first use, with
 * no locking, and then reused.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EnterpriseManagement;
using Microsoft.EnterpriseManagement.Common;
using Microsoft.EnterpriseManagement.ConnectorFramework;
using Microsoft.EnterpriseManagement.Configuration;
using Microsoft.EnterpriseManagement.Discovery;
using Microsoft.EnterpriseManagement.Monitoring;

namespace Cyleno.ZentaRia.VMware.CollectorManagement
{
	internal sealed class DiscoverySource
	{
		private const String SC_HealthServiceClass = "Microsoft.SystemCenter.HealthService";
		private const String SC_ManagementPackName = "Microsoft.SystemCenter.Library";

		private ManagementGroup m_managementGroup;
		private ManagementPackClass m_managementPackClass;

		private SystemCenterHealthServiceClass m_healthServiceClass;
		private HealthServiceInstances m_healthServiceInstances;

		private ManagementPackRelationship m_healthServiceShouldManageEntityRelationship;
		/// <summary>
		/// Every projection from CreateInstance, in creation order; nothing here clears it, so a
		/// second Commit writes the same objects again.
		/// </summary>
		private List<DiscoveryObjectProjection> m_discoveredObjectsList = new List<DiscoveryObjectProjection>();

		internal DiscoverySource(ManagementGroup managementGroup, ManagementPackClass managementPackClass)
		{
			m_managementGroup = managementGroup;
			m_managementPackClass = managementPackClass;

			m_healthServiceClass = new SystemCenterHealthServiceClass(managementGroup);
			m_healthServiceInstances = new HealthServiceInstances(managementGroup, m_healthServiceClass);
		}

		public ManagementPackClass ManagementPackClass
		{
			get { return m_managementPackClass; }
		}

		internal ManagementGroup ManagementGroup
		{
			get { return m_managementGroup; }
		}

		public Int32 InstancesCount
		{
			get { return m_discoveredObjectsList.Count; }
		}

		public DiscoveryObjectProjection CreateInstance()
		{
			DiscoveryObjectProjection discoveryObject = new DiscoveryObjectProjection(this,
				new CreatableEnterpriseManagementObject(m_managementGroup, m_managementPackClass));

			m_discoveredObjectsList.Add(discoveryObject);

			return discoveryObject;
		}

		public void Commit(IEnumerable<MonitoringObject> discoveryObjectSet)
		{
			discoveryObjectSet = discoveryObjectSet ?? Enumerable.Empty<MonitoringObject>();

			// Only the first key property is used to match objects; First throws if the class has
			// no key property.
			ManagementPackProperty primaryKeyProperty = (ManagementPackProperty)m_managementPackClass.PropertyCollection.First(a => a.Key);
			// Stored objects whose key is absent from the created list: for example, set keys A,
			// B, C and created keys A, C leave B to be removed.
			IEnumerable<EnterpriseManagementObject> missingDiscoveryObjects = discoveryObjectSet.Except
            (
				m_discoveredObjectsList.Select(a => a.ManagementObject),
				ManagementObjectComparer.Create(primaryKeyProperty)
			);

			IncrementalDiscoveryData removalData = new IncrementalDiscoveryData();
			foreach (EnterpriseManagementObject managementObject in missingDiscoveryObjects.Where(a => !a.IsNew))
				removalData.Remove(managementObject);
			// Removals are committed in their own batch before the overwrite below.
			removalData.Commit(m_managementGroup);

			IncrementalDiscoveryData discoveryData = new IncrementalDiscoveryData();
			foreach (DiscoveryObjectProjection discoveryObject in m_discoveredObjectsList)
				discoveryObject.Commit(discoveryData);
			// Written with Overwrite, whereas the removal batch above uses Commit.
			discoveryData.Overwrite(m_managementGroup);
		}

		internal EnterpriseManagementObject CreateHealthServiceInstance(String principalName)
		{
			// The first access to Value runs the instance query against the management group;
			// later calls reuse that result.
			EnterpriseManagementObject instance = m_healthServiceInstances.Value.FirstOrDefault(
				a => String.Equals(a[null, "PrincipalName"].Value as String, principalName, StringComparison.OrdinalIgnoreCase));

			// No match yields an unsaved instance carrying only the principal name, which
			// DiscoveryObjectProjection.Commit adds because it is new.
			if (instance == null)
			{
				instance = new CreatableEnterpriseManagementObject(m_managementGroup, m_healthServiceClass);
				instance[null, "PrincipalName"].Value = principalName;
			}

			return instance;
		}

		internal CreatableEnterpriseManagementRelationshipObject CreateHealthServiceShouldManageEntityRelationship()
		{
			// The relationship class is looked up once and cached for later calls.
			if (m_healthServiceShouldManageEntityRelationship == null)
				m_healthServiceShouldManageEntityRelationship = m_managementGroup.EntityTypes.GetRelationshipClass(SystemMonitoringRelationship.HealthServiceShouldManageEntity);

			return new CreatableEnterpriseManagementRelationshipObject(m_managementGroup, m_healthServiceShouldManageEntityRelationship);
		}

		private class HealthServiceInstances : Lazy<IEnumerable<MonitoringObject>>
		{
			/// <summary>
			/// Passing false builds a Lazy that does no locking, so the query can run more than
			/// once if Value is first read from several threads at the same time.
			/// </summary>
			public HealthServiceInstances(ManagementGroup managementGroup, SystemCenterHealthServiceClass healthServiceClassLazy) :
				base(() => managementGroup.EntityObjects.GetObjectReader<MonitoringObject>(healthServiceClassLazy, ObjectQueryOptions.Default), false)
			{
			}
		}

		private class SystemCenterHealthServiceClass : Lazy<ManagementPackClass>
		{
			private const String SystemCenterHealthServiceClassName = "Microsoft.SystemCenter.HealthService";

			public SystemCenterHealthServiceClass(ManagementGroup managementGroup) :
				base(delegate
				{
					ManagementPack systemCenterManagementPack = managementGroup.ManagementPacks.GetManagementPack(SystemManagementPack.SystemCenter);
					return managementGroup.EntityTypes.GetClass(SystemCenterHealthServiceClassName, systemCenterManagementPack);
				  }, false)
			{
			}

			/// <summary>
			/// Lets the lazy holder be passed where a class is expected, as in the query above and
			/// in CreateHealthServiceInstance; each conversion reads Value and so triggers the
			/// first lookup.
			/// </summary>
			public static implicit operator ManagementPackClass(SystemCenterHealthServiceClass instance)
			{
				return instance.Value;
			}
		}
	}
}

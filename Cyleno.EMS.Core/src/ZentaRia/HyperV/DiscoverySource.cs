/*
 * Collects the projections for one discovery run against a management group and brings the store
 * in line with them. Callers create projections through CreateInstance, which records each one.
 * Commit first removes stored objects of the same classes that were not found again, and commits
 * that removal on its own. It then overwrites the store with every recorded object and its
 * relationships. The health service class and the list of stored health services are resolved
 * lazily and shared by all projections of this source.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Microsoft.EnterpriseManagement;
using Microsoft.EnterpriseManagement.ConnectorFramework;
using Microsoft.EnterpriseManagement.Configuration;
using Microsoft.EnterpriseManagement.Common;
using Microsoft.EnterpriseManagement.Monitoring;


namespace Cyleno.ZentaRia.HyperV
{
	internal	sealed	class	DiscoverySource
	{
		private	ManagementGroup			m_managementGroup;

		/// <summary>
		/// Every projection made by either CreateInstance overload; both Commit phases work only
		/// from this list.
		/// </summary>
		List<DiscoveryObjectProjection>	m_discoveredObjectsList	=	new List<DiscoveryObjectProjection>();
		SystemCenterHealthServiceClass	m_healthServiceClass;
		HealthServiceInstances			m_healthServiceInstances;
		/// <summary>
		/// Resolved on the first CreateHealthServiceShouldManageEntityRelationship call and reused
		/// after that.
		/// </summary>
		ManagementPackRelationship		m_healthServiceShouldManageEntityRelationship;

		private	const	string			SC_HealthServiceClass	=	"Microsoft.SystemCenter.HealthService";
		private	const	string			SC_ManagementPackName	=	"Microsoft.SystemCenter.Library";

		internal	DiscoverySource(ManagementGroup managementGroup)
		{
			this.m_managementGroup		=	managementGroup;
			this.m_healthServiceClass	=	new SystemCenterHealthServiceClass(managementGroup);
			this.m_healthServiceInstances	=	new HealthServiceInstances(managementGroup, m_healthServiceClass);
		}

		/// <summary>
		/// Resolves the health service class from the System Center management pack on the first
		/// Value access. The implicit conversion lets an instance be passed where a
		/// ManagementPackClass is expected, and doing so forces that resolution.
		/// </summary>
		private	class	SystemCenterHealthServiceClass : Lazy<ManagementPackClass>
		{
			private			const		string		SystemCenterHealthServiceClassName	=	"Microsoft.SystemCenter.HealthService";

			public	SystemCenterHealthServiceClass(ManagementGroup managementGroup)
				:base(() =>
				{
					ManagementPack	managementPack	=	managementGroup.ManagementPacks.GetManagementPack(SystemManagementPack.SystemCenter);
					return	managementGroup.EntityTypes.GetClass(SystemCenterHealthServiceClassName, managementPack);
				})
			{
			}

			public	static	implicit operator ManagementPackClass(SystemCenterHealthServiceClass instance)
			{
				return	instance.Value;
			}
		}

		/// <summary>
		/// A reader over the stored health service objects, created on the first Value access; the
		/// cast in the factory also forces the class lazy to resolve.
		/// </summary>
		private	class	HealthServiceInstances : Lazy<IEnumerable<MonitoringObject>>
		{
			public	HealthServiceInstances(ManagementGroup managementGroup, SystemCenterHealthServiceClass healthServiceClassLazy)
				:base(() => managementGroup.EntityObjects.GetObjectReader<MonitoringObject>((ManagementPackClass)healthServiceClassLazy, ObjectQueryOptions.Default))
			{
			}
		}


		internal	ManagementGroup			ManagementGroup
		{
			get
			{
				return	this.m_managementGroup;
			}
		}


		public	int	InstancesCount
		{
			get
			{
				return	this.m_discoveredObjectsList.Count;
			}
		}

		public	DiscoveryObjectProjection	CreateInstance(ManagementPackClass managementPackClass)
		{
			// A new creatable object of the given class is wrapped and recorded, so the next
			// Commit writes it.
			DiscoveryObjectProjection	result	=	new DiscoveryObjectProjection(this, new CreatableEnterpriseManagementObject(m_managementGroup, managementPackClass));

			this.m_discoveredObjectsList.Add(result);

			return	result;
		}

		/// <summary>
		/// T needs a public constructor that takes this source and the new object, because
		/// Activator.CreateInstance with arguments binds only public constructors; without one it
		/// throws MissingMethodException.
		/// </summary>
		public	T	CreateInstance<T>(ManagementPackClass managementPackClass) where T:DiscoveryObjectProjection
		{
			//	перед выполнением метода необходимо удостоверится в наличии пакета управления, который загружен в данный момент
			
			T	result	=	(T)Activator.CreateInstance(typeof(T), this, new CreatableEnterpriseManagementObject(m_managementGroup, managementPackClass));

			this.m_discoveredObjectsList.Add(result);

			return	result;
		}

		#region	//	IDiscoveryData

		public	void	Commit()
		{
			// Removal uses its own batch and is committed before a second, separate batch
			// overwrites the store with the current set.
			RemoveObsoleteInstances(new IncrementalDiscoveryData());
			DiscoverActualInstances(new IncrementalDiscoveryData());
		}

		private	void	DiscoverActualInstances(IncrementalDiscoveryData incrementalDiscovery)
		{
			foreach (var x in m_discoveredObjectsList)
			{
				x.Commit(incrementalDiscovery);
			}

			// Overwrite sends the whole batch, and it runs even when no projection was recorded.
			incrementalDiscovery.Overwrite(m_managementGroup);
		}

		//	При первом запуске непосредственно после обнаружения новых сущностей выполнить commit обнаруженных сущностей.
		//	Таким образом необходимо, чтобы сущности появились в таблице где хранятся идентификаторы сущностей и только
		//	после этого запускать данный метод, т.к. нет необходимости запускать это по причине того, что компонентом
		//	для обработки удаленных сущностей является IncrementalDiscoveryData
		private	void	RemoveObsoleteInstances(IncrementalDiscoveryData incrementalDiscovery)
		{
			// Grouping by class means one store query for each distinct class; reading
			// ManagementPackClass here also fills each projection's cache.
			ILookup<ManagementPackClass, DiscoveryObjectProjection>	managementPackClasses	=	m_discoveredObjectsList.ToLookup<DiscoveryObjectProjection, ManagementPackClass>(a => {
				return	a.ManagementPackClass;
			});

			List<EnterpriseManagementObject>	obsoleteObjectList	=	new List<EnterpriseManagementObject>();

			foreach (IGrouping<ManagementPackClass, DiscoveryObjectProjection> isolatedObjects in managementPackClasses)
			{
				// The first property flagged as a key identifies objects of the class; a class
				// with no key property makes First throw InvalidOperationException.
				ManagementPackProperty	keyProperty	=	(ManagementPackProperty)isolatedObjects.Key.PropertyCollection.First(a => { return a.Key; });

				// This takes the stored objects of the class minus the discovered ones, compared
				// only by key value. If the store holds hosts A, B and C and this run found A and
				// C, only B remains.
				IEnumerable<EnterpriseManagementObject>	obsolete	=	GetMonitoringObjectsByClass(isolatedObjects.Key).Except(isolatedObjects.Select(a => a.ManagementObject), ManagementObjectComparer.Create(keyProperty));
				obsoleteObjectList.AddRange(obsolete);
			}

			//	Производим обработку объектов, которые должны быть удалены из пакета управления.
			obsoleteObjectList	=	obsoleteObjectList.Where(a => !a.IsNew).ToList();

			// The removal batch is committed only when there is something to remove.
			if (obsoleteObjectList.Count>0)
			{
				foreach (EnterpriseManagementObject managementObject in obsoleteObjectList)
				{
					incrementalDiscovery.Remove(managementObject);
				}	//	foreach (EnterpriseManagementObject managementObject in obsoleteObjectList)

				//	Завершаем внесение изменений в репозиторий MOM
				incrementalDiscovery.Commit(m_managementGroup);
			}		//	if (obsoleteObjectList.Count>0)
		}	//	private	void	RemoveObsoleteInstances(IncrementalDiscoveryData incrementalDiscovery)
		#endregion	//	#region	//	IDiscoveryData


		private	IEnumerable<MonitoringObject>	GetMonitoringObjectsByClass(ManagementPackClass managementPackClass)
		{
			return	m_managementGroup.EntityObjects.GetObjectReader<MonitoringObject>(managementPackClass, ObjectQueryOptions.Default);
		}	//	private	IEnumerable<MonitoringObject>	GetMonitoringObjectsByClass(ManagementPackClass managementPackClass)

		internal	EnterpriseManagementObject	CreateHealthServiceInstance(string principalName)
		{
			// Looks for an existing health service by PrincipalName, ignoring case, in the lazily
			// loaded reader.
			EnterpriseManagementObject	result	=	m_healthServiceInstances.Value.FirstOrDefault(a => string.Equals(a[null, "PrincipalName"].Value as string, principalName, StringComparison.OrdinalIgnoreCase));

			if (result == null)
			{
				// When nothing matches, a new health service object with this principal name is
				// built. It is not saved here; the Commit of the projection that uses it saves it.
				result	=	new CreatableEnterpriseManagementObject(m_managementGroup, m_healthServiceClass);
				result[null, "PrincipalName"].Value	=	principalName;
			}

			return	result;
		}	//	internal	EnterpriseManagementObject	CreateHealthServiceInstance(string principalName)

		internal	CreatableEnterpriseManagementRelationshipObject	CreateRelationship(Guid systemRelationship)
		{
			ManagementPackRelationship	relationship	=	this.m_managementGroup.EntityTypes.GetRelationshipClass(systemRelationship);

			return	new CreatableEnterpriseManagementRelationshipObject(this.m_managementGroup, relationship);
		}	//	internal	CreatableEnterpriseManagementRelationshipObject	CreateRelationship(Guid systemRelationship)

		internal	CreatableEnterpriseManagementRelationshipObject	CreateHealthServiceShouldManageEntityRelationship()
		{
			if (m_healthServiceShouldManageEntityRelationship == null)
			{
				// Fetched once for each source and kept in the field.
				m_healthServiceShouldManageEntityRelationship	=	this.m_managementGroup.EntityTypes.GetRelationshipClass(SystemMonitoringRelationship.HealthServiceShouldManageEntity);
			}

			return	new CreatableEnterpriseManagementRelationshipObject(this.m_managementGroup, m_healthServiceShouldManageEntityRelationship);
		}	//	internal	CreatableEnterpriseManagementRelationshipObject	CreateHealthServiceShouldManageEntityRelationship()
	}		//	internal	sealed	class	DiscoverySource
}

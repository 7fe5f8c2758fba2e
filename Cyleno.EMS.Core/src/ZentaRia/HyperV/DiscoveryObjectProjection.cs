/*
 * Wraps one management object built during discovery, together with the relationships that point
 * at it, and writes both into an incremental discovery batch. A DiscoverySource creates each
 * projection and supplies the management group, the health service lookup and the relationship
 * class. The projection queues relationships whose target is its own object. Commit then adds the
 * object, any new source objects and the relationships, in that order.
 */
using System;
using System.Collections.Generic;

using Microsoft.EnterpriseManagement;
using Microsoft.EnterpriseManagement.Common;
using Microsoft.EnterpriseManagement.Configuration;
using Microsoft.EnterpriseManagement.ConnectorFramework;
using Microsoft.EnterpriseManagement.Monitoring;

namespace Cyleno.ZentaRia.HyperV
{
	internal	class	DiscoveryObjectProjection:IDiscoveryObject
	{
		/// <summary>
		/// The source that created this projection; the management group, health service objects
		/// and relationship classes all come from it.
		/// </summary>
		private	DiscoverySource	m_discoveryData;
		public	readonly	EnterpriseManagementObject	ManagementObject;
		public	ManagementPackClass	m_managementPackClass	=	null;

		/// <summary>
		/// Relationships queued by the two Create methods, each one targeting ManagementObject;
		/// only Commit writes them out.
		/// </summary>
		List<CreatableEnterpriseManagementRelationshipObject>	m_relationshipList	=	new List<CreatableEnterpriseManagementRelationshipObject>();


		internal DiscoveryObjectProjection(DiscoverySource discoveryData, EnterpriseManagementObject managementObject)
		{
			if (discoveryData == null)
				throw new ArgumentNullException("discoveryData");

			if (managementObject == null)
				throw new ArgumentNullException("managementObject");

			this.m_discoveryData	=	discoveryData;
			this.ManagementObject	=	managementObject;
		}

		public	ManagementPackClass	ManagementPackClass
		{
			get
			{
				// Resolved on first read and then reused; DiscoverySource groups projections by
				// this value when it looks for obsolete objects.
				if (this.m_managementPackClass == null)
					this.m_managementPackClass	=	this.ManagementObject.GetLeastDerivedNonAbstractClass();

				return	this.m_managementPackClass;
			}
		}


		public	void	CreateHealthServiceShouldManageEntityRelationship(string healthServiceShouldManageEntityPrincipalName)
		{
			// This is either an existing health service whose PrincipalName matches, ignoring
			// case, or a new unsaved one, which Commit must then add itself.
			EnterpriseManagementObject	healthServiceObject	=	this.m_discoveryData.CreateHealthServiceInstance(healthServiceShouldManageEntityPrincipalName);

			CreatableEnterpriseManagementRelationshipObject	relationship	=	this.m_discoveryData.CreateHealthServiceShouldManageEntityRelationship();
			relationship.SetSource(healthServiceObject);
			relationship.SetTarget(this.ManagementObject);

			this.m_relationshipList.Add(relationship);
		}


		public	void	CreateRelationship(EnterpriseManagementObject source, RelationshipClassDefinition relationshipClassDefinition)
		{
			ManagementGroup	managementGroup	=	this.m_discoveryData.ManagementGroup;

			// The relationship class is resolved by management pack name on every call and is not
			// cached.
			CreatableEnterpriseManagementRelationshipObject	relationship	=	new CreatableEnterpriseManagementRelationshipObject(managementGroup, relationshipClassDefinition.Resolve(managementGroup));
			relationship.SetSource(source);
			relationship.SetTarget(this.ManagementObject);

			m_relationshipList.Add(relationship);
		}
		
		public	static	implicit operator EnterpriseManagementObject(DiscoveryObjectProjection instance)
		{
			return instance.ManagementObject;
		}
		#region ICommit Members

		public	void	Commit(IncrementalDiscoveryData incrementalDiscovery)
		{
			incrementalDiscovery.Add(ManagementObject);

			for (int index=0; index < this.m_relationshipList.Count; index++)
			{
				CreatableEnterpriseManagementRelationshipObject	relationship	=	this.m_relationshipList[index];
				EnterpriseManagementObject	source	=	relationship.SourceObject;

				// A source read from the store is already there, but a new one, such as a freshly
				// built health service, must go in the same batch so the relationship has both
				// ends.
				if ((source != null) && source.IsNew)
					incrementalDiscovery.Add(source);

				incrementalDiscovery.Add(relationship);
			}
		}	//	public	void	Commit(IncrementalDiscoveryData incrementalDiscovery)

		public	void Remove(IncrementalDiscoveryData incrementalDiscovery)
		{
			// An object that is still new was never written to the store, so only one whose IsNew
			// is false is passed to Remove.
			if (!ManagementObject.IsNew)
				incrementalDiscovery.Remove(ManagementObject);
		}	//	public void Remove(IncrementalDiscoveryData incrementalDiscovery)

		#endregion	//	#region ICommit Members
	}		//	internal	class	DiscoveryObjectProjection
}

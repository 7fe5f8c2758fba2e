/*
 * Names a relationship class by its management pack name and relationship name, and resolves it
 * against a management group on request.
 */
using Microsoft.EnterpriseManagement;
using Microsoft.EnterpriseManagement.Configuration;

namespace Cyleno.ZentaRia.HyperV
{
	internal	class	RelationshipClassDefinition
	{
		public	readonly	string	ManagementPackName;
		public	readonly	string	ManagementPackRelationship;

		public	RelationshipClassDefinition(string managementPackName, string managementPackRelationship)
		{
			this.ManagementPackName			=	managementPackName;
			this.ManagementPackRelationship	=	managementPackRelationship;
		}

		public	ManagementPackRelationship	Resolve(ManagementGroup managementGroup)
		{
			// The pack is looked up on every Resolve with throwIfNotFound left false, so a missing
			// pack comes back here as null.
			ManagementPack	managementPack	=	managementGroup.GetManagementPackByName(ManagementPackName);

			ManagementPackRelationship	relationship	=	managementGroup.EntityTypes.GetRelationshipClass(ManagementPackRelationship, managementPack);

			return	relationship;
		}
	}		//	internal	class	RelationshipClassDefinition
}

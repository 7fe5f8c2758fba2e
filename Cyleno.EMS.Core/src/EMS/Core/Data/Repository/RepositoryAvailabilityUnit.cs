/*
 * Lets a repository report, through a non-generic base, the entity type it stores.
 */
using System;

namespace Cyleno.EMS.Core.Data.Repository
{
	public abstract class RepositoryAvailabilityUnit
	{
		public abstract Type GetRepositoryObjectsType();
	}
}

/*
 * Collects every class reachable from a starting class by repeatedly following relationships from
 * source to target, using relationships found at the given derived-class traversal depth.
 * Recursion continues only from classes newly added to the shared set, so cycles end and each
 * class is expanded once; the starting class appears in the result only if some path leads back to
 * it.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Microsoft.EnterpriseManagement.Configuration;
using Microsoft.EnterpriseManagement;
using Microsoft.EnterpriseManagement.Common;
using Cyleno.MP.Toolkit;


namespace Cyleno.Visualization.Library.DataProviders
{
    public sealed class RelationshipClassSearcher
    {
        static public IList<ManagementPackClass> GetRelationshipClasses(ManagementPackClass managementPackClass, DerivedClassTraversalDepth traversalDepth)
        {

            // A null class and a disconnected management group both throw ArgumentException
            // carrying the argument name.
            if (managementPackClass == null)
                throw new ArgumentException("managementPackClass");

            EnterpriseManagementGroup managementGroup = managementPackClass.ManagementGroup;
            if (!managementGroup.IsConnected)
                throw new ArgumentException("managementGroup");


            HashSet<ManagementPackClass> classes = new HashSet<ManagementPackClass>(GenericEqualityComparer<ManagementPackClass, ManagementPackClassEqualityComparer>.Instance);

            return GetDownwardsRelationshipClassesRecursive(managementGroup, managementPackClass, traversalDepth, classes).ToList();
        }


        static HashSet<ManagementPackClass> GetDownwardsRelationshipClassesRecursive(EnterpriseManagementGroup managementGroup, ManagementPackClass mpClass, DerivedClassTraversalDepth traversalDepth, HashSet<ManagementPackClass> classes)
        {
            IList<ManagementPackRelationship> relationships = mpClass.GetRelationshipsWhereSource(traversalDepth);

            if ((relationships != null) && (relationships.Count > 0))
            {
                // Target classes of all relationships are fetched in one call by their type ids.
                IList<ManagementPackClass>        child     = managementGroup.EntityTypes.GetClasses(relationships.Select(rel => rel.Target.Type.Id).ToList());

                for (int i = 0; i < child.Count; i++)
                    if (classes.Add(child[i]))
                        GetDownwardsRelationshipClassesRecursive(managementGroup, child[i], traversalDepth, classes);
            }

            // Returns the same set it was given, so the result list follows the set's enumeration
            // order, which HashSet does not define.
            return classes;
        }
    }
}

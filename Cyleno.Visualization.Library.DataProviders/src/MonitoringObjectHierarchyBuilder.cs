/*
 * Builds a tree of monitoring objects from a root object, where each tree level is filled by
 * querying related objects of the class at the matching position in the class array. HierarchyNode
 * receives RecursiveGetRelatedObjects as the callback that produces a node's children, and the
 * builder's class index and traversal depth are instance state shared by every such callback. The
 * index is raised while each child node is constructed, so any expansion the HierarchyNode
 * constructor performs through the callback queries the next class.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EnterpriseManagement.Configuration;
using Microsoft.EnterpriseManagement.Common;
using Microsoft.EnterpriseManagement.Monitoring;
using Cyleno.Dev.ADT.AbstractTree;


namespace Cyleno.Visualization.Library.DataProviders
{
    /// <summary>
    /// MonitoringObject hierarchy builder must contain only one instance of concrete MonitoringObject type
    /// You have to create new instance of builder for each concrete MonitoringObject type
    /// </summary>
    sealed class MonitoringObjectHierarchyBuilder<T> where T : PartialMonitoringObject
    {
        ManagementPackClass[]     _realatedClasses;
        int                       _realatedClassesInd;
        IList<Guid>               _projectionProperties;
        TraversalDepth            _traversalDepth;
        bool                      _drillDownThroughRealatedClasses;


        public MonitoringObjectHierarchyBuilder(ManagementPackClass[] realatedClasses, IList<Guid> projectionProperties,bool drillDownThroughRealatedClasses = false)
        {
            _drillDownThroughRealatedClasses = drillDownThroughRealatedClasses;

            _realatedClasses      = realatedClasses;
            _projectionProperties = projectionProperties;
        }


        public HierarchyNode<T> GetHierarchy(T rootMonObj, TraversalDepth traversalDepth = TraversalDepth.Recursive)
        {
            _traversalDepth = traversalDepth;

            return new HierarchyNode<T>(rootMonObj, null,
                                        RecursiveGetRelatedObjects);
        }


        IEnumerable<HierarchyNode<T>> RecursiveGetRelatedObjects(HierarchyNode<T> parentNode)
        {
            IList<T>           relatedObjects = null;


            // Past the last class there is nothing to query, so the node is a leaf; an empty class
            // array gives a root with no children.
            if (_realatedClassesInd >= _realatedClasses.Length)
                return Enumerable.Empty<HierarchyNode<T>>();



            ObjectQueryOptions oqo = ObjectQueryOptions.Default;
            // Projection properties are looked up on the current level's class, and ids that class
            // does not define are skipped.
            if ((_projectionProperties!=null)&&(_projectionProperties.Count > 0))
            {
                oqo = new ObjectQueryOptions();
                for (int i = 0; i < _projectionProperties.Count; i++)
                    if (_realatedClasses[_realatedClassesInd].TryGetProperty(_projectionProperties[i], out ManagementPackProperty prop))
                        oqo.AddPropertyToRetrieve(prop);
            }

            relatedObjects = parentNode.Data.GetRelatedObjects<T>(_realatedClasses[_realatedClassesInd], _traversalDepth, oqo);
            if ((relatedObjects!=null)&&(relatedObjects.Count>0))
            {
                List<HierarchyNode<T>> child = new List<HierarchyNode<T>>(relatedObjects.Count);
                for (int i = 0; i < relatedObjects.Count; i++)
                {
                    _realatedClassesInd++;
                    child.Add(new HierarchyNode<T>(relatedObjects[i], parentNode, RecursiveGetRelatedObjects));
                    _realatedClassesInd--;
                }
                return child;
            }
            else
            {
                // With drill-down on, a level with no related objects is skipped and the next
                // class is queried from the same parent; e.g. with classes A, B, C and no A
                // objects, B objects become the parent's children and their children come from C.
                if (_drillDownThroughRealatedClasses)
                {
                    _realatedClassesInd++;
                    IEnumerable<HierarchyNode<T>> child = RecursiveGetRelatedObjects(parentNode);
                    _realatedClassesInd--;
                    return child;
                }
                else
                    return Enumerable.Empty<HierarchyNode<T>>();
            }
        }
    }
}

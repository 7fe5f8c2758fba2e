/*
 * Turns targets into collector jobs. Each target's topology is flattened with a custom traversal
 * and kept only where a node's collector passes the filter; each kept element then becomes zero or
 * more jobs according to its data type. The constructor builds that flat list once and GetJobs
 * maps it, so the filter fields must be set before the list is built. Clusters become
 * standalone-host, split or solid jobs, depending on whether they are real and whether split mode
 * is on. In split mode the traversal also descends into real clusters, so their hosts yield
 * split-host jobs next to the cluster's own job.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cyleno.EMS.Common;
using Cyleno.EMS.Core.Data.Model;

namespace Cyleno.EMS.Core.ClientAPI
{
   /// <summary>
   /// Collects clusters, hosts and datastores of the given targets and turns them into collector jobs.
   /// </summary>
   internal sealed class JobDataAggregator
   {
      /// <summary>
      /// Flat list of the elements that become jobs, in traversal order, built once in the
      /// constructor.
      /// </summary>
      private readonly List<TopologyElement> _clustersAndDatastores;

      private readonly Collector[] _collectors;

      private readonly bool _splitClustersModeEnabled;
      private IEqualityComparer<Collector> _collectorComparer;

      internal static List<CollectorJob> GetJobs(IEnumerable<Target> targets, bool splitClustersModeEnabled, Collector[] collectors = null)
      {
         var desiredTraverser = new JobDataAggregator(collectors, targets, splitClustersModeEnabled, Collector.Comparer);

         return desiredTraverser.GetJobs();
      }


      private JobDataAggregator(Collector[] collectors, IEnumerable<Target> targets, bool splitClustersModeEnabled, IEqualityComparer<Collector> collectorComparer)
      {
         // A null collector array is replaced by the shared empty instance, which the filter
         // recognises by reference as "no collector filter".
         if (collectors == null) collectors = Common.Utils.EmptyArray<Collector>.Instance;
         if (targets == null) throw new ArgumentNullException(nameof(targets));
         if(collectorComparer == null) throw new ArgumentNullException(nameof(collectorComparer));

         _collectorComparer = collectorComparer;
         _collectors = collectors;
         _splitClustersModeEnabled = splitClustersModeEnabled;

         // This depends on the fields set above: the traversal callback reads the split flag, the
         // Where callback reads the collectors and the comparer, and ToList runs both here.
         _clustersAndDatastores = targets.SelectMany(targ => targ.Topology.Traverse(TopologyTraverseStrategy))
                                         .Where(SelectTopoElemByCollectorProp)
                                         .ToList();
      }



      public List<CollectorJob> GetJobs()
      {
         // The capacity is only an estimate: a standalone cluster can add one job per host, and
         // unhandled data types add none.
         List<CollectorJob> result = new List<CollectorJob>(_clustersAndDatastores.Count);

         foreach (TopologyElement elem in _clustersAndDatastores)
         {
            switch (elem.GetDataType())
            {
               case DataType.DatastoreContainer:
               {
                  Target target = elem.Target;

                  // A datastore container gets a job only when its target's platform is one of the
                  // two values tested; any other container is dropped.
                  if(target.Platform == VirtualizationPlatform.ESX || target.Platform == VirtualizationPlatform.vCenter)
                  {
                     result.Add(new CollectorJob
                     {
                        JobName = new JobName(target, elem),
                        JobType = JobType.Datastores,
                        TopologyElements = new[] {elem},
                        TargetCollector = elem.Collector
                     });
                  }
               }
                  break;
               case DataType.Cluster:
               {
                  Cluster cl = (Cluster)elem;

                  // Children are filtered by the same collector rule as the traversal; the query
                  // is lazy and runs in whichever branch uses it.
                  var allClusterHosts = cl.Children.Where(SelectTopoElemByCollectorProp);
                  {
                     if (!cl.Real)
                     {
                        //If it is standalone host OR standalone - guaranteed only one host is hosted as a child of a standlalone cluster
                        result.AddRange(allClusterHosts.Select(standaloneHost => new CollectorJob
                        {
                           JobName = new JobName(cl.Target, standaloneHost),
                           JobType = JobType.StandaloneHost,
                           TopologyElements = new[] {standaloneHost},
                           TargetCollector = standaloneHost.Collector
                        }));
                     }
                     else if (_splitClustersModeEnabled)
                     {
                        result.Add(new CollectorJob
                        {
                           JobName = new JobName(cl.Target, cl),
                           JobType = JobType.SplittedCluster,
                           TopologyElements = new[] {cl},
                           TargetCollector = cl.Collector
                        });
                     }
                     else
                     {
                        result.Add(new CollectorJob
                        {
                           JobName = new JobName(cl.Target, cl),
                           JobType = JobType.SolidCluster,
                           TopologyElements = allClusterHosts.Prepend(cl).ToArray(),
                           TargetCollector = cl.Collector
                        });
                     }
                  }
               }
                  break;
               case DataType.Host:
               {
                  Host ch = (Host)elem;
                  // The cast requires each host in the list to have a cluster parent; in split
                  // mode that parent is the real cluster whose children the traversal visited.
                  Cluster parentCluster = (Cluster) ch.Parent;
                  result.Add(new CollectorJob
                  {
                     JobName = new JobName(elem.Target, parentCluster, ch),
                     JobType = JobType.SplittedHost,
                     TopologyElements = new[] {ch},
                     TargetCollector = ch.Collector
                  });
                  break;
               }
            }
         }

         return result;
      }

      /// <summary>
      /// Custom traverse strategy for the target's topology tree to find all datastores and all clusters
      /// </summary>
      /// <param name="node"></param>
      /// <param name="includeInResultSet"></param>
      /// <param name="visitSubNodes"></param>
      void TopologyTraverseStrategy(TopologyElement node, out bool includeInResultSet, out bool visitSubNodes)
      {
         var currNodeEntityType = node.GetDataType();

         // Containers are descended into but not returned; every other node is returned and, by
         // default, not descended into.
         bool needVisitSubNodes = currNodeEntityType == DataType.TopologyContainer;
         visitSubNodes = needVisitSubNodes;
         includeInResultSet = !needVisitSubNodes;

         //When splitting clusters - visit subnodes - since there may be clusters that cannot be split as it has HA clusters
         //In that case the cluster would be solid nonetheless - but add it to the results as well...
         if (currNodeEntityType == DataType.Cluster && ((Cluster) node).Real && _splitClustersModeEnabled)
         {
            visitSubNodes = true;
         }
      }



      /// <summary>
      /// Selects the nodes served by one of the given collectors, or by any collector when none were given.
      /// </summary>
      /// <param name="node"></param>
      /// <returns></returns>
      private bool SelectTopoElemByCollectorProp(TopologyElement node)
      {
         // With no filter, any node that has a collector is kept and nodes without one are
         // dropped; a different empty array skips this branch, and the loop below then keeps
         // nothing.
         if (ReferenceEquals(_collectors, Common.Utils.EmptyArray<Collector>.Instance) && node.Collector != null)
         {
            return true;
         }

         for (int i = 0; i < _collectors.Length; i++)
         {
            if (_collectorComparer.Equals(node.Collector, _collectors[i]))
            {
               return true;
            }
         }

         return false;
      }
   }
}

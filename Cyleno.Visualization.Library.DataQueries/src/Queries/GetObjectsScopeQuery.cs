/*
 * Splits a scope's entities into groups and single instances, fetches each set through its own
 * query, and joins the results into one task of data objects. Groups go through the hierarchy
 * query, filtered to the one class name, and each returned group's "Children" entries are
 * unwrapped to their "Data" object. Instances go through the plain objects query. An empty set
 * gets TaskRocks.GetDummyTask over an empty sequence instead of a query call. The joined task can
 * be reached only through the explicit cast to Task<IEnumerable<IDataObject>>, with group members
 * first and then the instances.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EnterpriseManagement.Presentation.DataAccess;
using Cyleno.MP.Toolkit;

namespace Cyleno.Visualization.Library.DataQueries.Queries
{
    /// <summary>An object of the scope: a group or a single instance.</summary>
    internal sealed class EntityId
    {
        public EntityId(Guid id, EntityType type)
        {
            Id = id;
            Type = type;
        }

        public Guid Id { get; private set; }
        public EntityType Type { get; private set; }
    }

    /// <summary>
    /// The objects of a scope: the instances themselves, and the objects of the class (by its
    /// fully qualified name) that the groups contain; each with the projection columns.
    /// </summary>
    internal sealed class GetObjectsScopeQuery
    {
        private readonly Task<IEnumerable<IDataObject>> _task;

        public GetObjectsScopeQuery(IDataGateway gateway, List<EntityId> objects, string managementPackClassFQN, IList<string> projectionColumns)
        {
            var groups = objects.Where(o => o.Type == EntityType.Group).Select(o => o.Id).ToList();
            var instances = objects.Where(o => o.Type == EntityType.Instance).Select(o => o.Id).ToList();

            var groupMembers = groups.Count == 0
                ? TaskRocks.GetDummyTask(Enumerable.Empty<IDataObject>())
                : new GetMonitoringObjectsHierarchyQuery(groups, new List<string> { managementPackClassFQN }, projectionColumns, null).InvokeAsync<IDataObject>(gateway)
                    .Then(a => TaskRocks.GetDummyTask(a.Result.SelectMany(group => (group["Children"] as IEnumerable<IDataObject>) ?? Enumerable.Empty<IDataObject>())
                        .Select(member => (IDataObject)member["Data"])));
            var instanceObjects = instances.Count == 0
                ? TaskRocks.GetDummyTask(Enumerable.Empty<IDataObject>())
                : new GetMonitoringObjectsQuery(instances, projectionColumns, null).InvokeAsync<IDataObject>(gateway);

            // ToList runs inside the continuation, so users of the cast get one built list rather
            // than a deferred Concat over both results.
            _task = groupMembers.Then(a => instanceObjects.Then(b => TaskRocks.GetDummyTask(a.Result.Concat(b.Result).ToList().AsEnumerable())));
        }

        public static explicit operator Task<IEnumerable<IDataObject>>(GetObjectsScopeQuery query)
        {
            return query._task;
        }
    }
}

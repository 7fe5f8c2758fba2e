/*
 * Adapts a parent-entity query to ITargetEntityAdapter: Process reads the target's Id, looks up
 * its parent entities through MonitoringRelationshipClassId, and returns them as a task.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using Microsoft.EnterpriseManagement.CompositionEngine;
using Microsoft.EnterpriseManagement.Presentation.DataAccess;
using System.Threading.Tasks;
using Microsoft.EnterpriseManagement.Presentation.Controls.Diagram;

namespace Cyleno.Visualization.Library.DataQueries.DiagramWidget
{
    [Export]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    [ComponentBuildUpRequired]
    public class GetParentEntityAdapter : DataQueryComponentBase<GetDiagramTopologyData>, ITargetEntityAdapter
    {
        public string MonitoringRelationshipClassId { get; set; }

        public Task<IEnumerable<IDataObject>> Process(IDataObject targetEntity)
        {
            // The Id value must parse as a Guid or the constructor throws before any query runs; a
            // failed query surfaces when the continuation reads t.Result.
            return new GetParentEntitiesQuery(new Guid(targetEntity["Id"].ToString()), this.MonitoringRelationshipClassId)
                .InvokeAsync<IDataObject>(this.Gateway)
                .ContinueWith((t) =>
                {
                    return t.Result;
                });
        }
    }
}

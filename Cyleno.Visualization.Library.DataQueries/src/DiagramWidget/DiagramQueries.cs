/*
 * Builds diagram topology data from a set of target entities and a hop count.
 * `GetDiagramTopologyData` runs a topology query with the "Id" of each entity parsed as a Guid. It
 * publishes the result as `ItemsToGlobalSnapshot` and the first result item as
 * `SelectedDiagramItem`. A query starts on initialization, on the refresh action, and on
 * `TargetEntity` or `Hops` changes after initialization. Double-clicking a management entity
 * replaces `TargetEntity` with that entity, which drills the diagram down. The two adapter classes
 * implement `ITargetEntityAdapter`: each maps one entity to its hosting object and returns it as a
 * one-element list.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using Microsoft.EnterpriseManagement.CompositionEngine;
using Microsoft.EnterpriseManagement.Presentation.Controls.Diagram;
using Microsoft.EnterpriseManagement.Presentation.DataAccess;
using Cyleno.MP.Toolkit;

namespace Cyleno.Visualization.Library.DataQueries.DiagramWidget
{
    [Export]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    [ComponentBuildUpRequired]
    public class GetDiagramTopologyData : DataQueryComponentBase<GetDiagramTopologyData>
    {
        /// <summary>
        /// `SelectedItem` ignores every action whose type name does not match this one; the
        /// comparison is case-insensitive.
        /// </summary>
        private const string DiagramItemDoubleClickedAction = "xsd://Microsoft.SystemCenter.Visualization.Library!Microsoft.SystemCenter.Visualization.ActionTypes/DiagramItemDoubleClickedAction";
        private IEnumerable<IDataObject> m_targetIds;
        /// <summary>
        /// Defaults to 2; the `Hops` setter only accepts positive values or -1.
        /// </summary>
        private int m_hops = 2;
        private IDataObject m_selectedItem;
        private IDataObject m_selectedDiagramItem;
        private IEnumerable<IDataObject> m_itemsToMerge;
        private IEnumerable<IDataObject> m_itemsToGlobalSnapshot;
        /// <summary>
        /// Records that a query was requested while one was in flight. Any number of such requests
        /// collapse into a single re-run when the running query ends.
        /// </summary>
        private bool m_queryRequested;

        public string ConnectionSessionTicket { get; set; }

        public IEnumerable<IDataObject> TargetEntity
        {
            get { return m_targetIds; }
            set
            {
                // The comparison is by reference: a new collection with the same items still
                // counts as a change and starts a query after initialization.
                if (m_targetIds != value)
                {
                    m_targetIds = value;
                    OnPropertyChanged("TargetEntity");

                    if (Initialized)
                    {
                        TryBeginQueryData();
                    }
                }
            }
        }

        public IDataObject SelectedItem
        {
            get { return m_selectedItem; }
            set
            {
                // A null value throws, while other action types are dropped silently. The clicked
                // object is read from its "Item" member, and the same object clicked twice is
                // ignored.
                if (value == null)
                    throw new ArgumentNullException("value");

                if (string.Equals(value.Type.Name, DiagramItemDoubleClickedAction, StringComparison.OrdinalIgnoreCase))
                {
                    var selectedEntity = value["Item"] as IDataObject;

                    if (selectedEntity != null && m_selectedItem != selectedEntity)
                    {
                        m_selectedItem = selectedEntity;

                        OnPropertyChanged("SelectedItem");

                        var selectedDiagramItem = DiagramItem.CreateDiagramItem(m_selectedItem);

                        if (selectedDiagramItem != null &&
                            selectedDiagramItem.DiagramItemType == DiagramItemType.ManagementEntity)
                        {
                            // A fresh list always differs by reference, so this assignment starts
                            // a query once the component is initialized.
                            TargetEntity = new List<IDataObject>
                            {
                                selectedDiagramItem.InnerDataObject
                            };
                        }
                    }
                }
            }
        }

        public IDataObject SelectedDiagramItem
        {
            get { return m_selectedDiagramItem; }
        }

        public int Hops
        {
            get { return m_hops; }
            set
            {
                // For example, 0 or -3 is dropped without notification, while -1 and 5 are
                // accepted.
                if (value <= 0 && value != -1)
                    return;

                if (m_hops != value)
                {
                    m_hops = value;
                    OnPropertyChanged("Hops");

                    if (Initialized)
                    {
                        TryBeginQueryData();
                    }
                }
            }
        }

        public IEnumerable<IDataObject> ItemsToMerge
        {
            get { return m_itemsToMerge; }
            set
            {
                if (m_itemsToMerge != value)
                {
                    m_itemsToMerge = value;
                    OnPropertyChanged("ItemsToMerge");
                }
            }
        }

        public IEnumerable<IDataObject> ItemsToGlobalSnapshot
        {
            get { return m_itemsToGlobalSnapshot; }
            set
            {
                if (m_itemsToGlobalSnapshot != value)
                {
                    m_itemsToGlobalSnapshot = value;
                    OnPropertyChanged("ItemsToGlobalSnapshot");
                }
            }
        }

        protected override void OnInitialized()
        {
            TryBeginQueryData();
        }

        protected override void OnRefreshAction()
        {
            TryBeginQueryData();
        }

        protected override bool TryBeginQueryData()
        {
            // The lock and BusyState together allow one query in flight; a request made while busy
            // returns false and is run again when that query ends.
            lock (Sync)
            {
                // With no targets and nothing in flight, this returns false and records no re-run,
                // so the next trigger must come from a property change or refresh.
                if (m_targetIds != null && m_targetIds.Count() > 0 && BusyState == false)
                {
                    BusyState = true;

                    try
                    {
                        // Each target's "Id" must parse as a Guid. A malformed one throws here,
                        // the catch below clears `BusyState`, and the method still returns true.
                        var ids = m_targetIds.Select(targetId => new Guid(targetId["Id"].ToString())).ToList();

                        new GetDiagramTopologyDataQuery(ids, m_hops)
                            .InvokeAsync(Gateway)
                            .ContinueWithSC(
                                a =>
                                {
                                    try
                                    {
                                        var exception = a.Exception;
                                        if (exception != null)
                                        {
                                            var flatExc = exception.Flatten();
                                            TraceWriteLine(flatExc.Flatten().InnerExceptions);
                                            // Reports the first inner exception when there is one,
                                            // otherwise the flattened aggregate itself, so
                                            // `HandleError` gets the most specific message.
                                            var ex = (flatExc.InnerExceptions != null ? flatExc.InnerExceptions.FirstOrDefault() : null) ?? flatExc;
                                            HandleError(ex, ex.Message);
                                        }
                                        else if (a.Result != null)
                                        {
                                            ItemsToGlobalSnapshot = a.Result;

                                            // An empty result sets `SelectedDiagramItem` to null;
                                            // the item change is raised even when it is the same
                                            // object as before.
                                            SetSelectedDiagramItem(a.Result.FirstOrDefault());
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        TraceWriteLine(ex);
                                    }
                                    finally
                                    {
                                        // The continuation runs outside the original lock, so
                                        // `Sync` is taken again. A re-run started here uses the
                                        // current `m_targetIds` and `m_hops`.
                                        lock (Sync)
                                        {
                                            BusyState = false;
                                            if (m_queryRequested)
                                            {
                                                m_queryRequested = false;
                                                TryBeginQueryData();
                                            }
                                        }
                                    }
                                });
                    }
                    catch (Exception ex)
                    {
                        TraceWriteLine(ex);
                        // Clearing `BusyState` keeps later requests from being blocked after a
                        // query fails to start.
                        BusyState = false;
                    }

                    return true;
                }
                if (BusyState)
                {
                    m_queryRequested = true;
                }
                return false;
            }
        }

        private void SetSelectedDiagramItem(IDataObject diagramItem)
        {
            m_selectedDiagramItem = diagramItem;
            OnPropertyChanged("SelectedDiagramItem");
        }
    }

    [Export]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    [ComponentBuildUpRequired]
    public class GetEntityRelatedObjectAdapter : DataQueryComponentBase<GetDiagramTopologyData>, ITargetEntityAdapter
    {
        public string MonitoringRelationshipClassId { get; set; }

        #region ITargetEntityAdapter implementation

        /// <summary>
        /// Finds objects related to the entity as source through `MonitoringRelationshipClassId`
        /// and takes only the first. If one exists, its hosting object is fetched and returned as a
        /// one-element list. If none exists, the input entity is returned as the result.
        /// </summary>
        public System.Threading.Tasks.Task<IEnumerable<IDataObject>> Process(IDataObject targetEntity)
        {
            var query = new GetManagementEntityRelationshipObjectsWhereSourceQuery(
                                new Guid(targetEntity["Id"].ToString()), MonitoringRelationshipClassId);

            return query
                .InvokeAsync(Gateway)
                .Then(r => {
                        var target = r.Result.FirstOrDefault();
                        if (target != null)
                        {
                            var targetId = Guid.Parse(target["Id"].ToString());
                            return new GetManagementEntityHostingObjectQuery(targetId)
                                    .InvokeAsyncScalar(Gateway)
                                    .ContinueWith((t) => {
                                            // Reading `t.Result` rethrows a failure of the hosting
                                            // query, faulting this continuation. A null hosting
                                            // object yields a list holding one null, not a null
                                            // result.
                                            return (IEnumerable<IDataObject>)new List<IDataObject> { t.Result };
                                    }, System.Threading.Tasks.TaskContinuationOptions.ExecuteSynchronously);
                        }
                        else
                        {
                            // With no related object, the caller gets the original entity back in
                            // a one-element list.
                            return TaskRocks.GetDummyTask<IEnumerable<IDataObject>>(new List<IDataObject> { targetEntity });
                        }
                    }); 
        }

        #endregion
    }

    [Export]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    [ComponentBuildUpRequired]
    public class GetEntityHostingObjectAdapter : DataQueryComponentBase<GetDiagramTopologyData>, ITargetEntityAdapter
    {
        #region ITargetEntityAdapter implementation

        public System.Threading.Tasks.Task<IEnumerable<IDataObject>> Process(IDataObject targetEntity)
        {
            // The entity's "Id" must parse as a Guid. A failed query faults the returned task
            // through `t.Result`, as in the adapter above.
            return new GetManagementEntityHostingObjectQuery(new Guid(targetEntity["Id"].ToString()))                                    
                        .InvokeAsyncScalar(Gateway)
                        .ContinueWith((t) => {
                                return (IEnumerable<IDataObject>)new List<IDataObject> { t.Result };
                        }, System.Threading.Tasks.TaskContinuationOptions.ExecuteSynchronously);
        }

        #endregion
    }
}

/*
 * Fetches the nodes and edges around one managed entity, up to a number of hops, and exposes them
 * as ItemsToGlobalSnapshot. TargetId, Hops and ShowComputers each trigger GetData when changed
 * while IsNotified is set, and a double-click action arriving through SelectedItem sets TargetId
 * from the clicked node. FetchData and FetchRefreshData send the same provider command. Each call
 * tags itself with a new id kept in lastCallId, and HandleCommandCompleted drops any response
 * whose id no longer matches, so only the latest request clears the busy flag and updates the
 * snapshot.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using Microsoft.EnterpriseManagement.Presentation.DataAccess;
using Microsoft.EnterpriseManagement.Presentation.Data;
using Microsoft.EnterpriseManagement.Presentation.Controls.Diagram;
using Cyleno.MP.Toolkit;
using System.Globalization;

namespace Cyleno.Visualization.Library.DataQueries.DiagramWidget
{
    [Export]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class GetNetworkNodeVicinityData: BaseData
    {
        public GetNetworkNodeVicinityData() : base()
        {
        }

        private Guid targetId;
        public Guid TargetId
        {
            get
            {
                return targetId;
            }
            set
            {
                if (targetId != value)
                {
                    targetId = value;

                    NotifyPropertyChanged("TargetId");

                    if (IsNotified)
                        this.GetData();
                }
            }
        }

        /// <summary>
        /// Id of the most recently sent request; HandleCommandCompleted compares against it so that
        /// a slower, older response cannot overwrite the result of a newer one.
        /// </summary>
        private Guid lastCallId;

        /// <summary>
        /// Starts at 0, which FetchData treats as not ready: no query is sent until Hops is set to
        /// a positive value.
        /// </summary>
        private int hops = 0;
        public int Hops
        {
            get
            {
                return hops;
            }
            set
            {
                // Zero and negative values are ignored, so hops stays positive once set; for
                // example setting 3 and then -1 leaves 3.
                if (value > 0 && hops != value)
                {
                    hops = value;

                    NotifyPropertyChanged("Hops");

                    if (IsNotified)
                        this.GetData();
                }
            }
        }

        private bool showComputers = false;
        public bool ShowComputers
        {
            get
            {
                return showComputers;
            }
            set
            {
                if (showComputers != value)
                {
                    showComputers = value;

                    NotifyPropertyChanged("ShowComputers");

                    if (IsNotified)
                        this.GetData();
                }
            }
        }

        private IDataObject selectedItem;

        public IDataObject SelectedItem
        {
            get
            {
                return selectedItem;
            }
            set
            {
                // A null action throws; every other mismatch below is ignored silently.
                if (value == null)
                {
                    throw new ArgumentNullException("value");
                }

                ErrorService.Run(() =>
                    {
                        // Only the diagram double-click action is handled, compared
                        // case-insensitively; other action types leave the selection and target
                        // unchanged.
                        if (string.Compare(
                            value.Type.Name,
                          "xsd://Microsoft.SystemCenter.Visualization.Library!Microsoft.SystemCenter.Visualization.ActionTypes/DiagramItemDoubleClickedAction",
                          CultureInfo.InvariantCulture,
                          CompareOptions.IgnoreCase) == 0)
                        {
                            // SelectedItem stores the clicked item taken from the action's Item
                            // entry, not the action object itself.
                            IDataObject data = value["Item"] as IDataObject;
                            if (data != null && selectedItem != data)
                            {
                                selectedItem = data;
                                NotifyPropertyChanged("SelectedItem");

                                IDiagramItem targetItem = DiagramItem.CreateDiagramItem(selectedItem);

                                // Only nodes retarget the query; the node Id string must parse as
                                // a Guid, and setting TargetId starts a fetch when IsNotified is
                                // set.
                                if (targetItem != null && targetItem.DiagramItemType == DiagramItemType.Node)
                                {
                                    TargetId = new Guid((string)targetItem.Id);
                                }
                            }
                        }
                    });
            }
        }

        private IEnumerable<IDataObject> itemsToMerge;

        public IEnumerable<IDataObject> ItemsToMerge
        {
            get
            {
                return itemsToMerge;
            }
            set
            {
                if (itemsToMerge != value)
                {
                    itemsToMerge = value;
                    NotifyPropertyChanged("ItemsToMerge");
                }
            }
        }

        private IEnumerable<IDataObject> itemsToGlobalSnapshot;

        public IEnumerable<IDataObject> ItemsToGlobalSnapshot
        {
            get
            {
                return itemsToGlobalSnapshot;
            }
            set
            {
                if (itemsToGlobalSnapshot != value)
                {
                    itemsToGlobalSnapshot = value;
                    NotifyPropertyChanged("ItemsToGlobalSnapshot");
                }
            }
        }

        protected override bool InternalIsBusy
        {
            get
            {
                return base.InternalIsBusy;
            }
            set
            {
                // Setting true only writes to the base when not already busy, so repeated true
                // assignments cause no further base updates; false is always written through.
                if (value)
                {
                    if (!this.InternalIsBusy)
                        base.InternalIsBusy = true;
                }
                else
                {
                    base.InternalIsBusy = value;
                }
            }
        }

        protected override void FetchData()
        {
            if (IsNotified && hops > 0)
            {
                // Clears the displayed items while the new query runs.
                this.ItemsToGlobalSnapshot = new List<IDataObject>();

                AsyncDataCommand<IDataObject> command = new AsyncDataCommand<IDataObject>("Cyleno.Visualization.Library.DataProviders!NetworkDashboardProvider/GetVicinityNodesAndEdges", this.ConnectionSessionTicket, new ObservableDataModel());
                command.Parameters.Add("managedEntityId", targetId);
                command.Parameters.Add("hops", hops);
                command.Parameters.Add("showComputers", showComputers);

                // A fresh id per request; the lambda captures this local copy, while lastCallId
                // moves on if another request follows.
                Guid currentCallId = Guid.NewGuid();
                lastCallId = currentCallId;
                command.CommandCompleted += (s, args) =>
                {
                    HandleCommandCompleted(args, currentCallId);
                };
                Gateway.ExecuteAsync(command);
            }
            else
            {
                // With nothing notified or hops still 0, nothing is sent, so the busy flag is
                // reset here instead of in HandleCommandCompleted.
                InternalIsBusy = false;
            }
        }

        /// <summary>
        /// Unlike FetchData, this leaves the current snapshot in place while the query runs; it
        /// asks for computers only as ShowComputers says.
        /// </summary>
        protected override void FetchRefreshData()
        {
            if (IsNotified && hops > 0)
            {
                AsyncDataCommand<IDataObject> command = new AsyncDataCommand<IDataObject>("Cyleno.Visualization.Library.DataProviders!NetworkDashboardProvider/GetVicinityNodesAndEdges", this.ConnectionSessionTicket, new ObservableDataModel());
                command.Parameters.Add("managedEntityId", targetId);
                command.Parameters.Add("hops", hops);
                command.Parameters.Add("showComputers", showComputers);

                Guid currentCallId = Guid.NewGuid();
                lastCallId = currentCallId;
                command.CommandCompleted += (s, args) =>
                {
                    HandleCommandCompleted(args, currentCallId);
                };
                Gateway.ExecuteAsync(command);
            }
            else
            {
                InternalIsBusy = false;
            }
        }

        private void HandleCommandCompleted(AsyncDataCommandCompletedEventArgs<IEnumerable<IDataObject>> e, Guid callId)
        {
            // Responses from superseded requests fall through untouched, including their errors;
            // the busy flag is left for the latest request to clear.
            if (lastCallId == callId)
            {
                InternalIsBusy = false;

                if (e.Error == null)
                {
                    IEnumerable<IDataObject> result = e.Result;
                    this.ItemsToGlobalSnapshot = result;
                }
                else
                {
                    // Errors leave ItemsToGlobalSnapshot as it was before the response, which
                    // after FetchData is the empty list.
                    ErrorService.Handle(e.Error);

                    HandleError("FailedToFetchData", e.Error);
                }
            }
        }
    }
}

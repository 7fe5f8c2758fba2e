/*
 * Exported component that fetches the monitor hierarchy for the entity class it is given and
 * exposes the result as Root. Setting EntityClass, a refresh and initialization all go through
 * OnInitialized. That method issues an asynchronous query through Gateway only once the component
 * is initialized and the class has a fully qualified name other than the system entity's. The
 * completion callback either reports the error or stores the result in Root.
 */
#nullable restore
#pragma warning disable

using Microsoft.EnterpriseManagement.CompositionEngine;
using Microsoft.EnterpriseManagement.Presentation.DataAccess;
using System.ComponentModel.Composition;
using Cyleno.MP.Toolkit;
using Cyleno.Visualization.Library.Common.SCOM;

namespace Cyleno.Visualization.Library.DataQueries
{
    [Export]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    [ComponentBuildUpRequired]
    public class GetMonitorHierarchy : DataQueryComponentBase<GetMonitorHierarchy>
    {
        private IDataObject _entityClass;
        private IDataObject _root;
        public GetMonitorHierarchy()
        {
        }

        public IDataObject EntityClass
        {
            get => this._entityClass;
            set
            {
                // There is no equality check, so assigning the same class again issues another
                // query.
                this._entityClass = value;
                this.OnInitialized();
            }
        }

        public IDataObject Root
        {
            get => this._root;
            set
            {
                this._root = value;
                // A null result is stored without notification, so listeners are not told when
                // Root becomes null.
                if (null != this._root)
                {
                    this.OnPropertyChanged(nameof(this.Root));
                }
            }
        }
        protected override void OnRefreshAction()
        {
            this.OnInitialized();
        }

        protected override void OnInitialized()
        {
            if (this.IsReadyToFetchData)
            {
                // Nothing cancels an earlier request, so overlapping queries each set Root as they
                // complete.
                new GetMonitorHierarchyQuery(this._entityClass["FullyQualifiedName"].ToString())
                    .InvokeAsyncScalar<IDataObject>(this.Gateway, this.OnGetMonitorHierarchy);
            }
        }

        private void OnGetMonitorHierarchy(object sender, AsyncDataCommandCompletedEventArgs<IDataObject> args)
        {
            if (args.Error != null)
            {
                this.HandleError(args.Error, "Failed to get data.");
            }
            else
            {
                this.Root = args.Result;
            }
        }

        private bool IsReadyToFetchData => this.Initialized
                                           && (null != this._entityClass)
                                           && (null != this._entityClass["FullyQualifiedName"])
                                           && (this._entityClass["FullyQualifiedName"].ToString() != SCOMMPConstants.SystemEntityFQN);
    }
}

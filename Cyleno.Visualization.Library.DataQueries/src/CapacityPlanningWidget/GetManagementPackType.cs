/*
 * Looks up a management pack type from the fully qualified name of a base management pack type and
 * publishes it through ManagementPackType. Setting BaseManagementPackType reruns OnInitialized, so
 * a query starts once the component is initialized and a base object is present, whichever comes
 * last. The asynchronous result or error then arrives in GetManagementPackTypeCompleted.
 */
using System;
using System.ComponentModel.Composition;
using Microsoft.EnterpriseManagement.CompositionEngine;
using Microsoft.EnterpriseManagement.Presentation.DataAccess;
using Cyleno.MP.Toolkit;

namespace Cyleno.Visualization.Library.DataQueries.CapacityPlanningWidget
{
    [Export]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    [ComponentBuildUpRequired]
    class GetManagementPackType : DataQueryComponentBase<GetManagementPackType>
    {
        private IDataObject _baseManagementPackType;
        public IDataObject BaseManagementPackType
        {
            get
            {
                return _baseManagementPackType;
            }
            set
            {
                _baseManagementPackType = value;
                // Calling OnInitialized here makes a new base object start a lookup at once when
                // the component is already initialized; before that, IsReadyToFetchData holds it
                // back.
                this.OnInitialized();
            }
        }

        private IDataObject _managementPackType;
        public IDataObject ManagementPackType
        {
            get
            {
                return _managementPackType;
            }
            set
            {
                _managementPackType = value;
                OnPropertyChanged("ManagementPackType");
            }
        }

        bool IsReadyToFetchData
        {
            get
            {
                return Initialized && _baseManagementPackType != null;

            }
        }

        bool TryBeginQueryData()
        {
            if (IsReadyToFetchData)
            {
                new GetManagementPackTypeQuery(_baseManagementPackType.Property<string>("FullyQualifiedName"))
                    .InvokeAsyncScalar<IDataObject>(Gateway, GetManagementPackTypeCompleted);
            }
            // Returns true whether or not a query was started.
            return true;
        }


        void GetManagementPackTypeCompleted(object sender, AsyncDataCommandCompletedEventArgs<IDataObject> args)
        {
            if (args.Error != null)
            {
                HandleError(args.Error, "Failed to get Management Pack Type.");
            }
            else
            {
                // Assigning through the property raises the change notification that hands the
                // result to bindings.
                this.ManagementPackType = args.Result;
            }
        }

        protected override void OnInitialized()
        {
            try
            {
                this.TryBeginQueryData();
            }
            catch (Exception ex)
            {
                this.TraceWriteLine(ex.ToString());
            }
        }

    }

}

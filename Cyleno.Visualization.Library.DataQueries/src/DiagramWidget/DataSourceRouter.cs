/*
 * Connects bindings to a keyed observable dictionary of data objects. Callers set the write-only
 * Items* properties to merge, remove or snapshot objects. The dictionary's CollectionChanged
 * events come back out as AddedItems, RemovedItems or ReplacedItems property notifications. Notify
 * must run first to build the dictionary from KeyPropertyName, and ErrorService must be injected
 * before any setter runs, since each operation goes through ErrorService.Run. Failures surface as
 * LastError instead of propagating.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Linq;
using Microsoft.EnterpriseManagement.CompositionEngine;
using Microsoft.EnterpriseManagement.Instrumentation.ErrorHandling;
using Microsoft.EnterpriseManagement.Presentation.Collections;
using Microsoft.EnterpriseManagement.Presentation.Controls;
using Microsoft.EnterpriseManagement.Presentation.Controls.Diagram;
using Microsoft.EnterpriseManagement.Presentation.DataAccess;
using Unity;
using Cyleno.MP.Toolkit.Logging;
using Cyleno.Visualization.Library.Common.SCOM;

namespace Cyleno.Visualization.Library.DataQueries.DiagramWidget
{
    [Export]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    [ComponentBuildUpRequired]
    public class DataSourceRouter : IDataSourceRouter, INotifyPropertyChanged, INotifyInitialized
    {
        private readonly ILogger Logger;
        /// <summary>
        /// Last non-empty batches reported by the dictionary; an empty or null batch leaves the
        /// previous one in place.
        /// </summary>
        private IEnumerable<IDataObject> addedItems;
        private IEnumerable<IDataObject> replacedItems;
        private IEnumerable<IDataObject> removedItems;

        #region Private fields

        /// <summary>
        /// Holds a data object built by GetBusyDataObject rather than a bool, so bindings read busy
        /// state as a data object.
        /// </summary>
        private IDataObject isBusy;
        private Exception lastError;

        #endregion

        #region Ctor

        public DataSourceRouter()
        {
            Logger = LoggingProvider.Instance.GetLogger(this);
        }

        #endregion

        #region IDataSourceRouter Members

        public string KeyPropertyName { get; set; }

        /// <summary>
        /// Acts as a write-only command: the getter returns null and only the setter does work.
        /// Nothing happens for a null or empty value, or before Notify has created the dictionary.
        /// </summary>
        public IEnumerable<IDataObject> ItemsToMerge
        {
            get => null;
            set
            {
                if (value != null && value.Count() > 0 && dataSource != null)
                {
                    IRunResult result = ErrorService.Run(() =>
                    {
                        IsBusy = SCOMCommonXsdTypes.GetBusyDataObject(true);

                        // Any CollectionChanged event this raises is handled by
                        // OnDataSourceCollectionChanged, which republishes the affected items.
                        dataSource.Merge(value);

                    });

                    // Runs outside the guarded action, so busy is cleared even when Merge throws.
                    // For example, a failing merge gives IsBusy false, then LastError wrapping the
                    // exception under "FailedToMergeItems".
                    IsBusy = SCOMCommonXsdTypes.GetBusyDataObject(false);

                    if (result.Failed)
                    {
                        HandleError("FailedToMergeItems", result.Exception);
                    }
                }
            }
        }

        public IEnumerable<IDataObject> ItemsToRemove
        {
            get => null;
            set
            {
                if (value != null && value.Count() > 0 && dataSource != null)
                {
                    IRunResult result = ErrorService.Run(() =>
                    {
                        IsBusy = SCOMCommonXsdTypes.GetBusyDataObject(true);

                        dataSource.Remove(value);

                    });

                    IsBusy = SCOMCommonXsdTypes.GetBusyDataObject(false);

                    if (result.Failed)
                    {
                        HandleError("FailedToRemoveItems", result.Exception);
                    }
                }
            }
        }

        /// <summary>
        /// Unlike the other command setters, this has no count check, so an empty sequence still
        /// reaches Snapshot with global scope.
        /// </summary>
        public IEnumerable<IDataObject> ItemsToGlobalSnapshot
        {
            get => null;
            set
            {
                if (value != null && dataSource != null)
                {
                    IRunResult result = ErrorService.Run(() =>
                    {
                        IsBusy = SCOMCommonXsdTypes.GetBusyDataObject(true);

                        dataSource.Snapshot(SnapshotScope.Global, value);

                    });

                    IsBusy = SCOMCommonXsdTypes.GetBusyDataObject(false);

                    if (result.Failed)
                    {
                        HandleError("FailedToTakeGlobalSnapshot", result.Exception);
                    }
                }
            }
        }

        /// <summary>
        /// Same flow as ItemsToMerge, but takes an item-scoped snapshot of the given objects.
        /// </summary>
        public IEnumerable<IDataObject> ItemsToItemSnapshot
        {
            get => null;
            set
            {
                if (value != null && value.Count() > 0 && dataSource != null)
                {
                    IRunResult result = ErrorService.Run(() =>
                    {
                        IsBusy = SCOMCommonXsdTypes.GetBusyDataObject(true);

                        dataSource.Snapshot(SnapshotScope.Item, value);

                    });

                    IsBusy = SCOMCommonXsdTypes.GetBusyDataObject(false);

                    if (result.Failed)
                    {
                        HandleError("FailedToTakeItemSnapshot", result.Exception);
                    }
                }
            }
        }

        /// <summary>
        /// The setter ignores its value; the exposed collection changes only when Notify replaces
        /// the dictionary.
        /// </summary>
        public IEnumerable<IDataObject> DataSource
        {
            get => dataSource;
            set { }
        }

        /// <summary>
        /// Keyed by the value of the KeyPropertyName property, which DataObjectKeyFinder extracts
        /// from each object.
        /// </summary>
        private ObservableDictionary<object, IDataObject> dataSource;

        /// <summary>
        /// Stores the batch and raises PropertyChanged inside ErrorService.Run, so an exception
        /// from a subscriber becomes LastError.
        /// </summary>
        public IEnumerable<IDataObject> AddedItems
        {
            get => addedItems;
            set
            {
                if (value != null && value.Count() > 0)
                {
                    IRunResult result = ErrorService.Run(() =>
                    {
                        addedItems = value;

                        NotifyPropertyChanged("AddedItems");

                    });

                    if (result.Failed)
                    {
                        HandleError("FailedToNotifyAddedItems", result.Exception);
                    }
                }
            }
        }

        public IEnumerable<IDataObject> RemovedItems
        {
            get => removedItems;
            set
            {
                if (value != null && value.Count() > 0)
                {
                    IRunResult result = ErrorService.Run(() =>
                    {
                        removedItems = value;

                        NotifyPropertyChanged("RemovedItems");

                    });

                    if (result.Failed)
                    {
                        HandleError("FailedToNotifyRemovedItems", result.Exception);
                    }
                }
            }
        }

        public IEnumerable<IDataObject> ReplacedItems
        {
            get => replacedItems;
            set
            {
                if (value != null && value.Count() > 0)
                {
                    IRunResult result = ErrorService.Run(() =>
                    {
                        replacedItems = value;

                        NotifyPropertyChanged("ReplacedItems");

                    });

                    if (result.Failed)
                    {
                        HandleError("FailedToNotifyReplacedItems", result.Exception);
                    }
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises PropertyChanged on every assignment, even when the same value is set again.
        /// </summary>
        public IDataObject IsBusy
        {
            get => isBusy;
            protected set
            {
                isBusy = value;
                NotifyPropertyChanged("IsBusy");
            }
        }

        /// <summary>
        /// A null value is ignored, so once set, LastError can only be replaced by another error,
        /// not cleared.
        /// </summary>
        public Exception LastError
        {
            get => lastError;
            set
            {
                if (value != null)
                {
                    lastError = value;
                    NotifyPropertyChanged("LastError");
                }
            }
        }

        #endregion

        #region Protected methods

        /// <summary>
        /// Reads KeyPropertyName at call time, so it must be set first. Each call builds a new
        /// empty dictionary, hooks its change event and announces DataSource so bindings pick up
        /// the new instance.
        /// </summary>
        public void Notify()
        {
            IKeyFinder<object, IDataObject> keyFinder = new DataObjectKeyFinder(KeyPropertyName);

            dataSource = new ObservableDictionary<object, IDataObject>(keyFinder);

            dataSource.CollectionChanged += OnDataSourceCollectionChanged;

            NotifyPropertyChanged("DataSource");
        }

        protected void NotifyPropertyChanged(string propertyName)
        {
            PropertyChangedEventArgs e = new PropertyChangedEventArgs(propertyName);

            OnPropertyChanged(e);
        }

        /// <summary>
        /// Invokes subscribers synchronously with this router as the sender; with no subscribers
        /// the call does nothing.
        /// </summary>
        protected virtual void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, e);
            }
        }

        /// <summary>
        /// Maps each dictionary change to one notifying property. Move and Reset actions fall
        /// through the switch and publish nothing. Replace publishes only the new items, not the
        /// ones they replaced.
        /// </summary>
        protected virtual void OnDataSourceCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            IRunResult result = ErrorService.Run(() =>
            {
                switch (e.Action)
                {
                    case NotifyCollectionChangedAction.Add:

                        // Goes through the AddedItems setter, which has its own Run guard, so a
                        // subscriber failure there is reported as "FailedToNotifyAddedItems"
                        // rather than by this method.
                        AddedItems = e.NewItems<IDataObject>();

                        break;

                    case NotifyCollectionChangedAction.Remove:

                        RemovedItems = e.OldItems<IDataObject>();

                        break;

                    case NotifyCollectionChangedAction.Replace:

                        ReplacedItems = e.NewItems<IDataObject>();

                        break;

                }
            });

            if (result.Failed)
            {
                HandleError("FailedToNotifyCollectionChanged", result.Exception);
            }
        }

        #endregion

        /// <summary>
        /// The header names the failed operation, and assigning LastError raises its
        /// PropertyChanged notification.
        /// </summary>
        private void HandleError(string header, Exception e)
        {
            LastError = new DashboardException(header, e);
        }

        IDisplayErrorService errorService;

        /// <summary>
        /// Injected by Unity. A null value throws ArgumentNullException, because every guarded
        /// operation calls ErrorService.Run.
        /// </summary>
        [Unity.DependencyAttribute]
        public IDisplayErrorService ErrorService
        {
            get
            {
                return errorService;
            }

            set
            {
                if (value is null)
                {
                    throw new ArgumentNullException(nameof(value));
                }

                errorService = value;
            }
        }
    }
}

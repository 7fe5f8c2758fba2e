namespace Cyleno.Visualization.Library.DataQueries.PerformanceWidget
{
    using System;
    using System.Collections.Generic;
    using System.Collections.Specialized;
    using System.ComponentModel;
    using System.Diagnostics.CodeAnalysis;
    using System.Threading;
    using Microsoft.EnterpriseManagement.CompositionEngine;
    using Microsoft.EnterpriseManagement.Instrumentation.ErrorHandling;
    using Microsoft.EnterpriseManagement.Monitoring.DataProviders;
    using Microsoft.EnterpriseManagement.Monitoring.UnitComponents.SmartObjects;
    using Microsoft.EnterpriseManagement.Presentation.DataAccess;
    using Unity;
    using Cyleno.Visualization.Library.Common.SCOM;

    /// <summary>
    /// Base Data Component.
    /// </summary>
    public abstract class BaseDataComponent : INotifyPropertyChanged, INotifyInitialized
    {
        /// <summary>
        /// Default key property
        /// </summary>
        public static readonly string DefaultKeyProperty = "Id";

        /// <summary>
        /// How long to wait before doing work.
        /// 
        /// The goal here is to allow
        /// caller to try to change any properties
        /// it wants to change without triggering a work query.
        /// To do this, we add in a delay that checks for a configuration from a caller.
        /// If the caller queries faster than the tick interval, every tick interval passes, and the 
        /// configuration is complete, the operation is triggered.
        /// 
        /// The suggested interval is 200 and the interval cannot be 0.
        /// </summary>
        private const long TickIntervalInMilliSeconds = 200;

        /// <summary>
        /// Delay Work Timer.
        /// </summary>
        private Timer delayWorkTimer = null;

        /// <summary>
        /// Whether the component is busy or not.
        /// </summary>
        private bool busyState = false;

        /// <summary>
        /// Whether this component has been notified. 
        /// We have to handle the odd way that the UX
        /// team initializes their data components.
        /// </summary>
        private bool isNotified = false;

        /// <summary>
        /// IsBusy state.
        /// </summary>
        private IDataObject isBusy = SCOMCommonXsdTypes.GetBusyDataObject(false);

        /// <summary>
        /// Last error.
        /// </summary>
        private IDataObject lastError = null;

        /// <summary>
        /// At time 0, the data component loads. This sets off the filtered property.
        /// If the caller wants, it can set off the refresh property. This class
        /// assumes that when the caller sets off refresh the data configuration is
        /// ready to go, so it fires off the TriggerRefresh event.
        /// </summary>
        private IDataObject refresh = null;

        /// <summary>
        /// Connection session ticket.
        /// </summary>
        private string connectionSessionTicket;

        /// <summary>
        /// The lock.
        /// </summary>
        private readonly object componentLock;

        /// <summary>
        /// Initializes a new instance of the <see cref="BaseDataComponent" /> class.
        /// </summary>
        public BaseDataComponent()
        {
            // The context is captured on the constructing thread. Later work posted or sent to it
            // goes back to that thread. A component built on a thread with no context leaves this
            // null, and all callbacks run inline on whichever thread raises them.
            this.componentLock = new object();
            this.synchronizationContext = SynchronizationContext.Current;
        }

        /// <summary>
        /// Finalizes an instance of the <see cref="BaseDataComponent" /> class.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1063:ImplementIDisposableCorrectly", Justification = "Ignore")]
        ~BaseDataComponent()
        {
            // We should not throw away our background resources before we lose a context where those background resources might need to call back.
            if (this.synchronizationContext != null)
            {
                // A finalizer runs on the finalizer thread, so the busy reset is posted back to
                // the captured context, where PropertyChanged subscribers expect to be called.
                this.synchronizationContext.Post(
                    (a) =>
                    {
                        // Lock any attempt to start work.
                        this.SetBusy(false);
                    },
                    null);

                // Do not release, we want to make sure that the context doesn't try to release. We'll let it to close the resources later.
            }
            else
            {
                // If there is no context, we release resources.
                this.SetBusy(false);
            }
        }

        /// <summary>
        /// PropertyChanged Event.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Gets or sets the data gateway.
        /// </summary>
        [Dependency]
        public IDataGateway Gateway { get; set; }

        /// <summary>
        /// Gets or sets the data error service.
        /// </summary>
        [Dependency]
        public IDisplayErrorService ErrorService { get; set; }

        /// <summary>
        /// Gets or sets the connection session ticket.
        /// </summary>
        public string ConnectionSessionTicket
        {
            get
            {
                return this.connectionSessionTicket;
            }

            set
            {
                // Null is ignored, so once a ticket is set it cannot be cleared through this
                // setter.
                if (value != null)
                {
                    if (value != this.connectionSessionTicket)
                    {
                        this.connectionSessionTicket = value;
                    }
                }
            }
        }

        /// <summary>
        /// Gets IsBusy, the busy status of this component.
        /// </summary>
        public IDataObject IsBusy
        {
            get
            {
                return this.isBusy;
            }
        }

        /// <summary>
        /// Gets or sets Refresh.
        /// This is an incrementing counter.
        /// </summary>
        public IDataObject Refresh
        {
            get
            {
                return this.refresh;
            }

            set
            {
                // Null is ignored. Every non-null assignment triggers a refresh, even one that
                // repeats the current value.
                if (value != null)
                {
                    this.refresh = value;
                    // TriggerRefresh runs at once on the setter's thread and is not delayed by the
                    // work timer.
                    this.TriggerRefresh();
                }
            }
        }

        /// <summary>
        /// Gets LastError
        /// </summary>
        public IDataObject LastError
        {
            get
            {
                return this.lastError;
            }
        }

        /// <summary>
        /// Gets IsNotified.
        /// We have to handle the odd way that the UX
        /// team initializes their data components.
        /// </summary>
        public bool IsNotified
        {
            get
            {
                return this.isNotified;
            }

            set
            {
                // This raises no PropertyChanged.
                if (this.isNotified != value)
                {
                    this.isNotified = value;
                }
            }
        }

        /// <summary>
        /// Gets the synchronization context.
        /// </summary>
        public SynchronizationContext synchronizationContext
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the component lock.
        /// </summary>
        protected object ComponentLock
        {
            get
            {
                return this.componentLock;
            }
        }

        public void Notify()
        {
            // Marking notified and then starting the timer means work begins only after the 200 ms
            // quiet period. Repeated calls only push that out.
            this.IsNotified = true;
            this.StartWork();
        }

        /// <summary>
        /// Compares Lists for Equality.
        /// </summary>
        /// <returns>True if equal false otherwise.</returns>
        public bool EqualValueDefinitionLists(IEnumerable<IDataObject> list1, IEnumerable<IDataObject> list2)
        {
            // Two null lists are equal, and one null list is never equal to a non-null one.
            if (list1 == null && list2 == null)
            {
                return true;
            }

            if (list1 == null || list2 == null)
            {
                return false;
            }

            List<ValueDefinition> transformedList1 = ValueDefinition.ConvertIEnumerableIDataObjectToValueDefinitionList(list1, true, true);
            List<ValueDefinition> transformedList2 = ValueDefinition.ConvertIEnumerableIDataObjectToValueDefinitionList(list2, true, true);

            // Compare how many items are in each set
            if (transformedList1.Count != transformedList2.Count)
            {
                return false;
            }

            using (List<ValueDefinition>.Enumerator currentOne = transformedList1.GetEnumerator())
            using (List<ValueDefinition>.Enumerator currentTwo = transformedList2.GetEnumerator())
            {
                while (currentOne.MoveNext())
                {
                    // The counts are equal at this point, so the second enumerator always has an
                    // item to match the first.
                    currentTwo.MoveNext();

                    // ValueDefinition must implement IComparable, or this cast throws
                    // InvalidCastException. Items are compared in pairs in the order the converted
                    // lists hold them.
                    if (((IComparable)currentOne.Current).CompareTo(currentTwo.Current) != 0)
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Protected Methods.
        /// </summary>
        /// <param name="lastError">The last error.  This needs to be null when loaded in the mp.</param>
        protected void SetLastError(IDataObject lastError)
        {
            this.lastError = lastError;
            // LastError is raised on the calling thread and is not marshaled to the captured
            // context.
            this.NotifyPropertyChanged("LastError");
        }

        /// <summary>
        /// Creates a projection of a data object collection. Projection columns list must be a subset of the base collections properties or this method will throw an exception.
        /// </summary>
        /// <param name="dataModel">Dependency injected data model.</param>
        /// <param name="dataObjectCollection">Collection of data objects to project.</param>
        /// <param name="projectionColumns">Columns on the data type to make a 'copy' of.</param>
        /// <returns>Projected result.</returns>
        protected IDataObjectCollection CreateProjectedCollection(IDataModel dataModel, IEnumerable<IDataObject> dataObjectCollection, List<string> projectionColumns)
        {
            if (dataModel == null)
            {
                throw new ArgumentNullException("dataModel");
            }

            // A null source collection returns null, not an empty collection.
            IDataObjectCollection projectedCollection = null;

            if (dataObjectCollection != null)
            {
                projectedCollection = dataModel.CreateCollection();

                foreach (IDataObject dataObject in dataObjectCollection)
                {
                    // Types are matched by name in the given model, so an object from another
                    // model whose type name exists here is accepted.
                    IDataType dataType = dataModel.Types[dataObject.Type.Name];

                    if (dataType == null)
                    {
                        throw new ArgumentException("All data objects in dataObjectCollection must be created from given dataModel");
                    }

                    IDataObject newDataObject = dataModel.CreateInstance(dataType);

                    // projectionColumns must not be null. An empty list copies every property of
                    // the object's type.
                    if (projectionColumns.Count != 0)
                    {
                        foreach (string valueDefinitionProjectionColumn in projectionColumns)
                        {
                            // Columns are checked for each object. A failure partway through
                            // throws after some copies were made, and nothing is returned.
                            if (dataType.Properties[valueDefinitionProjectionColumn] == null)
                            {
                                throw new ArgumentException("All projection columns must be properties that exist on the data type");
                            }
                            else
                            {
                                newDataObject[valueDefinitionProjectionColumn] = dataObject[valueDefinitionProjectionColumn];
                            }
                        }
                    }
                    else
                    {
                        foreach (IDataProperty dataProperty in dataObject.Type.Properties)
                        {
                            newDataObject[dataProperty.Name] = dataObject[dataProperty.Name];
                        }
                    }

                    projectedCollection.Add(newDataObject);
                }
            }

            return projectedCollection;
        }

        /// <summary>
        /// Deep copies a Data Type, taking care to maintain an ancestor relationship if a given data type has a base type.  It does not maintain any data agreements the type is associated with such as it's SDKType or MPTypeId.
        /// </summary>
        /// <param name="dataModel">The data model that the data is associated with.</param>
        /// <param name="dataType">The data type being copied.</param>
        /// <param name="excludedProperties">The list of properties to exclude from the deep copy.</param>
        /// <returns>The copied data type.</returns>
        protected IDataType DeepCopyIDataType(IDataModel dataModel, IDataType dataType, IList<string> excludedProperties)
        {
            // Check to see if the type has been deep copied already.
            IDataType newDataType;
            // A type that already exists under this name is reused unchanged, and
            // excludedProperties is not applied to it.
            if (dataModel.Types[dataType.Name] != null)
            {
                newDataType = dataModel.Types[dataType.Name];
            }
            else
            {
                // If there is a base type, then make sure that it exists.
                if (dataType.BaseType != null && dataModel.Types[dataType.BaseType.Name] == null)
                {
                    // The base type is copied first because Create with a base name needs that
                    // base to exist in the model already. This recurses up to the root type, using
                    // the same exclusions at each level.
                    this.DeepCopyIDataType(dataModel, dataType.BaseType, excludedProperties);
                }

                if (dataType.BaseType != null)
                {
                    newDataType = dataModel.Types.Create(dataType.Name, dataType.BaseType.Name);
                }
                else
                {
                    // It has no base type, so it's a straightforward copy.
                    newDataType = dataModel.Types.Create(dataType.Name);
                }

                // Goes through the data type, pulling all properties over.
                // We don't have to worry about pulling the base type over, since that's taken care of in type creation. 
                foreach (IDataProperty propertyToCopy in dataType.Properties)
                {
                    // Properties already on the new type, such as those the base type brings, are
                    // skipped. For example, with base A {Id} and derived B {Id, Value}, A is
                    // created with Id, then B is created over A and only Value is added.
                    if (newDataType.Properties[propertyToCopy.Name] == null)
                    {
                        if (!excludedProperties.Contains(propertyToCopy.Name))
                        {
                            newDataType.Properties.Create(propertyToCopy.Name, propertyToCopy.Type);
                        }
                    }
                }
            }

            return newDataType;
        }

        /// <summary>
        /// Deep copies data objects.
        /// </summary>
        /// <param name="dataModel">Dependency injected data model.</param>
        /// <param name="dataObject">Data object to copy.</param>
        /// <param name="excludedProperties">Properties to exclude from the data type copy.  If this is null, all properties not explicitly needing deep copy are maintained.</param>
        /// <param name="timeSinceBaseDateTimeProperties">The list of properties to exclude from the deep copy.</param>
        /// <param name="associatedTimeSinceBaseDateTimeObjects">The list of time since base date time objects to exclude from the deep copy.</param>
        /// <param name="processedObjects">Helper dictionary for recursion loop detection - don't send anything.</param>
        /// <returns>The deep copy of the data object.</returns>
        protected IDataObject DeepCopyIDataObject(IDataModel dataModel, IDataObject dataObject, IList<string> excludedProperties, IList<string> timeSinceBaseDateTimeProperties, List<TimeSinceBaseDateTime> associatedTimeSinceBaseDateTimeObjects, Dictionary<IDataObject, IDataObject> processedObjects = null)
        {
            if (dataModel == null)
            {
                throw new ArgumentNullException("dataModel");
            }

            if (dataObject == null)
            {
                throw new ArgumentNullException("dataObject");
            }

            // Only the outermost call creates the dictionary. Every recursive call shares it, so
            // an object reached twice in one copy maps to a single copy.
            if (processedObjects == null)
            {
                processedObjects = new Dictionary<IDataObject, IDataObject>();
            }

            // Detect Loop Recursion
            IDataObject processedObject;
            // A hit returns the copy already made, which may still be filling in if it is an
            // ancestor in the current recursion.
            if (processedObjects.TryGetValue(dataObject, out processedObject))
            {
                return processedObject;
            }

            bool useLastDateTime = timeSinceBaseDateTimeProperties != null && associatedTimeSinceBaseDateTimeObjects != null;
            IDataType dataType = null;

            IDataObject newDataObject = null;

            // Looking up and creating the type by name happens under a lock on the model, so two
            // copies running together cannot both create the same type name. Creating the instance
            // happens outside the lock.
            lock (dataModel)
            {
                dataType = dataModel.Types[dataObject.Type.Name];
                if (dataType == null)
                {
                    // This copies the caller's exclusion list, so the AddRange below never changes
                    // the caller's list. A null list means nothing is excluded.
                    List<string> collectionExcludedProperties = excludedProperties == null ? new List<string>() : new List<string>(excludedProperties);
                    if (useLastDateTime)
                    {
                        // Time properties are left out of the type copy so they can be recreated
                        // just below with the IDataObject type.
                        collectionExcludedProperties.AddRange(timeSinceBaseDateTimeProperties);
                    }

                    dataType = this.DeepCopyIDataType(dataModel, dataObject.Type, collectionExcludedProperties);

                    if (useLastDateTime)
                    {
                        // The TimeSinceBaseDateTime properties must be objects specifically
                        // to get around SCOM's auto conversion when passed as parameters
                        foreach (string timeSinceBaseDateTimeProperty in timeSinceBaseDateTimeProperties)
                        {
                            // These properties are added only when this call creates the type. If
                            // the type name already exists in the model, it is reused as is. It
                            // therefore has to have been created earlier with the same time
                            // property settings, or these slots will be missing.
                            dataType.Properties.Create(timeSinceBaseDateTimeProperty, typeof(IDataObject));
                        }
                    }
                }
            }

            newDataObject = dataModel.CreateInstance(dataType);
            // The source is registered before its properties are walked, so a reference cycle back
            // to this object finds this copy in the dictionary and returns it instead of recursing
            // forever. Moving this below the property loop would break that.
            processedObjects.Add(dataObject, newDataObject);
            // This walks the new type's properties, not the source's, so excluded properties are
            // never copied.
            foreach (IDataProperty dataProperty in newDataObject.Type.Properties)
            {
                if (dataObject[dataProperty.Name] == null)
                {
                    newDataObject[dataProperty.Name] = dataObject[dataProperty.Name];
                }
                else
                {
                    if (useLastDateTime && timeSinceBaseDateTimeProperties.Contains(dataProperty.Name))
                    {
                        // The source value of a time property must be a DateTime; any other
                        // non-null value throws InvalidCastException here.
                        TimeSinceBaseDateTime timeSinceBaseDateTime = new TimeSinceBaseDateTime((DateTime)dataObject[dataProperty.Name]);
                        newDataObject[dataProperty.Name] = timeSinceBaseDateTime;
                        // The caller's list collects every TimeSinceBaseDateTime this copy
                        // creates.
                        associatedTimeSinceBaseDateTimeObjects.Add(timeSinceBaseDateTime);
                    }
                    else if (typeof(IDataObject).IsInstanceOfType(dataObject[dataProperty.Name]))
                    {
                        // Recursive call for inner objects.
                        newDataObject[dataProperty.Name] = this.DeepCopyIDataObject(dataModel, dataObject[dataProperty.Name] as IDataObject, new List<string>(), new List<string>(), new List<TimeSinceBaseDateTime>(), processedObjects);
                    }
                    else
                    {
                        // Other values are assigned as they are, so a mutable reference value is
                        // shared by the source and the copy.
                        newDataObject[dataProperty.Name] = dataObject[dataProperty.Name];
                    }
                }
            }

            return newDataObject;
        }

        /// <summary>
        /// Deep updates an I data object.
        /// </summary>
        /// <param name="dataModel">Dependency injected data model.</param>
        /// <param name="sourceDataObject">The source data object.</param>
        /// <param name="targetDataObject">The target data object.</param>
        /// <param name="timeSinceBaseDateTimeProperties">The time since base date time properties.</param>
        /// <param name="associatedTimeSinceBaseDateTimeObjects">The associated time since base date time objects.</param>
        /// <exception cref="System.ArgumentNullException">
        /// dataModel
        /// or
        /// sourceDataObject
        /// or
        /// targetDataObject
        /// </exception>
        protected void DeepUpdateIDataObject(IDataModel dataModel, IDataObject sourceDataObject, IDataObject targetDataObject, IList<string> timeSinceBaseDateTimeProperties, List<TimeSinceBaseDateTime> associatedTimeSinceBaseDateTimeObjects)
        {
            if (dataModel == null)
            {
                throw new ArgumentNullException("dataModel");
            }

            if (sourceDataObject == null)
            {
                throw new ArgumentNullException("sourceDataObject");
            }

            if (targetDataObject == null)
            {
                throw new ArgumentNullException("targetDataObject");
            }

            IDataType sourceDataType = sourceDataObject.Type;
            IDataType targetDataType = targetDataObject.Type;

            foreach (IDataProperty sourceDataProperty in sourceDataType.Properties)
            {
                // Only properties that exist by name on both types are touched. Target properties
                // the source lacks keep their values.
                if (targetDataType.Properties[sourceDataProperty.Name] != null)
                {
                    if (sourceDataObject[sourceDataProperty.Name] != null)
                    {
                        // associatedTimeSinceBaseDateTimeObjects must not be null whenever
                        // timeSinceBaseDateTimeProperties names a property present on both types.
                        if (timeSinceBaseDateTimeProperties != null && timeSinceBaseDateTimeProperties.Contains(sourceDataProperty.Name))
                        {
                            // An existing TimeSinceBaseDateTime in the target is kept, and only
                            // its base time is reset. A new one is created only when the target
                            // has none.
                            TimeSinceBaseDateTime currentTimeSinceBaseDateTime = targetDataObject[sourceDataProperty.Name] as TimeSinceBaseDateTime;

                            // A non-null source value that is not a DateTime falls back to
                            // DateTime.MinValue instead of throwing.
                            DateTime baseDateTime = DateTime.MinValue;
                            if ((sourceDataObject[sourceDataProperty.Name] as DateTime?).HasValue)
                            {
                                baseDateTime = (DateTime)sourceDataObject[sourceDataProperty.Name];
                            }

                            if (currentTimeSinceBaseDateTime != null)
                            {
                                currentTimeSinceBaseDateTime.SetBaseTime(baseDateTime);
                                associatedTimeSinceBaseDateTimeObjects.Add(currentTimeSinceBaseDateTime);
                            }
                            else
                            {
                                currentTimeSinceBaseDateTime = new TimeSinceBaseDateTime(baseDateTime);
                                targetDataObject[sourceDataProperty.Name] = currentTimeSinceBaseDateTime;
                                associatedTimeSinceBaseDateTimeObjects.Add(currentTimeSinceBaseDateTime);
                            }
                        }
                        else if (typeof(IDataObject).IsInstanceOfType(sourceDataObject[sourceDataProperty.Name]))
                        {
                            // Recursive call for inner objects.
                            targetDataObject[sourceDataProperty.Name] = this.DeepCopyIDataObject(dataModel, sourceDataObject[sourceDataProperty.Name] as IDataObject, new List<string>(), new List<string>(), new List<TimeSinceBaseDateTime>());
                        }
                        else if (targetDataObject[sourceDataProperty.Name] != sourceDataObject[sourceDataProperty.Name])
                        {
                            targetDataObject[sourceDataProperty.Name] = sourceDataObject[sourceDataProperty.Name];
                        }
                    }
                    else
                    {
                        // A null source value clears the target, including time properties.
                        targetDataObject[sourceDataProperty.Name] = null;
                    }
                }
            }
        }

        /// <summary>
        /// Generally this is fired off when we want to check to see if
        /// we are ready to do some data work. We don't want to fire
        /// off the work for EVERY PROPERTY CHANGE. So, instead, we 
        /// wait TimerIntervalInMilliseconds before we check to see 
        /// if we are ready to do work.
        /// </summary>
        protected void StartWork()
        {
            // Work is not run here. It only starts or restarts the 200 ms one-shot timer.
            this.ResetTimer();
        }

        /// <summary>
        /// This is the internal callback that starts the actual data work.
        /// </summary>
        protected virtual void DoWork()
        {
        }

        /// <summary>
        /// Notify the Property Changed event.
        /// </summary>
        /// <param name="propertyName">The name of the property being changed.</param>
        protected void NotifyPropertyChanged(string propertyName)
        {
            if (propertyName == null)
            {
                throw new ArgumentNullException("propertyName");
            }

            PropertyChangedEventArgs e = new PropertyChangedEventArgs(propertyName);
            try
            {
                if (this.PropertyChanged != null)
                {
                    // Handlers run on whatever thread calls this method.
                    this.PropertyChanged(this, e);
                }
            }

            // The Wall Widget causes a null pointer exception because the data isn't bound after it has been disposed.
            catch (NullReferenceException)
            {
            }
        }

        /// <summary>
        /// Sets whether this component is busy.
        /// </summary>
        /// <param name="isBusyState">True if busy, false otherwise.</param>
        protected void SetBusy(bool isBusyState)
        {
            // PropertyChanged is raised only when the state actually changes. Each change replaces
            // IsBusy with a new data object instead of changing the old one.
            if (this.busyState != isBusyState)
            {
                this.busyState = isBusyState;
                this.isBusy = SCOMCommonXsdTypes.GetBusyDataObject(this.busyState);
                this.NotifyPropertyChanged("IsBusy");
            }
        }

        /// <summary>
        /// Retrieves whether this model is currently marked as busy.
        /// </summary>
        /// <returns>Whether this model is currently marked as busy or not.</returns>
        protected bool GetBusy()
        {
            return this.busyState;
        }

        /// <summary>
        /// Handle error.
        /// </summary>
        /// <param name="header">Error header.</param>
        /// <param name="e">Exception.</param>
        protected virtual void HandleError(string header, Exception e)
        {
            if (header == null)
            {
                throw new ArgumentNullException("header");
            }

            if (e == null)
            {
                throw new ArgumentNullException("e");
            }

            // ErrorService is set by Unity injection and must be resolved before any error is
            // handled. The error reaches the service before LastError changes.
            this.ErrorService.Handle(e);
            this.SetLastError(SCOMCommonXsdTypes.GetErrorDataObject(header, e.ToString()));
        }

        /// <summary>
        /// This is the "subclass" implementation call to tell the model that to start refreshing due to a Refresh event.
        /// This is called after all events are finished and the subclass is ready to be refreshed.
        /// </summary>
        protected virtual void TriggerRefresh()
        {
        }

        /// <summary>
        /// Called whenever the model is refreshed.
        /// Update your datamodel with the latest configuration.
        /// </summary>
        protected virtual void ConfigurationChanged()
        {
        }

        /// <summary>
        /// At various times, you may wish to attach and detach from collection
        /// change triggers and property change triggers. Rather than operate on
        /// a specific type, this function will operate on any IDataObject
        /// and perform the operations appropriately. Use this version 
        /// if you are initially attaching and detaching from both the
        /// collection itself and its data (such as in an IDataObjectCollection).
        /// 
        /// This includes the idea that the following events may occur:
        /// 
        /// NotifyCollectionChangedEventHandler
        /// PropertyChangedEventHandler
        /// </summary>
        /// <param name="oldCollection">The collection of which we are disconnecting.</param>
        /// <param name="newCollection">The collection of which we are connecting.</param>
        /// <param name="notifyCollectionChangedEventHandler">The collection changed handler.</param>
        /// <param name="propertyChangedEventHandler">The property change handler.</param>
        protected void UpdateCollectionChangedDelegateInformation(IEnumerable<IDataObject> oldCollection, IEnumerable<IDataObject> newCollection, NotifyCollectionChangedEventHandler notifyCollectionChangedEventHandler, PropertyChangedEventHandler propertyChangedEventHandler)
        {
            INotifyCollectionChanged oldCollectionAsNotifiable = oldCollection as INotifyCollectionChanged;
            // The old collection is detached before the new one is attached. Passing the same
            // collection as both old and new therefore leaves exactly one subscription, not two. A
            // null handler skips that kind of wiring.
            if (oldCollectionAsNotifiable != null && notifyCollectionChangedEventHandler != null)
            {
                oldCollectionAsNotifiable.CollectionChanged -= notifyCollectionChangedEventHandler;
            }

            if (oldCollection != null)
            {
                foreach (IDataObject dataObject in oldCollection)
                {
                    INotifyPropertyChanged propertyChangedSource = dataObject as INotifyPropertyChanged;
                    if (propertyChangedSource != null && propertyChangedEventHandler != null)
                    {
                        propertyChangedSource.PropertyChanged -= propertyChangedEventHandler;
                    }
                }
            }

            if (newCollection != null)
            {
                INotifyCollectionChanged newCollectionAsNotifiable = newCollection as INotifyCollectionChanged;

                if (newCollectionAsNotifiable != null && notifyCollectionChangedEventHandler != null)
                {
                    newCollectionAsNotifiable.CollectionChanged += notifyCollectionChangedEventHandler;
                }

                foreach (IDataObject dataObject in newCollection)
                {
                    INotifyPropertyChanged propertyChangedSource = dataObject as INotifyPropertyChanged;
                    if (propertyChangedSource != null && propertyChangedEventHandler != null)
                    {
                        propertyChangedSource.PropertyChanged += propertyChangedEventHandler;
                    }
                }
            }
        }

        /// <summary>
        /// At various times, you may wish to attach and detach from collection.
        /// change triggers and property change triggers. Rather than operate on
        /// a specific type, this function will operate on any IDataObject
        /// and perform the operations appropriately. Use this version 
        /// if you are changing only the properties on the data member itself.
        /// 
        /// This includes the idea that the following events may occur:
        /// 
        /// NotifyCollectionChangedEventHandler
        /// PropertyChangedEventHandler
        /// </summary>
        /// <param name="e">What kind of operations for which we need to attach or detach to.</param>
        /// <param name="propertyChangedEventHandler">The property change handler.</param>
        protected void UpdatePropertyChangedDelegateInformation(NotifyCollectionChangedEventArgs e, PropertyChangedEventHandler propertyChangedEventHandler)
        {
            // e must not be null. A Reset carries no OldItems, so nothing is detached for it.
            if (e.OldItems != null)
            {
                foreach (object oldObject in e.OldItems)
                {
                    INotifyPropertyChanged propertyChangedSource = oldObject as INotifyPropertyChanged;
                    if (propertyChangedSource != null)
                    {
                        propertyChangedSource.PropertyChanged -= propertyChangedEventHandler;
                    }
                }
            }

            if (e.NewItems != null)
            {
                foreach (object newObject in e.NewItems)
                {
                    INotifyPropertyChanged propertyChangedSource = newObject as INotifyPropertyChanged;
                    if (propertyChangedSource != null)
                    {
                        propertyChangedSource.PropertyChanged += propertyChangedEventHandler;
                    }
                }
            }
        }

        /// <summary>
        /// This is our standard internal handler for whenever data that we're working with
        /// is changed. We set off a timer that does the actual change event because we may have
        /// a lot of things queued up. Rather than handle all things right away, we set off a timer,
        /// setting the timer back to TimeIntervalInMilliseconds every time, and do the actual work after
        /// the timer has elapsed.
        /// </summary>
        /// <param name="sender">Sender.</param>
        /// <param name="e">Event Args.</param>
        protected void CommonPropertyChangedDelegate(object sender, PropertyChangedEventArgs e)
        {
            // Changes raised on another thread are posted to the captured context. Post is
            // asynchronous, so the sender carries on before ConfigurationChanged runs.
            if (this.synchronizationContext != null && this.synchronizationContext != SynchronizationContext.Current)
            {
                this.synchronizationContext.Post((a) => { this.ConfigurationChangedAndStartWork(); }, null);
            }
            else
            {
                // This runs inline when already on the captured context, or when there is none.
                this.ConfigurationChangedAndStartWork();
            }
        }

        /// <summary>
        /// This is our standard internal handler for whenever collections that we're working with
        /// is changed. It also handles adding and removing property change handlers. This allows us
        /// to notify the model that the underlying collection does change, but the model needs to
        /// change its references to property change notification.
        /// </summary>
        /// <param name="sender">Sender value.</param>
        /// <param name="e">Change Event Notification.</param>
        protected void CommonCollectionChangedDelegate(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Item handlers are rewired on the raising thread first, so items added in this change
            // report their own property changes from now on.
            this.UpdatePropertyChangedDelegateInformation(e, this.CommonPropertyChangedDelegate);
            if (this.synchronizationContext != null && this.synchronizationContext != SynchronizationContext.Current)
            {
                this.synchronizationContext.Post((a) => { this.ConfigurationChangedAndStartWork(); }, null);
            }
            else
            {
                this.ConfigurationChangedAndStartWork();
            }
        }

        /// <summary>
        /// Set configuration. Run the configuration only once.
        /// </summary>
        protected void ConfigurationChangedAndStartWork()
        {
            // ConfigurationChanged runs for every change. Only DoWork is coalesced by the timer.
            this.ConfigurationChanged();
            this.StartWork();
        }

        /// <summary>
        /// This is the internal callback when we determine when the work
        /// needs to occur.
        /// </summary>
        /// <param name="foo">Foo.</param>
        private void TimerCallBack(object foo)
        {
            lock (this.componentLock)
            {
                // The timer is detached under the same lock ResetTimer uses. A StartWork during or
                // after DoWork then creates a new timer instead of changing this disposed one.
                Timer currentTimer = this.delayWorkTimer;
                this.delayWorkTimer = null;

                if (currentTimer != null)
                {
                    currentTimer.Dispose();
                }
            }

            // Start up the Do Work operation after the timer has completed.
            if (this.synchronizationContext != null)
            {
                // Send is synchronous, so the timer thread waits until DoWork finishes on the
                // captured context's thread.
                this.synchronizationContext.Send((a) => { this.DoWork(); }, null);
            }
            else
            {
                // With no captured context, DoWork runs on the thread-pool thread that raised the
                // timer.
                this.DoWork();
            }
        }

        /// <summary>
        /// ResetTimer resets the number of miliseconds until we can
        /// fire off the work event.
        /// </summary>
        private void ResetTimer()
        {
            lock (this.componentLock)
            {
                if (this.delayWorkTimer == null)
                {
                    // The due time is 200 ms and the period is -1, so the timer fires once. Each
                    // call before it fires pushes it out again. For example, changes at 0, 150 and
                    // 300 ms give one DoWork at about 500 ms.
                    this.delayWorkTimer = new Timer(new TimerCallback(this.TimerCallBack), null, BaseDataComponent.TickIntervalInMilliSeconds, -1);
                }
                else
                {
                    // Change restarts the full 200 ms from now on the existing timer, so a steady
                    // stream of changes faster than 200 ms keeps putting off DoWork.
                    this.delayWorkTimer.Change(BaseDataComponent.TickIntervalInMilliSeconds, -1);
                }
            }
        }

        /// <summary>
        /// This is the internal callback from the SyncronizationClientContext
        /// to notify the Property Changed event. We use this to guarantee that
        /// we have notified the Property Changed event in the original thread.
        /// </summary>
        /// <param name="property">The name of the property being changed.</param>
        private void PropertyChangeCallBack(object property)
        {
            // The object parameter matches the SendOrPostCallback shape. Anything other than a
            // string, including null, throws.
            string propertyName = property as string;
            if (!(property is string))
            {
                throw new ArgumentNullException("propertyName");
            }

            PropertyChangedEventArgs e = new PropertyChangedEventArgs(propertyName);
            try
            {
                if (this.PropertyChanged != null)
                {
                    this.PropertyChanged(this, e);
                }
            }

            // The Wall Widget causes a null pointer exception because the data isn't bound after it has been disposed.
            catch (NullReferenceException)
            {
            }
        }

        /// <summary>
        /// Property names and display string property names for use in the rest of the classes.
        /// </summary>
        protected static class PropertyNames
        {
            /// <summary>
            /// Identifier.
            /// </summary>
            public static readonly string Id = "Id";

            /// <summary>
            /// MP Instance.
            /// </summary>
            public static readonly string MPInstance = "MPInstance";

            /// <summary>
            /// Display name.
            /// </summary>
            public static readonly string DisplayName = "DisplayName";

            /// <summary>
            /// Value property name.
            /// </summary>
            public static readonly string Value = "Value";

            /// <summary>
            /// XPath name.
            /// </summary>
            public static readonly string XPath = "XPath";

            /// <summary>
            /// OutputPropertyName.
            /// </summary>
            public static readonly string OutputPropertyName = "OutputPropertyName";

            /// <summary>
            /// Last Modified.
            /// </summary>
            public static readonly string LastModified = "LastModified";

            /// <summary>
            /// AvailabilityLastModified.
            /// </summary>
            public static readonly string AvailabilityLastModified = "AvailabilityLastModified";

            /// <summary>
            /// MaintenanceModeLastModified.
            /// </summary>
            public static readonly string MaintenanceModeLastModified = "MaintenanceModeLastModified";

            /// <summary>
            /// StateLastModified.
            /// </summary>
            public static readonly string StateLastModified = "StateLastModified";
        }

        /// <summary>
        /// Display string entry to support the translatable strings of the model.
        /// This class should always be referenced from the DisplayStringCollection class.
        /// </summary>
        protected class DisplayStringEntry
        {
            /// <summary>
            /// Denotes a string that should be translated but is not initialized.
            /// For example, this is used for the object HealthState. We want to
            /// show Healthstate in most cases, but allow a user to override this
            /// string.
            /// </summary>
            public static readonly string Default = "$DEFAULT$";

            /// <summary>
            /// Denotes a string that should not be translated.
            /// For example, OutputPropertyName = "PerformanceObjectName" etc.., there is nothing
            /// to translate "PerformanceObjectName" into, and this should be treated as an error case.
            /// Entries that refer to a comparison that has not been set should be set to this value.
            /// </summary>
            public static readonly string None = "$NONE$";

            /// <summary>
            /// Denotes a string that should be externally resourced.
            /// For example, SCOM will update the UX resources whenever a new language pack has been installed.
            /// We need to use this string to identify that the internal string should be IGNORED because SCOM
            /// will link us to the correct string for the language. 
            ///
            /// Use the resource overrides if you DO want to override a translation.
            ///
            /// If you do define external resources for the UX in your management pack, it might be the one place in the ruleset
            /// in which there would be multiple content files in a single MP. We're ruling this case out since we're 
            /// dependent on the LanguagePack.
            ///
            /// Currently, we depend on the XPath command for these strings. We need these so we can identify the language pack that
            /// we're looking for and translations. CommonXsdTypes.cs contains this XML. The Performance widget will reference
            /// the Common Xsd types via the data source as SCOMCommonXsdTypes.cs.
            /// </summary>
            public static readonly string ResourcePrefix = "$Resource";

            /// <summary>
            /// The output property name.
            /// </summary>
            public string outputPropertyName;

            /// <summary>
            /// The source string.
            /// </summary>
            public string sourceString;

            /// <summary>
            /// The translated string.
            /// </summary>
            public string translatedString;

            /// <summary>
            /// Whether the internal request was fired off.
            /// </summary>
            public bool internalRequest;

            /// <summary>
            /// Initializes a new instance of the <see cref="DisplayStringEntry" /> class.
            /// </summary>
            /// <param name="outputPropertyName">Output property name.</param>
            /// <param name="sourceString">Source string</param>
            public DisplayStringEntry(string outputPropertyName, string sourceString)
            {
                // A null source string is stored as the None marker, never as null.
                if (sourceString != null)
                {
                    this.sourceString = sourceString;
                }
                else
                {
                    this.sourceString = BaseDataComponent.DisplayStringEntry.None;
                }

                this.outputPropertyName = outputPropertyName;
                // Each entry starts with no internal request made.
                this.internalRequest = false;
            }
        }
    }
}

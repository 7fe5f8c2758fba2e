/*
 * Drives a type picker that tracks a selected management pack type and the base type used for
 * queries. Setting SelectedItems removes any system entity entry, then turns the first remaining
 * item into a base-type object that becomes the selected type. Setting
 * SelectedBaseManagementPackType wraps the selection into BaseTypesForQuery. Setting
 * BaseManagementPackTypes starts an asynchronous management pack class query, whose result is
 * published as RelationshipsManagementPackTypes on the captured synchronization context. A missing
 * or empty type set clears the selection and resets the query base to the system entity instead.
 * Before initialization the setters only store values, and OnInitialized replays the derived
 * updates.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EnterpriseManagement.CompositionEngine;
using Microsoft.EnterpriseManagement.Presentation.DataAccess;
using Cyleno.MP.Toolkit;
using Cyleno.MP.Toolkit.Functional;
using Cyleno.MP.Toolkit.Logging;
using Cyleno.Visualization.Library.Common;
using Cyleno.Visualization.Library.Common.SCOM;

namespace Cyleno.Visualization.Library.DataQueries.HeatmapWidget
{
    [Export]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    [ComponentBuildUpRequired]
    public class FilteredSingleTypePickerController :
        DataQueryComponentBase<FilteredSingleTypePickerController>
    {
        static readonly string[] TypeWithFQNProperty = {
            SCOMMPConstants.BaseManagementPackTypeXSD,
            SCOMMPConstants.ManagementPackTypeXSD,
            SCOMMPConstants.ManagementPackTypeWithIconXSD,
        };

        /// <summary>
        /// Holds the selected type, set directly or derived from the first selected item.
        /// </summary>
        IDataObject _selectedBaseManagementPackType;
        /// <summary>
        /// Either a collection wrapping the selected type, a system-entity entry after a reset, or
        /// null.
        /// </summary>
        IEnumerable<IDataObject> _baseTypesForQuery;
        /// <summary>
        /// Stored after any system entity entry has been filtered out.
        /// </summary>
        IEnumerable<IDataObject> _selectedItems;

        IEnumerable<IDataObject> _baseManagementPackTypes;
        IEnumerable<IDataObject> _relationshipsManagementPackTypes;

        public IEnumerable<IDataObject> BaseTypesForQuery
        {
            get { return _baseTypesForQuery; }
        }

        public IEnumerable<IDataObject> RelationshipsManagementPackTypes
        {
            get { return _relationshipsManagementPackTypes; }
        }

        /// <summary>
        /// Typed as object so that either a single data object or a collection can be bound.
        /// TryConvert2IDataObjectCollection turns both forms into a collection.
        /// </summary>
        public object BaseManagementPackTypes
        {
            get
            {
                return _baseManagementPackTypes;
            }

            set
            {
                TraceWriteLine("Set BaseManagementPackTypes property, Enter", value, "Original value:", _baseManagementPackTypes);
                // After initialization, the relationships are reloaded only when
                // CompareExchangeValue reports a new value.
                if(!Initialized)
                {
                    _baseManagementPackTypes = TryConvert2IDataObjectCollection(value);
                }
                else if(CompareExchangeValue(ref _baseManagementPackTypes, TryConvert2IDataObjectCollection(value)))
                {
                    RefreshRelationshipsManagementPackTypesProperty();
                }
                TraceWriteLine("Set BaseManagementPackTypes property, Leave");
            }
        }

        public IDataObject SelectedBaseManagementPackType
        {
            get { return _selectedBaseManagementPackType; }
            set
            {
                TraceWriteLine("Set SelectedBaseManagementPackType property, Enter", value);
                if(!Initialized)
                {
                    _selectedBaseManagementPackType = value;
                }
                else if(CompareExchangeValue(ref _selectedBaseManagementPackType, value))
                {
                    // Keeps BaseTypesForQuery consistent with the new selection, or null when the
                    // selection is cleared.
                    CompareExchangeValueAndNotify(
                        ref _baseTypesForQuery,
                        value == null
                                ? null
                                : value.ToDataObjectCollection(DataModelProvider.Default),
                        "BaseTypesForQuery");
                }
                TraceWriteLine("Set SelectedBaseManagementPackType property, Leave");
            }
        }

        public IEnumerable<IDataObject> SelectedItems
        {
            get { return _selectedItems; }
            set
            {
                TraceWriteLine("Set SelectedItems property, Enter", value);
                // Filtering happens before the comparison, so a selection made up only of the
                // system entity is stored as null.
                value = RemoveSystemEntityElement(value);
                if(!Initialized)
                {
                    _selectedItems = value;
                }
                else if(CompareExchangeValue(ref _selectedItems, value))
                {
                    // Uses the first remaining item, rebuilt to carry only its FullyQualifiedName.
                    // This writes the selected-type field and notifies without going through that
                    // property's setter, so BaseTypesForQuery is not recomputed here.
                    CompareExchangeValueAndNotify(
                        ref _selectedBaseManagementPackType
                        , _selectedItems.IfNotNull(a => a.FirstOrDefault())
                                        .IfNotNull(Convert2BaseManagementPackType)
                        , "SelectedBaseManagementPackType");
                }
                TraceWriteLine("Set SelectedItems property, Leave");
            }
        }

        /// <summary>
        /// Replays what the setters skipped while uninitialized: the query's base type when one
        /// was chosen before initialization, and the relationship reload in any case.
        /// </summary>
        protected override void OnInitialized()
        {
            if (_selectedBaseManagementPackType != null)
            {
                CompareExchangeValueAndNotify(
                    ref _baseTypesForQuery,
                    _selectedBaseManagementPackType.ToDataObjectCollection(DataModelProvider.Default),
                    "BaseTypesForQuery");
            }
            RefreshRelationshipsManagementPackTypesProperty();
        }

        void RefreshRelationshipsManagementPackTypesProperty()
        {
            // Count() enumerates the sequence. With no types at all, the selection is reset
            // instead of starting a query.
            if(_baseManagementPackTypes != null
                && _baseManagementPackTypes.Count() > 0)
            {
                try
                {
                    // Captured before the asynchronous call and handed to ContinueWithSC, which
                    // publishes the result.
                    var sc = SynchronizationContext.Current;
                    var query = new GetManagementPackClassesQuery(true);
                    query.InvokeAsync<IDataObject>(Gateway)
                         .ContinueWithSC(
                            PublishManagementPackClassRelationshipsClassesProperty
                            ,sc)
                         .ContinueWith(a =>
                         {
                             // The last continuation takes the first inner exception of the
                             // flattened aggregate, or the aggregate itself when it has none, and
                             // passes it to HandleError.
                             var error = a.Exception;
                             if(error != null)
                             {
                                 var e = error.Flatten().InnerExceptions.FirstOrDefault() ?? error;
                                 HandleError(e, e.Message);
                             }
                         }
                         , TaskContinuationOptions.ExecuteSynchronously);
                }
                catch(Exception e)
                {
                    // Only failures raised while starting the query land here; they are traced,
                    // not passed to HandleError.
                    TraceWriteLine(e.ToString());
                }
            }
            else
            {
                ResetSelected();
            }
        }

        void ResetSelected()
        {
            // Clears the selected type and notifies, then points the query base at the system
            // entity.
            CompareExchangeValueAndNotify(ref _selectedBaseManagementPackType, (IDataObject)null, "SelectedBaseManagementPackType");
            ResetBaseTypesForQuery();
        }

        void ResetSelectedBaseManagementPackType()
        {
            // Both notifications are raised only when a selected type was actually cleared.
            if (CompareExchangeValue(ref _selectedBaseManagementPackType, (IDataObject) null))
            {
                CompareExchangeValueAndNotify(ref _baseTypesForQuery, null, "BaseTypesForQuery");
                
                OnPropertyChanged("SelectedBaseManagementPackType");
            }
        }

        void ResetBaseTypesForQuery()
        {
            // Builds a single base-type object whose FullyQualifiedName is the system entity,
            // wrapped in a collection.
            IDataObjectCollection value = DataModelRocks.BuildDataObject(
                DataModelProvider.Default
                , SCOMMPConstants.BaseManagementPackTypeXSD
                , cctor => cctor.Prop("FullyQualifiedName", SCOMMPConstants.SystemEntityFQN)
                ).ToDataObjectCollection(DataModelProvider.Default, false);
            
            // Assigned and notified unconditionally, unlike the compare-based updates elsewhere.
            _baseTypesForQuery = value;

            OnPropertyChanged("BaseTypesForQuery");
        }

        public void PublishManagementPackClassRelationshipsClassesProperty(Task<IEnumerable<IDataObject>> task)
        {
            // If the query task faulted, reading Result rethrows its failure wrapped in an
            // AggregateException.
            var collection = task.Result;
            CompareExchangeValueAndNotify(ref _relationshipsManagementPackTypes,
                                          collection.ToDataObjectCollection(
                                              DataModelProvider.Default, false),
                                          "RelationshipsManagementPackTypes");
        }

        static IDataObject Convert2BaseManagementPackType(IDataObject dataObject)
        {
            // Builds into a fresh ObservableDataModel with only FullyQualifiedName copied; all
            // other properties of the source are dropped.
            return DataModelRocks.BuildDataObject(
                new ObservableDataModel(), SCOMMPConstants.BaseManagementPackTypeXSD,
                cctor =>
                {
                    cctor.Prop("FullyQualifiedName", dataObject.Property<string>("FullyQualifiedName"));
                });
        }

        /// <summary>
        /// Example: three items, one of them the system entity, give a new two-item collection.
        /// Only the system entity gives null. No system entity returns the original instance
        /// unchanged. Items with a null FullyQualifiedName are kept.
        /// </summary>
        static IEnumerable<IDataObject> RemoveSystemEntityElement(IEnumerable<IDataObject> collection)
        {
            if(collection != null)
            {
                var converted = collection.Where(item =>
                                                 {
                                                     var value = item.Property<string>("FullyQualifiedName");
                                                     return value == null || value != SCOMMPConstants.SystemEntityFQN;
                                                 });
                var count = converted.Count();
                if(count == 0)
                {
                    collection = null;
                }
                else if(count != collection.Count())
                {
                    collection = converted.ToDataObjectCollection(DataModelProvider.Default, false);
                }
            }

            return collection;
        }

        protected static IEnumerable<IDataObject> TryConvert2IDataObjectCollection(object obj)
        {
            // A collection passes through as it is; a single IDataObject is wrapped with
            // ToDataObjectCollection.
            var result = obj as IEnumerable<IDataObject>;

            if(obj != null && result == null)
                result = (obj as IDataObject).IfNotNull(a => a.ToDataObjectCollection(DataModelProvider.Default));

            return result;
        }
    }
}

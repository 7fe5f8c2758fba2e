/*
 * Turns a single incoming data object into a one-item collection in CollectionOut, cloning it into
 * the shared DataModelProvider model first. The last published clone is kept in _entityInPrev, so
 * an input that IsEquals reports equal to it is not published again. With NullValueEmptyCollection
 * set, a null input instead publishes a collection holding one placeholder entity.
 */
using System;
using System.ComponentModel;
using Microsoft.EnterpriseManagement.CompositionEngine;
using Microsoft.EnterpriseManagement.Presentation.DataAccess;
using System.ComponentModel.Composition;
using Cyleno.MP.Toolkit;

namespace Cyleno.Visualization.Library.Common
{
    [Export()]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class ItemToCollectionDispatcher : INotifyPropertyChanged, INotifyInitialized
    {
        /// <summary>
        /// When true, a null EntityIn yields a placeholder collection rather than leaving
        /// CollectionOut unchanged.
        /// </summary>
        public bool NullValueEmptyCollection { get; set; }
        bool _isInitialized;

        IDataObject _entityIn;
        /// <summary>
        /// Null until the first publish, and reset to null after a placeholder is published, so the
        /// next real input is always published.
        /// </summary>
        IDataObject _entityInPrev = null;
        IDataObjectCollection _collectionOut;
        public event PropertyChangedEventHandler PropertyChanged;

        public IDataObject EntityIn
        {
            get
            {
                return _entityIn;
            }

            set 
            {
                _entityIn = value;
                RefreshCollectionOutProperty();
            }
        }

        public IDataObjectCollection CollectionOut
        {
            get { return _collectionOut; }
            private set 
            {
                _collectionOut = value;

                PropertyChanged.Notify(this, "CollectionOut");
            }
        }

        public void Notify()
        {
            _isInitialized = true;
            RefreshCollectionOutProperty();
        }

        void RefreshCollectionOutProperty()
        {
            if (_isInitialized && _entityIn != null)
            {
                // The clone, not the input itself, is what gets compared, wrapped into the
                // collection and stored as the previous value.
                var _entityInClone = _entityIn.Clone(DataModelProvider.Default);

                if (_entityInPrev == null)
                {
                    PublishOutProperty(_entityInClone.ToDataObjectCollection(DataModelProvider.Default, false), _entityInClone);
                }
                else
                {
                    if (_entityInPrev.IsEquals(_entityInClone) == false)
                    {
                        PublishOutProperty(_entityInClone.ToDataObjectCollection(DataModelProvider.Default, false), _entityInClone);
                    }
                }
            }
            else
            {
                // Also reached before Notify: with the flag set, a null input publishes the
                // placeholder even while uninitialized. A non-null input before Notify does
                // nothing.
                if (NullValueEmptyCollection)
                {
                    if (_entityIn == null)
                    {
                        // The placeholder is an entity whose Id is the empty GUID string, held in
                        // a collection of that entity type.
                        IDataObjectCollection _entitiesOut = DataModelProvider.Default.CreateCollection("mpinstance://System.Library!System.Entity[]");
                        _entitiesOut.Add(
                            DataModelProvider.Default.BuildDataObject("mpinstance://System.Library!System.Entity",
                                                                      e =>
                                                                          {
                                                                              e.Prop<string>("Id", Guid.Empty.ToString()); 
                                                                            }));

                        PublishOutProperty(_entitiesOut, _entityIn);
                    }
                        
                }

            }
        }

        /// <summary>
        /// Updates the previous value before assigning CollectionOut, so a handler that sets
        /// EntityIn again in response is compared against the new value.
        /// </summary>
        private void PublishOutProperty(IDataObjectCollection collection, IDataObject entityInPrev)
        {
            _entityInPrev = entityInPrev;
            CollectionOut = collection;
        }
    }
}

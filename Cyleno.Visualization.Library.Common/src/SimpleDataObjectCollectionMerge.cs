/*
 * Combines two inputs, each either a single data object or a collection, into one
 * OutputCollection. DoMerge runs on Notify and on every later assignment to either input. When one
 * input is null or of another type, the other collection is published as is. When both are
 * present, a new collection of the first input's type receives clones of all items, first input
 * first.
 */
using System.ComponentModel;
using System.ComponentModel.Composition;
using Microsoft.EnterpriseManagement.CompositionEngine;
using Microsoft.EnterpriseManagement.Presentation.DataAccess;
using Cyleno.MP.Toolkit;
using Cyleno.MP.Toolkit.Functional;

namespace Cyleno.Visualization.Library.Common
{
    [Export()]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class SimpleDataObjectCollectionMerge : INotifyPropertyChanged, INotifyInitialized 
    {
        bool _isInitialized;

        object _inputCollection1;
        object _inputCollection2;
        IDataObjectCollection _outputCollection;
        public event PropertyChangedEventHandler PropertyChanged;

        public object InputCollection1
        {
            get 
            {
                return _inputCollection1;   
            }

            set 
            {
                _inputCollection1 = value;
                if (_isInitialized)
                {
                    DoMerge();
                }
            }
        }

        public object InputCollection2
        {
            get 
            {
                return _inputCollection2;   
            }

            set 
            {
                _inputCollection2 = value;
                if (_isInitialized)
                {
                    DoMerge();
                }
            }
        }

        public IDataObjectCollection OutputCollection
        {
            get { return _outputCollection; }
            private set 
            {
                // Notifies only when the reference changes. Passing the same single collection
                // through again stays silent, while each merge creates a new instance and always
                // notifies.
                if (_outputCollection != value)
                {
                    _outputCollection = value;
                    
                    PropertyChanged.Notify(this, "OutputCollection");
                }
            }
        }

        public void Notify()
        {
            _isInitialized = true;
            DoMerge();
        }

        void DoMerge()
        {
            var coll1 = ConvertObjToDataObjectCollection(_inputCollection1);
            var coll2 = ConvertObjToDataObjectCollection(_inputCollection2);
            
            // The other collection is published as the same instance, not a copy; if both inputs
            // are null, the output becomes null.
            if (coll1 == null)
            {
                OutputCollection = coll2;
                return;
            }

            if (coll2 == null)
            {
                OutputCollection = coll1;
                return;
            }

            
            // Example: two items in the first collection and three in the second give five clones
            // in that order. Duplicates are kept.
            var collOut = DataModelProvider.Default.CreateCollection(coll1.Type.Name);
            foreach (var item in coll1)
            {
                collOut.Add(item.Clone(DataModelProvider.Default));
            }
            foreach (var item in coll2)
            {
                collOut.Add(item.Clone(DataModelProvider.Default));
            }

            OutputCollection = collOut;
        }

        IDataObjectCollection ConvertObjToDataObjectCollection(object obj)
        {
            // A single IDataObject is wrapped into a collection. The IfNull branch falls back to
            // casting obj to IDataObjectCollection, which gives null for any other type.
            return (obj as IDataObject).IfNotNull(dataObj => 
            {
                return dataObj.ToDataObjectCollection(DataModelProvider.Default, true);
            })
            .IfNull<IDataObjectCollection> (() =>
                {
                    return obj as IDataObjectCollection;
                });
        }
    }
}

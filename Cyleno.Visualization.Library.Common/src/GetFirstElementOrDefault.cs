/*
 * Publishes the first element of an incoming sequence of data objects as ManagedEntityOut, first
 * passing it through an IDataObjectConverter when one is set. Setting ManagedEntitiesIn and
 * calling Notify both trigger DoAction, but nothing is published before Notify has run. A null or
 * empty input leaves the previous output in place and raises no notification. Setting Converter
 * does not redo a conversion already published.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using Microsoft.EnterpriseManagement.CompositionEngine;
using Microsoft.EnterpriseManagement.Presentation.DataAccess;
using System.ComponentModel.Composition;
using Cyleno.MP.Toolkit;

namespace Cyleno.Visualization.Library.Common
{
    [Export()]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class GetFirstElementOrDefault : INotifyPropertyChanged, INotifyInitialized 
    {
        bool _isInitialized;

        IEnumerable<IDataObject> _managedEntitiesIn;
        IDataObject _managedEntityOut;
        IDataObjectConverter _entityOutAdapter;
        public event PropertyChangedEventHandler PropertyChanged;

        public IDataObjectConverter Converter
        {
            get
            {
                return _entityOutAdapter;
            }
            set
            {
                _entityOutAdapter = value;
            }
        }

        public IEnumerable<IDataObject> ManagedEntitiesIn
        {
            get 
            {
                return _managedEntitiesIn;   
            }

            set 
            {
                _managedEntitiesIn = value;
                DoAction();
            }
        }

        public IDataObject ManagedEntityOut
        {
            get { return _managedEntityOut; }
            private set 
            {
                // The converter is read once, so the null check and the call use the same
                // instance. A null value is published as is, without conversion.
                var converter = Converter;

                if (value != null && converter != null)
                {
                    _managedEntityOut = converter.Convert(value);
                }
                else
                {
                    _managedEntityOut = value;
                }

                // Raised on every assignment, even when the new value equals the old one.
                PropertyChanged.Notify(this, "ManagedEntityOut");
            }
        }


        public void Notify()
        {
            _isInitialized = true;
            DoAction();
        }

        void DoAction()
        {
            if (_isInitialized)
            {
                // Count() enumerates the whole sequence and FirstOrDefault enumerates it again, so
                // a lazily evaluated sequence is read twice.
                if (_managedEntitiesIn != null && _managedEntitiesIn.Count() > 0)
                {
                    ManagedEntityOut = _managedEntitiesIn.FirstOrDefault();                    
                }
            }
        }

    }
}

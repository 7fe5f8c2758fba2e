/*
 * Forwards only null. Out always reads as null, and a change notification for Out is raised when
 * In is set to null after Notify. Non-null inputs are stored in In but produce no notification, so
 * consumers bound to Out are told to re-read it only when the input is cleared.
 */
using System.ComponentModel;
using Microsoft.EnterpriseManagement.CompositionEngine;
using System.ComponentModel.Composition;
using Cyleno.MP.Toolkit;

namespace Cyleno.Visualization.Library.Common
{
    [Export()]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class NulPublisher : INotifyPropertyChanged, INotifyInitialized 
    {
        bool _isInitialized;

        object _inputObject;
        public event PropertyChangedEventHandler PropertyChanged;

        public object In
        {
            get { return _inputObject; }
            set 
            { 
                _inputObject = value;

                if (value == null && _isInitialized)
                {
                    PropertyChanged.Notify(this, "Out");
                }
            }
        }

        public object Out
        {
            get { return null; }            
        }

        public void Notify()
        {
            _isInitialized = true;
        }
    }
}

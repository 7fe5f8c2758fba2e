/*
 * Runs the configured IPropertyDispatcherBehavior on each value assigned to In and publishes the
 * result as Out. Only assignments made after Notify are processed. Notify itself does not
 * dispatch, so an input set earlier waits until In is assigned again.
 */
using System.ComponentModel;
using System.ComponentModel.Composition;
using Microsoft.EnterpriseManagement.CompositionEngine;
using Cyleno.MP.Toolkit;

namespace Cyleno.Visualization.Library.Common
{
    [Export()]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class PropertyDispatcher: INotifyPropertyChanged, INotifyInitialized
    {
        bool _isInitialized;

        object _inputObject;
        object _outputObject;
        IPropertyDispatcherBehavior _behavior;
        public event PropertyChangedEventHandler PropertyChanged;

        public IPropertyDispatcherBehavior Behavior
        {
            get
            {
                return _behavior;
            }
            set
            {
                _behavior = value;
            }
        }

        public object In
        {
            get { return _inputObject; }
            set 
            { 
                _inputObject = value;
                Dispatch();
            }
        }


        public object Out
        {
            get { return _outputObject; }            
        }


        public void Notify()
        {
            _isInitialized = true;
        }

        void Dispatch()
        {
            // Read once, so the check and the Perform call use the same behavior. Without a
            // behavior, Out keeps its previous value and no notification is raised.
            var behavior = _behavior;
            if (_isInitialized && behavior != null)
            {
                _outputObject = behavior.Perform(_inputObject);
                PropertyChanged.Notify(this, "Out");
            }
        }
    }
}

/*
 * Validates a scope selection from three inputs: a collection of target entities, an entity class
 * and a monitor. After Notify, every input assignment reruns DoValidation, which derives three
 * chained flags: targets non-empty, then a usable entity class, then overall validity. The two
 * intermediate flags notify only when they change, while IsValid is announced on every run.
 */
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Linq;
using Microsoft.EnterpriseManagement.CompositionEngine;
using Microsoft.EnterpriseManagement.Presentation.DataAccess;
using Cyleno.MP.Toolkit;

namespace Cyleno.Visualization.Library.Common.Summary
{
    /// <summary>
    /// to validate the ScopeSelectionStep
    /// </summary>
    [Export]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class ScopePageValidator: INotifyPropertyChanged, INotifyInitialized
    {
        bool _isInitialized;
        /// <summary>
        /// Stays false until the first validation, which needs Notify.
        /// </summary>
        bool _isValid = false;

        bool _isEntityClassNotEmpty;
        bool _isTargetEntitiesNotEmpty;
        IDataObjectCollection _targetEntities;
        IDataObject _entityClass;
        IDataObject _monitor;

        /// <summary>
        /// PropertyChanged event
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// flag that show, that the scope selection is valid
        /// </summary>
        public bool IsValid
        {
            get { return _isValid; }
        }

        /// <summary>
        /// flag that show, that the EntityClass is valid
        /// </summary>
        public bool IsEntityClassNotEmpty
        {
            get
            {
                return _isEntityClassNotEmpty;
            }

            private set
            {
                if (_isEntityClassNotEmpty != value)
                {
                    _isEntityClassNotEmpty = value;
                    PropertyChanged.Notify(this, "IsEntityClassNotEmpty");
                }
            }
        }

        /// <summary>
        /// flag that show, that the TargetEntities is valid
        /// </summary>
        public bool IsTargetEntitiesNotEmpty
        {
            get
            {
                return _isTargetEntitiesNotEmpty;
            }

            private set
            {
                if (_isTargetEntitiesNotEmpty != value)
                {
                    _isTargetEntitiesNotEmpty = value;
                    PropertyChanged.Notify(this, "IsTargetEntitiesNotEmpty");
                }
            }
        }

        /// <summary>
        /// TargetEntities
        /// </summary>
        public IDataObjectCollection TargetEntities
        {
            get
            {
                return _targetEntities;
            }
            set
            {
                _targetEntities = value;
                if (_isInitialized)
                {
                    DoValidation();
                }
            }
        }

        /// <summary>
        /// EntityClass
        /// </summary>
        public IDataObject EntityClass
        {
            get
            {
                return _entityClass;
            }
            set
            {
                _entityClass = value;
                if (_isInitialized)
                {
                    DoValidation();
                }
            }
        }

        /// <summary>
        /// Monitor
        /// </summary>
        public IDataObject Monitor
        {
            get
            {
                return _monitor;
            }
            set
            {
                _monitor = value;
                if (_isInitialized)
                {
                    DoValidation();
                }
            }
        }

        /// <summary>
        /// Marks the validator as initialized and runs the validation
        /// </summary>
        public void Notify()
        {
            _isInitialized = true;
            DoValidation();
        }

        void DoValidation()
        {
            // Null and empty collections both give false.
            IsTargetEntitiesNotEmpty = _targetEntities != null && _targetEntities.Count() > 0;

            // Depends on the flag just computed, so the order of these lines matters. The class
            // counts only if targets exist and its FullyQualifiedName isn't
            // System.Library!System.Entity. Example: three targets, that generic class and a
            // monitor give true, false, false.
            IsEntityClassNotEmpty = IsTargetEntitiesNotEmpty && _entityClass != null && _entityClass["FullyQualifiedName"].ToString() != "System.Library!System.Entity";

            // Reads the backing field updated by the setter above, then also requires a monitor.
            _isValid = _isEntityClassNotEmpty && _monitor != null;

            PropertyChanged.Notify(this, "IsValid");
        }
    }
}

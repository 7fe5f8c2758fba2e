/*
 * Holds one named, typed value owned by a component and reports changes to that owner. The
 * non-generic base fixes the name and the owner. The generic subclass stores the value and
 * compares each proposed value with the current one under the owner's Sync lock. Only on a real
 * change does it call back into the owner, and it does so after the lock is released.
 */
using System;
using System.Collections.Generic;

namespace Cyleno.Visualization.Library.DataQueries
{
    public abstract class ComponentProperty
    {
        public readonly string PropertyName;

        private AbstractComponent _ownerComponent;

        /// <summary>
        /// Null, empty and whitespace-only names all throw, so PropertyName is never blank.
        /// </summary>
        public ComponentProperty(string propertyName)
        {
            if (String.IsNullOrWhiteSpace(propertyName))
            {
                throw new ArgumentNullException("propertyName");
            }
            PropertyName = propertyName;
        }

        /// <summary>
        /// The owner can be replaced but never cleared, because a null value throws.
        /// </summary>
        protected internal AbstractComponent OwnerComponent
        {
            get { return _ownerComponent; }
            set 
            {
                if (value == null)
                {
                    throw new ArgumentNullException("OwnerComponent");
                }
                _ownerComponent = value; 
            }
        }

        public abstract bool CheckIsValid();

        public abstract Type PropertyType
        {
            get;
        }
    }

    public class ComponentProperty<T> : ComponentProperty
    {
        public ComponentProperty(string propertyName, AbstractComponent ownerComponent)
            : base(propertyName)
        {
            OwnerComponent = ownerComponent;
        }

        public override Type PropertyType
        {
            get
            {
                return typeof (T);
            }
        }

        /// <summary>
        /// True once a non-null value is stored; for a non-nullable value type T the comparison
        /// with null is never true, so this always returns true.
        /// </summary>
        public override bool CheckIsValid()
        {
            return m_propertyValue != null;
        }

        private IEqualityComparer<T> m_comparer;
        
        public IEqualityComparer<T> Comparer
        {
            get { return m_comparer; }
            set { m_comparer = value; }
        }

        private T m_propertyValue;

        /// <summary>
        /// Returns true only when the stored value actually changed; with no Comparer, setting "a"
        /// while "a" is stored returns false and notifies nothing.
        /// </summary>
        public bool TrySetValue(T newValue)
        {
            ComponentWriteLineDebug("Property " + PropertyName + " <-", newValue);
            bool result = false;
            lock(ComponentSync)
            {
                if (!IsPropertyValueEqualsTo(newValue))
                {
                    m_propertyValue = newValue;
                    result = true;
                }
            }
            // The owner is notified after the lock is released, so the callback never runs while
            // Sync is held.
            if (result)
            {
                NotifyComponentValueChanged();
            }
            return result;
        }

        /// <summary>
        /// Reports by name and fires whether or not the value changed, unlike the change path in
        /// TrySetValue.
        /// </summary>
        public void NotifyPropertyChanged()
        {
            OwnerComponent.OnPropertyChanged(PropertyName);
        }

        public T PropertyValue
        {
            get
            {
                return m_propertyValue;
            }
        }

        private object ComponentSync
        {
            get
            {
                return OwnerComponent.Sync;
            }
        }

        /// <summary>
        /// A custom Comparer takes precedence; otherwise the static object.Equals is used, which
        /// treats two nulls as equal.
        /// </summary>
        private bool IsPropertyValueEqualsTo(T value)
        {
            if (m_comparer != null)
            {
                return m_comparer.Equals(m_propertyValue, value);
            }

            return Equals(m_propertyValue, value);
        }

        private void NotifyComponentValueChanged()
        {
            OwnerComponent.OnComponentPropertyChanged(this);
        }

        private void ComponentWriteLineDebug(params object[] messages)
        {
        }

        // conversion operator to get value directly from Property
        public static implicit operator T(ComponentProperty<T> property)
        {
            return property.m_propertyValue;
        }
    }
}

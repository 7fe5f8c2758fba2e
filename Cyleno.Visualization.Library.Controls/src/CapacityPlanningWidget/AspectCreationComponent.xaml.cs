/*
 * Edits one aspect data object, which holds a metric picked in a single-item picker, an alias, an
 * integer threshold and a direction ("greater than" or "less than"). The composition engine calls
 * BuildUpInstance, which stores the data context and calls Notify. Notify builds up the picker,
 * copies any existing aspect's fields into the bound properties and then marks the control
 * initialized. After that, alias, threshold and direction edits are written back into the aspect
 * and raise "Aspect". A picker selection replaces the aspect with a newly built object, and an
 * empty selection clears everything.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.EnterpriseManagement.CompositionEngine;
using Microsoft.EnterpriseManagement.Presentation.Controls.CommonControls;
using Microsoft.EnterpriseManagement.Presentation.DataAccess;
using IDataObject = Microsoft.EnterpriseManagement.Presentation.DataAccess.IDataObject;
using Unity;
using Cyleno.MP.Toolkit;
using Cyleno.Visualization.Library.Controls.CommonControls;
using Cyleno.Visualization.Library.Controls.Utils;

namespace Cyleno.Visualization.Library.Controls.CapacityPlanningWidget
{
    [Export]
    [ComponentBuildUpRequired]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public partial class AspectCreationComponent : UserControl, INotifyInitialized, INotifyPropertyChanged
    {
        internal const string AspectXSD = "xsd://Cyleno.Visualization.Library!CapacityPlanningWidgetType/Aspect";
        /// <summary>
        /// Stays false until Notify finishes, and is set in a finally block even if loading throws.
        /// While false, setters don't write back into the aspect and picker selection changes don't
        /// rebuild it, so loading values can't overwrite the aspect being loaded.
        /// </summary>
        private bool m_isInitialized;

        /// <summary>
        /// Static, so every instance shares it; it builds new aspect objects and wraps the loaded
        /// metric as the picker's selection.
        /// </summary>
        private static readonly ObservableDataModel ObservableDataModel = new ObservableDataModel();

        public static readonly DependencyProperty MetricSelectedProperty = DependencyProperty.Register("MetricSelected", typeof (bool),
            typeof (AspectCreationComponent));

        private string m_aliasName;
        private int m_threshold;
        private bool m_isFloorThreshold;
        private IDataObject m_aspect;

        public AspectCreationComponent()
        {
            InitializeComponent();

            // Points the child controls' bindings at this control's own properties.
            AliasTextBox.DataContext = this;
            ThresholdControl.DataContext = this;
            SinglePicker.DataContext = this;
            ThresholdDirectionComboBox.DataContext = this;
            SinglePicker.PropertyChanged += OnSinglePickerControlPropertyChangedHandler;
            // Goes through the property so the picker is enabled and "ComboBoxIsEnabled" is
            // raised.
            CanChangeMetric = true;
        }

        public DataContext CompositionEngineDataContext { get; set; }

        public void BuildUpInstance(IUnityContainer unityContainer, DataContext compositionEngineDataContext)
        {
            if (unityContainer == null)
            {
                throw new ArgumentNullException("unityContainer");
            }
            if (compositionEngineDataContext == null)
            {
                throw new ArgumentNullException("compositionEngineDataContext");
            }

            if (unityContainer != null)
            {
                unityContainer.BuildUp(GetType(), this, null);
            }
            // Must be set before Notify, which passes it to the picker's own BuildUpInstance.
            CompositionEngineDataContext = compositionEngineDataContext;

            Notify();
        }

        private static readonly string[] ThresholdDirectionComboBoxItems = new[] { "greater than", "less than" };

        [Dependency]
        public IUnityContainer UnityContainer { get; set; }

        [Dependency]
        public ITypeSystem TypeSystem { get; set; }

        [Dependency]
        public ICompositionEngine CompositionEngine { get; set; }

        public IDataObject Aspect
        {
            get
            {
                return m_aspect;
            }
            set
            {
                // Before initialization the value is stored without comparison or notification.
                // After it, the value is replaced and "Aspect" raised only when the comparer
                // reports a different object.
                if (!m_isInitialized)
                {
                    m_aspect = value;
                }
                else if (
                    !GenericEqualityComparer
                        <IDataObject, Cyleno.MP.Toolkit.DataObjectEqualityComparer>.Instance.
                        Equals(m_aspect, value))
                {
                    m_aspect = value;
                    PropertyChanged.Notify(this, "Aspect");
                }

                // Recomputed on every set, even when the value was unchanged.
                MetricSelected = m_aspect != null;
            }
        }

        public string Alias
        {
            get { return m_aliasName; }
            set
            {
                if (m_aliasName != value)
                {
                    m_aliasName = value;
                    PropertyChanged.Notify(this, "Alias");
                    // Writes all three fields into the aspect, not just the alias.
                    RefreshAspectProperty();
                }
            }
        }

        public int Threshold
        {
            get { return m_threshold; }
            set
            {
                if (m_threshold != value)
                {
                    m_threshold = value;
                    PropertyChanged.Notify(this, "Threshold");
                    RefreshAspectProperty();
                }
            }
        }

        public bool IsFloorThreshold
        {
            get { return m_isFloorThreshold; }
            set
            {
                if (m_isFloorThreshold != value)
                {
                    m_isFloorThreshold = value;
                    PropertyChanged.Notify(this, "IsFloorThreshold");
                    // Also raised here because the selected index is derived from this flag.
                    PropertyChanged.Notify(this, "ThresholdDirectionItemSelectedIndex");
                    RefreshAspectProperty();
                }
            }
        }

        public bool CanChangeMetric
        {
            // No field of its own; the picker's IsEnabled is the stored state.
            get { return SinglePicker.IsEnabled; }
            set
            {
                SinglePicker.IsEnabled = value;
                // Raised because ComboBoxIsEnabled depends on this value.
                PropertyChanged.Notify(this, "ComboBoxIsEnabled");
            }
        }

        public bool MetricSelected
        {
            get { return (bool)GetValue(MetricSelectedProperty); }
            set
            {
                SetValue(MetricSelectedProperty, value);
                PropertyChanged.Notify(this, "ComboBoxIsEnabled");
            }
        }

        public bool ComboBoxIsEnabled
        {
            // True only when a metric is selected and the picker is enabled.
            get { return MetricSelected && CanChangeMetric; }
        }

        public string[] ThresholdDirectionItems
        {
            get { return ThresholdDirectionComboBoxItems; }
        }

        public int ThresholdDirectionItemSelectedIndex
        {
            // Index 0 is "greater than" and 1 is "less than", so a floor threshold maps to 1.
            get { return IsFloorThreshold ? 1 : 0; }
            set
            {
                // Any nonzero index, for example 1, makes it a floor threshold; 0 clears it.
                IsFloorThreshold = value != 0;
            }
        }

        #region Picker

        /// <summary>
        /// These properties pass straight through to SinglePicker; its change events reach
        /// listeners renamed with a "Picker" prefix.
        /// </summary>
        public string PickerDialogTitle
        {
            get { return SinglePicker.DialogTitle; }
            set { SinglePicker.DialogTitle = value; }
        }

        public IDataObjectCollection PickerColumns
        {
            get { return SinglePicker.Columns; }
            set { SinglePicker.Columns = value; }
        }

        public IDataObjectCollection PickerSortedColumns
        {
            get { return SinglePicker.SortedColumns; }
            set { SinglePicker.SortedColumns = value; }
        }

        public string PickerSelectedItemsPropertyName
        {
            get { return SinglePicker.SelectedItemsPropertyName; }
            set { SinglePicker.SelectedItemsPropertyName = value; }
        }

        public IFilter PickerFilter
        {
            get { return SinglePicker.Filter; }
            set { SinglePicker.Filter = value; }
        }

        public object PickerFilterControl
        {
            get { return SinglePicker.FilterControl; }
            set { SinglePicker.FilterControl = value; }
        }

        public IDataObjectCollection PickerGroupedColumns
        {
            get { return SinglePicker.GroupedColumns; }
            set { SinglePicker.GroupedColumns = value; }
        }

        public IEnumerable<IDataObject> PickerInputData
        {
            get { return SinglePicker.InputData; }
            set { SinglePicker.InputData = value; }
        }

        public System.Collections.IEnumerable PickerSelectedItems
        {
            get { return SinglePicker.SelectedItems; }
            set { SinglePicker.SelectedItems = value; }
        }

        public IDataObject PickerDefaultData
        {
            get { return SinglePicker.DefaultData; }
            set { SinglePicker.DefaultData = value; }
        }

        public string PickerHeaderComponentType
        {
            get { return SinglePicker.ColumnHeaderComponentType; }
            set { SinglePicker.ColumnHeaderComponentType = value; }
        }

        public string PickerCellComponentType
        {
            get { return SinglePicker.CellComponentType; }
            set { SinglePicker.CellComponentType = value; }
        }

        #endregion

        public event PropertyChangedEventHandler PropertyChanged;

        public void Notify()
        {
            try
            {
                // The picker is built up with the same container and data context before its
                // selection is set below.
                SinglePicker.BuildUpInstance(UnityContainer, CompositionEngineDataContext);
                if (m_aspect != null)
                {
                    // On the first call the flag is still false, so these setters don't write back
                    // into the aspect.
                    Alias = m_aspect.Property<string>("AliasName");
                    // Threshold is stored as an invariant-culture string; it is converted to a
                    // double and cast to int, which drops any fraction.
                    Threshold = (int) DoubleToStringConverter.StrToDoubleInvariant(m_aspect.Property<string>("Threshold"));
                    IsFloorThreshold = m_aspect.Property<bool>("IsFloorThreshold");
                    // If the picker reports this change, the handler only forwards it as
                    // "PickerSelectedItems", because the flag is still false.
                    PickerSelectedItems = m_aspect.Property<IDataObject>("Metric").ToDataObjectCollection(ObservableDataModel, false);
                }
            }
            finally
            {
                m_isInitialized = true;
            }
        }


        private void RefreshAspectProperty()
        {
            // Does nothing before initialization or when there is no aspect.
            if (m_isInitialized && m_aspect != null)
            {
                m_aspect["AliasName"] = Alias;
                m_aspect["Threshold"] = DoubleToStringConverter.DoubleToStrInvariant(Threshold);
                m_aspect["IsFloorThreshold"] = IsFloorThreshold;
                // The aspect is changed in place, so this is raised directly and the comparer in
                // the Aspect setter isn't involved.
                PropertyChanged.Notify(this, "Aspect");
            }
        }

        private void OnSinglePickerControlPropertyChangedHandler(object sender, PropertyChangedEventArgs e)
        {
            string propertyName = e.PropertyName;
            // After initialization, a SelectedItems change rebuilds the aspect and isn't
            // forwarded. Every other change, and any change before initialization, is forwarded
            // with a prefix, for example "DialogTitle" becomes "PickerDialogTitle".
            if (m_isInitialized && propertyName == "SelectedItems")
            {
                // The "as" cast yields null if the selection isn't IEnumerable<IDataObject>, and
                // null resets the control.
                HandlePickerSelectedItemsNotified(PickerSelectedItems as IEnumerable<IDataObject>);
                return;
            }
            PropertyChanged.Notify(this, "Picker" + e.PropertyName);
        }

        private void HandlePickerSelectedItemsNotified(IEnumerable<IDataObject> pickerSelectedItemsProperty)
        {
            if (pickerSelectedItemsProperty != null && pickerSelectedItemsProperty.Count() > 0)
            {
                // Only the first selected item is used.
                var metric = pickerSelectedItemsProperty.First();
                // Any alias already typed is replaced by the metric's display name, which the new
                // aspect then takes.
                Alias = metric.Property<string>("DisplayName");
                // The new aspect keeps the current threshold and direction.
                Aspect = ObservableDataModel.BuildDataObject(AspectXSD, a =>
                {
                    a.Prop("AliasName", Alias);
                    a.Prop("Threshold", DoubleToStringConverter.DoubleToStrInvariant(Threshold));
                    a.Prop("Metric", metric);
                    a.Prop("IsFloorThreshold", IsFloorThreshold);
                });
            }
            else
            {
                // Reached for a null or empty selection.
                ResetControl();
            }
        }

        private void ResetControl()
        {
            // The aspect is cleared first, so the following setters find no aspect to write into;
            // MetricSelected also becomes false.
            Aspect = null;
            Alias = null;
            Threshold = 0;
            IsFloorThreshold = false;
        }
    }
}

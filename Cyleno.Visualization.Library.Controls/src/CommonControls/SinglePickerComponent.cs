/*
 * Shows, next to a "..." button, the DisplayName of the first selected item, or of DefaultData
 * when there is none. The button copies the column, filter and input settings onto a new
 * MultiPickerControl, built up from the Unity container if BuildUpInstance has supplied one, and
 * shows it in an OkCancelWindow. Setting SelectedItems or DefaultData refreshes the text and
 * raises PropertyChanged, so bound consumers see a choice made in the dialog.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.EnterpriseManagement.CompositionEngine;
using Microsoft.EnterpriseManagement.Presentation.Controls.CommonControls;
using Microsoft.EnterpriseManagement.Presentation.Controls.CommonControls.Pickers;
using Unity;
using Cyleno.MP.Toolkit;
using Cyleno.MP.Toolkit.Functional;
using IDataObject = Microsoft.EnterpriseManagement.Presentation.DataAccess.IDataObject;
using IDataObjectCollection = Microsoft.EnterpriseManagement.Presentation.DataAccess.IDataObjectCollection;

namespace Cyleno.Visualization.Library.Controls.CommonControls
{
    /// <summary>
    /// Picks one item: shows the selected item's display name (or the default data's) and a button
    /// that opens the console's picker in an OK/Cancel window; on OK the first item picked becomes
    /// SelectedItems (a one-item sequence).
    /// </summary>
    public class SinglePickerComponent : UserControl, INotifyPropertyChanged
    {
        readonly TextBox _selection = new TextBox { IsReadOnly = true };
        IEnumerable _selectedItems;
        IDataObject _defaultData;
        /// <summary>
        /// Holds the most recently opened dialog; each click replaces it.
        /// </summary>
        OkCancelWindow _window;

        public SinglePickerComponent()
        {
            var browse = new Button { Content = "...", MinWidth = 24 };
            browse.Click += BrowseClick;
            var panel = new System.Windows.Controls.DockPanel();
            System.Windows.Controls.DockPanel.SetDock(browse, Dock.Right);
            panel.Children.Add(browse);
            panel.Children.Add(_selection);
            Content = panel;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Null until BuildUpInstance runs. Without it, BrowseClick builds the picker without a
        /// container.
        /// </summary>
        public IUnityContainer UnityContainer { get; private set; }
        public DataContext CompositionEngineDataContext { get; private set; }

        public string DialogTitle { get; set; }
        public IDataObjectCollection Columns { get; set; }
        public IDataObjectCollection SortedColumns { get; set; }
        public IDataObjectCollection GroupedColumns { get; set; }
        /// <summary>
        /// Given to the picker as its SelectedItemsPropertyKey.
        /// </summary>
        public string SelectedItemsPropertyName { get; set; }
        public IFilter Filter { get; set; }
        public object FilterControl { get; set; }
        public IEnumerable<IDataObject> InputData { get; set; }
        public string ColumnHeaderComponentType { get; set; }
        public string CellComponentType { get; set; }

        /// <summary>Shown while nothing is selected.</summary>
        public IDataObject DefaultData
        {
            get { return _defaultData; }
            set
            {
                _defaultData = value;
                ShowSelection();
                PropertyChanged.Notify(this, "DefaultData");
            }
        }

        public IEnumerable SelectedItems
        {
            get { return _selectedItems; }
            set
            {
                _selectedItems = value;
                ShowSelection();
                PropertyChanged.Notify(this, "SelectedItems");
            }
        }

        public void BuildUpInstance(IUnityContainer unityContainer, DataContext compositionEngineDataContext)
        {
            // Only the container is required; a null data context is stored as given.
            if (unityContainer == null)
                throw new ArgumentNullException("unityContainer");
            UnityContainer = unityContainer;
            CompositionEngineDataContext = compositionEngineDataContext;
        }

        void ShowSelection()
        {
            // Only an IEnumerable<IDataObject> counts here. Null, an empty sequence or any other
            // collection type falls back to _defaultData. Example: for SelectedItems [A, B], A's
            // DisplayName is shown.
            var item = (_selectedItems as IEnumerable<IDataObject>).IfNotNull(i => i.FirstOrDefault()) ?? _defaultData;
            // With no item, or an item without a DisplayName, the box shows empty text.
            _selection.Text = item.IfNotNull(i => i.Property<string>("DisplayName")) ?? string.Empty;
        }

        void BrowseClick(object sender, RoutedEventArgs e)
        {
            var picker = new MultiPickerControl();
            // The picker gets only the settings below when no container has been supplied.
            if (UnityContainer != null)
                picker.BuildUpInstance(UnityContainer, CompositionEngineDataContext);
            picker.CellComponentType = CellComponentType;
            picker.ColumnHeaderComponentType = ColumnHeaderComponentType;
            picker.Filter = Filter;
            picker.FilterControl = FilterControl;
            picker.InputData = InputData;
            picker.Columns = Columns;
            picker.SortedColumns = SortedColumns;
            picker.GroupedColumns = GroupedColumns;
            picker.SelectedItemsPropertyKey = SelectedItemsPropertyName;
            // Owning the dialog by the enclosing window keeps it in front of that window. A null
            // DialogTitle becomes an empty title.
            _window = new OkCancelWindow { Owner = Window.GetWindow(this), Title = DialogTitle ?? string.Empty, ContentControl = picker };
            // Only a result of true counts as OK, so Cancel or closing the window keeps the old
            // selection.
            if (_window.ShowModalWindow() == true)
            {
                // Items that are not IDataObject are dropped and at most one is kept. An OK with
                // nothing picked leaves SelectedItems unchanged rather than clearing it.
                var picked = (picker.SelectedItems ?? Enumerable.Empty<IDataObject>()).OfType<IDataObject>().Take(1).ToList();
                if (picked.Count > 0)
                    SelectedItems = picked;
            }
        }
    }
}

using System;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Windows;
using System.Windows.Controls;
using Microsoft.EnterpriseManagement.CompositionEngine;
using Microsoft.EnterpriseManagement.Presentation.Collections;
using Microsoft.EnterpriseManagement.Presentation.Controls.CommonControls.Pickers;
using Microsoft.EnterpriseManagement.Presentation.Controls.DataGrid;
using Microsoft.EnterpriseManagement.Presentation.Controls.DataGrid.CollectionView;
using Microsoft.EnterpriseManagement.Presentation.Controls.CommonControls;
using Microsoft.EnterpriseManagement.Presentation.DataAccess;
using IDataObject = Microsoft.EnterpriseManagement.Presentation.DataAccess.IDataObject;
using Unity;
using IFilter = Microsoft.EnterpriseManagement.Presentation.Controls.CommonControls.IFilter;
using System.Windows.Media.Imaging;
using System.Windows.Media;
using System.Linq;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;

namespace Cyleno.Visualization.Library.Controls.CommonControls
{
    [Export]
    [ComponentBuildUpRequired]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public partial class MultiPickerComponent : UserControl, INotifyInitialized, INotifyPropertyChanged
    {
        ObservableDictionary<object, IDataObject> _selectedItemsInternal;
        IEnumerable _selectedItems;
        DataCollectionView _selectedItemsDataCollectionView = new DataCollectionView();

        string _title;
        OkCancelWindow _okayCancelWindow;
        IEnumerable<IDataObject> _inputData;

        IDataObject _isBusy;
        IDataObject _lastError;

        ImageSource _addImageSource;
        ImageSource _removeImageSource;
        bool isNotified = false;

        /// <summary>
        /// Construction only sets up the look of the grid; the selection dictionary does not exist
        /// until Notify runs with a non-empty SelectedItemsPropertyKey.
        /// </summary>
        public MultiPickerComponent()
        {
            InitializeComponent();

            // Several rows may be selected at once, so the Remove button acts on all of them
            // together.
            selectedItemsDataGrid.SelectionMode = "MutipleRowSelect";
            AddImageSource = SetImage(DataGridImageResource.addIconpng);
            RemoveImageSource = SetImage(DataGridImageResource.removeIconpng);
            // These are default cell and header types; CellComponentType and
            // ColumnHeaderComponentType can replace them, and both are passed on to each picker
            // dialog.
            selectedItemsDataGrid.CellComponentType = "Microsoft.SystemCenter.Visualization.Library!Microsoft.SystemCenter.Visualization.DataGridGenericCell";
            selectedItemsDataGrid.ColumnHeaderComponentType = "Microsoft.SystemCenter.Visualization.Library!Microsoft.SystemCenter.Visualization.DataGridColumnHeaderCell";
        }

        public string SelectedItemsPropertyKey { get; set; }

        #region INotifyInitialized Members
        /// <summary>
        /// Configures the UDX to receive the Windows API implementation of the Unity container from the CompositionEngine.
        /// </summary>
        [Dependency]
        public IUnityContainer UnityContainer { get; set; }

        /// <summary>
        /// Configures the UDX to receive the context from the CompositionEngine.
        /// </summary>
        public DataContext CompositionEngineDataContext { get; set; }
        #endregion

        #region DataBinding Members
        public string Title
        {
            get { return _title; }
            set
            {
                _title = value;
                OnPropertyChanged("Title");
            }
        }

        public string CellComponentType
        {
            get { return selectedItemsDataGrid.CellComponentType; }
            set { selectedItemsDataGrid.CellComponentType = value; }
        }

        public string ColumnHeaderComponentType
        {
            get { return selectedItemsDataGrid.ColumnHeaderComponentType; }
            set { selectedItemsDataGrid.ColumnHeaderComponentType = value; }
        }

        public IFilter Filter { get; set; }
        public object FilterControl { get; set; }

        public IEnumerable<IDataObject> InputData
        {
            get { return _inputData; }
            set
            {
                _inputData = value;
                OnPropertyChanged("InputData");
            }
        }

        /// <summary>
        /// Get or sets columns collection.
        /// </summary>
        public IDataObjectCollection Columns
        {
            get { return selectedItemsDataGrid.Columns; }
            set { selectedItemsDataGrid.Columns = value; }
        }

		public IDataObjectCollection SortedColumns
        {
            get { return _selectedItemsDataCollectionView.SortedColumns; }
            set { _selectedItemsDataCollectionView.SortedColumns = value; }
        }

        public IDataObject IsBusy
        {
            get { return _isBusy; }
            set
            {
                _isBusy = value;
                OnPropertyChanged("IsBusy");
            }
        }

        public IDataObject LastError
        {
            get { return _lastError; }
            set
            {
                _lastError = value;
                OnPropertyChanged("LastError");
            }
        }

        /// <summary>
        /// Gets or sets collection of grouped columns.
        /// </summary>
        public IDataObjectCollection GroupedColumns
        {
            get { return _selectedItemsDataCollectionView.GroupedColumns; }
            set { _selectedItemsDataCollectionView.GroupedColumns = value; }
        }
        
        public string DialogTitle { get; set; }

        [Dependency]
        public ITypeSystem TypeSystem { get; set; }

        /// <summary>
        /// Before Notify has run the internal dictionary is null, so the value is only stored here;
        /// Notify merges it later. After that, setting a new value replaces the whole selection
        /// rather than adding to it.
        /// </summary>
        public IEnumerable SelectedItems
        {
            get { return _selectedItems; }
            set
            {
                if (isNotified)
                {
                    _selectedItemsInternal.Clear();
                    MergeItems(value);
                }
                _selectedItems = value;
                OnPropertyChanged("SelectedItems");
            }
        }

        public ImageSource AddImageSource
        {
            get { return _addImageSource; }
            set
            {
                _addImageSource = value;
                OnPropertyChanged("AddImageSource");
            }
        }

        public ImageSource RemoveImageSource
        {
            get { return _removeImageSource; }
            set
            {
                _removeImageSource = value;
                OnPropertyChanged("RemoveImageSource");
            }
        }
        #endregion
        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string property)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(property));
            }
        }

        #endregion

        #region IComponentBuildUp
        /// <summary>
        /// Both arguments are required. Notify runs last because it needs the injected
        /// UnityContainer and the data context to build up the grid and its view.
        /// </summary>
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

            unityContainer?.BuildUp(this.GetType(), this);
            this.CompositionEngineDataContext = compositionEngineDataContext;

            Notify();
        }
        #endregion

        #region Interface Methods

        /// <summary>
        /// The count is taken at call time but applied later on the dispatcher. IsEnabled is only
        /// written when it actually changes.
        /// </summary>
        void UpdateIsEnabled(int itemCount, Button control)
        {
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                var isEnabled = itemCount > 0;
                if (control != null && isEnabled.CompareTo(control.IsEnabled) != 0)
                {
                    control.IsEnabled = isEnabled;
                    if (control.Name == "removeButton")
                    {
                        // A disabled Remove button shows its icon at half opacity, so the empty
                        // state is visible.
                        RemoveImage.Opacity = isEnabled ? 1 : .5;
                    }
                }
            }));
        }

        /// <summary>
        /// This method merges from the ObservableDictionary of selectedItemsInternal the new items to the ObservableCollection value. 
        /// </summary>
        /// <param name="value">This is the ObservableCollection of new items.</param>
        void MergeItems(IEnumerable value)
        {
            // A null value is ignored, and null entries inside it are skipped. The dictionary is
            // keyed through SelectedItemsPropertyKey, so an item whose key is already present does
            // not become a second row; removing the matching entries before merging leaves the
            // incoming instances in place.
            if (value != null)
            {
                var removeItems = new List<IDataObject>();
                foreach (IDataObject item in value)
                {
                    if (item != null)
                        removeItems.Add(item);
                }
                _selectedItemsInternal.Remove(removeItems);
                _selectedItemsInternal.Merge(removeItems);
            }

        }

        /// <summary>
        /// This method returns an ImageSource object loaded from the byte array 
        /// object provided.
        /// </summary>
        /// <param name="image">This is the byte array of the image that will be 
        /// converted to a BitmapObject/ImageSource
        /// </param>
        /// <returns>Returns an ImageSource object.</returns>
        ImageSource SetImage(byte[] image)
        {
            // The image bytes must not be null, because the MemoryStream constructor throws on
            // null.
            var bitmap = new BitmapImage();
            var ms = new MemoryStream(image);
            bitmap.BeginInit();
            bitmap.StreamSource = ms;
            bitmap.EndInit();
            return bitmap;
        }

        /// <summary>
        /// This method handles the event that is caused by the
        /// internal selected items is changed, by sending a 
        /// property changed notification to all observers.
        /// </summary>
        /// <param name="sender">This is the caller of this method.</param>
        /// <param name="e">This is the CollectionChange arguments.</param>
        void SelectedItemsInternalCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // While the dictionary changes, SelectedItems points at the dictionary itself. After
            // an Ok or a Remove it is replaced by a plain copy without nulls.
            _selectedItems = _selectedItemsInternal;
            OnPropertyChanged("SelectedItems");
        }

        /// <summary>
        /// This method handles the event that is caused by the selecteditemsDataGrid.
        /// This code is called whenever a row is selected, checks how many rows are selected
        /// and according to that, enables or disables the Remove button. 
        /// </summary>
        /// <param name="sender">This is the object that calls this method.</param>
        /// <param name="e">Ignored</param>
        void SelectedItemsDataGridPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // This runs for every property change on the grid, not only for selection changes. A
            // null SelectedRows counts as no selection.
            UpdateIsEnabled(this.selectedItemsDataGrid.SelectedRows != null ? this.selectedItemsDataGrid.SelectedRows.Count : 0, removeButton);
        }

        /// <summary>
        /// This method handles the event that the Add button has been clicked. This method
        /// shows the modal window that displays the MultiPickerControl.It also sets and registers
        /// events for the properties that will be used by the multi picker control component object.
        /// </summary>
        /// <param name="sender">This is the caller of the method.</param>
        /// <param name="e">ignored</param>
        void AddButtonClick(object sender, RoutedEventArgs e)
        {
            // Each click creates a new window and a new picker control. _okayCancelWindow always
            // refers to the most recent one.
            _okayCancelWindow = new OkCancelWindow
            {
                Owner = Window.GetWindow(this)
            };
            var multiPickerControl = new MultiPickerControl();
            _okayCancelWindow.ContentControl = multiPickerControl;
            multiPickerControl.BuildUpInstance(UnityContainer, CompositionEngineDataContext);
            multiPickerControl.CellComponentType = CellComponentType;
			multiPickerControl.ColumnHeaderComponentType = ColumnHeaderComponentType;
            multiPickerControl.Filter = Filter;
            multiPickerControl.FilterControl = FilterControl;
            multiPickerControl.InputData = InputData;
            multiPickerControl.Columns = Columns;
            multiPickerControl.SortedColumns = SortedColumns;
            multiPickerControl.GroupedColumns = GroupedColumns;
            multiPickerControl.IsBusy = IsBusy;
            multiPickerControl.LastError = LastError;
            multiPickerControl.SelectedItemsPropertyKey = SelectedItemsPropertyKey;
            // While the dialog is open, later changes to InputData, IsBusy and LastError are
            // forwarded to the picker. This handler is removed again when the window closes.
            PropertyChanged += MultiPickerComponentPropertyChanged;
            // DialogTitle is used if it is set; otherwise Title is used, and an empty string if
            // both are null.
            _okayCancelWindow.Title = string.IsNullOrEmpty(DialogTitle) ? Title ?? string.Empty : DialogTitle;
            // The Ok button starts disabled, so Ok cannot be pressed before the dialog changes
            // this.
            _okayCancelWindow.OkButton.IsEnabled = false;

            // Equal minimum and maximum values fix the dialog at 578 by 613.
            _okayCancelWindow.MinHeight = 613;
            _okayCancelWindow.MinWidth = 578;
            _okayCancelWindow.MaxHeight = 613;
            _okayCancelWindow.MaxWidth = 578;
            _okayCancelWindow.ResizeMode = ResizeMode.CanMinimize;
            _okayCancelWindow.Closed += OkCancelWindowClosed;

            _okayCancelWindow.ShowModalWindow();
        }

        /// <summary>
        /// This method handles the property changed event notification that is triggered by the
        /// object that called it.
        /// </summary>
        /// <param name="sender">This is calling the method.</param>
        /// <param name="e">This is the arguments of the property changed event.</param>
        private void MultiPickerComponentPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only these three properties can change while the dialog is open. All other settings
            // are copied once when the dialog opens.
            if (_okayCancelWindow.ContentControl is MultiPickerControl multiPickerControl)
            {
                switch (e.PropertyName)
                {
                    case "InputData":
                        multiPickerControl.InputData = InputData;
                        break;
                    case "IsBusy":
                        multiPickerControl.IsBusy = IsBusy;
                        break;
                    case "LastError":
                        multiPickerControl.LastError = LastError;
                        break;
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// This method handles the event when the multi picker window is closed.
        /// On Ok, this merges the selected new items into the already added items.
        /// </summary>
        /// <param name="sender">This is the caller of the metho.</param>
        /// <param name="e">This is the event arguments, ignored</param>
        void OkCancelWindowClosed(object sender, EventArgs e)
        {
            var multiPickerControl = _okayCancelWindow.ContentControl as MultiPickerControl;
            if (multiPickerControl != null)
            {
                // Unsubscribe on every close, Ok or cancel, so later property changes no longer
                // reach this picker.
                PropertyChanged -= MultiPickerComponentPropertyChanged;
                //on Ok
                if (_okayCancelWindow.DialogResult != null && _okayCancelWindow.DialogResult.Value)
                {
                    MergeItems(multiPickerControl.SelectedItems);
                    var items = new List<IDataObject>();
                    //remove null item if present
                    foreach (IDataObject item in _selectedItemsInternal)
                    {
                        if (item != null)
                            items.Add(item);
                    }

                    // Observers receive a list without nulls instead of the dictionary. The next
                    // change to the dictionary switches SelectedItems back to the dictionary.
                    _selectedItems = items;
                    OnPropertyChanged("SelectedItems");
                }
                // Filter and FilterControl are shared with every dialog this component opens, so
                // they are detached from the closed picker on every close.
                multiPickerControl.FilterControl = null;
                multiPickerControl.Filter = null;
            }


        }


        #endregion

        #region Event Handlers
        /// <summary>
        /// This method handles the event that the Remove Button is clicked.
        /// This then, removes all the selected rows in the selectedItemsDataGrid
        /// and sends notification events to its observers.
        /// </summary>
        /// <param name="sender">This is the caller of the method.</param>
        /// <param name="e">Ignored</param>
        void RemoveButtonClick(object sender, EventArgs e)
        {
            // If there is no row selection, nothing is removed and no notification is sent.
            if (selectedItemsDataGrid.SelectedRows != null)
            {
                var itemsToRemove = selectedItemsDataGrid.SelectedRows;
                // The selected rows are removed from the dictionary, and through the collection
                // view the grid drops them as well.
                _selectedItemsInternal.Remove(itemsToRemove);

                //remove possible null item
                var items = new ObservableCollection<IDataObject>();
                foreach (IDataObject item in _selectedItemsInternal)
                {
                    if (item != null)
                        items.Add(item);
                }

                _selectedItems = items;
                OnPropertyChanged("SelectedItems");
            }
        }

		        /// <summary>
        /// Sets up the internal selected items collection and the data grid once
        /// the selected items property key is known, and merges the current selected items.
        /// </summary>
        public void Notify()
        {
            // With an empty or null key nothing is set up, and isNotified stays false.
            if (!string.IsNullOrEmpty(SelectedItemsPropertyKey))
            {
                IKeyFinder<object, IDataObject> dataObjectKeyFinder = new DataObjectKeyFinder(SelectedItemsPropertyKey);
                _selectedItemsInternal = new ObservableDictionary<object, IDataObject>(dataObjectKeyFinder);
                // The handler is attached before the view is given the data, so every later change
                // updates SelectedItems.
                _selectedItemsInternal.CollectionChanged += SelectedItemsInternalCollectionChanged;


                _selectedItemsDataCollectionView.Data = _selectedItemsInternal;

                selectedItemsDataGrid.PropertyChanged += SelectedItemsDataGridPropertyChanged;
                // Sets the Remove button's initial state from the current selection, normally
                // disabled.
                UpdateIsEnabled(this.selectedItemsDataGrid.SelectedRows != null ? this.selectedItemsDataGrid.SelectedRows.Count : 0, removeButton);
                selectedItemsDataGrid.ItemsSource = _selectedItemsDataCollectionView;
                _selectedItemsDataCollectionView.BuildUpInstance(UnityContainer);
                selectedItemsDataGrid.BuildUpInstance(UnityContainer, CompositionEngineDataContext);

                // Items assigned before setup are loaded into the grid here.
                MergeItems(_selectedItems);

                // Set last, so the SelectedItems setter only uses the dictionary after it exists
                // and the grid is bound to it.
                isNotified = true;
            }


        }
        #endregion
    }
}

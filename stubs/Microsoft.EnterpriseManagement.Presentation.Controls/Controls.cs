// Stand-in for the Operations Manager console's dashboard controls (data grid, collection view,
// pickers, the OK/Cancel window) with the members the dashboard widgets (020) call. Nothing WPF
// runs on Mono: these let the widgets compile, and keep the values they are given.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using Microsoft.EnterpriseManagement.CompositionEngine;
using Microsoft.EnterpriseManagement.Presentation.DataAccess;
using IDataObject = Microsoft.EnterpriseManagement.Presentation.DataAccess.IDataObject;
using Unity;

namespace Microsoft.EnterpriseManagement.Presentation.Controls.DataGrid
{
    public class DataGrid : Control, INotifyPropertyChanged
    {
        IList<IDataObject> _selectedRows;

        public event PropertyChangedEventHandler PropertyChanged;

        public string SelectionMode { get; set; }
        public string CellComponentType { get; set; }
        public string ColumnHeaderComponentType { get; set; }
        public IDataObjectCollection Columns { get; set; }
        public object ItemsSource { get; set; }

        public IList<IDataObject> SelectedRows
        {
            get { return _selectedRows; }
            set
            {
                _selectedRows = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("SelectedRows"));
            }
        }

        public void BuildUpInstance(IUnityContainer unityContainer, DataContext compositionEngineDataContext)
        {
            unityContainer.BuildUp(GetType(), this);
        }
    }

    /// <summary>The data grid's images: add and remove icons (PNG).</summary>
    public static class DataGridImageResource
    {
        // A 1x1 transparent PNG stands for each icon.
        static readonly byte[] Pixel = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNkYPhfDwAChwGA60e6kgAAAABJRU5ErkJggg==");

        public static byte[] addIconpng
        {
            get { return (byte[])Pixel.Clone(); }
        }

        public static byte[] removeIconpng
        {
            get { return (byte[])Pixel.Clone(); }
        }
    }
}

namespace Microsoft.EnterpriseManagement.Presentation.Controls.DataGrid.CollectionView
{
    /// <summary>A sorted and grouped view of the grid's data.</summary>
    public class DataCollectionView
    {
        public IEnumerable Data { get; set; }
        public IDataObjectCollection SortedColumns { get; set; }
        public IDataObjectCollection GroupedColumns { get; set; }

        public void BuildUpInstance(IUnityContainer unityContainer)
        {
            unityContainer.BuildUp(GetType(), this);
        }
    }
}

namespace Microsoft.EnterpriseManagement.Presentation.Controls.CommonControls
{
    /// <summary>Decides which items a picker offers.</summary>
    public interface IFilter
    {
        bool IsMatch(IDataObject item);
    }

    /// <summary>A modal window holding a control, with OK and Cancel buttons.</summary>
    public class OkCancelWindow : Window
    {
        public OkCancelWindow()
        {
            OkButton = new Button { Content = "OK", IsDefault = true };
        }

        public object ContentControl { get; set; }
        public Button OkButton { get; private set; }

        public bool? ShowModalWindow()
        {
            Content = ContentControl;
            return ShowDialog();
        }
    }
}

namespace Microsoft.EnterpriseManagement.Presentation.Controls.CommonControls.Pickers
{
    using Microsoft.EnterpriseManagement.Presentation.Controls.CommonControls;
    using IDataObject = Microsoft.EnterpriseManagement.Presentation.DataAccess.IDataObject;

    /// <summary>Picks items of its input data; the picked ones are SelectedItems.</summary>
    public class MultiPickerControl : UserControl
    {
        public string CellComponentType { get; set; }
        public string ColumnHeaderComponentType { get; set; }
        public IDataObjectCollection Columns { get; set; }
        public IDataObjectCollection SortedColumns { get; set; }
        public IDataObjectCollection GroupedColumns { get; set; }
        public IFilter Filter { get; set; }
        public object FilterControl { get; set; }
        public IEnumerable<IDataObject> InputData { get; set; }
        public IDataObject IsBusy { get; set; }
        public IDataObject LastError { get; set; }
        public string SelectedItemsPropertyKey { get; set; }
        public IEnumerable SelectedItems { get; set; }

        public void BuildUpInstance(IUnityContainer unityContainer, DataContext compositionEngineDataContext)
        {
            unityContainer.BuildUp(GetType(), this);
        }
    }
}

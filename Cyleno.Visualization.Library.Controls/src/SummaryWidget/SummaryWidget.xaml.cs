/*
 * Shows a summary of an object count and per-interval state values, or a message in their place
 * when there is nothing to show. A host assigns StateData, and SetData reads the count, intervals
 * and the target, class and MpGuid ids out of it. It then pushes them into a WidgetData instance
 * that serves as the DataContext. The control swaps its own Content between the main layout and a
 * message box taken from its resources, keeping both in fields so either can be restored. Clicking
 * the alert area opens an alert view for the first target and the stored class id.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.EnterpriseManagement.Presentation.Controls;
using Microsoft.EnterpriseManagement.Presentation.DataAccess;
using IDataObject = Microsoft.EnterpriseManagement.Presentation.DataAccess.IDataObject;

namespace Cyleno.Visualization.Library.Controls.SummaryWidget
{
    [Export]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public partial class SummaryWidget : UserControl, INotifyPropertyChanged
    {
        private WidgetData _data;
        private IDataObject _inputData;
        private IEnumerable<IDataObject> _entityClassCollection;
        private IEnumerable<Guid> _targetGuids;
        private Guid _classGuid;
        private Guid _mpGuid;
        private Border _messageBox;
        private Grid _content;

        public SummaryWidget()
        {           
            InitializeComponent();

            _data = new WidgetData();
            this.DataContext = _data;
            _content = MainLayout;
            // MainLayout is captured before HideMessage sets it as Content. Later swaps to the
            // message box and back then reuse the same element.
            _messageBox = (Border)Resources["MessageBox"];
            HideMessage();
        }

        public IDataObject StateData
        {
            get
            {
                return _inputData;
            }
            set
            {
                _inputData = value;
                // A null value only collapses the layout. The stored ids and WidgetData keep their
                // previous values, and no PropertyChanged is raised.
                if (_inputData != null)
                {
                    SetData(_inputData);
                    MainLayout.Visibility = Visibility.Visible;
                    OnPropertyChanged("StateData");
                }
                else
                {
                    MainLayout.Visibility = Visibility.Collapsed;
                }
            }
        }

        private void SetData(IDataObject data)
        {
            var objectCount = (int)data["ObjectCount"];
            int i = 0;
            // The projection captures the counter i, and ToArray runs it once and in order, so
            // Index runs 0, 1, 2 and so on across the intervals. Each interval value is unboxed as
            // a double, so the data object must hold doubles under those keys.
            var intervals = ((IEnumerable<IDataObject>)data["Intervals"]).Select(item => new StateLine
            {
                Critical = (double)item["Critical"],
                Warning = (double)item["Warning"],
                Success = (double)item["Success"],
                Maintenance = (double)item["Maintenance"],
                Index = i++,
            }).ToArray();

            SetData(objectCount, intervals);
            // This is kept as a lazy query over the data object and is evaluated again each time
            // it is enumerated.
            _targetGuids = ((IEnumerable<IDataObject>)data["TargetGuids"]).Select(target => ((Guid)target["Id"]));
            _classGuid = (Guid)((IDataObject)data["ClassGuid"])["Id"];
            _mpGuid = (Guid)((IDataObject)data["MpGuid"])["Id"];            
        }

        private void SetData(int objectCount, StateLine[] intervals)
        {
            // ObjectCount and Intervals raise no change events. Clearing and reassigning the
            // DataContext makes the bindings read the new values.
            this.DataContext = null;
            _data.ObjectCount = objectCount;
            _data.Intervals = intervals;
            this.DataContext = _data;

            // IsEmpty is true for a count of zero or below, and that case replaces the layout with
            // the message box.
            if (_data.IsEmpty)
            {
                ShowMessage("No data available.");
            }
            else
            {
                HideMessage();
            }
        }

        private void ShowMessage(string message)
        {
            // Message raises PropertyChanged, so bindings inside the message box pick up the text
            // before the box is shown.
            _data.Message = message;
            this.Content = _messageBox;
        }

        private void HideMessage()
        {
            this.Content = _content;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        private void AlertView_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // This needs StateData to have been set with at least one target id, because First
            // throws on an empty sequence.
            Utils.SCOMConsole.OpenAlertView(_targetGuids.First(), _classGuid);
        }
    }

    /// <summary>
    /// Binding source shared with the widget. Only Message notifies; the other properties are plain
    /// auto-properties.
    /// </summary>
    public class WidgetData : INotifyPropertyChanged
    {
        private string _message = null;

        public int ObjectCount { get; set; }
        public StateLine[] Intervals { get; set; }

        public string Message
        {
            get
            {
                return _message;
            }

            set
            {
                _message = value;
                OnPropertyChanged("Message");
            }
        }

        public bool IsEmpty
        {
            get
            {
                return this.ObjectCount <= 0;
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}

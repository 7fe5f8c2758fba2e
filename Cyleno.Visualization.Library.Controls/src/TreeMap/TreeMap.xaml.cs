/*
 * A WPF user control turns a sequence of data objects into a colored tree map, applies size and
 * color metric settings, tracks the clicked cell as the selection and places a marker on a color
 * range bar. Assigning Root drives everything: it clears the selection, merges Configuration with
 * Personalization into a Config when both are set, and pushes metric names and color bounds into
 * the shared TreeMapControlData resource. It then builds the map data through Input and refreshes
 * the data range and the empty-data message in AfterUpdateTreeMap. Configuration, Personalization
 * and ConfigurationName must be assigned before Root for their settings to take effect.
 * TreeMapControlData is a change-notifying holder, taken from the control's resources, for metric
 * names, bounds, the message text and a relative time label.
 */
using Microsoft.EnterpriseManagement.Presentation.Controls;
using Microsoft.EnterpriseManagement.Presentation.DataAccess;
using IDataObject = Microsoft.EnterpriseManagement.Presentation.DataAccess.IDataObject;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Cyleno.MP.Toolkit;
using Cyleno.MP.Toolkit.Logging;
using Cyleno.EMS.Common.Logging;
using Microsoft.EnterpriseManagement.Monitoring.DataProviders.Utilities;
using Cyleno.Visualization.Library.Common;
using Cyleno.Visualization.Library.Common.GenericConfiguration;
using Cyleno.Visualization.Library.Controls.Utils;
using Cyleno.Visualization.Library.DataQueries;

namespace Cyleno.Visualization.Library.Controls.TreeMap
{
    [Export, PartCreationPolicy(CreationPolicy.NonShared)]
    public partial class TreeMap : UserControl, INotifyPropertyChanged
    {
        #region Fields

        private static readonly ITid TID = Tid<TreeMap>.Instance;
        private static readonly ILogger Logger = LoggingProvider.Instance.GetLogger(TID);
        private string _statusText = string.Empty;
        private const string N_A = "n/a";
        /// <summary>
        /// Static, so one model is shared by every TreeMap instance; it creates the SelectedItems
        /// collections in SetSelectedItem.
        /// </summary>
        private static IDataModel DataModel = new ObservableDataModel();

        private string _configurationName;
        private IEnumerable<IDataObject> _configuration;
        private IEnumerable<IDataObject> _personalization;
        private IEnumerable<IDataObject> _root;
        private IEnumerable<IDataObject> _selectedItems;
        private TreeMapData _treeMapData;
        private TreeMapNode _selectedNode;
        private Border _selectedItem;
        private TreeMapControlData _treeMapControlData;
        private Border _messageBox;
        #endregion

        #region Config
        /// <summary>
        /// Reads settings from the merged configuration tree. Missing bounds become NaN, a missing
        /// ShowColorRangeBar becomes false, and the two metric names are read only from the child
        /// node named by configurationName.
        /// </summary>
        private class Config
        {
            public double ColorBoundMin { get; private set; }

            public double ColorBoundMax { get; private set; }

            public bool ShowColorRangeBar { get; private set; }

            public string SizePropertyName { get; private set; }

            public string ColorPropertyName { get; private set; }

            public Config(GConfigNode config, string configurationName)
            {
                GConfigNode cfgNode;
                if (config.TryGetNode("ColorBoundMin", out cfgNode))
                {
                    // Parsed with the invariant culture, so "0.5" reads the same under any locale;
                    // a malformed value throws, which the Root setter catches and logs, abandoning
                    // the rest of that update.
                    ColorBoundMin = Double.Parse(cfgNode.Value, CultureInfo.InvariantCulture);
                }
                else
                {
                    ColorBoundMin = Double.NaN;
                }

                if (config.TryGetNode("ColorBoundMax", out cfgNode))
                {
                    ColorBoundMax = Double.Parse(cfgNode.Value, CultureInfo.InvariantCulture);
                }
                else
                {
                    ColorBoundMax = Double.NaN;
                }

                if (config.TryGetNode("ShowColorRangeBar", out cfgNode))
                {
                    // Boolean.Parse accepts "true" or "False" in any letter case and throws on any
                    // other text.
                    ShowColorRangeBar = Boolean.Parse(cfgNode.Value);
                }
                else
                {
                    ShowColorRangeBar = false;
                }

                GConfigNode widgetCfg;
                // When there is no configuration name or no matching node, both metric names stay
                // null, and the Root setter then passes null into the shared control data.
                if (configurationName != null && config.TryGetNode(configurationName, out widgetCfg))
                {
                    if (widgetCfg.TryGetNode("CellSizeMetric/DisplayName", out cfgNode))
                    {
                        SizePropertyName = cfgNode.Value;
                    }

                    if (widgetCfg.TryGetNode("CellColorMetric/DisplayName", out cfgNode))
                    {
                        ColorPropertyName = cfgNode.Value;
                    }
                }
            }
        }
        #endregion

        #region H
        public TreeMap()
        {
            InitializeComponent();
            ColoredTreeMap.Interpolators.GetEnumerator().Reset();
            // The instance is declared in the control's resources, so markup and code share this
            // one object; the cast throws if the resource is missing.
            _treeMapControlData = (TreeMapControlData)Resources["TreeMapControlDataInstance"];
            _treeMapControlData.SizePropertyName = string.Empty;
            _treeMapControlData.ColorPropertyName = string.Empty;
            // Keeps a reference to the message border so ShowMessage and HideMessage can remove it
            // from LayoutRoot and add it back.
            _messageBox = MessageBox;
            HideMessage();
        }
        #endregion

        #region P
        public event PropertyChangedEventHandler PropertyChanged;

        public IEnumerable<IDataObject> Configuration
        {
            get { return _configuration; }
            set
            {
                // Null values and collections the comparer finds equal are ignored; no change
                // notification is raised, and the value is only used on the next Root assignment.
                if (value != null && !GenericEqualityComparer<IEnumerable<IDataObject>, DataObjectCollectionEqualityComparer>.Instance.Equals(_configuration, value))
                {
                    _configuration = value;
                }
            }
        }

        public IEnumerable<IDataObject> Personalization
        {
            get { return _personalization; }
            set
            {
                if (value != null && !GenericEqualityComparer<IEnumerable<IDataObject>, DataObjectCollectionEqualityComparer>.Instance.Equals(_personalization, value))
                {
                    _personalization = value;
                }
            }
        }

        public string ConfigurationName
        {
            get { return _configurationName; }
            // Null is ignored, so a name once set can't be cleared through this setter.
            set { if (value != null) { _configurationName = value; Logger.WriteLine("ConfigurationName:" + _configurationName); } }
        }

        public IEnumerable<IDataObject> Root
        {
            get { return _root; }
            set
            {
                try
                {
                    // Stored before the null check, so assigning null clears the stored root but
                    // leaves the displayed map as it is.
                    _root = value;
                    if (_root != null)
                    {
                        // Materialized once so the sequence is not enumerated again when the tree
                        // is built.
                        var root = _root.ToArray();

                        // The old selection refers to nodes that are about to be replaced, so it
                        // is cleared first; this raises StatusText and SelectedItems
                        // notifications.
                        SetSelectedItem(null);

                        if (_configuration != null
                                && _personalization != null)
                        {
                            // Settings are copied into a new settable collection so that merging
                            // personalization does not change the stored configuration; the cast
                            // of _personalization throws if it is not a collection, and the catch
                            // below logs it.
                            var c = _configuration.ToDataObjectCollection(new ObservableDataModel(), settable: true);
                            c.SimpleMerge((IDataObjectCollection)_personalization);
                            var config = new Config(new GConfigNode(c), _configurationName);
                            SizePropertyName = config.SizePropertyName;
                            ColorPropertyName = config.ColorPropertyName;
                            ShowColorRangeBar = config.ShowColorRangeBar;
                            _treeMapControlData.ColorMinimum = config.ColorBoundMin;
                            _treeMapControlData.ColorMaximum = config.ColorBoundMax;
                        }

                        // Goes through the Input setter, which must run before AfterUpdateTreeMap
                        // because that method reads _treeMapData.
                        Input = TreeMapNode.ToTreeMap(root);
                        AfterUpdateTreeMap();

                        PropertyChanged.Notify(this, "Root");
                    }
                }
                catch (Exception ex)
                {
                    // Any failure is logged and swallowed, so the Root notification is skipped and
                    // the map may show the previous data.
                    Logger.WriteLine(ex.ToString());
                }           
            }
        }

        internal TreeMapData Input
        {
            set
            {
                // Hidden because a marker placed for the previous data no longer matches any cell.
                panelMarker.Visibility = Visibility.Hidden;
                _treeMapData = value;
                ColoredTreeMap.DataContext = _treeMapData.Root;
                // Reapplying the template makes the tree map rebuild from the new DataContext.
                ColoredTreeMap.OnApplyTemplate();
            }
        }

        public IEnumerable<IDataObject> SelectedItems
        {
            get { return _selectedItems; }
            set
            {
                // Null is ignored; there is no equality check, so assigning the same collection
                // again still notifies.
                if (value != null)
                {
                    _selectedItems = value;
                    PropertyChanged.Notify(this, "SelectedItems");
                }
            }
        }

        public string StatusText
        {
            get { return _statusText; }
            set
            {
                if (value != null && !string.Equals(_statusText, value))
                {
                    _statusText = value;
                    PropertyChanged.Notify(this, "StatusText");
                }
            }
        }

        /// <summary>
        /// Forwarded to the shared control data so anything bound to that resource sees the change.
        /// </summary>
        public string SizePropertyName
        {
            get { return _treeMapControlData.SizePropertyName; }
            set { _treeMapControlData.SizePropertyName = value; }
        }

        public string ColorPropertyName
        {
            get { return _treeMapControlData.ColorPropertyName; }
            set { _treeMapControlData.ColorPropertyName = value; }
        }

        public bool ShowColorRangeBar
        {
            get { return ColorRangeBarRegion.Visibility == Visibility.Visible; }
            set 
            { 
                if ((ColorRangeBarRegion.Visibility == Visibility.Visible) != value)
                {
                    // Collapsed rather than Hidden, so the bar gives up its layout space when off.
                    ColorRangeBarRegion.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
                }
            }
        }
        #endregion

        #region M
        /// <summary>
        /// A node sets the title as status and wraps its "MPInstance" object into a one-item
        /// collection; null gives an empty status and an empty typed collection, so listeners get
        /// an empty collection rather than null.
        /// </summary>
        private void SetSelectedItem(TreeMapNode node)
        {
            if (node != null)
            {
                StatusText = node.Title;
                SelectedItems = (node.Data["MPInstance"] as IDataObject).ToDataObjectCollection(DataModel, settable: true);
            }
            else
            {
                StatusText = string.Empty;
                SelectedItems = DataModel.CreateCollection(MPReferenceConstants.SystemEntity + "[]");
            }
        }

        /// <summary>
        /// The map is Hidden, keeping its layout space, and the border is added only if absent, so
        /// repeated calls don't add it twice.
        /// </summary>
        public void ShowMessage(string message)
        {
            _treeMapControlData.Message = message;
            ColoredTreeMap.Visibility = Visibility.Hidden;
            if (!LayoutRoot.Children.Contains(_messageBox))
                LayoutRoot.Children.Add(_messageBox);
        }

        public void HideMessage()
        {
            // Removing a child that isn't present does nothing, so this can run repeatedly, as the
            // constructor and AfterUpdateTreeMap do.
            LayoutRoot.Children.Remove(_messageBox);
            ColoredTreeMap.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Builds a resource key from the state: a parent border selected gets
        /// "SelectedBorderStyleParent", deselected gets "BorderStyleParent"; for parent borders the
        /// text style of the selected border's text block also changes.
        /// </summary>
        private void ToggleSelectedStyle(Border item, bool select)
        {
            var styleString = select ? "SelectedBorderStyle" : "BorderStyle";

            if (item.Name == "itemBorderParent")
            {
                styleString += "Parent";
                var textStyleString = select ? "SelectedTextStyleParent" : "ItemTextStyle";
                ((TextBlock)_selectedItem.Child).Style = this.Resources[textStyleString] as Style;
            }

            item.Style = this.Resources[styleString] as Style;
        }

        /// <summary>
        /// Clicking the already selected node does nothing; otherwise the previous border is
        /// restyled as unselected before the reference moves to the clicked one.
        /// </summary>
        private void itemBorder_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            ColoredTreeMap.Focus();
            var node = (TreeMapNode)((Border)sender).DataContext;
            if (_selectedNode != node)
            {
                _selectedNode = node;
                SetSelectedItem(node);
                if (_selectedItem != null)
                {
                    ToggleSelectedStyle(_selectedItem, false);
                }

                _selectedItem = (Border)sender;
                ToggleSelectedStyle(_selectedItem, true);

                //Bring pointer to a value
                double curValue = ((TreeMapNode)(sender as FrameworkElement).DataContext).Color;

                // Uses the first interpolator's actual data range, the same range
                // AfterUpdateTreeMap copies into ColorMin and ColorMax.
                double actualMin = ColoredTreeMap.Interpolators.First().ActualDataMinimum;
                double actualMax = ColoredTreeMap.Interpolators.First().ActualDataMaximum;

                // A zero range would divide by zero and a NaN color has no position, so in both
                // cases the marker is hidden instead.
                if (!(actualMax - actualMin == 0 || Double.IsNaN(curValue)))
                {
                    // Example: range 10 to 50 and value 20 give shift 0.25; on a 200-wide
                    // rectangle that is 50, so the left margin becomes 42. Values outside the
                    // range are clamped to the bar's ends.
                    double shift = (curValue - actualMin) / (actualMax - actualMin);
                    if (shift < 0)
                        shift = 0;
                    if (shift > 1)
                        shift = 1;

                    double relativeShift = rectangle1.ActualWidth * shift;

                    Thickness newMargin = panelMarker.Margin;
                    newMargin.Left = -8 + relativeShift;
                    panelMarker.Margin = newMargin;

                    panelMarker.Visibility = System.Windows.Visibility.Visible;
                }
                else
                {
                    panelMarker.Visibility = System.Windows.Visibility.Hidden;
                }
            }
        }

        private void itemBorder_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            var textBlock = (TextBlock)((Border)sender).Child;
            // Labels are hidden on cells under 20 units in either dimension; Hidden keeps the text
            // block in the layout.
            if (e.NewSize.Height < 20 || e.NewSize.Width < 20)
            {
                textBlock.Visibility = Visibility.Hidden;
            }
            else
            {
                textBlock.Visibility = Visibility.Visible;
            }
        }

        private void UpdateTreeMap()
        {
            // Does nothing until Input has assigned a DataContext.
            if (ColoredTreeMap.DataContext != null)
            {
                try
                {
                    ColoredTreeMap.OnApplyTemplate();
                    AfterUpdateTreeMap();
                }
                catch (Exception ex)
                {
                    Logger.WriteLine(ex.ToString());
                }
            }
        }

        private void AfterUpdateTreeMap()
        {
            // Index 0 throws if the map has no interpolators. The actual data range goes to
            // ColorMin and ColorMax, separate from the configured ColorMinimum and ColorMaximum
            // bounds.
            var interpolator = ColoredTreeMap.Interpolators[0];
            _treeMapControlData.ColorMin = interpolator.ActualDataMinimum;
            _treeMapControlData.ColorMax = interpolator.ActualDataMaximum;
            // _treeMapData must already be set by Input, so this runs only after a map has been
            // built.
            if (_treeMapData.IsEmpty)
            {
                ShowMessage("No data for the selected time interval.");
            }
            else
            {
                HideMessage();
            }
        }
        #endregion
    }

    /// <summary>
    /// Bindable state for the tree map: each setter raises PropertyChanged with its own name, and
    /// the numeric and name setters notify only when the value differs.
    /// </summary>
    public class TreeMapControlData : INotifyPropertyChanged
    {
        private string _sizePropertyName = string.Empty;
        private string _colorPropertyName = string.Empty;
        /// <summary>
        /// NaN marks an unconfigured bound. Because NaN never equals NaN, assigning NaN again still
        /// passes the inequality check and raises a notification each time.
        /// </summary>
        private double _colorMinimum = Double.NaN;
        private double _colorMaximum = Double.NaN;
        private double _colorMin;
        private double _colorMax;
        private DateTime _currentTime;
        private string _timeLeftBound;
        private string _message;

        public double ColorMin
        {
            get { return _colorMin; }
            set
            {
                if (_colorMin != value)
                {
                    _colorMin = value; 
                    OnPropertyChanged("ColorMin");
                }
            }
        }

        public double ColorMax
        {
            get { return _colorMax;}
            set 
            {
                if (_colorMax != value)
                {
                    _colorMax = value; 
                    OnPropertyChanged("ColorMax");
                }
            }
        }

        public double ColorMinimum
        {
            get { return _colorMinimum; }
            set 
            {
                if (_colorMinimum != value)
                {
                    _colorMinimum = value;
                    OnPropertyChanged("ColorMinimum");
                }
            }
        }

        public double ColorMaximum
        {
            get { return _colorMaximum; }
            set 
            {
                if (_colorMaximum != value)
                {
                    _colorMaximum = value;
                    OnPropertyChanged("ColorMaximum");
                }
            }
        }

        public string SizePropertyName 
        {
            get { return _sizePropertyName; }
            set
            {
                if (_sizePropertyName != value)
                {
                    _sizePropertyName = value;
                    OnPropertyChanged("SizePropertyName");
                }
            }
        }

        public string ColorPropertyName
        {
            get { return _colorPropertyName; }
            set
            {
                if (_colorPropertyName != value)
                {
                    _colorPropertyName = value;
                    OnPropertyChanged("ColorPropertyName");
                }
            }
        }

        public DateTime CurrentTime
        {
            get { return _currentTime; }
            set
            {
                // Stored as local time; a value of unspecified kind is treated as UTC by
                // ToLocalTime. This setter notifies on every assignment, even with an equal value.
                _currentTime = value.ToLocalTime();
                OnPropertyChanged("CurrentTime");
            }
        }

        public string TimeLeftBound
        {
            get { return _timeLeftBound; }
            set
            {
                _timeLeftBound = value;
                OnPropertyChanged("TimeLeftBound");
            }
        }

        /// <summary>
        /// Picks the largest unit whose total exceeds 1 and rounds up: 90 minutes gives TotalHours
        /// 1.5, so "-2" with the Hour form; exactly 24 hours is not over 1 day, so it gives 24
        /// hours. Spans under a minute, including negative ones where end precedes start, clear the
        /// label.
        /// </summary>
        public void SetTimeLeftBound(DateTime start, DateTime end)
        {
            var timeSpan = end - start;

            int value;
            string measure;
            if (timeSpan.TotalMinutes < 1)
            {
                TimeLeftBound = "";
                return;
            }
            else if (timeSpan.TotalDays > 1)
            {
                value = (int)Math.Ceiling(timeSpan.TotalDays);
                measure = "Day";
            }
            else if (timeSpan.TotalHours > 1)
            {
                value = (int)Math.Ceiling(timeSpan.TotalHours);
                measure = "Hour";
            }
            else
            {
                value = (int)Math.Ceiling(timeSpan.TotalMinutes);
                measure = "Minute";
            }

            TimeLeftBound = string.Format("-{0} {1}", value, value.Pluralize(measure));
        }

        public string Message 
        {
            get { return _message; }
            set
            {
                _message = value;
                OnPropertyChanged("Message");
            }
        }

        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises the event only when there are subscribers, with the given property name.
        /// </summary>
        protected void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion
    }
}

/*
 * Merges separate heatmap inputs into two data-object trees. The configuration tree holds the
 * scope entities, management pack types and size and color metrics. The personalization tree holds
 * the color bounds, the time interval value and the range bar flag. Each input setter rebuilds its
 * tree and assigns it through ConfigurationIn or PersonalizationIn, which raise the matching Out
 * change only when the value differs. Trees supplied from outside take the same path, and nothing
 * is built before initialization.
 */
using System;
using System.ComponentModel.Composition;
using Microsoft.EnterpriseManagement.CompositionEngine;
using Microsoft.EnterpriseManagement.Presentation.DataAccess;
using Cyleno.MP.Toolkit;
using Cyleno.ZentaRia.VMware.CollectorManagement;
using Cyleno.MP.Toolkit.Logging;
using Cyleno.Visualization.Library.Common.GenericConfiguration;
using System.ComponentModel;
using System.Globalization;

namespace Cyleno.Visualization.Library.DataQueries
{
    /// <summary>
    /// Non-shared export, so each importer gets its own instance with its own stored trees.
    /// </summary>
    [Export]
    [PartCreationPolicy( CreationPolicy.NonShared )]
    public class HeatmapWidgetConfigurationConsolidator : AbstractComponent, INotifyPropertyChanged, INotifyInitialized
    {
        /// <summary>
        /// The five object-typed inputs must all be non-null before either tree is built; see
        /// IsValid.
        /// </summary>
        private IDataObjectCollection _scopeTargetEntities;
        private IDataObjectCollection _scopeManagementPackTypes;
        /// <summary>
        /// Shared by ConfigurationIn and ConfigurationOut, so Out returns whatever In last
        /// accepted.
        /// </summary>
        private IDataObjectCollection _configuration;
        /// <summary>
        /// Shared by PersonalizationIn and PersonalizationOut in the same way as the configuration
        /// field.
        /// </summary>
        private IDataObjectCollection _personalization;
        private IDataObject _cellSizeMetric;
        private IDataObject _cellColorMetric;
        /// <summary>
        /// Kept as text and parsed with the invariant culture, so a dot is the decimal separator:
        /// "0.5" parses to 0.5. Text that fails to parse makes the rebuild throw, which is traced
        /// and leaves PersonalizationOut unchanged.
        /// </summary>
        private string _colorBoundMin;
        private string _colorBoundMax;
        /// <summary>
        /// Its Value entry must be a boxed int, because the personalization rebuild unboxes it with
        /// an int cast.
        /// </summary>
        private IDataObject _timeInterval;
        private bool _showColorRangeBar;
        private string _configurationName;

        public HeatmapWidgetConfigurationConsolidator() : base(IdGen<HeatmapWidgetConfigurationConsolidator>.GetId())
        {
        }

        public IDataObjectCollection ScopeTargetEntities
        {
            get
            {
                return _scopeTargetEntities;
            }
            set
            {
                _scopeTargetEntities = value;

                RefreshConfigurationOutProperty();
            }
        }

        public IDataObjectCollection ScopeManagementPackTypes
        {
            get
            {
                return _scopeManagementPackTypes;
            }
            set
            {
                _scopeManagementPackTypes = value;

                RefreshConfigurationOutProperty();
            }
        }

        public IDataObject CellSizeMetric
        {
            get
            {
                return _cellSizeMetric;
            }
            set
            {
                // Like the other scope setters, this setter rebuilds the configuration,
                // so the new size metric appears at once.
                _cellSizeMetric = value;

                RefreshConfigurationOutProperty();
            }
        }

        public IDataObject CellColorMetric
        {
            get
            {
                return _cellColorMetric;
            }
            set
            {
                _cellColorMetric = value;

                RefreshConfigurationOutProperty();
            }
        }

        public string ColorBoundMin
        {
            get
            {
                return _colorBoundMin;
            }
            set
            {
                _colorBoundMin = value;

                RefreshPersonalizationOutProperty();
            }
        }

        public string ColorBoundMax
        {
            get
            {
                return _colorBoundMax;
            }
            set
            {
                _colorBoundMax = value;

                RefreshPersonalizationOutProperty();
            }
        }

        /// <summary>
        /// Counts toward IsValid, so a null interval blocks the configuration tree as well as the
        /// personalization tree.
        /// </summary>
        public IDataObject TimeInterval
        {
            get
            {
                return _timeInterval;
            }
            set
            {
                _timeInterval = value;

                RefreshPersonalizationOutProperty();
            }
        }

        public bool ShowColorRangeBar
        {
            get
            {
                return _showColorRangeBar;
            }
            set
            {
                _showColorRangeBar = value;

                RefreshPersonalizationOutProperty();
            }
        }

        public string ConfigurationName
        {
            get
            {
                return _configurationName;
            }
            set
            {
                // Null, blank and unchanged names are ignored, so the name cannot be cleared once
                // set and repeats raise no change.
                if(!string.IsNullOrWhiteSpace(value) && _configurationName != value)
                {
                    _configurationName = value;
                    OnPropertyChanged( "ConfigurationName" );
                }
            }
        }

        public IDataObjectCollection ConfigurationIn
        {
            get
            {
                return _configuration;
            }
            set
            {
                // After initialization, only a non-null value that IsDataObjectEquals finds
                // different replaces the tree and raises ConfigurationOut's change. Before
                // initialization the value is stored as is, even null, and OnInitialized decides
                // what to publish.
                if(Initialized)
                {
                    if(value != null && !IsDataObjectEquals( _configuration, value))
                    {
                        _configuration = value;
                        OnPropertyChanged( "ConfigurationOut" );
                    }
                }
                else
                {
                    _configuration = value;
                }
            }
        }

        public IDataObjectCollection ConfigurationOut
        {
            get
            {
                return _configuration;
            }
        }

        public IDataObjectCollection PersonalizationIn
        {
            get
            {
                return _personalization;
            }
            set
            {
                // Same rules as ConfigurationIn, but raising PersonalizationOut's change.
                if(Initialized)
                {
                    if(value != null && !IsDataObjectEquals( _personalization, value))
                    {
                        _personalization = value;
                        OnPropertyChanged( "PersonalizationOut" );
                    }
                }
                else
                {
                    _personalization = value;
                }
            }
        }

        public IDataObjectCollection PersonalizationOut
        {
            get
            {
                return _personalization;
            }
        }

        /// <summary>
        /// A tree stored before initialization, for example one passed to ConfigurationIn, is
        /// published as is instead of being rebuilt from the inputs. Only when none was stored is a
        /// tree built, and only if IsValid passes.
        /// </summary>
        protected override void OnInitialized()
        {
            if (_configuration != null)
            {
                OnPropertyChanged("ConfigurationOut");
            }
            else
            {
                RefreshConfigurationOutProperty();
            }

            if (_personalization != null)
            {
                OnPropertyChanged("PersonalizationOut");
            }
            else
            {
                RefreshPersonalizationOutProperty();
            }
        }

        #region Internal methods
        /// <summary>
        /// Builds a tree with one TotalMetricConfiguration child that holds the four scope values.
        /// Errors are traced and the previous configuration stays.
        /// </summary>
        private void RefreshConfigurationOutProperty()
        {
            if(Initialized && IsValid())
            {
                try
                {
                    GConfigNode configTree = new GConfigNode();

                    IDataModel dataModel = new ObservableDataModel();
                    IDataObject totalMetricConfiguration = dataModel.BuildDataObject( "TotalMetricConfiguration"
                                                                                      , a =>
                                                                                        {
                                                                                            a.Prop<IDataObjectCollection>( "TargetEntities", _scopeTargetEntities );
                                                                                            a.Prop<IDataObjectCollection>( "ManagementPackTypes", _scopeManagementPackTypes );
                                                                                            a.Prop<IDataObject>( "CellSizeMetric", _cellSizeMetric );
                                                                                            a.Prop<IDataObject>( "CellColorMetric", _cellColorMetric );
                                                                                        }
                                                  );
                    configTree.NewChild( "TotalMetricConfiguration", totalMetricConfiguration );
                    ConfigurationIn = configTree.ToDataObject( new ObservableDataModel() );   //NOTE: OnPropertyChanged will be called if new output value will set.
                }
                catch(Exception ex)
                {
                    TraceWriteLine( ex );
                }
            }
        }

        /// <summary>
        /// Parses both bounds and unboxes the interval value before building. Any failure there,
        /// such as a null bound, is caught and traced, and PersonalizationOut stays unchanged. It
        /// also requires IsValid, so personalization waits until the configuration inputs are set
        /// too.
        /// </summary>
        private void RefreshPersonalizationOutProperty()
        {
            if(Initialized && IsValid())
            {
                try
                {
                    GConfigNode personalizationTree = new GConfigNode();
                    IDataModel dataModel = new ObservableDataModel();

                    personalizationTree.NewChild( "ColorBoundMin"
                                                , double.Parse( _colorBoundMin, CultureInfo.InvariantCulture)
                                                );
                    personalizationTree.NewChild( "ColorBoundMax"
                                                , double.Parse( _colorBoundMax, CultureInfo.InvariantCulture)
                                                );
                    personalizationTree.NewChild( "TimeInterval"
                                                , (int)_timeInterval[ "Value" ]
                                                );
                    personalizationTree.NewChild( "ShowColorRangeBar"
                                                , _showColorRangeBar
                                                );

                    var pers = personalizationTree.ToDataObject(dataModel);

                    PersonalizationIn = pers;   //NOTE: OnPropertyChanged will be called if new output value will set.
                }
                catch(Exception ex)
                {
                    TraceWriteLine( ex );
                }
            }

        }

        /// <summary>
        /// The color bounds are not checked here; only parsing in the personalization rebuild
        /// checks them.
        /// </summary>
        private bool IsValid()
        {
            return _scopeTargetEntities != null
                    && _scopeManagementPackTypes != null
                    && _cellSizeMetric != null
                    && _cellColorMetric != null
                    && _timeInterval != null;
        }
        #endregion
    }
}

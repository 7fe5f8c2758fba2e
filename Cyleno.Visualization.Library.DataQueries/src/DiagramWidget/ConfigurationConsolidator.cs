/*
 * Keeps a widget's configuration and its scope target entities in step, so that either side can be
 * supplied and the other is derived from it. After initialization, a change to the scope entities
 * takes the first entity's "MPInstance" and places it under a "TargetEntity" node in a new
 * configuration. That configuration is published through ConfigurationIn, which raises the change
 * for ConfigurationOut. At initialization, an existing configuration is parsed back into a
 * one-item scope; without one, the configuration is built from whatever scope was set. Before
 * initialization the setters only store values, and OnInitialized does the deferred work.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Linq;
using Microsoft.EnterpriseManagement.CompositionEngine;
using Microsoft.EnterpriseManagement.Presentation.DataAccess;
using Cyleno.MP.Toolkit;
using Cyleno.ZentaRia.VMware.CollectorManagement;
using Cyleno.MP.Toolkit.Functional;
using Cyleno.MP.Toolkit.Logging;
using Cyleno.Visualization.Library.Common;
using Cyleno.Visualization.Library.Common.GenericConfiguration;
using Cyleno.Visualization.Library.Common.SCOM;

namespace Cyleno.Visualization.Library.DataQueries.DiagramWidget
{
    [Export]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class ConfigurationConsolidator : AbstractComponent, INotifyPropertyChanged, INotifyInitialized
    {
        /// <summary>
        /// Only the first item's "MPInstance" property is used when a configuration is built from
        /// this collection.
        /// </summary>
        IDataObjectCollection m_scopeTargetEntities;
        /// <summary>
        /// One backing field serves both ConfigurationIn and ConfigurationOut, so storing an input
        /// makes it the output at once.
        /// </summary>
        IDataObjectCollection m_configuration;

        bool m_isValid = false;

        public ConfigurationConsolidator()
            : base (IdGen<ConfigurationConsolidator>.GetId())
        {
        }

        public IDataObjectCollection ScopeTargetEntities
        {
            get { return m_scopeTargetEntities; }
            set
            {
                // Before initialization the value is only stored and OnInitialized chooses the
                // direction. Afterwards, a value equal by IsDataObjectEquals is ignored, which
                // avoids rebuilding the configuration.
                if(Initialized)
                {
                    if(!IsDataObjectEquals(m_scopeTargetEntities, value))
                    {
                        m_scopeTargetEntities = value;

                        RefreshConfigurationOutProperty();
                    }
                }
                else
                {
                    m_scopeTargetEntities = value;    
                }
            }
        }

        public IDataObjectCollection ConfigurationOut
        {
            get { return m_configuration; }
        }

        public IDataObjectCollection ConfigurationIn
        {
            get { return m_configuration; }
            set
            {
                if(Initialized)
                {
                    // After initialization a null value is ignored, so clearing the input never
                    // wipes the current configuration. The notification names "ConfigurationOut"
                    // because that is the property consumers read.
                    if(value != null && !IsDataObjectEquals(m_configuration, value))
                    {
                        m_configuration = value;

                        OnPropertyChanged("ConfigurationOut");
                    }
                }
                else
                {
                    m_configuration = value;
                }
            }
        }

        public bool IsValid
        {
            get
            {
                return m_isValid;
            }
        }

        protected override void OnInitialized()
        {
            // An existing configuration takes priority and the scope is derived from it; otherwise
            // the configuration is derived from the scope.
            if(m_configuration != null)
            {
                RefreshScopeTargetEntities();
                RefreshIsValid();
            }
            else
            {
                RefreshConfigurationOutProperty();
            }
        }

        void RefreshScopeTargetEntities()
        {
            try
            {
                GConfigNode node;
                // Runs only when a "TargetEntity" node exists; otherwise the scope keeps its
                // current value.
                if(new GConfigNode(m_configuration).TryGetNode("TargetEntity", out node))
                {
                    var dataModel = new ObservableDataModel();
                    var data = DataModelRocks.BuildDataObject(dataModel, SCOMMPConstants.MPInstanceWithRecursionLevelXSD,
                            a =>
                            {
                                a.Prop("MPInstance", node.AsDataObject(dataModel));
                                // The one-item scope is built with RecursionLevel set to -1.
                                a.Prop("RecursionLevel", -1);
                            })
                                        .ToDataObjectCollection(dataModel, false);
                    // Assigned to the field rather than through the setter, so no configuration
                    // rebuild is triggered in return.
                    m_scopeTargetEntities = data;

                    OnPropertyChanged("ScopeTargetEntities");
                }
            }
            catch(Exception e)
            {
                // On failure the error is traced and the scope is left unchanged, because the
                // field is assigned only after the build succeeds.
                TraceWriteLine(e);
            }
        }

        void RefreshConfigurationOutProperty()
        {
            // Does nothing before initialization; OnInitialized calls it again once initialized.
            if(Initialized)
            {
                if(CheckValid())
                {
                    try
                    {
                        var root = new GConfigNode();
                        var model = new ObservableDataModel();

                        // CheckValid has just ensured at least one element, so First() cannot fail
                        // on an empty collection.
                        root.NewChild("TargetEntity", m_scopeTargetEntities.First().Property<IDataObject>("MPInstance"));

                        // Goes through the ConfigurationIn setter, so the equality check and the
                        // ConfigurationOut notification apply.
                        ConfigurationIn = root.ToDataObject(new ObservableDataModel());
                        RefreshIsValid();
                    }
                    catch(Exception e)
                    {
                        TraceWriteLine(e);
                    }
                }
                else
                {
                    // With a null or empty scope the configuration is kept as it is and only
                    // IsValid drops to false.
                    RefreshIsValid();
                }
            }
        }

        void RefreshIsValid()
        {
            m_isValid = CheckValid();
            // Raised on every refresh, even when the value did not change.
            OnPropertyChanged("IsValid");
        }

        bool CheckValid()
        {
            // True only for a non-null, non-empty scope.
            return m_scopeTargetEntities != null
                && m_scopeTargetEntities.Count > 0;
        }
    }
}

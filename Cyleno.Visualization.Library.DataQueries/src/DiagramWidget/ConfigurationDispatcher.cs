/*
 * Turns a configuration collection into a `Target` list of data objects and raises
 * `PropertyChanged` for `Target` each time it is recomputed. Setting `Configuration` before
 * initialization only stores it. `OnInitialized` does the first refresh. After that, each changed
 * configuration triggers a new refresh. Each refresh reads the "TargetEntity" node. If an adapter
 * is set, the node is passed through it asynchronously. Otherwise, or when the adapter fails or
 * yields null, the node itself becomes `Target`.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Composition;
using Microsoft.EnterpriseManagement.CompositionEngine;
using Microsoft.EnterpriseManagement.Presentation.DataAccess;
using Cyleno.MP.Toolkit;
using Cyleno.ZentaRia.VMware.CollectorManagement;
using Cyleno.MP.Toolkit.Logging;
using Cyleno.Visualization.Library.Common.GenericConfiguration;

namespace Cyleno.Visualization.Library.DataQueries.DiagramWidget
{
    [Export]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class ConfigurationDispatcher : AbstractComponent, INotifyPropertyChanged, INotifyInitialized
    {
        /// <summary>
        /// Source of every refresh; a null value makes `RefreshTargetProperty` do nothing, so
        /// `Target` keeps its last value.
        /// </summary>
        private IDataObjectCollection m_configuration;
        private IEnumerable<IDataObject> m_target;
        private ITargetEntityAdapter m_adapter;

        public ConfigurationDispatcher() : base(IdGen<ConfigurationDispatcher>.GetId())
        {
        }

        public IDataObjectCollection Configuration
        {
            get { return m_configuration; }
            set
            {
                // Before initialization the value is only stored, so `Configuration` and `Adapter`
                // can be set in any order without running the adapter early.
                if (Initialized == false)
                {
                    m_configuration = value;
                    return;
                }

                // After initialization a refresh runs only when `IsDataObjectEquals` reports a
                // difference, so assigning an equal configuration does not re-run the adapter.
                if (IsDataObjectEquals(m_configuration, value) == false)
                {
                    m_configuration = value;
                    RefreshTargetProperty();                    
                }
            }
        }

        public object Adapter
        {
            get { return m_adapter; }
            // The `as` cast turns null or any object that is not an `ITargetEntityAdapter` into a
            // null adapter, which makes refreshes use the configured entity directly.
            set { m_adapter = value as ITargetEntityAdapter; }
        }

        public IEnumerable<IDataObject> Target
        {
            get { return m_target; }
        }
 
        protected override void OnInitialized()
        {
            RefreshTargetProperty();
        }

        private void RefreshTargetProperty()
        {
            if (m_configuration != null)
            {
                try
                {
                    if (m_adapter != null)
                    {
                        m_adapter.Process(GetEntity(m_configuration)).ContinueWithSC(a =>
                        {
                            IEnumerable<IDataObject> target = null;

                            if (a.Exception == null && a.Result != null)
                            {
                                target = a.Result;
                            }
                            else if (a.Exception != null)
                            {
                                TraceWriteLine(a.Exception.Flatten().InnerExceptions);
                            }

                            // This fallback calls `GetEntity` on `m_configuration` as it is when
                            // the continuation runs, which can be newer than the configuration
                            // handed to `Process`.
                            if (target != null)
                            {
                                m_target = target;                                
                                OnPropertyChanged("Target");
                            }
                            else
                            {
                               m_target = GetEntity(m_configuration).ToDataObjectCollection(new ObservableDataModel());
                               OnPropertyChanged("Target");
                            }
                        });
                    }
                    else
                    {
                        m_target = GetEntity(m_configuration).ToDataObjectCollection(new ObservableDataModel());
                        OnPropertyChanged("Target");
                    }
                }
                catch (Exception ex)
                {
                    TraceWriteLine(ex);
                }
            }
        }

        private IDataObject GetEntity(IDataObjectCollection configuration)
        {
            var gConfigNode = new GConfigNode(configuration);

            return gConfigNode["TargetEntity"].AsDataObject(new ObservableDataModel());
        }
    }
}

/*
 * Runs a top-N or bottom-N performance query for the entity scoped by CounterQueryInfo and
 * publishes the returned rows through Output. Initialization, refresh and property changes all
 * lead to TryBeginQueryData. Under the Sync lock it validates the inputs, turns TimeInterval into
 * UTC start and end times through an interval XML string, and starts the asynchronous query.
 * BusyState marks a query in flight, and requests that arrive meanwhile set m_queryRequested.
 * EndQuery runs when the async chain finishes, clears BusyState and schedules the pending request.
 * When PerformanceCounterFilterBy is set, a property-value lookup on the scope entity runs first
 * and supplies the counter instance name.
 */
using Microsoft.EnterpriseManagement.CompositionEngine;
using Microsoft.EnterpriseManagement.Presentation.DataAccess;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using Cyleno.MP.Toolkit;
using Cyleno.Visualization.Library.Common.SCOM;

namespace Cyleno.Visualization.Library.DataQueries
{
	/// <summary>
	/// Exported as a non-shared part, so each importer gets its own instance with its own busy flag
	/// and output.
	/// </summary>
	[Export]
	[PartCreationPolicy(CreationPolicy.NonShared)]
	[ComponentBuildUpRequired]
	public class GetTopNEntitiesByPerf : DataQueryComponentBase<GetTopNEntitiesByPerf>
	{
		#region Fields

		/// <summary>
		/// Only CounterQueryInfo, TimeInterval and NumberOfEntities are checked by
		/// CheckPropertiesValid; ProjectionProperties, ReturnBottomN and PerformanceCounterFilterBy
		/// pass through unchecked.
		/// </summary>
		private CounterQueryInfoProperty m_counterQueryInfo;
		private TimeIntervalProperty     m_timeInterval;
		private ComponentProperty<string>m_projectionProperties;
		private NumberOfEntitiesProperty m_numberOfEntities;
		private ComponentProperty<bool>  m_returnBottomN;
		/// <summary>
		/// Null means the instance name comes straight from CounterQueryInfo; otherwise the value
		/// names a property looked up on the scope entity, and its Value becomes the instance name.
		/// </summary>
		private PerformanceCounterFilterByProperty m_performanceCounterFilterBy;

		/// <summary>
		/// Null until the first successful main query; a failed query or a null lookup result
		/// leaves the previous rows in place.
		/// </summary>
		private IEnumerable<IDataObject> m_output;
		/// <summary>
		/// Set when a query is asked for while BusyState is true. EndQuery reads and clears it, and
		/// both happen under Sync.
		/// </summary>
		private bool m_queryRequested;
		#endregion

		public GetTopNEntitiesByPerf()
		{
			// The wrappers are created before any property access, so the public getters and
			// setters never reach a null field.
			m_counterQueryInfo           = new CounterQueryInfoProperty( Properties.CounterQueryInfo, this );
			m_timeInterval               = new TimeIntervalProperty( Properties.TimeInterval, this );
			m_projectionProperties       = new ComponentProperty<string>( Properties.ProjectionProperties, this );
			m_numberOfEntities           = new NumberOfEntitiesProperty( Properties.NumberOfEntities, this );
			m_returnBottomN              = new ComponentProperty<bool>( Properties.ReturnBottomN, this );
			m_performanceCounterFilterBy = new PerformanceCounterFilterByProperty( Properties.PerformanceCounterFilterBy, this );
		}

		#region Class Properties

		/// <summary>
		/// Expected to hold ManagedEntityIds, a collection whose first item's Id is the scope, plus
		/// PerformanceObjectName, PerformanceCounterName and PerformanceCounterInstanceName.
		/// </summary>
		public IDataObject CounterQueryInfo
		{
			get
			{
				return m_counterQueryInfo.PropertyValue;
			}
			set
			{
				m_counterQueryInfo.TrySetValue( value );
			}
		}

		/// <summary>
		/// Must carry StartPoint and EndPoint data objects, each with BaseDateTime, OffsetType and
		/// Offset, which MakeIntervalString reads.
		/// </summary>
		public IDataObject TimeInterval
		{
			get
			{
				return m_timeInterval.PropertyValue;
			}
			set
			{
				m_timeInterval.TrySetValue( value );
			}
		}

		public string ProjectionProperties
		{
			get
			{
				return m_projectionProperties.PropertyValue;
			}

			set
			{
				m_projectionProperties.TrySetValue( value );
			}
		}

		/// <summary>
		/// A value of zero or below fails validation, so no query starts until it is positive.
		/// </summary>
		public int NumberOfEntities
		{
			get
			{
				return m_numberOfEntities.PropertyValue;
			}
			set
			{
				m_numberOfEntities.TrySetValue( value );
			}
		}

		/// <summary>
		/// When true, the query gets orderByParamValue false and returnBottomN 1; when false, it
		/// gets true and 0.
		/// </summary>
		public bool ReturnBottomN
		{
			get
			{
				return m_returnBottomN.PropertyValue;
			}
			set
			{
				m_returnBottomN.TrySetValue( value );
			}
		}

		public string PerformanceCounterFilterBy
		{
			get
			{
				return m_performanceCounterFilterBy.PropertyValue;
			}
			set
			{
				m_performanceCounterFilterBy.TrySetValue( value );
			}
		}

		/// <summary>
		/// Read-only here; only the main query's continuation assigns it, and that continuation
		/// then raises the change for Output.
		/// </summary>
		public IEnumerable<IDataObject> Output
		{
			get
			{
				return m_output;
			}
		}
		#endregion

		#region DataQueryComponentBase
		/// <summary>
		/// Support refreshing
		/// </summary>
		protected override void OnRefreshAction()
		{
			TryBeginQueryData();
		}

		protected override void OnInitialized()
		{
			// First query after initialization. Earlier property changes only store values,
			// because OnComponentPropertyChanged checks Initialized.
			TryBeginQueryData();
		}

		internal override void OnComponentPropertyChanged( ComponentProperty property )
		{
			if( Initialized )
			{
				TraceWriteLine( "Shedule data query because of property was changed, " + property.PropertyName );
				// Instead of calling TryBeginQueryData directly, a change schedules a query with
				// the argument 200, the same call EndQuery makes for pending requests.
				SheduleDataQuery( 200 );
			}
		}
			
		/// <summary>
		/// Returns true only when a query chain was started. It returns false when inputs are
		/// invalid, when a query is already running (the request is then remembered), or when setup
		/// threw.
		/// </summary>
		protected override bool TryBeginQueryData()
		{
			bool result = false;
			// EndQuery locks the same Sync object, so the BusyState check-and-set and
			// m_queryRequested cannot interleave with a query ending.
			lock( Sync )
			{
				try
				{
					if( !BusyState && CheckPropertiesValid() )
					{
						BusyState = true;
						// The time interval is rendered to interval XML, parsed to absolute times,
						// then converted to UTC for the query.
						var parser = new SCOMIntervalParserWrapper( MakeIntervalString() );
						var startDateTime = parser.GetIntervalStartDateTime().ToUniversalTime();
						var endDateTime   = parser.GetIntervalEndDateTime().ToUniversalTime();

						var totalHours = ( endDateTime - startDateTime ).TotalHours;
						// Windows longer than 24 hours use aggregation type 30, others 20. A
						// 48-hour interval gives totalHours 48 and type 30, while exactly 24 hours
						// gives 20 because the test is strictly greater.
						var aggregationType = totalHours > 24d ? 30 
															   : 20;

						// Only the first managed entity is used as scope. CheckIsValid requires at
						// least one item, so First() finds one.
						var scopeEntityId = new Guid( ( m_counterQueryInfo.PropertyValue[ "ManagedEntityIds" ] as IEnumerable<IDataObject> ).First()[ "Id" ].ToString() );

						// Without a filter property, the instance name comes from CounterQueryInfo
						// and the main query starts at once.
						if( m_performanceCounterFilterBy.PropertyValue == null )
						{
							var performanceCounterInstanceName = (string)m_counterQueryInfo.PropertyValue[ "PerformanceCounterInstanceName" ];
							// m_numberOfEntities, m_returnBottomN and m_projectionProperties are
							// wrapper objects used through implicit conversion to int, bool and
							// string.
							RunGetTopNEntitiesByPerfQuery( scopeEntityId
														 , startDateTime
														 , endDateTime
														 , m_numberOfEntities
														 , (string)m_counterQueryInfo.PropertyValue[ "PerformanceObjectName" ]
														 , (string)m_counterQueryInfo.PropertyValue[ "PerformanceCounterName" ]
														 , performanceCounterInstanceName
														 , aggregationType
														 , m_returnBottomN ? false : true
														 , m_returnBottomN ? 1 : 0
														 , m_projectionProperties
														 );
						}
						else
						{
							// BusyState stays true until this continuation ends, or until the main
							// query ends when one is started. A null scalar
							// result starts no main query, so Output keeps its previous value.
							new GetObjectPropertyValueQuery( scopeEntityId, m_performanceCounterFilterBy.PropertyValue )
                                .InvokeAsyncScalar<IDataObject>( Gateway )
                                .ContinueWithSC( ( a )=>
                                {
                                    // Records whether the main query took over the EndQuery call.
                                    // If it did not, the finally block must call EndQuery, or
                                    // BusyState would stay true and every later request would only
                                    // be queued.
                                    var queryStarted = false;
                                    try
                                    {
                                        var aggregateException = a.Exception;
                                        if( aggregateException != null )
                                        {
                                            // Reports the first inner exception after flattening
                                            // nested aggregates, or the aggregate itself when it
                                            // has none.
                                            var ex = aggregateException.Flatten().InnerExceptions.FirstOrDefault() ?? aggregateException;
                                            HandleError( ex, ex.Message );
                                        }
                                        else
                                        {
                                            var resultDataObject = a.Result;
                                            if( resultDataObject != null )
                                            {
                                                // The lookup's Value replaces the instance name that
                                                // CounterQueryInfo carries.
                                                var performanceCounterInstanceName = resultDataObject.Property<string>( "Value" );

                                                RunGetTopNEntitiesByPerfQuery( scopeEntityId
                                                                             , startDateTime
                                                                             , endDateTime
                                                                             , m_numberOfEntities
                                                                             , (string)m_counterQueryInfo.PropertyValue[ "PerformanceObjectName" ]
                                                                             , (string)m_counterQueryInfo.PropertyValue[ "PerformanceCounterName" ]
                                                                             , performanceCounterInstanceName
                                                                             , aggregationType
                                                                             , m_returnBottomN ? false : true
                                                                             , m_returnBottomN ? 1 : 0
                                                                             , m_projectionProperties
                                                                             );
                                                queryStarted = true;
                                            }
                                        }
                                    }
                                    catch( Exception ex )
                                    {
                                        TraceWriteLine( ex );
                                    }
                                    finally
                                    {
                                        if( !queryStarted )
                                            EndQuery();
                                    }
                                }
                            );
                        }
                        // Set once the chain is started; the rows themselves arrive later through
                        // Output.
                        result = true;
                    }
                    else if( BusyState )
                    {
                        // Asked for again once the running query ends.
                        m_queryRequested = true;
                    }
                }
                catch( Exception ex )
                {
                    // Exceptions thrown during setup, such as a null interval field or a parse
                    // failure, reset BusyState so later requests are not held back; result stays
                    // false.
                    BusyState = false;
                    TraceWriteLine( ex.ToString() );
                }
		    }
			return result;
		}

		/// <summary>
		/// Starts the main query and owns the final EndQuery call. Its continuation either stores
		/// the rows in Output and raises the change, or reports the error, and in both cases ends
		/// the query.
		/// </summary>
		private void RunGetTopNEntitiesByPerfQuery(Guid scopingEntityId, DateTime startDateTime, DateTime endDateTime, int numberOfEntities, string objectNamePattern, string counterNamePattern, string instanceNamePattern, int aggregationType, bool orderByParamValue, int returnBottomN, string projectionPropertiesList)
		{
			new GetTopNEntitiesByPerfQuery( scopingEntityId
									  , startDateTime
									  , endDateTime
                                      , numberOfEntities
									  , objectNamePattern
									  , counterNamePattern
									  , instanceNamePattern
									  , aggregationType
									  , orderByParamValue
									  , returnBottomN
									  , projectionPropertiesList
										  )
				.InvokeAsync<IDataObject>( Gateway )
                .ContinueWithSC( ( a )=>
                {
                    try
                    {
                        var aggregateException = a.Exception;
                        if( aggregateException != null )
                        {
                            var ex = aggregateException.Flatten().InnerExceptions.FirstOrDefault() ?? aggregateException;
                            HandleError( ex, ex.Message );
                        }
                        else
                        {
                            m_output = a.Result;
                            OnPropertyChanged( Properties.Output );
                        }
                    }
                    catch( Exception ex )
                    {
                        TraceWriteLine( ex );
                    }
                    finally
                    {
                        // Runs even when result handling throws, so BusyState is cleared and any
                        // pending request is scheduled.
                        EndQuery();
                    }
                }
            );
        }

        /// <summary>
        /// Clears BusyState and schedules the query that was asked for while it was set.
        /// </summary>
        private void EndQuery()
        {
            lock( Sync )
            {
                BusyState = false;
                // Only one pending request is kept, so any number of requests made while busy
                // collapse into a single scheduled query.
                if( m_queryRequested )
                {
                    m_queryRequested = false;
                    SheduleDataQuery( 200 );
                }
            }
        }

        /// <summary>
        /// Short-circuits in order, so an invalid CounterQueryInfo skips the other checks; the
        /// outcome is traced on every call.
        /// </summary>
        private bool CheckPropertiesValid()
        {
            var isValid = m_counterQueryInfo.CheckIsValid()
                       && m_timeInterval.CheckIsValid()
                       && m_numberOfEntities.CheckIsValid();
            TraceWriteLine( "CheckPropertiesValid: " + isValid.ToString() );
            return isValid;
        }

        /// <summary>
        /// Reads the three values of each point with ToString and fills them into the interval
        /// template. A null value makes ToString throw, and TryBeginQueryData catches that.
        /// </summary>
        private string MakeIntervalString()
        {
            var startPoint      = m_timeInterval.PropertyValue[ "StartPoint" ] as IDataObject;
            var startBase       = startPoint[ "BaseDateTime" ].ToString();
            var startOffsetType = startPoint[ "OffsetType" ].ToString();
            var startOffset     = startPoint[ "Offset" ].ToString();

            var endPoint        = m_timeInterval.PropertyValue[ "EndPoint" ] as IDataObject;
            var endBase         = endPoint[ "BaseDateTime" ].ToString();
            var endOffsetType   = endPoint[ "OffsetType" ].ToString();
            var endOffset       = endPoint[ "Offset" ].ToString();

            return string.Format( "<Interval>\r\n    <Title>CurrentInterval</Title>\r\n    <Start>\r\n      <Base>{0}</Base>\r\n       <Offset Type='{1}'>{2}</Offset>\r\n     </Start>\r\n     <End>\r\n       <Base>{3}</Base>\r\n       <Offset Type='{4}'>{5}</Offset>\r\n     </End>\r\n</Interval>"
                                , startBase
                                , startOffsetType
                                , startOffset
                                , endBase
                                , endOffsetType
                                , endOffset
                                );
        }
        #endregion

        #region Internals
        /// <summary>
        /// Names used both to bind the wrappers and to raise the Output change notification.
        /// </summary>
        private class Properties
        {
            public const string CounterQueryInfo        = "CounterQueryInfo";
            public const string TimeInterval            = "TimeInterval";
            public const string ProjectionProperties    = "ProjectionProperties";
            public const string NumberOfEntities        = "NumberOfEntities";
            public const string ReturnBottomN           = "ReturnBottomN";
            public const string PerformanceCounterFilterBy = "PerformanceCounterFilterBy";
            public const string Output                  = "Output";
        }

        private class CounterQueryInfoProperty : ComponentProperty<IDataObject>
        {
            public CounterQueryInfoProperty( string propertyName, GetTopNEntitiesByPerf componentOwner) : base( propertyName, componentOwner )
            {
                Comparer = GenericEqualityComparer< IDataObject, DataObjectEqualityComparer>.Instance;
            }

            /// <summary>
            /// Valid only when ManagedEntityIds holds at least one item and the three name entries
            /// are non-null. A missing or non-collection ManagedEntityIds counts as empty. The
            /// instance name is required even when the filter path replaces it.
            /// </summary>
            public override bool CheckIsValid()
            {
                var isValid = false;
                var dataObject = PropertyValue;

                if( dataObject != null )
                {
                    isValid = ( dataObject[ "ManagedEntityIds" ] as IEnumerable<IDataObject> ?? Enumerable.Empty<IDataObject>() ).Count() >= 1
                           && (object)dataObject[ "PerformanceObjectName" ] != null
                           && (object)dataObject[ "PerformanceCounterName" ] != null
                           && (object)dataObject[ "PerformanceCounterInstanceName" ] != null;
                }
                return isValid;
            }
        }

        private class TimeIntervalProperty : ComponentProperty<IDataObject>
        {
			public TimeIntervalProperty( string propertyName, GetTopNEntitiesByPerf componentOwner ) : base( propertyName, componentOwner )
            {
                Comparer = GenericEqualityComparer<IDataObject, DataObjectEqualityComparer>.Instance;
            }

            /// <summary>
            /// Both points must be data objects, so the as casts in MakeIntervalString do not yield
            /// null.
            /// </summary>
            public override bool CheckIsValid()
            {
                var isValid = false;
                var dataObject = PropertyValue;

                if( dataObject != null )
                {
                    isValid = dataObject[ "StartPoint" ] is IDataObject
                           && dataObject[ "EndPoint" ] is IDataObject;
                }
                return isValid;
            }
        }
        
		private class NumberOfEntitiesProperty : ComponentProperty<int>
		{
			public NumberOfEntitiesProperty( string propertyName, GetTopNEntitiesByPerf componentOwner ) : base( propertyName, componentOwner )
			{
			}

			public override bool CheckIsValid()
			{
				return PropertyValue > 0;
			}
		}
		
		private class PerformanceCounterFilterByProperty : ComponentProperty<string>
		{
			public PerformanceCounterFilterByProperty( string propertyName, GetTopNEntitiesByPerf componentOwner ) : base( propertyName, componentOwner )
			{
			}

			/// <summary>
			/// Always valid: null selects the direct path in TryBeginQueryData, and any string
			/// selects the lookup path.
			/// </summary>
			public override bool CheckIsValid()
			{
				return true;
			}
		}
		#endregion        
    }
}

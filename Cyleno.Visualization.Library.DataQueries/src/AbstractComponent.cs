/*
 * Base class for data query components: it tracks a one-way initialized flag, raises
 * property-change events, compares data objects through shared comparers and writes trace output
 * through a per-instance logger. A subclass marks itself ready by calling Notify, which then runs
 * the OnInitialized hook. Any exception from that hook is traced and swallowed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Text;
using Microsoft.EnterpriseManagement.CompositionEngine;
using Microsoft.EnterpriseManagement.Presentation.DataAccess;
using Cyleno.MP.Toolkit;
using Cyleno.MP.Toolkit.Logging;
using Cyleno.Visualization.Library.Common.GNodeDataModel;

namespace Cyleno.Visualization.Library.DataQueries
{
	public abstract class AbstractComponent : INotifyPropertyChanged, INotifyInitialized
		{
			protected readonly int ComponentId;
			protected readonly ILogger ce;

			private bool _initialized;
			protected internal readonly object Sync = new object();

			protected AbstractComponent(int componentId)
			{
				ComponentId = componentId;
				// The logger is fetched per instance, passing this component to the provider.
				ce = LoggingProvider.Instance.GetLogger(this);
			}

			protected virtual void OnInitialized(){}

			#region INotifyPropertyChanged

			public event PropertyChangedEventHandler PropertyChanged;

		public void Notify()
		{
			TraceWriteLine("Notify component initialized.");
			// The flag is set before the hook runs, so Initialized already reads true inside
			// OnInitialized and stays true even if the hook throws. Nothing here resets it.
			_initialized = true;
			try
			{
				OnInitialized();
			}
			catch (Exception e)
			{
				TraceWriteLine(e);
			}
		}

		protected internal bool Initialized
		{
			get { return _initialized; }
		}

		protected internal void OnPropertyChanged(string propertyName)
			{
				// Copying the event to a local keeps the null check and the call on the same
				// delegate, even if the last subscriber detaches in between.
				var handler = PropertyChanged;
				TraceWriteLine("PropertyChanged -> " + propertyName);
				if (handler != null)
				{
					handler(this, new PropertyChangedEventArgs(propertyName));
				}
			}

			internal virtual void OnComponentPropertyChanged(ComponentProperty property) { }

			#endregion
			protected bool IsDataObjectEquals(IDataObject a, IDataObject b)
			{
				return GenericEqualityComparer<IDataObject, DataObjectEqualityComparer>.Instance.Equals(a, b);
			}

			protected bool IsDataObjectEquals(IEnumerable<IDataObject> a, IEnumerable<IDataObject> b)
			{
				return GenericEqualityComparer<IEnumerable<IDataObject>, DataObjectCollectionEqualityComparer>.Instance.Equals(a, b);
			}

			protected internal void TraceWriteLine(params object[] messages)
			{
				StringBuilder sb = new StringBuilder();
				// Each message becomes its own line. Collection elements get a zero-based prefix
				// such as [0] and [1], and a null message prints as <NULL>.
				for (int i = 0; i < messages.Length; i++)
				{
					var o = messages[i];
					if (o is IDataObject)
					sb.AppendLine(DataObjectAsString(o as IDataObject));
				else
				if (o is IEnumerable<IDataObject>)
				{
					int objectIndex = 0;
					foreach (var dataObject in (IEnumerable<IDataObject>) o)
					{
						sb.Append('[').Append(objectIndex++).Append(']')
							.AppendLine(DataObjectAsString(dataObject));
					}
				}
				else
					sb.AppendLine((o ?? "<NULL>").ToString());
				}
				ce.WriteLine(sb.ToString());
			}

			/// <summary>
			/// In non-DEBUG builds the compiler removes calls to this method, including evaluation
			/// of their arguments.
			/// </summary>
			[Conditional("DEBUG")]
		protected internal void _DebugTraceWriteLine(params object[] messages)
		{
			TraceWriteLine(messages);
		}

		internal static string DataObjectAsString(IDataObject dataObject)
			{
				// A data object that is not a GDataObject is cloned into a new GDataModel so the
				// writer can print it.
				if (dataObject != null)
				return new GDataObject2StringWriter
				(
				dataObject as GDataObject ?? (GDataObject)dataObject.Clone(new GDataModel())
				).PrintToString();
				return "<NULL>";
			}

			#region Object

			public override string ToString()
			{
				return string.Format("{0}(Id={1}, Initialized={2})"
					, GetType().Name
					, ComponentId
					, _initialized
				);
			}

			public override int GetHashCode()
			{
				return base.GetHashCode();
			}

			public string Tid { get { return string.Format("{0}[Id={1}]", GetType().Name
					, ComponentId
				); } }

			#endregion
	}
}

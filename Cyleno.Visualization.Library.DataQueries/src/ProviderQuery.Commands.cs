/*
 * Gives ProviderQuery untyped entry points that run its command for IDataObject results, either as
 * a sequence or as one object, through the generic InvokeAsync methods. Each command wrapper
 * stores its owner query and a completion handler. It forwards CommandCompleted to that handler
 * with the query as sender, then detaches itself, so the handler runs for one completion at most.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.EnterpriseManagement.Presentation.DataAccess;

namespace Cyleno.Visualization.Library.DataQueries
{
	public abstract partial class ProviderQuery
	{
		/// <summary>The command's result as data objects.</summary>
		public Task<IEnumerable<IDataObject>> InvokeAsync( IDataGateway dataGateway )
		{
			return InvokeAsync<IDataObject>( dataGateway );
		}

		public Task<IDataObject> InvokeAsyncScalar( IDataGateway dataGateway )
		{
			return InvokeAsyncScalar<IDataObject>( dataGateway );
		}

		sealed partial class AsyncDataCommandScalarWrapper<T>
		{
			public AsyncDataCommandScalarWrapper( string commandName, ProviderQuery owner, EventHandler<AsyncDataCommandCompletedEventArgs<T>> commandComplited ) : base( commandName )
			{
				_owner = owner;
				CommandComplitedHandler = commandComplited;
				base.CommandCompleted += AsyncCommandCompleted;
			}

			void AsyncCommandCompleted( object sender, AsyncDataCommandCompletedEventArgs<T> e )
			{
				try
				{
					// The event is passed on with the owning query as sender. The null check lets
					// a wrapper exist without a handler.
					CommandComplitedHandler?.Invoke( _owner, e );
				}
				finally
				{
					// Unsubscribing in finally happens even when the handler throws.
					base.CommandCompleted -= AsyncCommandCompleted;
				}
			}
		}

		sealed partial class AsyncDataCommandWrapper<T>
		{
			public AsyncDataCommandWrapper( string commandName, ProviderQuery owner, EventHandler<AsyncDataCommandCompletedEventArgs<IEnumerable<T>>> commandComplited ) : base( commandName )
			{
				_owner = owner;
				CommandComplitedHandler = commandComplited;
				base.CommandCompleted += AsyncCommandCompleted;
			}

			/// <summary>
			/// Works like the scalar wrapper, except that the result is a sequence of T.
			/// </summary>
			void AsyncCommandCompleted( object sender, AsyncDataCommandCompletedEventArgs<IEnumerable<T>> e )
			{
				try
				{
					CommandComplitedHandler?.Invoke( _owner, e );
				}
				finally
				{
					base.CommandCompleted -= AsyncCommandCompleted;
				}
			}
		}
	}
}

/*
 * Base for named provider commands: a subclass supplies the command name and fills the command
 * parameters. Each Invoke method wraps a new command, calls InitializeCommandParameters and runs
 * it on the given IDataGateway. The Task-returning overloads turn the completion callback into a
 * task that faults on error; the other overloads hand the callback straight to the wrapper.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Threading.Tasks;
using Microsoft.EnterpriseManagement.Presentation.DataAccess;

using Cyleno.MP.Toolkit;

using Cyleno.Visualization.Library.Common.SCOM;


namespace Cyleno.Visualization.Library.DataQueries
{
	public abstract partial class ProviderQuery
	{
		private readonly string _commandName;
		
		/// <summary>
		/// Throws ArgumentException for null, empty or whitespace names, so every instance carries
		/// a non-blank command name.
		/// </summary>
		public ProviderQuery( string commandName )
		{
			if( string.IsNullOrWhiteSpace( commandName ) )
			{
				throw new ArgumentException( "commandName" );
			}
			_commandName = commandName;
		}

		/// <summary>
		/// Becomes the AsyncState of the tasks created by the Task-returning methods.
		/// </summary>
		public object State { get; set; }

		public Task<IEnumerable<T>> InvokeAsync<T>( IDataGateway dataGateway )
		{
			// TrySet calls are used so a second completion cannot throw on an already completed
			// task. The task completes only when the gateway raises completion.
			var tcs = new TaskCompletionSource<IEnumerable<T>>( State );
			var command = new AsyncDataCommandWrapper<T>( _commandName, this, ( sender, args )=>
			{
				if( args.Error != null )
				{
					tcs.TrySetException( args.Error );
				}
				else
				{
					tcs.TrySetResult( args.Result );
				}
			} ); 
			
			// Parameters are filled on the fresh command before execution, once per call.
			InitializeCommandParameters( command );
			dataGateway.ExecuteAsync( command );
		
			return tcs.Task;
		}
		
		public Task<T> InvokeAsyncScalar<T>( IDataGateway dataGateway )
		{
			var tcs = new TaskCompletionSource<T>( State );
			var command = new AsyncDataCommandScalarWrapper<T>( _commandName, this , ( sender, args )=>
			{
				if( args.Error != null )
				{
					tcs.TrySetException( args.Error );
				}
				else
				{
					tcs.TrySetResult( args.Result );
				}
			} ); 
			
			InitializeCommandParameters( command );
			dataGateway.ExecuteScalarAsync( command );
		
			return tcs.Task;
		}

		public void InvokeAsync<T>( IDataGateway dataGateway, EventHandler<AsyncDataCommandCompletedEventArgs<IEnumerable<T>>> completedEventHandler )
		{
			var command = new AsyncDataCommandWrapper<T>( _commandName, this , completedEventHandler );
			
			InitializeCommandParameters( command );

			dataGateway.ExecuteAsync( command );
		}

		public void InvokeAsyncScalar<T>( IDataGateway dataGateway, EventHandler<AsyncDataCommandCompletedEventArgs<T>> completedEventHandler )
		{
			var command = new AsyncDataCommandScalarWrapper<T>( _commandName, this , completedEventHandler );
			
			InitializeCommandParameters( command );

			dataGateway.ExecuteScalarAsync( command );
		}
		
		public void InvokeAsyncNonQuery( IDataGateway dataGateway, EventHandler<AsyncDataCommandCompletedEventArgs> commandComplited )
		{
			var command = new AsyncDataCommandWrapper( _commandName, this , commandComplited );
			
			InitializeCommandParameters( command );

			dataGateway.ExecuteNonQueryAsync( command );
		}

		/// <summary>
		/// Called on each newly created command before it goes to the gateway.
		/// </summary>
		protected abstract void InitializeCommandParameters( DataCommand command );
		
		sealed class AsyncDataCommandWrapper : AsyncDataCommand
		{
			EventHandler<AsyncDataCommandCompletedEventArgs> CommandComplitedHandler;
			ProviderQuery _owner;
			
			public AsyncDataCommandWrapper( string commandName, ProviderQuery owner, EventHandler<AsyncDataCommandCompletedEventArgs> commandComplited ) : base( commandName )
			{
				
				_owner = owner;
				CommandComplitedHandler = commandComplited;
				base.CommandCompleted += AsyncCommandCompleted;
			}
		
			/// <summary>
			/// Passes the owning query as sender. It unsubscribes in finally, so the handler runs
			/// at most once per command, and the wrapper detaches even when the handler throws.
			/// </summary>
			void AsyncCommandCompleted( object sender, AsyncDataCommandCompletedEventArgs e )
			{
				var h = CommandComplitedHandler;
				try
				{
					
					if( h != null )
					{
						h( _owner, e );
					}
					
				}
				finally 
				{
					base.CommandCompleted -= AsyncCommandCompleted;
				};
			}
		}
		
		sealed partial class AsyncDataCommandScalarWrapper<T> : AsyncDataCommandScalar<T>
		{
			EventHandler<AsyncDataCommandCompletedEventArgs<T>> CommandComplitedHandler;
			ProviderQuery _owner;
		}
		
		sealed partial class AsyncDataCommandWrapper<T> : AsyncDataCommand<T>
		{
			EventHandler<AsyncDataCommandCompletedEventArgs<IEnumerable<T>>> CommandComplitedHandler;
			ProviderQuery _owner;
		}
		
	}
}

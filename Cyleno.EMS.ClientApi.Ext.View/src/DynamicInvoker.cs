using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using Cyleno.EMS.ClientAPI;
using Cyleno.EMS.ClientAPI.MethodCalling;

#region

#endregion

namespace Cyleno.EMS.ClientApi.Ext.View
{
	/// <summary>
	///     Provides the capability to invoke specific provider static method
	///     in a dynamic way.
	/// </summary>
	/// <typeparam name="T">A data contract for the requested provider.</typeparam>
	public sealed class DynamicInvoker<T> : DynamicObject where T : class, IContract
	{
		private readonly ProviderConnector<T> _connector;

		/// <summary>
		///     Initializes new instance of the DynamicInvoker.
		/// </summary>
		/// <param name="session">An established connection session.</param>
		public DynamicInvoker(ConnectionSession session) :
			this(session.GetConnector<T>())
		{
		}

		/// <summary>
		///     Initializes a new instance of the DynamicInvoker.
		/// </summary>
		/// <param name="connector">A valid provider connector.</param>
		public DynamicInvoker(ProviderConnector<T> connector)
		{
			if (connector == null)
			{
				throw new System.ArgumentNullException(nameof(connector));
			}
			_connector = connector;
		}

		/// <summary>
		///     Returns an invoker.
		/// </summary>
		public dynamic Scripting => this;

		/// <summary>
		///     Invokes the provider method.
		/// </summary>
		/// <param name="binder">The invoker.</param>
		/// <param name="args">Method arguments.</param>
		/// <param name="result">Returns the invocation result returned by the provider.</param>
		/// <returns>Returns true if invocation was successfull or false otherwise.</returns>
		public override bool TryInvokeMember(InvokeMemberBinder binder, object[] args, out object result)
		{
			result = null;

			string methodToCall = binder.Name;

			// The name is matched ordinally and case-sensitively against the provider's static
			// methods; two methods with the same name make SingleOrDefault throw.
			ProviderMethodClientWrapper targetMethod =
				_connector.ProviderStaticMethods().Where(m => methodToCall.CompareTo(m.Name) == 0).SingleOrDefault();

			if (targetMethod == null)
			{
				ThrowHelper.ThrowClApiMethodNotFound(methodToCall);
			}

			var namedArgs = new List<KeyValuePair<string, object>>();

			// C# puts positional arguments before named ones, so the named values are the last
			// ArgumentNames.Count entries of args. For example, with 3 args and 1 name, 2 are
			// positional and the named value is args[2].
			int unnamedArgsCount = args.Length - binder.CallInfo.ArgumentNames.Count;
			for (int i = 0; i < binder.CallInfo.ArgumentNames.Count; i++)
			{
				string argName = binder.CallInfo.ArgumentNames[i];
				// The result is unused; First throws if the name matches no parameter, ignoring
				// case, so an unknown name fails before the call.
				targetMethod.ProviderMethod.Signature.Parameters
					.First(p => p.Name.Equals(argName, System.StringComparison.OrdinalIgnoreCase));

				namedArgs.Add(new KeyValuePair<string, object>(argName,
					args[i + unnamedArgsCount]));
			}

			// Positional arguments take the signature's parameter names in order; more positional
			// arguments than parameters throws.
			for (int i = 0; i < unnamedArgsCount; i++)
			{
				namedArgs.Add(new KeyValuePair<string, object>(targetMethod.ProviderMethod.Signature.Parameters[i].Name, args[i]));
			}

			// Named pairs come first in the array, then positional ones, so the invoke call must
			// match parameters by name. Passing null as the instance means a static call.
			object invocationResult = targetMethod.Invoke(null, namedArgs.ToArray());
			result = invocationResult;

			return true;
		}
	}
}

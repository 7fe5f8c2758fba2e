/*
 * Disposable object that exposes a single integer through Num.
 */
using System;

namespace Cyleno.EMS.Core.ClientAPI
{
	public interface IMagucNumber : IDisposable
	{
		int Num { get; }
	}
}

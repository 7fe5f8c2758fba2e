/*
 * Bit flags describing object state; NotLicensed is an alias for None.
 */
using System;

namespace Cyleno.ZentaRia.HyperV
{
	[Flags]
	public enum OMStateProperty
	{
		None = 0,
		NotLicensed = None,
		Licensed = 0x01,
		Managed = 0x80
	}
}

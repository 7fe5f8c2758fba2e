/*
 * Declares a generic delegate that turns one IN value into an OUT value.
 */
namespace Cyleno.EMS.VMwareMonitor.DataModel
{
	public delegate OUT AttributeValueAdapter<IN, OUT>( IN source );
}

using System;
using System.Globalization;

namespace ixtaNex
{
	/// <summary>
	/// Manage/check current Capabilities. 
	/// </summary>
	public class CapabilityMgmt
	{
		private const Capabilities LastCapability = Capabilities.ServiceMap;

        /// <summary>Capability Mask as a 24 bits hex string.</summary>
		int _capbits;		

		/// <summary>Constructor, Convert a mask of capabilities to integer format.</summary>
		public CapabilityMgmt(string capabilityMask)
		{
			// The mask is hex text; empty or non-hex input throws.
			_capbits = int.Parse(capabilityMask,NumberStyles.HexNumber);

			// Zero means no value was configured. Every capability from OVOAgent through
			// ServiceMap is then enabled.
			if (_capbits == 0)
			{	// missing value in properties, assign defaults
				for (Capabilities cap=Capabilities.OVOAgent; cap<=LastCapability; cap++)
				{
					_capbits |= toBitPosition(cap);
				}
			}
		}

		/// <summary>Set a bit in a capability mask</summary>
		public void setMask(Capabilities capability)
		{
			_capbits |= toBitPosition(capability);
		}

		/// <summary>Clear a bit in a capability mask</summary>
		public void clearMask(Capabilities capability)
		{
			_capbits &= ~toBitPosition(capability);
		}

		/// <summary>Get a capability mask string</summary>
		public string getMask()
		{
			// Six hex digits, e.g. bit 23 alone gives "800000".
			return _capbits.ToString("X06");
		}

		/// <summary>Check to see if a capability is set</summary>
		/// <param name="capability">capability to check</param>
		/// <returns>true if capability is currently set</returns>
		public bool isSet(Capabilities capability)
		{
			return ((toBitPosition(capability) & _capbits) != 0);
		}

		/// <summary>Convert a Capability to its bit position</summary>
		public static int toBitPosition(Capabilities capability)
		{
			// Capability 0 maps to 0x800000 and 1 to 0x400000, so enum values must stay between 0
			// and 23.
			return (1 << (23 - (int)capability));
		}

		/// <summary>Convert active capabilities to string format.</summary>
		public override string ToString()
		{
			string s = null;

			for (Capabilities cap=Capabilities.OVOAgent; (cap<=LastCapability); cap++)
			{						
				if (isSet(cap))
				{
					if (s==null) 
					{
						s = "Capabilities: ";
					}
					else 
					{
						s += ", ";
					}
					s += cap.ToString();
				}
			}

			if (s != null) 
			{
				return s;
			}
			else
			{
				return "No Capabilities";
			}
		}
	} // end of class
}

using System;
using System.Collections.Generic;

using Microsoft.EnterpriseManagement.Common;
using Microsoft.EnterpriseManagement.Configuration;

namespace Cyleno.ZentaRia.HyperV
{
	//	Класс является сравнителем объектов управления по каждому отдельному ключевому свойству
	internal	class	ManagementObjectComparer : IEqualityComparer<EnterpriseManagementObject>
	{
		/// <summary>
		/// Compares management objects only by the value of one key property, ignoring every other
		/// property.
		/// </summary>
		internal	static	ManagementObjectComparer	Create(ManagementPackProperty keyProperty)
		{
			return new ManagementObjectComparer(keyProperty);
		}	//	internal	static	ManagementObjectComparer	Create(ManagementPackProperty keyProperty)

		ManagementPackProperty	m_keyProperty;

		internal	ManagementObjectComparer(ManagementPackProperty keyProperty)
		{
			if (keyProperty == null)
				throw new ArgumentNullException("keyProperty");

			// Only key properties are accepted, since key values identify the object.
			if (!keyProperty.Key)
				throw new ArgumentException("keyProperty");

			this.m_keyProperty = keyProperty;
		}	//	internal	ManagementObjectComparer(ManagementPackProperty keyProperty)

		#region IEqualityComparer<EnterpriseManagementObject> Members

		public	bool	Equals(EnterpriseManagementObject x, EnterpriseManagementObject y)
		{
			object xPropertyValue = x[m_keyProperty].Value;
			object yPropertyValue = y[m_keyProperty].Value;

			// Throws if x has no value for the key property.
			return	xPropertyValue.Equals(yPropertyValue);
		}	//	public	bool	Equals(EnterpriseManagementObject x, EnterpriseManagementObject y)

		public	int	GetHashCode(EnterpriseManagementObject obj)
		{
			// Hash and Equals both use only the key value, as Except in DiscoverySource requires.
			return	obj[m_keyProperty].Value.GetHashCode();
		}	//	public	int GetHashCode(EnterpriseManagementObject obj)

		#endregion
	}		//	internal	class	ManagementObjectComparer
}		//	namespace Cyleno.ZentaRia.HyperV

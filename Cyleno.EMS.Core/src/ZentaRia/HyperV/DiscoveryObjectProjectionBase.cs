using Microsoft.EnterpriseManagement;
using Microsoft.EnterpriseManagement.Common;
using Microsoft.EnterpriseManagement.Configuration;

namespace Cyleno.ZentaRia.HyperV
{
	//	Базовый класс для типизированных ссылок объектов в пакет управления
	internal	class	DiscoveryObjectProjectionBase :DiscoveryObjectProjection
	{
		//	Реализуем обязательный контруктор (по умолчанию вызываем реализацию базового класса)
		internal DiscoveryObjectProjectionBase(DiscoverySource discoveryData, EnterpriseManagementObject managementObject) :
									base(discoveryData, managementObject)
		{	//	Объект: DiscoveryObjectProjectionBase

		}	//	internal DiscoveryObjectProjectionBase(DiscoverySource discoveryData, EnterpriseManagementObject managementObject)

		/// <summary>
		/// Reads and writes the property of the same name on the wrapped object; the cast fails if
		/// the stored value is not a string.
		/// </summary>
		public	string	DisplayName
		{
			get
			{
				return	(string)ManagementObject[null, "DisplayName"].Value;
			}

			set
			{
				ManagementObject[null, "DisplayName"].Value	=	value;
			}
		}


		public	string	Id
		{
			get
			{
				// The property name is lower-case "id" and must match the class definition
				// exactly.
				return	(string)ManagementObject[null, "id"].Value;
			}

			set
			{
				ManagementObject[null, "id"].Value	=	value;
			}
		}
	}
}

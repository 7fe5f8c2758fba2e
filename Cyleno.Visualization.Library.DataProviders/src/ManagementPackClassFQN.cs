using System;
using Microsoft.EnterpriseManagement.Common;
using Microsoft.EnterpriseManagement.Configuration;
using Microsoft.EnterpriseManagement.Monitoring;

namespace Cyleno.Visualization.Library.DataProviders
{
	/// <summary>
	/// A class that simplifies querying for the ManagementPack and/or the Class
	/// </summary>
  internal sealed class ManagementPackClassFQN
  {
	string[] _fullyQualifiedName;
	ManagementPack _managementPack;
	ManagementPackClass _managementPackClass;

	/// <summary>
	/// Parses "PackName!ClassName" and resolves both parts right away. Throws if the text is blank,
	/// does not split into exactly two non-blank parts on '!', or either the pack or the class
	/// cannot be found.
	/// </summary>
	public ManagementPackClassFQN(string managementPackClassFQN, Microsoft.EnterpriseManagement.ManagementGroup managementGroup)
	{
		if (string.IsNullOrWhiteSpace(managementPackClassFQN))
		{
		        throw new ArgumentNullException("managementPackClassFQN");
		}

		if (null == managementGroup)
		{
		        throw new ArgumentNullException("managementGroup");
		}

		// Reconnecting first means the lookups in Resolve do not fail on a dropped connection.
		if (!managementGroup.IsConnected)
		{
		        managementGroup.Reconnect();
		}
		// More than one '!' gives more than two parts and is rejected below.
		_fullyQualifiedName = managementPackClassFQN.Split(new char[] { '!' });
		if( _fullyQualifiedName.Length != 2 || String.IsNullOrWhiteSpace(_fullyQualifiedName[0]) || String.IsNullOrWhiteSpace(_fullyQualifiedName[1]) )
		{
			throw new ArgumentException("managementPackClassFQN");
		}			
		//Resolve the name							
		if (managementGroup != null)
		{
		        Resolve(managementGroup);
		}
	}

	/// <summary>
	/// Returns the name of the ManagementPack portion of the input
	/// </summary>
	public string ManagementPackName
	{
		get
		{
		        return _fullyQualifiedName[0];
		}
	}

	public string ManagementPackClassName
	{
		get
		{
		        return _fullyQualifiedName[1];
		}
	}

	/// <summary>
	/// Returns the resolved Management Pack
	/// </summary>
	public ManagementPack ManagementPack
	{
		get
		{
		        return _managementPack;
		}
	}

	/// <summary>
	/// Returns the resolved ManagementPackClass, typically this is what is used to query for Discoveries and Rules.
	/// </summary>
	public ManagementPackClass ManagementPackClass
	{
		get
		{
		        return _managementPackClass;
		}
	}

	/// <summary>
	/// Resolves the management pack and the class in the provided management group
	/// </summary>
	private ManagementPackClassFQN Resolve(Microsoft.EnterpriseManagement.ManagementGroup managementGroup)
	{
		// Resolve may only run once per instance. A second call would find the class already set.
		if (_managementPackClass != null)
		{
		        throw new InvalidOperationException();
		}
		_managementPack = SdkHelper.GetManagementPackByName(managementGroup, _fullyQualifiedName[0]);
		try
		{
		        // The SDK's own not-found exception is rethrown as this library's
		        // ObjectNotFoundException, naming the class, so callers handle one exception type.
		        _managementPackClass = _managementPack.GetClass(_fullyQualifiedName[1]);
		}
		catch (Microsoft.EnterpriseManagement.Common.ObjectNotFoundException e)
		{
		        throw new ObjectNotFoundException(typeof(ManagementPackClass), _fullyQualifiedName[1], e);
		}
						
		return this;
	}
  }
}

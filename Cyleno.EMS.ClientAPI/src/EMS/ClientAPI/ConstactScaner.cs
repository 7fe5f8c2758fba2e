/*
 * Collects the public, top-level abstract types of one assembly (interfaces count, since the
 * runtime marks them abstract) that carry DataContractClassAttribute on the type itself; a
 * subclass of a marked class is skipped unless it has the attribute too.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Cyleno.EMS.ClientAPI.Utils;

namespace Cyleno.EMS.ClientAPI
{
    public static class ConstactScaner
	{
		/// <summary>
		/// Returns public, top-level interfaces and abstract classes that carry
		/// DataContractClassAttribute directly, not through inheritance.
		/// </summary>
		public static Type[] ScanAssembly(Assembly assembly)
		{
			if (assembly == null)
			{
				throw new ArgumentNullException("assembly");
			}
			Type[] types = assembly.GetTypes();
			List<Type> list = new List<Type>();
			DataContractClassAttribute customAttribute;
			foreach (Type type in types)
			{
				customAttribute = ReflexIL.GetCustomAttribute<DataContractClassAttribute>(type, inherit: false);
				// IsPublic is false for nested types, so IsPublic alone already limits this to
				// top-level public types.
				if (customAttribute != null && type.IsAbstract && !type.IsNested && type.IsPublic)
				{
					list.Add(type);
				}
			}
			return list.ToArray();
		}
	}
}

/*
 * Base class for named settings that can be copied and compared. Clone forwards to the subclass's
 * Copy, which is how DictExt.DeepClone duplicates settings. Hashing uses only Name, and
 * Equals(object) routes to the subclass's Equals(Setting).
 */
using System;
using Cyleno.EMS.ClientAPI;
using Cyleno.EMS.Core.Data.Repository;

namespace Cyleno.EMS.Core.Data.Model
{
	public abstract class Setting : EntityBase, INamedSetting, ICloneable
	{
		private string _name;

		[DataContractPropertyBinding("Name")]
		public string Name
		{
			get
			{
				return _name;
			}
			protected set
			{
				_name = value;
			}
		}

		public override bool Equals(object obj)
		{
			return Equals((Setting)obj);
		}

		public override int GetHashCode()
		{
			return _name.GetHashCode();
		}

		public abstract Setting Copy();
		public abstract bool Equals(Setting setting);

		public object Clone()
		{
			return (object)Copy();
		}
	}
}

/*
 * Identifies a job by a path of names: the target's connection host, then a cluster name, and
 * optionally a host name. ToString joins the parts with slashes, so "vc01", "ClusterA" and "esx1"
 * give "vc01/ClusterA/esx1". Parts returns the stored array itself, so writes to it change this
 * name.
 */
using System;
using System.Linq;
using Cyleno.EMS.ClientAPI;
using Cyleno.EMS.Common;
using Cyleno.EMS.Common.Utils;
using Cyleno.EMS.Common.Logging;
using Cyleno.EMS.Core.Data.Repository;

namespace Cyleno.EMS.Core.Data.Model
{
	public sealed class JobName
	{
		private string[] _jobFullName;
		
		internal JobName(Target targ, TopologyElement cluster)
		{
			_jobFullName = new[] {targ.ConnectionSettings.Host, cluster.Name}.ToArray();
		}

		internal JobName(Target targ, TopologyElement cluster, TopologyElement host)
		{
			_jobFullName = new[] {targ.ConnectionSettings.Host, cluster.Name, host.Name}.ToArray();
		}

		public string TargetName
		{
			get
			{
				return _jobFullName[0];
			}
		}

		public string[] Parts
		{
			get
			{
				return _jobFullName;
			}
		}

		public override string ToString()
		{
			return String.Join("/", _jobFullName);
		}
	}
}

/*
 * Splits a topology's hosts into groups of bounded size and attaches each virtual machine to its
 * host's group. The constructor does all the work in three passes. First it places whole clusters,
 * so that a cluster's hosts share one group. Next it places the hosts not yet placed, one at a
 * time. Last it places VMs through the host-to-group lookup that addHost fills. Groups are only
 * ever appended, so group indexes stay valid for callers.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using ixtaNex;

namespace ixtaNex.Collectors
{
	public class HostGroups
	{
		public class Group
		{
      public List<TopologyNode> hosts = new List<TopologyNode>();
      public List<TopologyNode> vms = new List<TopologyNode>();
		}
		private const string TID="HOSTG";
    private const int MAX_HOSTS = 25;
    /// <summary>
    /// Overwritten from the registry in the constructor. A group takes more hosts only while its
    /// total stays within this limit, except for a new group opened for a larger cluster.
    /// </summary>
    private int maxHostsCount = MAX_HOSTS; // default value
    ArrayList _groups;
		/// <summary>
		/// Maps a host Id to its group index. It is used to skip hosts already placed and to find a
		/// VM's group.
		/// </summary>
		Hashtable _lookup;

		public HostGroups(Topology topo)
		{
      maxHostsCount = RegistryAccess.getInstance().getInt("Collector/GlobalSettings", "MaxHostsCount", MAX_HOSTS);

			int vmsLost = 0;
			if(topo == null)
				throw new ArgumentException("No topo supplied");
			_groups = new ArrayList();
			_lookup = new Hashtable(250,0.8f);
      
      List<TopologyNode> clusters = topo.GetChildren(topo.Root, TopologyNode.NodeTypeEnum.ClusterComputeResource, true);
      List<TopologyNode> hosts = topo.GetChildren(topo.Root, TopologyNode.NodeTypeEnum.HostSystem, true);
      List<TopologyNode> vms = topo.GetChildren(topo.Root, TopologyNode.NodeTypeEnum.VirtualMachine, true);

			foreach(TopologyNode c in clusters)
			{
        List<TopologyNode> hh = topo.GetChildren(c, TopologyNode.NodeTypeEnum.HostSystem, true);
				if(0 < hh.Count)
				{
					// Example with limit 25: a 20-host cluster finds no group and opens group 0. A
					// 10-host cluster needs 30 > 25 there, so it opens group 1. A later standalone
					// host joins group 0 as its 21st host.
					int g = findGroup(hh[0], hh.Count);
          foreach (TopologyNode h in hh)
						addHost(h,g);
				}
			}

      foreach (TopologyNode h in hosts)
			{
				if(_lookup.ContainsKey(h.Id))
					continue;
				addHost(h,findGroup(h,1));
			}

      foreach (TopologyNode v in vms)
			{
        if (v.GetProperty(Topology.Property.host) == null)
				{
					NTrace.post(1, TID, string.Format("There no host defined in vm {0}. Maybe, need more security rights to discovery this host.",v.Name));
					continue;
				}

        // The VM's host property is used directly as the key, so it must equal that host's Id. VMs
        // whose host was never placed are skipped without a trace.
        object val = _lookup[v.GetProperty(Topology.Property.host)];
				if(val == null)
					continue;
				int g = (int)val;
				vmsLost ++;
				((Group)_groups[g]).vms.Add(v);
			}
			NTrace.post(3, TID, "HostGroups="
				+_groups.Count+", hosts="+hosts.Count+", VMs="
				+vmsLost);
		}

		public int getGroupCount()
		{
			return _groups.Count;
		}

    /// <summary>
    /// Get list of all cluster and standalone host nodes
    /// </summary>
    public IList<TopologyNode> GetAllHosts()
    {
      // Hosts come out in group order, and VMs are not included.
      IList<TopologyNode> allHosts = new List<TopologyNode>();
      foreach (var group in this._groups)
      {
        ((List<TopologyNode>)allHosts).AddRange(((HostGroups.Group)group).hosts);
      }
      return allHosts;
    }

    public List<TopologyNode> getHostGroup(int n)
		{
			if(n<0 || n>=_groups.Count)
				throw new ArgumentException("Invalid Group index: "+n);
			// Returns the group's own list rather than a copy.
			return ((Group)_groups[n]).hosts;
		}

    public List<TopologyNode> getVMGroup(int n)
    {
      if (n < 0 || n >= _groups.Count)
        throw new ArgumentException("Invalid Group index: " + n);
      return ((Group)_groups[n]).vms;
    }

    #region processing functions

		private Hashtable makeTbl(ArrayList list, int size)
		{
			Hashtable t = new Hashtable(size);
			return t;
		}

		///- Find the group with capacity

    int findGroup(TopologyNode host, int count)
    {

      for (int i = 0; i < _groups.Count; i++)
      {
        // First fit: the lowest-index group with room wins. A cluster bigger than the limit fits
        // nowhere and gets a new group to itself.
        if (((Group)_groups[i]).hosts.Count + count <= maxHostsCount)
          return i;
      }

      Tally.waterMark("Cluster Size", count);
      _groups.Add(new Group());
      return _groups.Count - 1;
    }

		///- Add a host into the structure

    void addHost(TopologyNode host, int n)
    {
      ((Group)_groups[n]).hosts.Add(host);
      _lookup[host.Id] = n; // record where the cluster is so VM processing can find the right place
    }
    #endregion processing functions
	}
}

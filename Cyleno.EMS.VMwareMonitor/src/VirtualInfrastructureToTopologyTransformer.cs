/*
 * Walks a VirtualInfrastructure tree as a visitor, copies its clusters, compute resources and
 * hosts into a TopologyContainer, and then adds a datastore container with aggregate counts.
 * Transform runs three steps in order: a pre-pass that indexes virtual machines by ID, the tree
 * walk through Accept, and a post-pass. During the walk a stack mirrors the visit path. VisitRoot
 * pushes the destination root, each VisitNode pushes one entry, and TerminateNode pops it. Nodes
 * that produce no topology element push null, so new elements attach to the nearest non-null
 * ancestor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cyleno.EMS.Common.ADT;
using Cyleno.EMS.Common.Utils;
using Cyleno.EMS.Core.Data.Model;
using Cyleno.EMS.VMwareMonitor.DataModel;

namespace Cyleno.EMS.VMwareMonitor
{
	internal class VirtualInfrastructureToTopologyTransformer : ITreeVisitor<NodeBase>, ITreeNodeVisitor<NodeBase>
	{
		private readonly VirtualInfrastructure SourceViTopology;
		private readonly TopologyContainer DestNode;
		/// <summary>
		/// Holds one entry per open node on the visit path; null entries mark nodes that yielded no
		/// topology element.
		/// </summary>
		private readonly Stack<TopologyElement> TransformationProcessStack = new Stack<TopologyElement>();

		/// <summary>
		/// Incremented once per visited Datastore node and written out by
		/// TransformationPostProcess.
		/// </summary>
		private int _datastoreCount;
		/// <summary>
		/// Keyed by VM ID and filled by Transform(VirtualMachine), where Add throws on a repeated
		/// ID; the disk and net maps below follow the same rule.
		/// </summary>
		private Dictionary<string, int>  _vmDatastoresCounters = new Dictionary<string, int>();
 
		private Dictionary<string, int>  _vmDiskCounters = new Dictionary<string, int>();
 
		private Dictionary<string, int>  _vmNetsCounters = new Dictionary<string, int>();
 
		/// <summary>
		/// VM index built by TransformationPreProcess; Add throws ArgumentException if two VMs
		/// share an ID.
		/// </summary>
		private Dictionary<string, VirtualMachine> _vms    = new Dictionary<string, VirtualMachine>();
		public VirtualInfrastructureToTopologyTransformer(VirtualInfrastructure sourceTopology,
			TopologyContainer rootDataNode)
		{
			Assert.ArgumentNotNull(sourceTopology, "sourceTopology");
			Assert.ArgumentNotNull(rootDataNode, "rootDataNode");

			this.SourceViTopology = sourceTopology;
			this.DestNode = rootDataNode;
		}

		/// <summary>
		/// The VM index and the datastore counter are never reset, so an instance serves a single
		/// Transform call. The finally only empties the stack, even when the walk throws.
		/// </summary>
		public void Transform()
		{
			try
			{
				TransformationPreProcess();
				this.SourceViTopology.Accept(this);
				TransformationPostProcess();
			}
			finally
			{
				this.TransformationProcessStack.Clear();
			}
		}

		#region ITreeVisitor
		void ITreeVisitor<NodeBase>.VisitRoot(NodeBase node)
		{
			node.Attributes.CopyTo(this.DestNode.Attributes);
			// The root stays at the bottom of the stack, so GetCurrentProcessingNode falls back to
			// it when every entry above it is null.
			this.TransformationProcessStack.Push(this.DestNode);
		}

		void ITreeVisitor<NodeBase>.TerminateRoot(NodeBase node)
		{
		}

		#endregion

		#region ITreeNodeVisitor

		void ITreeNodeVisitor<NodeBase>.VisitNode(NodeBase node)
		{
			Transform(node);
		}

		void ITreeNodeVisitor<NodeBase>.TerminateNode(NodeBase node)
		{
			// Stack.Pop throws on an empty stack; the check turns an unmatched terminate into a
			// no-op.
			if (this.TransformationProcessStack.Count > 0)
			{
				this.TransformationProcessStack.Pop();
			}
		}
		#endregion

		#region helpers

		#region [ HeadTransforms ]
		private void Transform(NodeBase node)
		{
			// The first cast that succeeds wins, so a node matching several of these types is
			// handled by the earliest check. Functional returns true even when the handler yields
			// null.
			if (Functional(node as ClusterResource, Transform)
				|| Functional(node as HostSystem, Transform)
				|| Functional(node as ComputeResource, Transform)
				|| Functional(node as Datastore, Transform))
			{
				return;
			}
			// Any other non-null node pushes null, which keeps this push matched with the pop in
			// TerminateNode.
			Functional(node, TransformationNotNeeded);
		}

		private bool Functional<T>(T arg, Func<T, TopologyElement> handler)
		{
			if (arg != null)
			{
				// The handler result is pushed even when it is null, so every handled node adds
				// exactly one stack entry.
				this.TransformationProcessStack.Push(handler(arg));
				return true;
			}
			return false;
		}
		#endregion

		private TopologyElement Transform(ClusterResource clusterResource)
		{
			TopologyElement parent = GetCurrentProcessingNode();
			TopologyElement dest = null;

			// A cluster with zero Hosts produces no element and pushes null. Its children then
			// attach to whatever element the enclosing nodes produced, ultimately DestNode.
			if (clusterResource.Hosts != 0)
			{
				dest = CopyAttributes(parent.CreateCluster(clusterResource.ID, clusterResource.Name), clusterResource);
				dest.Attributes.Add((string)(MetaAttribute)SchemaV1.Cluster.Attributes.ResourcePools,
					clusterResource.ResourcePools);
				dest.Attributes.Add((string)(MetaAttribute)SchemaV1.Cluster.Attributes.VirtualApps,
					clusterResource.VirtualApps);

				// MORType records the source node type, so clusters and plain compute resources
				// stay distinguishable even though both become topology clusters.
				dest.Attributes.Add("MORType", ((NodeBase)clusterResource).GetNodeType().Name);
			}
			return dest;
		}

		private TopologyElement Transform(HostSystem hostSystem)
		{
			TopologyElement parent = GetCurrentProcessingNode();
			TopologyElement dest = null;

			dest = CopyAttributes(parent.CreateHost(hostSystem.ID, hostSystem.Name), hostSystem);

			// VmList must hold a string array, and the VM count is its length; for example, three
			// VM references give a VmCount of 3.
			string[] morVms = (string[])hostSystem.VmList;
			int vmCount = morVms.Length;

			dest.Attributes.Add(SchemaV1.Host.Attributes.VmCount.ToString(), vmCount);

			return dest;
		}

		private TopologyElement Transform(VirtualMachine virtualMachine)
		{
			this._vmDatastoresCounters.Add(virtualMachine.ID, (int)virtualMachine.Datastores);
			this._vmDiskCounters.Add(virtualMachine.ID, (int)virtualMachine.Disks);
			this._vmNetsCounters.Add(virtualMachine.ID, (int)virtualMachine.Nets);

			return null;
		}

		private TopologyElement Transform(ComputeResource computeResource)
		{
			TopologyElement parent = GetCurrentProcessingNode();
			// A standalone compute resource is also modeled as a cluster, without the host-count
			// check that ClusterResource gets.
			var dest = parent.CreateCluster(computeResource.ID, computeResource.Name);
			CopyAttributes(dest, computeResource);
			dest.Attributes.Add("MORType", ((NodeBase)computeResource).GetNodeType().Name);
			return dest;
		}

		private TopologyElement Transform(Datastore datastore)
		{
			// calculate aggregator values
			_datastoreCount++;
			// Returns null, so the datastore gets no element of its own; only the aggregate count
			// reaches the topology.
			return null;
		}

		private TopologyElement TransformationNotNeeded(NodeBase node)
		{
			return null;
		}

		private TopologyElement GetCurrentProcessingNode()
		{
			// Stack enumeration runs from the most recent push downward, so this finds the
			// innermost ancestor that produced an element. It throws when none exists, for example
			// before VisitRoot has run.
			foreach (var node in this.TransformationProcessStack)
			{
				if (node != null)
				{
					return node;
				}
			}
			throw new InvalidOperationException();

		}

		/// <summary>
		/// Returns dest so that creating an element and copying attributes into it fit in one
		/// expression.
		/// </summary>
		private TopologyElement CopyAttributes(TopologyElement dest, NodeBase from)
		{
			from.Attributes.CopyTo(dest.Attributes);
			return dest;
		}
		#endregion

		#region [ PreProcess | PostProcess ]
		private void TransformationPreProcess()
		{
			var vmArray = this.SourceViTopology.RootNode.GetFilteredByNodeType(NodeType.VirtualMachine);
			foreach (var virtualMachine in vmArray)
			{
				this._vms.Add(virtualMachine.ID, (VirtualMachine) virtualMachine);
			}
		}

		private void TransformationPostProcess()
		{
			// Adds one datastore container under the root. It holds the datastore count gathered
			// during the walk, plus the numbers of distributed switches and storage pods, found by
			// filtering the source tree directly.
			var dsInfoNode = this.DestNode.CreateDatastoreContainer();
			
			dsInfoNode.Attributes.Add((string)(MetaAttribute)SchemaV1.DatastoreInfo.Attributes.DatastoreCount, this._datastoreCount);

			dsInfoNode.Attributes.Add((string)(MetaAttribute)SchemaV1.DatastoreInfo.Attributes.DistrVSwitchCount,
				this.SourceViTopology.RootNode.GetFilteredByNodeType(NodeType.DistrVSwitch).Count());
			dsInfoNode.Attributes.Add((string)(MetaAttribute)SchemaV1.DatastoreInfo.Attributes.StoragePodCount,
				this.SourceViTopology.RootNode.GetFilteredByNodeType(NodeType.StoragePod).Count());
		}
		#endregion
	}
}

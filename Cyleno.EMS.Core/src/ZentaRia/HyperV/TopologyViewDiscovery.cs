/*
 * Walks a Hyper-V infrastructure tree as a visitor and turns its nodes into discovery projections
 * under the monitoring server that owns them. BuildTopology makes a fresh DiscoverySource and
 * starts the walk. VisitNode discovers a node and pushes its object, and TerminateNode pops it, so
 * the top of the stack is the parent passed to a child's Create. Commit, called after
 * BuildTopology, hands everything to the source unless the root server was not found.
 */
using	System;
using	System.Collections.Generic;

using	Microsoft.EnterpriseManagement;
using	Microsoft.EnterpriseManagement.Common;
using	Microsoft.EnterpriseManagement.ConnectorFramework;
using	Microsoft.EnterpriseManagement.Monitoring;

using	Cyleno.ZentaRia.HyperV.Topology;
using Cyleno.Dev.ADT.AbstractTree;
using Cyleno.EMS.Core;

namespace Cyleno.ZentaRia.HyperV
{
	internal	class	TopologyViewDiscovery :IGNodeVisitor<TopologyNode>
	{
		private	DiscoverySource		_discoverySource;
		private	HVInfrastructure	_virtInfrastructure;
		private	ManagementGroup		_managementGroup;
		private	string				_zentariaServerName;

		/// <summary>
		/// Objects of the nodes currently open in the walk; the stack stays consistent only if each
		/// VisitNode is followed, after the node's children, by a TerminateNode for the same node.
		/// </summary>
		private	Stack<EnterpriseManagementObject>	_discoveryObjectStack = new Stack<EnterpriseManagementObject>();
		/// <summary>
		/// Set to false when the server object is missing for the root node. Nothing resets it, so
		/// after that later visits, later builds and Commit all do nothing.
		/// </summary>
		private	bool	_acceptBildingTopology	=	true;

		//	Конструктор. Выполняем инициализацию экземпляра класса
		public	TopologyViewDiscovery(HVInfrastructure virtInfrastructure)
		{
			this._virtInfrastructure	=	virtInfrastructure;
			this._zentariaServerName		=	Branding.Instance.VEServerName;
			this._managementGroup		=	this._virtInfrastructure.ManagementGroupConnector.GetManagementGroup();
		}	//	public	TopologyViewDiscovery(HVInfrastructure virtInfrastructure)

		//	Метод выполняет построение топологии инфраструктура для сервера VEMServer		
		public	void	BuildTopology()
		{//	Выполняем инициализацию источника рассмотрения
			// A new source for each build, so projections from an earlier build are not carried
			// into this one.
			this._discoverySource		=	new ManagementObjectDiscovery(this._managementGroup).CreateDiscoverySource();

			//	Выполняем построение топологии
			this._virtInfrastructure.Accept(this);
		}	//	public	void	BuildTopology()

		//	Метод выполняет передачу объектов сгенерированных обнаружением в пакет управления
		public	void	Commit()
		{
			if (_acceptBildingTopology)
				_discoverySource.Commit();
		}

		public	void	VisitNode(TopologyNode node)
		{
			if (this._acceptBildingTopology)
			{
				EnterpriseManagementObject	discoveredObject	=	Discover(node);

				if (discoveredObject != null)
				{
					_discoveryObjectStack.Push(discoveredObject);
				}	//	if (discoveredObject != null)
			}	//	if (this._acceptBildingTopology)
		}	//	public	void	VisitNode(TopologyNode node)

		private	EnterpriseManagementObject	Discover(TopologyNode topologyNode)
		{
			DiscoveryObjectProjectionBase	discoveryObject;

			switch (topologyNode.NodeType)
			{
			case	HVNodeType.HyperVCluster:
				// Every case except Root peeks the stack, so the Root node must be visited first
				// to supply the parent.
				discoveryObject	=	(topologyNode as HyperVCluster).Create(this._discoverySource, GetTopManagementObject());
				discoveryObject.CreateHealthServiceShouldManageEntityRelationship(this._zentariaServerName);
				break;

				case	HVNodeType.VMMServer:
					discoveryObject	=	(topologyNode as VMMServer).Create(this._discoverySource, GetTopManagementObject());
					discoveryObject.CreateHealthServiceShouldManageEntityRelationship(this._zentariaServerName);
					break;

				case	HVNodeType.HyperVServer:
					discoveryObject = (topologyNode as HyperVServer).Create(this._discoverySource, GetTopManagementObject());
					discoveryObject.CreateHealthServiceShouldManageEntityRelationship(this._zentariaServerName);
					break;

				case	HVNodeType.Topology:
					discoveryObject = (topologyNode as TopologyRoot).Create(this._discoverySource, GetTopManagementObject());
					// The topology object takes the server name both as its display name and as
					// its hosted principal name.
					discoveryObject.DisplayName	=	this._zentariaServerName;
					discoveryObject.SetHostedComputerPrincipalName(this._zentariaServerName);
					break;

				case	HVNodeType.Root:
					// The root node maps to the server object already in the store. It is wrapped
					// but not recorded in the source, so it is never committed itself and only
					// serves as the parent for the next level.
					MonitoringObject	zentariaServerObject	=	ZentaRiaServer.GetInstance(this._managementGroup, this._zentariaServerName);
					if (zentariaServerObject == null)
					{
						this._acceptBildingTopology	=	false;
						return	null;
					}
					else
					{
						discoveryObject = new DiscoveryObjectProjectionBase(_discoverySource, zentariaServerObject);
					}	//	if (zentariaServerObject == null)
					break;

				default:
					throw new	InvalidOperationException();
				}	//	switch (topologyNode.NodeType)

			// The projection converts to its management object through the implicit operator.
			return	discoveryObject;
		}	//	private	EnterpriseManagementObject	Discover(TopologyNode topologyNode)

		public	void	TerminateNode(TopologyNode node)
		{
			// The check is needed because a node that produced no object pushed nothing.
			if (_discoveryObjectStack.Count > 0)
				_discoveryObjectStack.Pop();
		}	//	public	void	TerminateNode(TopologyNode node)

		private EnterpriseManagementObject GetTopManagementObject()
		{
			return _discoveryObjectStack.Peek();
		}
	}		//	internal	class	TopologyViewDiscovery
}

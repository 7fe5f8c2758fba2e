/*
 * Abstract base for every node of the Hyper-V topology tree, built on GNode. On construction a
 * node validates its id, builds its NodeId from the concrete NodeType, caches the HVInfrastructure
 * root found through the tree, and announces itself with a NodeAttachedEvent. Notifications bubble
 * from a node to its parent and onward until some ancestor's NodeNotificationEventHandle returns
 * true or the top of the tree is reached. Subclasses override NodeType, Name, ResourceCount, Bind
 * and Dispose; ResourceCount drives the ordering in SetMonitoringState.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Cyleno.EMS.Common.Utils;
using Cyleno.EMS.Common.Logging;
using Cyleno.EMS.Core.Data;
using Cyleno.EMS.Core.Data.Model;
using Cyleno.EMS.ClientAPI;
using Comparer = System.Collections.Generic.Comparer<System.Object>;
using Cyleno.EMS.Core.Licensing;
using Cyleno.ZentaRia.HyperV.Licensing;
using Cyleno.Dev.ADT.AbstractTree;
using Cyleno.EMS.Core.HyperV;

namespace Cyleno.ZentaRia.HyperV.Topology
{
   public abstract class TopologyNode : GNode<TopologyNode>, ICountableResourceConsumer, IDisposable
   {
      internal readonly HVManagementStub HVStubObject;
      internal readonly NodeId NodeId;
      public readonly String Id;
      private HVInfrastructure m_hvInfrastructure;

      public abstract HVNodeType NodeType
      {
         get;
      }

      internal TopologyNode(String id, TopologyNode parent, HVManagementStub stubObject = null) : base(parent)
      {
         // A null, empty or whitespace id is rejected before any field is set.
         if (String.IsNullOrWhiteSpace(id))
         {
            throw new ArgumentException("id");
         }

         Id = id;
         HVStubObject = stubObject;
         // NodeType is read from the concrete subclass while the base constructor runs.
         NodeId = new NodeId(NodeType, Id);
         m_hvInfrastructure = GNodeGetRoot<HVInfrastructure>();

         // The attach event is sent last, so ancestors that handle it see Id, NodeId and HVRoot
         // already set.
         Notify(new NodeAttachedEvent(this));
      }

      public virtual String Name
      {
         get { return Id; }
      }

      /// <summary>
      /// Does nothing by default.
      /// </summary>
      internal virtual void Bind(OwnershipToken token, IHVLicense lic, Boolean enableMonitoringByDefault)
      {
      }

      internal TopologyNode Parent
      {
         get { return base.GNodeParent; }
      }

      protected internal HVInfrastructure HVRoot
      {
         get { return m_hvInfrastructure; }
         internal set
         {
            m_hvInfrastructure = value;
         }
      }

   #region Notification Events

      internal class NodeAttachedEvent : NotificationEvent<TopologyNode>
      {
         internal NodeAttachedEvent(TopologyNode sender) : base(sender) { }
      }

      internal class NodeDetachedEvent : NotificationEvent<TopologyNode>
      {
         internal NodeDetachedEvent(TopologyNode sender) : base(sender) { }
      }

      internal class NodeStateChangedEvent : NotificationEvent<HyperVServer>
      {
         internal NodeStateChangedEvent(HyperVServer sender)
            : base(sender)
         {
         }
      }

      #endregion Notification Events

      protected override TopologyNode GNodeThis
      {
         get { return this; }
      }

      public IEnumerable<TopologyNode> TraverseSubNodes()
      {
          // Pre-order walk over each child's subtree; the node itself is not included.
          return GNodeChildren.SelectMany(child => child.Traverse(TraversalType.PreOrder));
      }

      public IEnumerable<TopologyNode> TraverseSubNodes(HVNodeType nodeType)
      {
         return from node in TraverseSubNodes() where node.NodeType == nodeType select node;
      }

      public override String ToString()
      {
         return NodeType + ": " + Id;
      }

      public override Int32 GetHashCode()
      {
         // Hashing uses NodeId.UUID.
         return NodeId.UUID.GetHashCode();
      }

      public virtual Int32 ResourceCount
      {
         // A node consumes no countable resources unless a subclass overrides this.
         get { return (0); }
      }

      internal void Notify<TEvent>(TEvent notificationEvent)
      {
         PopupNotificationEvent(notificationEvent);
      }

      private void PopupNotificationEvent<TEvent>(TEvent notificationEvent)
      {
         // A node never handles its own event; it starts with the parent, and the root silently
         // drops it.
         TopologyNode parent = base.GNodeParent;
         if (parent != null)
            parent.NodeNotificationEventObtained(notificationEvent);
      }

      protected virtual void NodeNotificationEventObtained<TEvent>(TEvent notificationEvent)
      {
         // When the handler returns false, the event is passed one level further up.
         if (!NodeNotificationEventHandle(notificationEvent))
            PopupNotificationEvent(notificationEvent);
      }

      protected virtual Boolean NodeNotificationEventHandle<TEvent>(TEvent notificationEvent)
      {
         return (false);
      }

      public virtual void Dispose()
      {
      }
   }

   abstract class NotificationEvent<TNode> where TNode : TopologyNode
   {
      private TNode _sender;

      protected NotificationEvent(TNode sender)
      {
         _sender = sender;
      }

      public TNode Sender
      {
         get { return _sender; }
      }
   }
}

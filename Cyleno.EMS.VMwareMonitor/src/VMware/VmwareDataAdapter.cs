/*
 * Turns a flat list of retrieved object contents into the node tree of a VirtualInfrastructure.
 * Full adds every wrapped object to a flow graph, makes the object matching the given root
 * reference the graph root, and links each object under the object named by its parent property or
 * under the root. It then builds the graph and lets NodeFactory create one node per item through
 * the graph builder. ObjectContentWrapper supplies property lookup and reference comparison for
 * these steps, and ObjectContentList wraps the raw array.
 */
using System;
using System.Collections.Generic;
using VimApi50;
using Cyleno.EMS.Common.GenericFlowGraph;
using Cyleno.EMS.Common.Logging;
using Cyleno.EMS.Common.Utils;
using Cyleno.EMS.VMwareMonitor.DataModel;

namespace Cyleno.EMS.VMwareMonitor.VMware
{
	// NOTE: Not disposable. Release memory manually !
	//**********************************
	internal class VmwareDataAdapter
	{
		// log identifier
		private static readonly String TID = "VMAD";

		private readonly ObjectContentList m_objectContentList;
		private readonly ManagedObjectReference m_rootMor;
		private readonly String m_apiVersion;

		public VmwareDataAdapter( ObjectContentList objectContent, ManagedObjectReference rootMor, String apiVersion )
		{
			m_objectContentList = objectContent;
			m_rootMor = rootMor;
			m_apiVersion = apiVersion;
		}

		/// <summary>
		/// Returns the count reported by the builder's Perform and runs the tree's attribute
		/// calculation only after every node exists.
		/// </summary>
		public int Full( VirtualInfrastructure vmwareViTree )
		{
			var graph = new FlowGraphConstructor<ObjectContentWrapper, NodeBase>();

			// for MB.Relations
			foreach( var objectContent in m_objectContentList )
			{
				graph.AddGraphItem( objectContent );
			}

			var al = graph.GetItems();
			var rootItem = graph.Find( ( FlowGraphConstructor<ObjectContentWrapper, NodeBase>.FlowGraphItem item ) =>
			{
				var objectContent = item.Data;
				return objectContent.ContainsMOR( m_rootMor );
			} );
			graph.SetGraphRoot( rootItem );

			// An object with no parent property is attached to the root unless it is the root
			// itself; one whose parent matches nothing in the list also goes under the root.
			foreach( var itemContent in al )
			{
				FlowGraphConstructor<ObjectContentWrapper, NodeBase>.Selector selector = null;

				var objectContent = itemContent.Data;
				var parentRef = objectContent.GetPropertyValue<ManagedObjectReference>( "parent" );// By specification set of dynamic properties for any ObjectContent
				if( parentRef != null )
				{
					selector ??= ( FlowGraphConstructor<ObjectContentWrapper, NodeBase>.FlowGraphItem flowGraphItem ) =>
					{
						var objectContent = flowGraphItem.Data;
						if( objectContent.ContainsMOR( parentRef ) )
						{
							return true;
						}

						return false;
					};
					var parentItem = graph.Find( selector );

					if( parentItem == null )
					{
						// otherwise links this node with root
						// it's must be fixed later by logic module
						graph.AddGraphCompositionRelation( rootItem, itemContent );
					}
					else
					{
						graph.AddGraphCompositionRelation( parentItem, itemContent );
					}
				}
				// previously this condition was in relation graph construction stage
				// check it first, then pay attention that it is not here now anymore !
				else if( itemContent != rootItem )
				{
					NTrace.post( 4, TID, "No parent attribute. " + itemContent );
					graph.AddGraphCompositionRelation( rootItem, itemContent );
				}
			}

			var graphReader = graph.Build();
			var graphBuilder = new FlowGraphConstructor<ObjectContentWrapper, NodeBase>.FlowGraphBuilder( graphReader );

			var count = graphBuilder.Perform( new NodeFactory( vmwareViTree, m_apiVersion ) );

			vmwareViTree.ExcecuteCalculateAttributes();

			return count;
		}

		//**********************************
		// NodeFactory
		private class NodeFactory : FlowGraphConstructor<ObjectContentWrapper, NodeBase>.IGraphFactory
		{
			private readonly VirtualInfrastructure m_vmwareViTree;
			private readonly String m_apiVersion;

			public NodeFactory( VirtualInfrastructure vmwareViTree, String apiVersion )
			{
				m_vmwareViTree = vmwareViTree;
				m_apiVersion = apiVersion;
			}

			/// <summary>
			/// Creates the tree's RootNode on first use, carrying the API version as its only
			/// property, then creates the item's node beneath it.
			/// </summary>
			public NodeBase CreateNode( ObjectContentWrapper item )
			{
				// ensure that MB.RootNode exist
				if( m_vmwareViTree.RootNode == null )
				{
					var rootProps = new PropertySet( 1 );
					rootProps.Add( "ApiVersion", m_apiVersion );
					m_vmwareViTree.RootNode = new RootNode( rootProps );
				}

				return CreateNode( item, m_vmwareViTree.RootNode );
			}

			public NodeBase CreateNode( ObjectContentWrapper item, NodeBase parent )
			{
				// The node type comes from matching the managed object's type name, the node key
				// is the reference value, and the node properties are copied from the object's
				// dynamic properties.
				var propertySet = new PropertySet( item.ObjectContent.propSet );

				string morValue = item.ObjectContent.obj.Value;
				string morType = item.ObjectContent.obj.type;

				return parent.Create( NodeType.Match( morType ), morValue, propertySet );
			}
		}
	}

	//**********************************
	// ObjectContentList
	internal class ObjectContentList : IEnumerable<ObjectContentWrapper>
	{
		private readonly List<ObjectContentWrapper> m_container;

		public ObjectContentList( params ObjectContent[] objects )
		{
			// A null array argument throws on objects.Length; an empty one yields an empty list.
			m_container = new List<ObjectContentWrapper>( objects.Length );
			foreach( var objectContent in objects )
			{
				m_container.Add( new ObjectContentWrapper( objectContent ) );
			}
		}

		public IEnumerator<ObjectContentWrapper> GetEnumerator()
		{
			return m_container.GetEnumerator();
		}

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
	}

	// ObjectContentWrapper
	internal struct ObjectContentWrapper
	{
		private String m_morObjId;
		public readonly ObjectContent ObjectContent;

		public ObjectContentWrapper( ObjectContent toWrap )
		{
			m_morObjId = null;
			ObjectContent = toWrap;
		}

		public T GetPropertyValue<T>( String propName )
		{
			// Returns the value of the first dynamic property with this exact name, cast to T; a
			// missing name or a null property set gives default(T), and a value of another type
			// throws InvalidCastException.
			foreach( var prop in ObjectContent.propSet ?? EmptyArray<DynamicProperty>.Instance )
			{
				if( prop.name == propName )
				{
					return ( T )prop.val;
				}
			}

			return default( T );
		}

		public String MorObjId
		{
			get
			{
				// Built once as type, dot, value, so VirtualMachine and vm-42 give
				// VirtualMachine.vm-42; as the wrapper is a struct, the cached string stays only
				// in the copy whose getter ran.
				if( m_morObjId == null )
				{
					m_morObjId = ObjectContent.obj.type + '.' + ObjectContent.obj.Value;
				}

				return m_morObjId;
			}
		}

		public Boolean ContainsMOR( ManagedObjectReference moRef )
		{
			return IsMorObjectEquals( ObjectContent.obj, moRef );
		}

		public override Int32 GetHashCode()
		{
			return MorObjId.GetHashCode();
		}

		public override String ToString()
		{
			return MorObjId;
		}

		private Boolean IsMorObjectEquals( ManagedObjectReference obj1, ManagedObjectReference obj2 )
		{
			// Two references match when both type and value strings are equal, compared ordinally;
			// the static String.Equals also treats two nulls as equal.
			return String.Equals( obj1.type, obj2.type ) && String.Equals( obj1.Value, obj2.Value );
		}
	}
}

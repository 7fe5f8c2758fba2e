/*
 * Connects to a VMware endpoint, reads its inventory through the property collector and turns it
 * into an EMS TopologyContainer. Connect and Disconnect run OpenConnection and CloseConnection
 * through a StateSwitcher keyed by the STATE_ constants. Fill needs an open connection. It fetches
 * raw object contents with a traversal chosen by API version, adapts them into a
 * VirtualInfrastructure tree with VmwareDataAdapter, and hands that tree to
 * VirtualInfrastructureToTopologyTransformer. For API 2.5 endpoints, datastore objects get a
 * parent and a name patched in first. After Dispose, Connect, Fill and ConnectionInfo throw
 * ObjectDisposedException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VimApi50;
using Cyleno.EMS.Common.ADT;
using Cyleno.EMS.Common.Logging;
using Cyleno.EMS.Common.Threading;
using Cyleno.EMS.Common.Utils;
using Cyleno.EMS.Core;
using Cyleno.EMS.Core.Data.Model;
using Cyleno.EMS.VMwareMonitor.DataModel;
using Cyleno.EMS.VMwareMonitor.VMware;

namespace Cyleno.EMS.VMwareMonitor
{
	/// <summary>
	/// Transform Data from Vmware infratructure data source to
	/// EMS topology data model.
	/// </summary>
	public sealed class VmwareViDataAccess : IViDataAccess, IDisposable
	{
		#region private fields
		/// <summary>
		/// State codes handed to StateSwitcher; the instance starts in STATE_DISCONNECTED, and
		/// STATE_SWITCH_PENDING is given as the pending code.
		/// </summary>
		private const int STATE_CONNECTED = 1;

		private const int STATE_DISCONNECTED = 2;

		private const int STATE_ERROR = 3;

		private const int STATE_SWITCH_PENDING = 4;

		/// <summary>
		/// Tag passed to the NTrace calls in this class.
		/// </summary>
		private const string TID = @"VMDA";

		#region [ used static fields ]

		/// <summary>
		/// Property specs ::= &lt;type name , propName[, propName ]*&gt;*
		/// </summary>
		private static class TypeInfo
		{
			/// <summary>
			/// Each array starts with a managed object type name, followed by the property paths to
			/// fetch for that type.
			/// </summary>
			public static string[] ManagedEntity = new[] { "ManagedEntity", "name", "parent" };

			/// <summary>
			/// The "datastore" property is requested beyond the ManagedEntity ones; the datastore
			/// fix-up reads it.
			/// </summary>
			public static string[] Datacenter = new[] { "Datacenter", "datastore" };

			public static string[] ComputeResource = new[] { "ComputeResource" };

			public static string[] HostSystem = new[] { "HostSystem", "hardware.cpuInfo.numCpuPackages", "vm",
				"config.network.pnic", "config.network.vswitch", "config.storageDevice.hostBusAdapter" };

			/// <summary>
			/// The summary is also the source of the name that FixDatastoreRefs adds for API 2.5
			/// datastores.
			/// </summary>
			public static string[] Datastore = new[] { "Datastore", "summary" };
		}
		#endregion

		private readonly ConnectionSettings m_connectionSettings;

		/// <summary>
		/// Filled by OpenConnection and cleared by CloseConnection; ConnectionInfo hands out this
		/// same instance.
		/// </summary>
		private readonly Dictionary<string, string> m_infoAboutConnection = new Dictionary<string, string>();

		/// <summary>
		/// Non-null exactly when IsConnected is true; set by OpenConnection and cleared by
		/// CloseConnection.
		/// </summary>
		private VmwareConnection m_connection;
		/// <summary>
		/// Set on each OpenConnection that gets past Open; a disconnect leaves the last value in
		/// place.
		/// </summary>
		private VirtualizationPlatform m_platform;
		private bool m_disposed;
		private readonly StateSwitcher m_stateSwitcher;

		#endregion

		#region ctor
		public VmwareViDataAccess(ConnectionSettings connectionSettings)
		{
			Assert.ArgumentNotNull(connectionSettings, nameof(connectionSettings));

			this.m_connectionSettings = connectionSettings;
			this.m_stateSwitcher = new StateSwitcher(STATE_DISCONNECTED, STATE_SWITCH_PENDING);
		}
		#endregion

		#region Properties

		private VmwareConnection Connection
		{
			get { return this.m_connection; }
			set { this.m_connection = value; }
		}

		public VirtualizationPlatform Platform
		{
			get { return this.m_platform; }
			private set { this.m_platform = value; }
		}
		#endregion

		#region Operations
		public void Connect()
		{
			CheckNotDisposed();

			this.m_stateSwitcher.Switch(OpenConnection, STATE_CONNECTED, STATE_DISCONNECTED, STATE_ERROR);
		}

		public void Disconnect()
		{
			// There is no CheckNotDisposed here, so Dispose can still call this after setting
			// m_disposed.
			int result = this.m_stateSwitcher.Switch(CloseConnection, STATE_DISCONNECTED, STATE_CONNECTED);
			// When the switch reports STATE_ERROR, CloseConnection is run again from STATE_ERROR,
			// so a connection left in the error state is also closed.
			if (result == STATE_ERROR)
			{
				this.m_stateSwitcher.Switch(CloseConnection, STATE_DISCONNECTED, STATE_ERROR);
			}
		}

		public bool IsConnected
		{
			// Reflects only whether a connection object exists, not the switcher state.
			get { return this.Connection != null; }
		}

		public IDictionary<string, string> ConnectionInfo
		{
			get
			{
				CheckNotDisposed();

				// Returns the live dictionary, so callers see it emptied after a disconnect.
				return this.m_infoAboutConnection;
			}
		}

		public void Fill(TopologyContainer topologyContainer)
		{
			CheckNotDisposed();

			// Throws before any remote call when Connect has not run or the connection has been
			// closed.
			if (!IsConnected)
			{
				throw new InvalidOperationException();
			}

			var viRoot = new VirtualInfrastructure();

			// The adapter combines the raw object contents, the inventory root object and the API
			// version into viRoot.
			new VmwareDataAdapter(GetRawTopology(this.m_connection),
				this.m_connection.GetViTreeRootObject(),
				this.m_connection.GetApiVersion()).Full(viRoot);

			NTrace.post(3, TID, "Perform transformation for Vmware raw topology.");
			VirtualInfrastructure2Topology(viRoot, topologyContainer);
			NTrace.post(3, TID, "Done successful.");
		}

		private void OpenConnection()
		{
			NTrace.post(0, TID, $@"Try acquire connection to {this.m_connectionSettings}");
			// Connection is assigned before Open, so a later CloseConnection disposes the object
			// even if Open threw.
			var connection = Connection = new VmwareConnection(this.m_connectionSettings);
			connection.Open();

			this.m_infoAboutConnection["ServiceApiVersion"] = connection.GetApiVersion();

			// A "vpx" product line id is a vCenter; any other value is reported as an ESX host.
			bool isVirtualCenterConnection = "vpx".Equals(connection.ProductLineId, StringComparison.OrdinalIgnoreCase);
			Platform = isVirtualCenterConnection ? VirtualizationPlatform.vCenter : VirtualizationPlatform.ESX;

			NTrace.post(0, TID, @"Connection acquired successful.");
		}

		private void CloseConnection()
		{
			try
			{
				// The field is cleared before Dispose, so IsConnected turns false even when
				// Dispose throws. The finally empties ConnectionInfo in every case.
				VmwareConnection conn = Connection;
				Connection = null;
				if (conn != null)
				{
					conn.Dispose();
				}
			}
			finally
			{
				this.m_infoAboutConnection.Clear();
			}
		}
		#endregion
 
		#region Helpers

#pragma warning disable 219
		/// <exclude />
		/// <additional-doc>
		/// VirtualInfrastructure node tree not transform directly to DC's
		/// TopologyContainer tree for compatibility with other 
		/// plugins, which returns immutable tree of DataModel.TopologyElement objects.
		/// </additional-doc>
		private TopologyContainer VirtualInfrastructure2Topology(VirtualInfrastructure virtInfrastructure, TopologyContainer topologyContainer)
		{
			var transformer = new VirtualInfrastructureToTopologyTransformer(virtInfrastructure,
				topologyContainer);

			transformer.Transform();
			// The container passed in is filled in place and returned as is.
			return topologyContainer;
		}
#pragma warning restore 219

		private void CheckNotDisposed()
		{
			if (this.m_disposed)
			{
				throw new ObjectDisposedException(GetType().FullName);
			}
		}

		/// <exclude />
		/// <additional-doc>
		/// For more see Vmware Infrastructure Management Guide.
		/// Chapter "Data Collection Scalability" (p. 11)
		/// </additional-doc>
		internal static ObjectContentList GetRawTopology(VmwareConnection conn)
		{
			string[][] propSpecs = new[]
			{
				TypeInfo.ManagedEntity, TypeInfo.Datacenter, TypeInfo.ComputeResource,
				TypeInfo.HostSystem, TypeInfo.Datastore
			};
			ObjectContentList objectContentList = null;

			// Endpoints with a version label above the API 2.5 label use the 4.0 traversal. Those
			// at or below it take the 2.5 traversal plus the datastore fix-up.
			if (conn.VersionLabel > VmwareConnection.API_25_VERSION_LABEL)
			{
				objectContentList = new ObjectContentList(conn.GetProperties(propSpecs, BuildFullTraversalVersionSinceApi40()));
			}
			else
			{
				objectContentList = new ObjectContentList(conn.GetProperties(propSpecs, BuildFullTraversalVersionSinceApi25()));
				objectContentList = FixDatastoreRefs(objectContentList);
			}	
			return objectContentList;
		}

		internal static string[][] GetTypeInfo(VmwareConnection conn)
		{
			// These are the same five rows that GetRawTopology requests, built fresh on each call.
			string[][] propSpecs = new[]
			{
				TypeInfo.ManagedEntity,
				TypeInfo.Datacenter,
				TypeInfo.ComputeResource,
				TypeInfo.HostSystem,
				TypeInfo.Datastore
			};
			return propSpecs;
		}

		internal static SelectionSpec[] GetTraversal(VmwareConnection conn)
		{
			// Uses the same version split as GetRawTopology, but without the datastore fix-up.
			return conn.VersionLabel > VmwareConnection.API_25_VERSION_LABEL
				? BuildFullTraversalVersionSinceApi40()
				: BuildFullTraversalVersionSinceApi25();
		}

		/// <summary>
		/// Gives each Datastore object that has no parent a parent pointing to the Datacenter that
		/// lists it, and a name taken from its summary. The list is changed in place and returned.
		/// </summary>
		private static ObjectContentList FixDatastoreRefs(ObjectContentList objectContentList)
		{
			var refMap = new Dictionary<string, ManagedObjectReference>();
			foreach (var otc in objectContentList)
			{
				if ("Datacenter".Equals(otc.ObjectContent.obj.type))
				{
					ManagedObjectReference[] datastores = otc.GetPropertyValue<ManagedObjectReference[]>(@"datastore");

					foreach (ManagedObjectReference datastore in datastores)
					{
						// Keys take the form type.value; for example, "Datastore" and "ds-7" give
						// "Datastore.ds-7", and the MorObjId lookup below must match that form.
						// Add throws if two datacenters list the same datastore.
						refMap.Add(datastore.type + '.' + datastore.Value, otc.ObjectContent.obj);
					}
				}
			}

			foreach (var oct in objectContentList)
			{
				if ("Datastore".Equals(oct.ObjectContent.obj.type))
				{
					ManagedObjectReference parent = oct.GetPropertyValue<ManagedObjectReference>("parent");
					// Datastores that already have a parent are left untouched.
					if (parent == null)
					{
						DynamicProperty[] oldProps = oct.ObjectContent.propSet;
						// Two slots are added at the end: the second to last for parent and the
						// last for name.
						DynamicProperty[] newProps = new DynamicProperty[oldProps.Length + 2];
						Array.Copy(oldProps, newProps, oldProps.Length);

						var dp = new DynamicProperty();
						// Without a matching datacenter, the enlarged array is dropped and propSet
						// stays as it was.
						if (refMap.TryGetValue(oct.MorObjId, out parent))
						{
							dp.name = "parent";
							dp.val = parent;
							newProps[newProps.Length - 2] = dp;

							dp = new DynamicProperty();
							dp.name = "name";
							dp.val = oct.GetPropertyValue<DatastoreSummary>("summary").name;
							newProps[newProps.Length - 1] = dp;

							oct.ObjectContent.propSet = newProps;
						}
					}
				}
			}
			return objectContentList;
		}

		/// <summary>
		/// Builds one root spec over Folder.childEntity that re-enters itself by name. It includes
		/// Datacenter steps into the network, datastore, host and VM folders, each of which
		/// re-enters visitFolders. It also steps from compute resources to hosts and to resource
		/// pools, from hosts to datastores, and through resource pools recursively.
		/// </summary>
		private static SelectionSpec[] BuildFullTraversalVersionSinceApi40()
		{
			// DataCenter -> DataStores
			// DataCenter -> HostFolder (Recurse through all ComputeResources)
			// DataCenter -> VmFolder (Recurse through all VMs)
			// ComputeResource -> ResourcePool -> ResourcePool (recursive)
			// ComputeResource -> ResourcePool -> VApps -> VMs

			var visitFolders = buildTraversalSpec("visitFolders", "Folder", "childEntity", false,
				new[]
				{
					new SelectionSpec {name = "visitFolders"},
					buildTraversalSpec("dcToNet", "Datacenter", "networkFolder", false,
						new[] {new SelectionSpec {name = "visitFolders"}}),
					buildTraversalSpec("dcToDS", "Datacenter", "datastoreFolder", false,
						new[] {new SelectionSpec {name = "visitFolders"}}),
					buildTraversalSpec("dcToHF", "Datacenter", "hostFolder", false,
						new[] {new SelectionSpec {name = "visitFolders"}}),
					buildTraversalSpec("dcToVF", "Datacenter", "vmFolder", false,
						new[] {new SelectionSpec {name = "visitFolders"}}),
					buildTraversalSpec("crToH", "ComputeResource", "host", false, new SelectionSpec[] { }),
					buildTraversalSpec("hostToDatastores", "HostSystem", "datastore", false, new SelectionSpec[] { }),
					buildTraversalSpec("crToRP", "ComputeResource", "resourcePool", false,
						new[] {new SelectionSpec {name = "rpToRP"}}),
					buildTraversalSpec("rpToRP", "ResourcePool", "resourcePool", false,
						new[] {new SelectionSpec {name = "rpToRP"}})
				});

			visitFolders.name = "visitFolders";

			return new[] { visitFolders };
		}

		/// <summary>
		/// Differs from the 4.0 traversal in two ways: it has no network folder step, and it
		/// reaches datastores directly through Datacenter.datastore instead of through the
		/// datastore folder.
		/// </summary>
		private static SelectionSpec[] BuildFullTraversalVersionSinceApi25()
		{
			// DataCenter -> DataStores
			// DataCenter -> HostFolder (Recurse through all ComputeResources)
			// DataCenter -> VmFolder (Recurse through all VMs)
			// ComputeResource -> ResourcePool -> ResourcePool (recursive)

			var visitFolders = buildTraversalSpec("visitFolders", "Folder", "childEntity", false,
				new[]
				{
					new SelectionSpec {name = "visitFolders"},
					buildTraversalSpec("dcToDS", "Datacenter", "datastore", false, new SelectionSpec[] { }),
					buildTraversalSpec("dcToHF", "Datacenter", "hostFolder", false,
						new[] {new SelectionSpec {name = "visitFolders"}}),
					buildTraversalSpec("dcToVF", "Datacenter", "vmFolder", false,
						new[] {new SelectionSpec {name = "visitFolders"}}),
					buildTraversalSpec("crToH", "ComputeResource", "host", false, new SelectionSpec[] { }),
					buildTraversalSpec("hostToDatastores", "HostSystem", "datastore", false, new SelectionSpec[] { }),
					buildTraversalSpec("crToRP", "ComputeResource", "resourcePool", false,
						new[] {new SelectionSpec {name = "rpToRP"}}),
					buildTraversalSpec("rpToRP", "ResourcePool", "resourcePool", false,
						new[] {new SelectionSpec {name = "rpToRP"}})
				});

			visitFolders.name = "visitFolders";
			return new[] { visitFolders };
		}

		/// <summary>
		/// skipSpecified is set to true so that the generated proxy serializes the skip value.
		/// </summary>
		private static TraversalSpec buildTraversalSpec(string name, string type, string path, bool skip,
			SelectionSpec[] selectSet)
		{
			return new TraversalSpec
			{
				name = name,
				type = type,
				path = path,
				skip = skip,
				skipSpecified = true,
				selectSet = selectSet
			};
		}
		#endregion

		#region IDisposable impl
		/// <exclude />
		public void Dispose()
		{
			try
			{
				// m_disposed is set before Disconnect, so a second Dispose does nothing even if
				// the first one failed partway.
				if (!this.m_disposed)
				{
					this.m_disposed = true;
					Disconnect();
				}
			}
			catch (Exception ex)
			{
				// Errors from disconnecting are logged and swallowed, so Dispose does not throw.
				NTrace.Error(TID, ex.ToString());
			}
		}
		#endregion
	}
}

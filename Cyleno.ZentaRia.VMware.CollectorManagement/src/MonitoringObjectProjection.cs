/*
 * Base for typed wrappers around an OpsMgr MonitoringObject that track changes to selected
 * properties. A derived class names its properties in InitProperties, and each Property takes a
 * snapshot of the object's value at that moment. Getters and setters then work on each Property's
 * current value by array index. Commit writes back only the properties whose values differ and
 * overwrites them through a lazily built EnterpriseManagementObjectProjection. It then takes new
 * snapshots, so the committed values become the new originals. A lazily resolved hosting
 * relationship lets a derived class reach the object that hosts this one.
 */
using System;
using System.Linq;
using Microsoft.EnterpriseManagement;
using Microsoft.EnterpriseManagement.Common;
using Microsoft.EnterpriseManagement.Configuration;
using Microsoft.EnterpriseManagement.Monitoring;

namespace Cyleno.ZentaRia.VMware.CollectorManagement
{
	public abstract class MonitoringObjectProjection
	{
		/// <summary>
		///  Represents class attribute linked to its OpsMgr representative (MonitoringObject)
		/// </summary>
		protected struct Property
		{
			//property cannot be changed, because it's orig. is used for changes tracking
			public readonly string Name;
			/// <summary>
			/// This is kept as the baseline for Changed and is replaced only when InitProperties
			/// runs again after a commit.
			/// </summary>
			public readonly object OriginalValue;
			public object ActualValue;

			private MonitoringObjectProjection m_owner;

			public Property(string name, EnterpriseManagementObject monitoringObject, MonitoringObjectProjection owner)
			{
				this.Name = name;
				// Reads the named property's current value from the object.
				OriginalValue = monitoringObject[null, Name].Value;
				ActualValue = OriginalValue;
				m_owner = owner;
			}

			public object Value
			{
				get { return ActualValue; }
				set { ActualValue = value; }
			}

			internal void ApplyActualValue()
			{
				if (Changed)
				{
					m_owner.MonitoringObject[null, Name].Value = ActualValue;
				}
			}

			internal bool Changed
			{
				get
				{
					// Boxed values compare by reference first, so separate boxes of 5 and 5 reach
					// Equals and are not counted as changed; a null original with an actual value
					// of "x" counts as changed.
					return OriginalValue == ActualValue ? false : //may be same references
						   OriginalValue == null || ActualValue == null ? true : //only one may be null
						   !OriginalValue.Equals(ActualValue); //compare values itself
				}
			}
		}

		/// <summary>
		/// The array order set by InitProperties defines the index that GetPropertyValue and
		/// SetPropertyValue use.
		/// </summary>
		private Property[] m_properties;
		private MonitoringObject m_monitoringObject;
		private HostingRelationship m_hostingRel;
		private Projection m_projectionObject;
		
		protected abstract Property[] InitProperties(EnterpriseManagementObject monitoringObject);

		internal static T GetById<T>(ManagementGroup managementGroup, Guid monitoringObjectId) where T : MonitoringObjectProjection
		{
			var obj = managementGroup.EntityObjects.GetObject<MonitoringObject>(monitoringObjectId, ObjectQueryOptions.Default);
			// T must have a public constructor that takes a MonitoringObject, or Activator throws.
			return (T)Activator.CreateInstance(typeof(T), new object[] { obj });
		}

		public MonitoringObjectProjection(MonitoringObject monitoringObject)
		{
			if (monitoringObject == null)
				throw new ArgumentNullException("monitoringObject");

			m_monitoringObject = monitoringObject;
			m_projectionObject = new Projection(monitoringObject);
			// InitProperties is a virtual call made from this base constructor, so the derived
			// override runs before the derived constructor body and cannot rely on fields that
			// body sets.
			InitPropertiesInternal(monitoringObject);
			m_hostingRel = new HostingRelationship(ManagementGroup);
		}

		public static implicit operator MonitoringObject(MonitoringObjectProjection instance)
		{
			return instance.MonitoringObject;
		}

		public MonitoringObject MonitoringObject { get { return m_monitoringObject; } }

		public ManagementGroup ManagementGroup { get { return m_monitoringObject.ManagementGroup; } }

		public void Commit()
		{
			// Nothing is written and nothing is overwritten when no property has changed.
			if (HasChanges() > 0)
			{
				ApplyChanges();
				try
				{
					m_projectionObject.Value.Overwrite();
				}
				catch (Exception ex)
				{
					string monitoringObjectClassName = String.Empty;
					try
					{
						// A failure while looking up the class name is ignored and leaves the name
						// empty, so the original error is still wrapped and rethrown.
						monitoringObjectClassName = MonitoringObject.GetLeastDerivedNonAbstractClass().Name;
					} catch { }

					throw new OperationsManagerObjectProjectionCommitException(ex, MonitoringObject.Id,
						monitoringObjectClassName);
				}
				// New snapshots make the values just committed the new originals, so a second
				// Commit with no further edits does nothing.
				InitPropertiesInternal(MonitoringObject);
			}
		}

		private void InitPropertiesInternal(EnterpriseManagementObject monitoringObject)
		{
			m_properties = InitProperties(monitoringObject);
		}

		protected MonitoringObject GetHostObject()
		{
			var hostRel = GetHostingRelationship(ManagementGroup, MonitoringObject.Id);
			if (hostRel != null)
				return hostRel.SourceObject;
			return null;
		}

		private int HasChanges()
		{
			var changes = 0;
			for (int i = 0; i < m_properties.Length; i++)
			{
				if (m_properties[i].Changed)
					changes++;
			}
			return changes;
		}

		private void ApplyChanges()
		{
			for (int i = 0; i < m_properties.Length; i++)
			{
				m_properties[i].ApplyActualValue();
			}
		}

		protected T GetPropertyValue<T>(int property)
		{
			// The cast must match the stored runtime type; for value types this is an unboxing
			// cast and needs the exact type.
			return (T)m_properties[property].Value;
		}

		protected void SetPropertyValue<T>(T value, int property)
		{
			m_properties[property].Value = value;
		}

        private EnterpriseManagementRelationshipObject<MonitoringObject> GetHostingRelationship(EnterpriseManagementGroup managementGroup, Guid instanceId)
        {
            // Takes the first relationship of the hosting class where this object is the target;
            // its source is the host.
            return managementGroup.EntityObjects.GetRelationshipObjectsWhereTarget<MonitoringObject>(
                instanceId, m_hostingRel, DerivedClassTraversalDepth.Recursive, TraversalDepth.OneLevel, ObjectQueryOptions.Default).FirstOrDefault();
        }

		/// <summary>
		/// Builds the OpsMgr projection only on first use, which in this class is a Commit with
		/// changes, and not in thread-safe mode.
		/// </summary>
		private class Projection : Lazy<EnterpriseManagementObjectProjection>
		{
			public Projection(MonitoringObject monitoringObject)
				: base(() => new EnterpriseManagementObjectProjection(monitoringObject), false) { }

			public static implicit operator EnterpriseManagementObjectProjection(Projection instance)
			{
				return instance.Value;
			}
		}

		private class HostingRelationship : Lazy<ManagementPackRelationship>
		{
			public HostingRelationship(EnterpriseManagementGroup managementGroup)
				: base(() => managementGroup.EntityTypes.GetRelationshipClass(SystemRelationship.Hosting), false) { }

			public static implicit operator ManagementPackRelationship(HostingRelationship instance)
			{
				return instance.Value;
			}
		}
	}

}

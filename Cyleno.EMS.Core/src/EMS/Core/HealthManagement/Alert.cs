/*
 * Defines the base of health alerts: each records its UTC creation time and the name of the object
 * it maps to, while subclasses supply kind, health, target type, a liveness check and an event.
 * MakeAlert creates an alert of a given type for a non-empty object name.
 */
using System;
using Cyleno.EMS.Common.Utils;

namespace Cyleno.EMS.Core.HealthManagement
{
	public abstract class Alert
	{
		internal HealthReporter Reporter { get; set; }
		public DateTime CreatedUtc { get; private set; }
		public string MappedObjectName { get; set; }
		public abstract bool IsHealthy { get; }
		public abstract System.Type TargetObjectType { get; }

		public abstract AlertKind Kind { get; }
		internal abstract bool CheckAlive(IQueryableSet qs);

		public static T MakeAlert<T>(string ObjectName) where T : Alert, new()
		{
			Assert.ArgumentNotNullOrEmpty(ObjectName, "ObjectName");

			T alert = new T();
			alert.MappedObjectName = ObjectName;

			return alert;
		}

		public Alert()
		{
			CreatedUtc = DateTime.UtcNow;
		}

		/// <summary>
		/// Does nothing unless a subclass overrides it to emit its event.
		/// </summary>
		internal virtual void FireEvent() { } 
	}
	public abstract class GenericAlert<T> : Alert
		where T: class
	{
		public override Type TargetObjectType
		{
			get
			{
				return typeof(T);
			}
		}
	}
}

/*
 * Holds the health-state machinery: alert types for licenses and monitoring groups, the per-object
 * automaton, the policies that keep one automaton per object name, and the license-expired state.
 * A policy's ProcessAlert looks up or creates the object's ObjectHealthState under a lock and
 * passes the alert to its current state. That state may fire the alert's event and replace itself
 * through SetState. Each state change or repeated event stamps LastStateChangedUtc, which
 * HealthReporter reads to decide when to repeat. CheckAlive on the current alert decides whether
 * the object is dropped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cyleno.ZentaRia.HyperV.Licensing;
using Cyleno.EMS.Core.Data.Model;
using Cyleno.EMS.Core.Licensing;
using Cyleno.EMS.Core.EventLogProcessing;
using Cyleno.EMS.Common.Utils;
using Cyleno.EMS.Common.Logging;
using Cyleno.EMS.Core.HealthManagement;

namespace Cyleno.EMS.Core.HealthManagement {
  public abstract class LicenseHealthAlertBase : GenericAlert<License> {
    public int LicSocketsNumber { get; set; }
    public int LicSocketsAllocated { get; set; }

    /// <summary>
    /// License alerts always report alive, so license health states are never removed as dead
    /// during propagation.
    /// </summary>
    internal override bool CheckAlive(IQueryableSet qs) { return true; }
    public override string ToString() {
      return
        string.Format ("[{0}:{1}; Args(LicSocketsNumber={2}, LicSocketsAllocated={3})]",
                        Kind, MappedObjectName, LicSocketsNumber, LicSocketsAllocated);
    }

  };

  public sealed class LicenceHealthSocketsExceededAlert
    : LicenseHealthAlertBase {
    public int SocketsRequired { get; set; }
    public override AlertKind Kind { get { return AlertKind.LICENSE_STATE_SOCKETS_EXCEEDED; } }
    public override bool IsHealthy { get { return false; } }

    /// <summary>
    /// The logged event carries the licensed socket count together with the allocated and required
    /// counts.
    /// </summary>
    internal override void FireEvent() {
      Log.LicenseExceeded (LicSocketsNumber, LicSocketsAllocated, SocketsRequired).Send ();
    }

    public override string ToString() {
      return
        string.Format ("[{0}:{1}; Args(LicSocketsNumber={2}, LicSocketsAllocated={3}, SocketsRequired={4})]",
                        Kind, MappedObjectName, LicSocketsNumber, LicSocketsAllocated, SocketsRequired);
    }
  }

  public sealed class LicenceExpiredAlert
    : LicenseHealthAlertBase {

    public override AlertKind Kind { get { return AlertKind.LICENSE_STATE_EXPIRE; } }
    public override bool IsHealthy { get { return false; } }
    internal override void FireEvent() {
    }
  }

  public sealed class LicenceHealthNormallAlert
    : LicenseHealthAlertBase {

    public override AlertKind Kind { get { return AlertKind.LICENSE_STATE_NORMAL; } }

    public override bool IsHealthy { get { return true; } }
    internal override void FireEvent() {
      Log.LicenseIsValid ().Send ();
    }
  }
}

namespace Cyleno.EMS.Core.HealthManagement {
  public abstract class MonGroupAlertBase : GenericAlert<MonitoringGroup> {
    /// <summary>
    /// Uses the same liveness rule as collectors, but matches on the monitoring group's Name; a
    /// lock timeout again counts as alive.
    /// </summary>
    internal override bool CheckAlive(IQueryableSet qs) {
      try {
        return qs.Query<MonitoringGroup> ().Where (c => string.Compare (c.Name, MappedObjectName, ignoreCase: false) == 0).Count () > 0;
      }
      catch (LockTimeoutException ltex) {
        NTrace.post (0, GetType ().FullName, $"CheckAlive -> can not access to data due lock timeout exceed. Timeout: {ltex.MillisecondsTimeout}");

        return true;
      }
    }
    public override string ToString() {
      return string.Format ("[{0}:{1};]", Kind, MappedObjectName);
    }
  }

  public sealed class MonGroupHealthy : MonGroupAlertBase {
    public override AlertKind Kind { get { return AlertKind.MONGROUP_HEALTHY; } }
    public override bool IsHealthy { get { return true; } }
    internal override void FireEvent() {
    }
  }

  public sealed class MonGroupNoCollectors : MonGroupAlertBase {
    public override AlertKind Kind { get { return AlertKind.MONGROUP_NO_COLLECTORS; } }
    public override bool IsHealthy { get { return false; } }

    internal override void FireEvent() {
      EventLogProcessing.Log.MonitoringGroupNoActiveCollectors (MappedObjectName).Send ();
    }
  }
}

namespace Cyleno.EMS.Core.HealthManagement {

  /// <summary>
  /// One automaton per monitored object, holding the current state and the time of its last state
  /// change or repeated event.
  /// </summary>
  public class ObjectHealthState : IAutomat {

    public ObjectHealthState(string objectName, Func<IAutomat, IAutomatState> InitialState) {
      Assert.ArgumentNotNullOrEmpty (objectName, "objectName");

      ObjectName = objectName;
      // The factory receives this automaton so the new state can later call SetState on it;
      // SetState also stamps the initial time.
      SetState (InitialState (this));
    }

    public void ProcessAlert(Alert alert) {
      _state.ProcessAlert (alert);
    }

    public void SetState(IAutomatState newState) {
      _state = newState;
      LastStateChangedUtc = DateTime.UtcNow;
    }

    //Проверка такого объекта на постоянно активность
    public bool CheckAlive(IQueryableSet qs) {
      // The answer comes from the alert held by the current state, so it follows whichever alert
      // put the object into that state.
      return CurrentState.Alert.CheckAlive (qs);
    }

    public void FireEvent() {
      CurrentState.Alert.FireEvent ();
      // Resetting the timestamp after a repeated event restarts the repeat timeout without
      // changing state.
      LastStateChangedUtc = DateTime.UtcNow;
    }

    public bool IsHealthy {
      get {
        var alert = CurrentState.Alert;
        // A state that holds no alert, such as one the policies build with a null alert, counts as
        // healthy.
        return alert == null || alert.IsHealthy;
      }
    }

    public DateTime LastStateChangedUtc { get; private set; }

    internal string ObjectName { get; private set; }

    /// <summary>
    /// This is null when the current state does not derive from StateBase.
    /// </summary>
    StateBase CurrentState { get { return _state as StateBase; } }

    IAutomatState _state;
  }
}

namespace Cyleno.EMS.Core.HealthManagement {
  public abstract class PolicyInstance {
    public abstract Type PolicyObjectType { get; }
    public abstract int RepeatUnhealthyTimeoutMin { get; set; }
    public abstract string RepeatTimeoutOptionName { get; }

    protected abstract IAutomatState CreateInitialAutomatState(IAutomat automat);

    /// <summary>
    /// On the first alert for an unknown name, a state is created through the subclass's
    /// CreateInitialAutomatState and stored. ProcessAlert calls this method while holding m_lock.
    /// </summary>
    protected ObjectHealthState GetCurrentHealthState(string objName) {

      ObjectHealthState result;
      if (m_objectBank.TryGetValue (objName, out result)) {
        return result;
      }

      result = new ObjectHealthState (objName, CreateInitialAutomatState);
      m_objectBank[objName] = result;
      return result;
    }

    public virtual void ProcessAlert(Alert alert) {
      lock (m_lock) {
        GetCurrentHealthState (alert.MappedObjectName).ProcessAlert (alert);
      }
    }

    internal System.Collections.Generic.IEnumerable<ObjectHealthState> GetStoredObjects() {
      System.Collections.Generic.IEnumerable<ObjectHealthState> local;

      lock (m_lock) {
        // A copy is taken under the lock so that callers can iterate over it, and remove entries,
        // without holding the lock.
        local = m_objectBank.Values.ToList ();
      }

      return local;
    }

    internal bool RemoveObjectHealthState(ObjectHealthState objhState) {
      lock (m_lock) {
        return m_objectBank.Remove (objhState.ObjectName);
      }
    }

    /// <summary>
    /// Removes entries by ObjectName and returns how many were present. A null or empty array
    /// removes nothing and returns 0, and names already gone are not counted.
    /// </summary>
    internal int RemoveObjectHealthState(params ObjectHealthState[] objhStateArr) {
      lock (m_lock) {
        int cnt = 0;

        if (objhStateArr != null && objhStateArr.Length > 0) {
          for (int i = 0; i < objhStateArr.Length; i++) {
            if (m_objectBank.Remove (objhStateArr[i].ObjectName)) {
              cnt++;
            }
          }
        }

        return cnt;
      }
    }

    public override string ToString() {
      return
        "Policy<" + PolicyObjectType.FullName + ">";
    }

    /// <summary>
    /// Guards m_objectBank, which is keyed by each alert's MappedObjectName.
    /// </summary>
    readonly object m_lock = new object ();
    Dictionary<string, ObjectHealthState> m_objectBank = new Dictionary<string, ObjectHealthState> ();
  }

  public abstract class GenericPolicy<T>
    : PolicyInstance {
    public override int RepeatUnhealthyTimeoutMin {
      get {
        return m_repeatUnhealthyTimeoutMin;
      }
      set {
        // Values are checked against the range 5 to int.MaxValue before being stored, so the
        // constructors and configuration updates go through the same check.
        Assert.ArgumentInRange (value, 5, int.MaxValue, "RepeatUnhealthyTimeoutMin");
        m_repeatUnhealthyTimeoutMin = value;
      }
    }

    public override Type PolicyObjectType { get { return typeof (T); } }

    int m_repeatUnhealthyTimeoutMin;
  }
}

namespace Cyleno.EMS.Core.HealthManagement {
  public sealed class HyperVLicenseHealthPolicy
    : GenericPolicy<IHVLicense> {

    public HyperVLicenseHealthPolicy(int repeatUnhealthyTimeoutMin) {
      RepeatUnhealthyTimeoutMin = repeatUnhealthyTimeoutMin;
    }

    public override string RepeatTimeoutOptionName { get { return null; } }

    protected override IAutomatState CreateInitialAutomatState(IAutomat automat) {
      return new HyperVLicenseStateInitial (automat, null);
    }
  }

  public sealed class LicenseHealthPolicy
    : GenericPolicy<License> {

    public LicenseHealthPolicy(int repeatUnhealthyTimeoutMin) {
      RepeatUnhealthyTimeoutMin = repeatUnhealthyTimeoutMin;
    }

    public override string RepeatTimeoutOptionName { get { return null; } }

    protected override IAutomatState CreateInitialAutomatState(IAutomat automat) {
      return new LicenseStateInitial (automat, null);
    }
  }
}

namespace Cyleno.EMS.Core.HealthManagement {
  public sealed class CollectorHealthPolicy
    : GenericPolicy<Data.Model.Collector> {

    /// <summary>
    /// HealthReporter registers a configuration handler under this option name to update the
    /// timeout at run time.
    /// </summary>
    public const string REPEAT_TIMEOUT_OPTION_NAME = "ReportCollectorHealthStateInterval";

    public CollectorHealthPolicy(int repeatUnhealthyTimeoutMin) {
      RepeatUnhealthyTimeoutMin = repeatUnhealthyTimeoutMin;
    }

    public override string RepeatTimeoutOptionName { get { return REPEAT_TIMEOUT_OPTION_NAME; } }

    protected override IAutomatState CreateInitialAutomatState(IAutomat automat) {
      return new CollectorHealthyState (automat, null);
    }
  }
}

namespace Cyleno.EMS.Core.HealthManagement {
  public sealed class TargetHealthPolicy
    : GenericPolicy<Data.Model.Target> {

    public const string REPEAT_TIMEOUT_OPTION_NAME = "ReportTargetHealthStateInterval";

    public TargetHealthPolicy(int repeatUnhealthyTimeoutMin) {
      RepeatUnhealthyTimeoutMin = repeatUnhealthyTimeoutMin;
    }

    public override string RepeatTimeoutOptionName { get { return REPEAT_TIMEOUT_OPTION_NAME; } }

    public int m_repeatUnhealthyTimeoutMin;

    protected override IAutomatState CreateInitialAutomatState(IAutomat automat) {
      return new TargetConnectionRestoredState (automat, null);
    }
  }
}

namespace Cyleno.EMS.Core.HealthManagement {
  public sealed class MonGroupHealthPolicy
    : GenericPolicy<Data.Model.MonitoringGroup> {

    /// <summary>
    /// This is the same option name as CollectorHealthPolicy's, so one setting change updates both
    /// policies through their separate handlers.
    /// </summary>
    public const string REPEAT_TIMEOUT_OPTION_NAME = "ReportCollectorHealthStateInterval";

    public MonGroupHealthPolicy(int repeatUnhealthyTimeoutMin) {
      RepeatUnhealthyTimeoutMin = repeatUnhealthyTimeoutMin;
    }

    public override string RepeatTimeoutOptionName { get { return REPEAT_TIMEOUT_OPTION_NAME; } }

    public int m_repeatUnhealthyTimeoutMin;

    protected override IAutomatState CreateInitialAutomatState(IAutomat automat) {
      return new MonGroupHealthyState (automat, null);
    }
  }
}

namespace Cyleno.EMS.Core.HealthManagement {
  /// <summary>
  /// Shared base for automaton states: it keeps the automaton to call SetState on and the alert
  /// that put the object into this state.
  /// </summary>
  public abstract class StateBase {
    public StateBase(IAutomat automat, Alert alert) {
      Automat = automat;
      Alert = alert;
    }

    protected IAutomat Automat { get; private set; }

    protected internal Alert Alert { get; set; }
  }

  //Лицензия "мертва", сокеты не работают
  public class LicenseStateExpired : StateBase, IAutomatState {
    public LicenseStateExpired(IAutomat automat, Alert alert)
      : base (automat, alert) {
      // Entering this state marks the product key as expired and sends the expiry log event on
      // every construction; the expiry event comes from here rather than from
      // LicenceExpiredAlert.FireEvent.
      Branding.Instance.ProguctKey.LicenseExpired = true;
      EventLogProcessing.Log.LicenseHasExpired ().Send ();
    }

    public void ProcessAlert(Alert alert) {
      // Exceeded and normal alerts fire their event and move to the matching state. A repeated
      // expiry only replaces the held alert and leaves LastStateChangedUtc unchanged. Any other
      // kind throws ArgumentException.
      switch (alert.Kind) {
        case AlertKind.LICENSE_STATE_SOCKETS_EXCEEDED:
          alert.FireEvent ();
          Automat.SetState (new LicenseStateSocketsExceeded (Automat, alert));
          break;
        case AlertKind.LICENSE_STATE_NORMAL:
          alert.FireEvent ();
          Automat.SetState (new LicenseStateNormal (Automat, alert));
          break;
        case AlertKind.LICENSE_STATE_EXPIRE:
          Alert = alert;
          break;
        default:
          throw new ArgumentException ("alert");
      }
    }
  }
}

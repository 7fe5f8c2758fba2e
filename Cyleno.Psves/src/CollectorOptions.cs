/*
 * Writes the effective collector settings of either a collector or a monitoring group, whichever
 * was bound, and wraps object-setting data contracts for output.
 */
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using Cyleno.Psves;
using Cyleno.EMS.ClientAPI;

namespace Cyleno.Psves
{
  [Cmdlet(VerbsCommon.Get, "CollectorSettings", DefaultParameterSetName = "CollectorParamSet")]
  public sealed class GetCollectorSettings : VeShellCmdlet
  {
    /// <summary>
    /// Both parameters store into this one field, so each getter returns null unless its own type
    /// was bound. ProcessRecord needs only the shared interface, whichever parameter set is active.
    /// </summary>
    ICollectorSettignsContainer m_collectorSettigns;

    [Parameter(Mandatory = true, Position = 0, ValueFromPipeline = true, ParameterSetName = "CollectorParamSet")]
    [ValidateNotNull]
    public Collector Collector
    {
      get { return m_collectorSettigns as Collector; }
      set { m_collectorSettigns = value; }
    }

    [Parameter(Mandatory = true, Position = 0, ValueFromPipeline = true, ParameterSetName = "MonitoringGroupParamSet")]
    [ValidateNotNull]
    public MonitoringGroup MonitoringGroup
    {
      get { return m_collectorSettigns as MonitoringGroup; }
      set { m_collectorSettigns = value; }
    }

    protected override void ProcessRecord()
    {
      // The second argument enumerates the returned collection, so each setting goes down the
      // pipeline as its own object.
      WriteObject(m_collectorSettigns.GetEffectiveSettings(), true);
    }
  }

  public sealed class ObjectProperty : DCWrapper<ObjectSettingDataContract>
  {
    internal ObjectProperty(ObjectSettingDataContract data)
      : base(data) { }
  }
}

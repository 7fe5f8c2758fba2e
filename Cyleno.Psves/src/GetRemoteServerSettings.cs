/*
 * Reads and writes server settings through the ClApi. GetServerSettings loads every
 * ManagerConfigurationDataContract, keeps those whose names match Include, and writes them sorted
 * by name, either as wrappers or as bare values. SetServerSettings fetches one setting by name and
 * checks the new text against that setting's own regex when it has one. It then sends the value to
 * SetSettingValue, first turning it into a bool or an int where the text parses as one.
 */
using System;
using System.Collections.Generic;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using Cyleno.Psves;
using Cyleno.Psves.Helpers;
using Cyleno.EMS.ClientAPI;

namespace Cyleno.Psves
{
  /// <summary>
  /// Get CylenoEntersternManager server setting(s).
  /// </summary>
  [Cmdlet(VerbsCommon.Get, "VESettings", DefaultParameterSetName = "LocalhostServerParamSet")]
  public sealed class GetServerSettings : CommonConnectionParametersCmdlet
  {
    /// <summary>
    ///  Setting name(s) to get setting value(s).
    /// </summary>
    [ValidateNotNullOrEmpty]
    [Parameter(Mandatory = false, Position = 0)]
    public string[] Include
    {
      get { return m_include.Wildcard; }
      set { m_include.InitParameter(value); }
    }
    IncludeParameter m_include = new IncludeParameter(WildcardOptions.IgnoreCase);

    /// <summary>
    /// Indicates, that only value of server setting should be returned.
    /// </summary>
    [Parameter]
    public SwitchParameter ValueOnly { get; set; }

    /// <summary>
    /// Main cmdlet's logic goes here.
    /// </summary>
    protected override void Process()
    {
      // Ordinal comparison sorts names by character code, so uppercase letters come before
      // lowercase ones. Add throws if two settings share a name.
      SortedDictionary<string, ManagerConfigurationDataContract> settings = new SortedDictionary<string, ManagerConfigurationDataContract>(StringComparer.Ordinal);
      foreach (ManagerConfigurationDataContract data in ExecutionContext.ClApiInterface.GetInstances<ManagerConfigurationDataContract>())
      {
        if (m_include.Match(data.Name)) settings.Add(data.Name, data);
      }
      if (ValueOnly)
      {
        settings.Values.ForEach(s => WriteObject(s.Value));
      }
      else
      {
        settings.Values.ForEach(s => WriteObject(new ServerConfigProperty(s)));
      }
    }
  }


  /// <summary>
  /// Set server setting
  /// </summary>
  [Cmdlet(VerbsCommon.Set, "VESettings", DefaultParameterSetName = "LocalhostServerParamSet")]
  public sealed class SetServerSettings : CommonConnectionParametersCmdlet
  {
    /// <summary>
    /// Server setting name
    /// </summary>
    [Parameter(Mandatory = true, ValueFromPipeline = true, Position = 0)]
    [ValidateNotNullEmptyOrWhiteSpace]
    public string Name { get; set; }

    /// <summary>
    /// Server settings value
    /// </summary>
    [Parameter(Mandatory = true, Position = 1)]
    [ValidateNotNullEmptyOrWhiteSpace]
    public string Value { get; set; }

    /// <summary>
    /// Main cmdlet's logic goes here.
    /// </summary>
    protected override void Process()
    {
      ManagerConfigurationDataContract config = ExecutionContext.ClApiInterface.GetInstances<ManagerConfigurationDataContract>(
        new ClApiVesConfigPropertySelector(Name),
        ErrorHandler);

      // Regex.IsMatch is unanchored, so a pattern constrains the whole value only when it has its
      // own ^ and $; for example "[0-9]+" accepts "a1b". The check runs on the raw text, before
      // any conversion.
      if (config.ValidateRegex != null && !System.Text.RegularExpressions.Regex.IsMatch(Value, config.ValidateRegex))
      {
        ThrowTerminatingError(PsvesErrors.ClApi.MakeErrorRecord(new ClApiPropertyValueValidationException(Name, Value, config.ValidateRegex, typeof(ManagerConfigurationDataContract).Name)));
      }

      ExecutionContext.ClApiInterface.GetInvoker<ManagerConfigurationDataContract>("SetSettingValue", ErrorHandler)
        .Arg("name", Name)
        .Arg("value", TryConvertFromString(Value))
        .Invoke();
    }

    /// <summary>
    /// Tried in the order bool, int, string. "True" or "false" becomes a bool, since case is
    /// ignored, and "42" becomes 42. "4.2", or "99999999999" (which is past the int range), stays a
    /// string.
    /// </summary>
    static object TryConvertFromString(string str)
    {
      bool bResult;
      if (bool.TryParse(str, out bResult)) return bResult;

      int iResult;
      if (int.TryParse(str, out iResult)) return iResult;

      return str;
    }
  }

}

namespace ixtaNex
{
  //
  // Defines the list of syslog severity
  //
  public enum SysLogSeverity
  {
    /// <summary>
    /// Declared in order from most to least severe, counted from zero.
    /// </summary>
    SLS_EMERGENCY,
    SLS_ALERT,
    SLS_CRITICAL,
    SLS_ERROR,
    SLS_WARNING,
    SLS_NOTICE,
    SLS_INFORMATIONAL,
    SLS_DEBUG
  }
}

namespace ixtaNex.Collectors
{
  public enum VcVersion
  {
    VMAPI20 = 1,
    VMAPI25 = 2,
    VMAPI40 = 3,
    VMAPI50 = 4,
    VMAPI60 = 5,
    /// <summary>
    /// Numbers are explicit and 6 is skipped, so values must never be taken from declaration order.
    /// </summary>
    VMAPI70 = 7,
    VMAPI80 = 8,
    /// <summary>
    /// The names under which the collector service (023) compares API levels.
    /// </summary>
    invalid = 0,
    api2 = VMAPI20,
    api25 = VMAPI25,
    api4 = VMAPI40,
    api5 = VMAPI50,
    api7 = VMAPI70,
    VC20 = VMAPI20,
    VC40 = VMAPI40,
    VC41 = VMAPI40,
    VC50 = VMAPI50,
    vcv4 = VMAPI40,
    v2_5 = VMAPI25,
    _4_1 = VMAPI40,
    _5_0 = VMAPI50,
    apiVersion2 = VMAPI20,
    apiVersion3 = VMAPI25,
    apiVersion4 = VMAPI40
  }
}

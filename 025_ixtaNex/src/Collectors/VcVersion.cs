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
    VMAPI80 = 8
  }
}

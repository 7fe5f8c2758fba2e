namespace ixtaNex
{
  //
  // Defines the list of guest states
  // 
  public enum VMExecutionStates
  {
    /// <summary>
    /// Member order fixes the numeric values.
    /// </summary>
    VMState_on,
    VMState_off,
    VMState_suspended,
    VMState_unknown
  } 
}

namespace ixtaNex
{
  //
  // MacroCallback interface -- call this to replace a macro
  //
  public interface MacroCallback
  {
    // takes the matched macro text, including '$' delimiters.
    //
    // The returned string is the replacement value. Will not attempt to
    // recurse apply macros in the replacement, in other words, only a single
    // iteration is applied.
    //
    // Returning "" means to make no replacement.
    // Returning null causes the macro processor to stop option expansion.  In effect,
    // the option will be removed.
    string replaceMacro(string macro, object cookie);
  }
}

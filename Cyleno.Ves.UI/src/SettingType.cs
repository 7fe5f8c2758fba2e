/*
 * Value kinds a setting can hold: boolean, integer or string.
 */
namespace Cyleno.Ves.UI
{
  public enum SettingType
  {
    BoolType,
    IntType,
    StringType
  }
}

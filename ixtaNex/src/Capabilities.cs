/*
 * Lists collector capabilities with implicit values counting from zero, so OVOAgent is 0 and
 * NewFormat is 16; inserting a member would shift every later value.
 */
namespace ixtaNex
{
  //
  // Defines the list of collector capabilities
  //
  public enum Capabilities
  {
    OVOAgent,
    DSI2DDF,
    DSI,
    WMI_Metrics,
    WMI_Events,
    XML_Metrics,
    XML_Events,
    ServiceMap,
    CollectMetrics,
    PublishMetrics,
    PublishColEvents,
    reserved_11,
    EventsSyslog,
    reserved_13,
    reserved_14,
    reserved_15,
    NewFormat,
    reserved_17,
    reserved_18,
    reserved_19,
    reserved_20,
    reserved_21,
    reserved_22,
    reserved_23
  }
}

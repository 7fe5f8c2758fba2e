/*
 * Declares numeric codes for data types, message attributes and severities, each given explicitly
 * rather than by position. OVSeverity values are distinct powers of two from 4 to 128, stored as
 * long. Their numeric order does not follow rank: Critical is 32 but Minor is 64.
 */
using System;

namespace ixtaNex.FrontEnds
{
  internal enum OVDataType
  {
    Message = 1,
    Monitor = 11
  }

  internal enum OVMsgAttrib
  {
    Severity = 10,
    Notification = 17,
    TroubleTicket = 18,
    LogOnly = 19,
    TroubleTicketAck = 20,
    Application = 100,
    MessageGroup = 101,
    MessageText = 102,
    MessageTextOrig = 103,
    MsgType = 104,
    NodeName = 105,
    Object = 106,
    Source = 107,
    AActionStatus = 28,
    AActionAck = 13,
    AActionAnno = 14,
    AActionNode = 108,
    AActionCall = 109,
    OActionStatus = 29,
    OActionAck = 15,
    OActionAnno = 16,
    OActionNode = 110,
    OActionCall = 111,
    MsgID = 112,
    MsgIDOrig = 113,
    InstrType = 30,
    InstrIf = 120,
    InstrParam = 121,
    ServiceID = 127,
    MsgKey = 130,
    MsgKeyRel = 133,
    AgentID = 136,
    Unmatched = 33,
    MonName = 160,
    MonValue = 161,
    OptionVariable = 162
  }

  public enum OVSeverity : long
  {
    Unknown = 4,
    Normal = 8,
    Warning = 16,
    Critical = 32,
    Minor = 64,
    Major = 128
  }
}

/*
 * Sends one message through opcapi: a message object is created, text, object, application and
 * severity are set, then service id, message group, option variable and node name when given, and
 * the object is sent. Returns 0 after a successful send and free, the send code when the send
 * fails, and throws when the object can't be created. Group and OptionVars stay set between calls,
 * while Node and Service are cleared after each successful send.
 */
using System;

namespace ixtaNex.FrontEnds
{
    public class SubmitMessage
    {
        public string Service;
        public string Group;
        public string Node;
        public string OptionVars;

        public SubmitMessage()
        {
        }

        /// <summary>
        /// Uses the Node field, which a successful send clears, so a second call goes out without a
        /// node name unless Node is set again.
        /// </summary>
        public int Send(OVSeverity nSeverity, string szApplication, string szObject, string szText)
        {
            return Send(Node, nSeverity, szApplication, szObject, szText);
        }

        public int Send(string nodeName, OVSeverity nSeverity, string szApplication, string szObject, string szText)
        {
            IntPtr objMsg;
            objMsg = new IntPtr();
            int nCount;
            nCount = opcapi.opcdata_create(OVDataType.Message, ref objMsg);
            if (nCount == 0)
            {
                // Each setter's code overwrites nCount unchecked; only the send's code decides the
                // result.
                nCount = opcapi.opcdata_set_str(objMsg, OVMsgAttrib.MessageText, szText);
                nCount = opcapi.opcdata_set_str(objMsg, OVMsgAttrib.Object, szObject);
                nCount = opcapi.opcdata_set_str(objMsg, OVMsgAttrib.Application, szApplication);
                nCount = opcapi.opcdata_set_long(objMsg, OVMsgAttrib.Severity, nSeverity);

                if (Service != null)
                {
                    nCount = opcapi.opcdata_set_str(objMsg, OVMsgAttrib.ServiceID, Service);
                }
                if (Group != null)
                {
                    nCount = opcapi.opcdata_set_str(objMsg, OVMsgAttrib.MessageGroup, Group);
                }
                if (OptionVars != null)
                {
                    nCount = opcapi.opcdata_set_str(objMsg, OVMsgAttrib.OptionVariable, OptionVars);
                }
                // Unlike the fields above, an empty node name is also skipped.
                if (!String.IsNullOrEmpty(nodeName))
                {
                    nCount = opcapi.opcdata_set_str(objMsg, OVMsgAttrib.NodeName, nodeName);
                }
                nCount = opcapi.opcagtmsg_send(objMsg);
                // The message object is cleared and freed only after a successful send; on a
                // failed send it is not freed, and Send returns the send code.
                if (nCount == 0)
                {
                    try
                    {
                        // Free runs only when clear returned 0; either call's code is dropped, as
                        // 0 is returned below.
                        nCount = opcapi.opcdata_clear(ref objMsg);
                        if (nCount == 0)
                        {
                            nCount = opcapi.opcdata_free(ref objMsg);
                        }
                    }
                    catch (Exception eOne)
                    {
                        throw new Exception("Exception in opcdata free" + eOne.Message);
                    }
                    Node = null;
                    Service = null;
                    objMsg = IntPtr.Zero;
                }
                else
                {
                    return nCount;
                }
                return 0;
            }
            else
            {
                throw new Exception("Cannot access OpC api.  Code from OpC api = " + nCount);
            }
        }
    }
}

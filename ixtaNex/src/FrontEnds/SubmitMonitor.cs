/*
 * Sends one monitor value through opcapi: a monitor object is created into objMon, name, value,
 * instance (as the object attribute) and option variable are set, then it is sent, cleared and
 * freed. A nonzero create code throws, so Send returns 0 whenever it returns; the later codes
 * aren't checked.
 */
using System;

namespace ixtaNex.FrontEnds
{
    public class SubmitMonitor
    {
        IntPtr objMon;

        public int New()
        {
            objMon = new IntPtr();
            return 0;
        }

        public int Send(string szName, double dValue, string szInstance, string szOption)
        {
            int nCount;
            nCount = opcapi.opcdata_create(OVDataType.Monitor, ref objMon);
            if (nCount == 0)
            {
                // SUBMIT MON
                opcapi.opcdata_set_str(objMon, OVMsgAttrib.MonName, szName);
                opcapi.opcdata_set_double(objMon, OVMsgAttrib.MonValue, dValue);
                opcapi.opcdata_set_str(objMon, OVMsgAttrib.Object, szInstance);
                opcapi.opcdata_set_str(objMon, OVMsgAttrib.OptionVariable, szOption);
                opcapi.opcagtmon_send(objMon);
                opcapi.opcdata_clear(ref objMon);
                opcapi.opcdata_free(ref objMon);
            }
            else
            {
                throw new Exception("OpC api failure " + nCount);
            }
            return nCount;
        }
    }
}

/*
 * Describes the HTTP operations for CIM-XML requests: filling headers, setting request properties,
 * and posting asynchronously with a completion callback.
 */
using System;
using System.Collections.Generic;
using System.Net;

namespace LandaRia.CimMonitor.HttpShell
{
  internal interface IHttpShell
  {
    void FillCimXmlHeader(HttpWebRequest httpRequest, Dictionary<string, string> param);
    void SetPproperties(HttpWebRequest httpRequest, string sessionId, string cimXmlRequest);
    void DoPostRequestAsync(AsyncCallback callback, string xmlRequest, string sessionI, string url, string className, bool retry);
  }
}

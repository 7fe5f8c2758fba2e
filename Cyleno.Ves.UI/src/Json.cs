/*
 * Defines plain data classes for object-count results and a JSON-RPC dispatcher that turns thrown
 * exceptions into error objects. Before conversion, an IOException caused by a SocketException is
 * replaced with a VemConnectionException, and every error is logged.
 */
using System;
using System.Collections;
using System.Web.Security;
using Cyleno.Ves.UI.Utils;
using Jayrock.JsonRpc;
using Jayrock.Json;

namespace Cyleno.Ves.UI
{
  public class JsonFGObjectCount
  {
    public int id;
    public string name;
    public int liveCollectorCount;
    public int jobCount;
    public int objectCount;
    public int objectsPerGroup;
    public int objectsPerCollector;
  }

  public class JsonFGsObjectCount
  {
    public int objectsPerCollector;
    public int socketCount;
    public int socketTotal;
    public JsonFGObjectCount[] groups;
  }

  public class JsonRpcDispatcher : Jayrock.JsonRpc.JsonRpcDispatcher
  {
    public JsonRpcDispatcher(Jayrock.Services.IService service) : base(service) { }

    protected override object OnError(Exception ex, IDictionary request)
    {
      // Only an IOException whose inner exception is a SocketException is rewrapped. Other
      // exceptions reach FromException unchanged.
      if (ex is System.IO.IOException && ex.InnerException != null && ex.InnerException is System.Net.Sockets.SocketException)
      {
        ex = new VemConnectionException(ex.InnerException);
      }

      JsonObject result = JsonRpcError.FromException(ex, true);
      log4net.LogManager.GetLogger(GetType()).Error(Common.GetErrorMessage(ex));

      return result;
    }
  }
}

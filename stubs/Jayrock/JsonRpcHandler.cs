// Stand-in for the Jayrock JSON-RPC library (not served by any registry here): the HTTP handler
// base that the web console's handler (005) derives from. A GET with the bare query "?proxy"
// answers a JavaScript proxy with one function per JSON-RPC method; any other request has its
// body dispatched as a JSON-RPC call.
using System.IO;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.SessionState;
using Jayrock.Json;
using Jayrock.Services;

namespace Jayrock.JsonRpc.Web
{
    public abstract class JsonRpcHandler : IHttpHandler, IService
    {
        private HttpContext _context;

        public HttpContext Context { get { return _context; } }
        public HttpApplicationState Application { get { return _context.Application; } }
        public HttpSessionState Session { get { return _context.Session; } }
        public HttpRequest Request { get { return _context.Request; } }
        public HttpResponse Response { get { return _context.Response; } }

        public virtual bool IsReusable { get { return false; } }

        void IHttpHandler.ProcessRequest(HttpContext context)
        {
            _context = context;
            ProcessRequest();
        }

        public virtual void ProcessRequest()
        {
            if (Request.QueryString[null] == "proxy")
            {
                Response.ContentType = "text/javascript";
                Response.Write(Proxy());
            }
            else
            {
                Response.ContentType = "text/plain";
                new JsonRpcDispatcher(this).Process(new StreamReader(Request.InputStream), Response.Output);
            }
        }

        /// <summary>A constructor named after the handler class; each method posts the call as the
        /// form field "data" and hands the reply's result (or error) to the callback.</summary>
        private string Proxy()
        {
            string type = GetType().Name;
            var js = new StringBuilder();
            js.AppendFormat("function {0}(url) {{ this.url = url || {1}; }}\n", type, JsonString.Enquote(Request.FilePath));
            js.AppendFormat("{0}.prototype.call = function (method, params, callback) {{\n", type)
              .Append("  var xhr = new XMLHttpRequest();\n")
              .Append("  xhr.open('POST', this.url, callback != null);\n")
              .Append("  xhr.setRequestHeader('Content-Type', 'application/x-www-form-urlencoded');\n")
              .Append("  var reply = function () { var r = JSON.parse(xhr.responseText); if (callback) callback(r); return r; };\n")
              .Append("  if (callback) xhr.onload = reply;\n")
              .Append("  xhr.send('data=' + encodeURIComponent(JSON.stringify({ id: 1, method: method, params: params })));\n")
              .Append("  return callback ? null : reply();\n};\n");
            foreach (string name in JsonRpcDispatcher.Methods(GetType()).Select(JsonRpcDispatcher.NameOf).Distinct())
                js.AppendFormat("{0}.prototype[{1}] = function () {{ var a = Array.prototype.slice.call(arguments); "
                    + "var cb = typeof a[a.length - 1] === 'function' ? a.pop() : null; return this.call({1}, a, cb); }};\n",
                    type, JsonString.Enquote(name));
            return js.ToString();
        }
    }
}

// Stand-in for the Jayrock JSON-RPC library (not served by any registry here): the service marker,
// the method attribute, the dispatcher and the error object that the web console (005) calls.
// A request {"id", "method", "params"} runs the service's method marked with that name; params
// bind by position (array) or by parameter name (object) into the parameters' types; the reply is
// {"id", "result"} or {"id", "error"}.
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using Jayrock.Json;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Jayrock.Services
{
    /// <summary>An object whose JsonRpcMethod methods a dispatcher serves.</summary>
    public interface IService
    {
    }
}

namespace Jayrock.JsonRpc
{
    using Jayrock.Services;

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class JsonRpcMethodAttribute : Attribute
    {
        public JsonRpcMethodAttribute(string name) { Name = name; }
        public string Name { get; private set; }
    }

    public static class JsonRpcError
    {
        /// <summary>The error member of a reply: the exception's type name and message, and its
        /// whole text when asked for.</summary>
        public static JsonObject FromException(Exception ex, bool includeStackTrace)
        {
            var error = new JsonObject();
            error["name"] = ex.GetType().Name;
            error["message"] = ex.Message;
            if (includeStackTrace)
                error["stackTrace"] = ex.ToString();
            return error;
        }
    }

    public class JsonRpcDispatcher
    {
        private readonly IService _service;

        public JsonRpcDispatcher(IService service)
        {
            _service = service;
        }

        public void Process(TextReader input, TextWriter output)
        {
            var response = new JsonObject();
            JsonObject request = null;
            try
            {
                JObject call;
                using (var reader = new JsonTextReader(input) { DateParseHandling = DateParseHandling.None })
                    call = JObject.Load(reader);
                request = (JsonObject)call.ToObject(typeof(JsonObject), JsonSettings.Serializer);
                response["id"] = request["id"];
                string name = (string)request["method"];
                MethodInfo method = FindMethod(name);
                if (method == null)
                    throw new MissingMethodException(string.Format("The method '{0}' was not found.", name));
                response["result"] = method.Invoke(_service, Bind(method, call["params"]));
            }
            catch (Exception ex)
            {
                if (ex is TargetInvocationException && ex.InnerException != null)
                    ex = ex.InnerException;
                response["error"] = OnError(ex, request);
            }
            JsonSettings.Serializer.Serialize(output, response);
        }

        protected virtual object OnError(Exception ex, IDictionary request)
        {
            return JsonRpcError.FromException(ex, false);
        }

        internal static MethodInfo[] Methods(Type type)
        {
            return type.GetMethods(BindingFlags.Public | BindingFlags.Instance)
                .Where(m => m.IsDefined(typeof(JsonRpcMethodAttribute), true)).ToArray();
        }

        internal static string NameOf(MethodInfo method)
        {
            return ((JsonRpcMethodAttribute)method.GetCustomAttributes(typeof(JsonRpcMethodAttribute), true)[0]).Name;
        }

        private MethodInfo FindMethod(string name)
        {
            return Methods(_service.GetType()).FirstOrDefault(m => NameOf(m) == name);
        }

        private static object[] Bind(MethodInfo method, JToken parameters)
        {
            ParameterInfo[] formal = method.GetParameters();
            var args = new object[formal.Length];
            for (int i = 0; i < formal.Length; i++)
            {
                JToken value = null;
                if (parameters is JArray)
                    value = i < ((JArray)parameters).Count ? parameters[i] : null;
                else if (parameters is JObject)
                    value = ((JObject)parameters).GetValue(formal[i].Name, StringComparison.OrdinalIgnoreCase);
                Type type = formal[i].ParameterType;
                if (value == null || value.Type == JTokenType.Null)
                    args[i] = type.IsValueType ? Activator.CreateInstance(type) : null;
                else
                    args[i] = value.ToObject(type, JsonSettings.Serializer);
            }
            return args;
        }
    }
}

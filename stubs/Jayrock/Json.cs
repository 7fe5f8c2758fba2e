// Stand-in for the Jayrock JSON library (not served by any registry here): the JSON object and
// string helpers that the web console (005) calls, over Newtonsoft.Json.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;

namespace Jayrock.Json
{
    /// <summary>A JSON object: member names to values; a missing member reads as null.</summary>
    [JsonConverter(typeof(JsonObjectConverter))]
    public class JsonObject : Dictionary<string, object>
    {
        public new object this[string name]
        {
            get { object value; return TryGetValue(name, out value) ? value : null; }
            set { base[name] = value; }
        }
    }

    public static class JsonString
    {
        /// <summary>The text as a quoted JSON string.</summary>
        public static string Enquote(string text)
        {
            return JsonConvert.ToString(text ?? string.Empty);
        }
    }

    /// <summary>Reads a JSON object into a JsonObject (or a class derived from it): nested objects
    /// become JsonObjects, arrays object[], the rest their plain values. Writes the members.</summary>
    internal sealed class JsonObjectConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType) { return typeof(JsonObject).IsAssignableFrom(objectType); }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            JToken token = JToken.Load(reader);
            return token.Type == JTokenType.Object ? ToObject((JObject)token, objectType) : null;
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            writer.WriteStartObject();
            foreach (KeyValuePair<string, object> member in (JsonObject)value)
            {
                writer.WritePropertyName(member.Key);
                serializer.Serialize(writer, member.Value);
            }
            writer.WriteEndObject();
        }

        private static JsonObject ToObject(JObject source, Type type)
        {
            var result = (JsonObject)Activator.CreateInstance(type);
            foreach (JProperty member in source.Properties())
                result[member.Name] = Plain(member.Value);
            return result;
        }

        internal static object Plain(JToken token)
        {
            switch (token.Type)
            {
                case JTokenType.Object: return ToObject((JObject)token, typeof(JsonObject));
                case JTokenType.Array: return token.Select(Plain).ToArray();
                default: return ((JValue)token).Value;
            }
        }
    }

    internal static class JsonSettings
    {
        /// <summary>Enums travel by name; date-like strings stay strings.</summary>
        public static readonly JsonSerializer Serializer = JsonSerializer.Create(new JsonSerializerSettings
        {
            Converters = { new StringEnumConverter() },
            DateParseHandling = DateParseHandling.None,
        });
    }
}

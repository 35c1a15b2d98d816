/*
 * A Newtonsoft converter that stores Base64UrlData values as one JSON string. Reading builds the
 * declared type and sets its Base64UrlEncoded; writing emits that same property. A JSON null maps
 * to a null object both ways.
 */
using System;
using Newtonsoft.Json;
using ElsaRix.JSON.Type;

namespace ElsaRix.JSON
{
    /// <summary>Reads and writes a Base64UrlData (or subclass, made as the declared type) as its Base64Url string.</summary>
    public class DataJsonConverter<T> : JsonConverter where T : Base64UrlData, new()
    {
        public override bool CanConvert(System.Type objectType)
        {
            return typeof(T).IsAssignableFrom(objectType);
        }

        public override object ReadJson(JsonReader reader, System.Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null)
            {
                return null;
            }
            // Activator needs the target type to have a public parameterless constructor. If
            // objectType is not a T, a plain T is built instead.
            var data = typeof(T).IsAssignableFrom(objectType) ? (T)Activator.CreateInstance(objectType) : new T();
            // The setter decodes the text and checks its length, so malformed text throws here.
            data.Base64UrlEncoded = reader.Value?.ToString();
            return data;
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            writer.WriteValue(((Base64UrlData)value)?.Base64UrlEncoded);
        }
    }
}

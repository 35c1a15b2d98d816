/*
 * Converts between a JSON string holding base64url-encoded client data JSON and a ClientData
 * object, for single values and for arrays. Reading decodes the base64url, interprets the bytes as
 * UTF-8 and parses them with ClientData.FromJson. Writing serialises compactly with ToJson and
 * base64url-encodes the result, so the two directions mirror each other.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using CymeDor.Utility;

namespace CymeDor.FIDO.U2F
{
    public class ClientDataJsonConverter : JsonConverter
    {

        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(ElsaRix.JSON.Type.Base64UrlData);
        }

        public override bool CanRead
        {
            get { return true; }
        }

        public override bool CanWrite
        {
            get { return true; }
        }

        /// <summary>
        /// A JSON array becomes an array of objectType sized to the element count, with each
        /// element built by passing the token's string form to the element type's constructor; any
        /// other token is treated as one encoded string. Any exception, including a bad base64url
        /// or JSON payload, yields null instead of propagating.
        /// </summary>
        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            try
            {
                if (reader.TokenType == JsonToken.StartArray)
                {
                    var jsonArray = JArray.Load(reader);
                    var values = (object[])Activator.CreateInstance(objectType, new object[] { jsonArray.Count });
                    int i = 0;
                    foreach (JValue jsonValue in jsonArray)
                    {
                        values[i++] = Activator.CreateInstance(objectType.GetElementType(), new Object[] { jsonValue.ToString() });
                    }
                    return values;
                }

                byte[] bytes = Base64Url.Decode(reader.Value.ToString());
                return ClientData.FromJson(System.Text.Encoding.UTF8.GetString(bytes));
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Arrays are written element by element, with null elements written as empty strings so
        /// that positions are kept. A single null value is also written as an empty string, and
        /// anything else is cast to ClientData and encoded.
        /// </summary>
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            Type valueType = value.GetType();
            if (valueType.IsArray)
            {
                var values = value as Array;
                writer.WriteStartArray();
                foreach (ClientData val in values)
                {
                    if (val == null)
                    {
                        writer.WriteValue("");
                        continue;
                    }
                    writer.WriteValue(Base64Url.Encode(val.ToJson(Formatting.None)));
                }
                writer.WriteEndArray();
                return;
            }

            if (value == null)
            {
                writer.WriteValue("");
                return;
            }
            var clientData = value as ClientData;
            writer.WriteValue(Base64Url.Encode(clientData.ToJson(Formatting.None)));
        }
    }
}

/*
 * Lets JSON carry a WebAuthn algorithm as its COSE number while the model keeps it as a name, by
 * translating through the Algorithm table in both directions.
 */
using System;
using Newtonsoft.Json;

namespace CymeDor.FIDO.FIDO2
{
    /// <summary>Writes an algorithm name ("ES256") as its COSE number (-7) and reads it back.</summary>
    public class AlgorithmEnumConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType) => objectType == typeof(string);

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // A number token is looked up, so -7 reads as "ES256" and an unknown number reads as
            // null; any other token comes back as its text.
            return reader.TokenType == JsonToken.Integer
                ? Constants.FIDO2.Algorithm.Decode(Convert.ToInt32(reader.Value))
                : reader.Value?.ToString();
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            // A name writes its number, and an unknown or null name writes -1.
            writer.WriteValue(Constants.FIDO2.Algorithm.EncodeToInt((string)value));
        }
    }
}

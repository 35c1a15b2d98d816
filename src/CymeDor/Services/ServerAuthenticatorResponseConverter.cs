/*
 * Reads a JSON object into the concrete FIDO2 response type by looking at which keys it holds.
 * ReadJson hands off to HandleDeserialization, which picks attestation or assertion from the
 * presence of "authenticatorData" and decodes each field with the FIDO2 and Base64Url types.
 * Malformed or unexpected input yields null instead of an exception.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using CymeDor.FIDO.FIDO2;
using ElsaRix.JSON.Type;
using System;

namespace CymeDor.Services
{
    public class ServerAuthenticatorResponseConverter : JsonConverter
    {
        public override Boolean CanConvert(Type objectType)
        {
            // Only the exact base type matches, so Newtonsoft applies this converter only where
            // the declared target is ServerAuthenticatorResponse, not a subclass.
            if (objectType == typeof(CymeDor.FIDO.FIDO2.ServerAuthenticatorResponse)) return true;
            return false;
        }

        public override Object ReadJson(JsonReader reader, Type objectType, Object existingValue, JsonSerializer serializer)
        {
            return HandleDeserialization(reader, objectType, existingValue, serializer);
        }

        public override void WriteJson(JsonWriter writer, Object value, JsonSerializer serializer)
        {
            return;
        }

        private Object HandleDeserialization(JsonReader reader, Type objectType, Object existingValue, JsonSerializer serializer)
        {
            try
            {

                if (typeof(CymeDor.FIDO.FIDO2.ServerAuthenticatorResponse).IsAssignableFrom(objectType))
                {

                    JObject jsonObject = JObject.Load(reader);

                    // An empty object such as {} has no fields to tell the two shapes apart, so it
                    // yields null.
                    if (jsonObject.Count > 0)
                    {
                        // The JObject indexer gives C# null only for a missing key. A key present
                        // with a JSON null value is a JValue, so it takes the assertion branch.
                        if (jsonObject["authenticatorData"] is null) // ServerAuthenticatorAttestationResponse
                        {
                            return new CymeDor.FIDO.FIDO2.ServerAuthenticatorAttestationResponse()
                            {
                                AttestationObject = new FIDO.FIDO2.AttestationObject(jsonObject["attestationObject"].ToString()),
                                ClientDataJSON = CollectedClientData.Decode(jsonObject["clientDataJSON"].ToString())
                            };
                        }
                        else // ServerAuthenticatorAssertionResponse
                        {
                            return new CymeDor.FIDO.FIDO2.ServerAuthenticatorAssertionResponse()
                            {
                                AuthenticatorData = FIDO.FIDO2.AuthenticatorData.Decode(jsonObject["authenticatorData"].ToString()),
                                ClientDataJSON = CollectedClientData.Decode(jsonObject["clientDataJSON"].ToString()),
                                Signature = new Base64UrlData (jsonObject["signature"].ToString()),
                                UserHandle = (jsonObject["userHandle"] is null || jsonObject["userHandle"].Type == JTokenType.Null) ? null : new Base64UrlData(jsonObject["userHandle"].ToString())
                            };
                        }
                    }
                    else
                    {
                        return null;
                    }
                }
                else
                {
                    return null;
                }
            }
            catch (Exception)
            {
                // Missing required keys (ToString on null) and decoding errors all land here, so
                // callers must check for null.
                return null;
            }
        }
    }
}

/*
 * Identifies one existing credential by type, base64url id and optional transports, for lists of
 * credentials to exclude or allow.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using ElsaRix.JSON;
using ElsaRix.JSON.Type;

namespace CymeDor.FIDO.FIDO2
{
    public class ServerPublicKeyCredentialDescriptor
    {
        [JsonProperty("type")]
        public string PublicKeyCredentialType { get; set; }
        
        [JsonProperty("id"), JsonConverter(typeof(DataJsonConverter<Base64UrlData>))]
        public Base64UrlData Id { get; set; }
        
        [JsonProperty("transports",NullValueHandling=NullValueHandling.Ignore)]
        public List<string> Transports { get; set; }

        public ServerPublicKeyCredentialDescriptor(string id)
        {
            // The id-only constructors default the type to public-key.
            PublicKeyCredentialType = "public-key";
            Id = new Base64UrlData(id);
            // Transports stay null, and the Ignore setting on the property then leaves them out of
            // the JSON entirely.
            Transports = null;
        }

        public ServerPublicKeyCredentialDescriptor(Base64UrlData id)
        {
            PublicKeyCredentialType = "public-key";
            Id = id;
            Transports = null;
        }

        /// <summary>
        /// The overloads taking a type store it as given.
        /// </summary>
        public ServerPublicKeyCredentialDescriptor(string type, Base64UrlData id)
        {
            PublicKeyCredentialType = type;
            Id = id;
            Transports = null;
        }

        public ServerPublicKeyCredentialDescriptor(string type, Base64UrlData id, List<string> transports)
        {
            PublicKeyCredentialType = type;
            Id = id;
            Transports = transports;
        }

        /// <summary>
        /// Leaves every property null, so a deserializer can fill them in afterwards.
        /// </summary>
        public ServerPublicKeyCredentialDescriptor()
        {
            
        }
    }
}

/*
 * Adds an optional token id and name to the FIDO2 server response, each left out of the JSON that
 * Json.NET writes while it holds its default value.
 */
using Newtonsoft.Json;

namespace CymeDor.FIDO.FIDO2
{
    public class ServerPublicKeyCredentialResponse : FidoV2ServerResponse
    {
        /// <summary>
        /// Because defaults are ignored, an id of 0 is never serialized.
        /// </summary>
        [JsonProperty("fidoTokenId", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public int FidoTokenId{ get; set; }

        [JsonProperty("fidoTokenName", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string FidoTokenName { get; set; }

        public ServerPublicKeyCredentialResponse() : base() { }
    }
}

/*
 * Response model whose optional push section carries a challenge and FIDO2 credential creation
 * options. DefaultValueHandling.Ignore drops each null member from the JSON, so a response with
 * nothing set serializes as {}.
 */
using CymeDor.FIDO.FIDO2;
using Newtonsoft.Json;
using ElsaRix.JSON.Type;

namespace CymeDor.Models.MobileApp
{
    public class TokenPreProvisionResponse
    {
        [JsonProperty("provisionCodeMessage", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string ProvisionCodeMessage { get; set; }

        [JsonProperty("push", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public PushData Push { get; set; }

        public class PushData
        {
            [JsonProperty("challenge", DefaultValueHandling = DefaultValueHandling.Ignore)]
            public Base64UrlData Challenge { get; set; }

            [JsonProperty("publicKeyCredentialCreationOptions", DefaultValueHandling = DefaultValueHandling.Ignore)]
            public ServerPublicKeyCredentialCreationOptionsResponse PublicKeyCredentialCreationOptions { get; set; }
        }
    }
}

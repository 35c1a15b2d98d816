/*
 * Sign-in options request carrying the username, a user verification preference, extensions, and a
 * token type that defaults to second factor when absent from the JSON.
 */
using Newtonsoft.Json;
using CymeDor.Constants.FIDO2;
using SolvoVex.Constant;

namespace CymeDor.FIDO.FIDO2
{
    public class ServerPublicKeyCredentialGetOptionsRequest
    { 
        [JsonProperty("username")] 
        public string Username { get; set; }
        [JsonProperty("userVerification")]
        public string UserVerification { get; set; }
        [JsonProperty("extensions",DefaultValueHandling=DefaultValueHandling.Include)]
        public AuthenticationExtensionsClientInputs Extensions { get; set; }
        [JsonProperty("fidoType")]
        public TokenFidoType? FidoType { get; set; } = TokenFidoType.Fido2SecondFactor;

        public ServerPublicKeyCredentialGetOptionsRequest() { }

        public ServerPublicKeyCredentialGetOptionsRequest(string username)
        {
            Username = username;
        }

        /// <summary>
        /// A one-argument call binds to the constructor above, which leaves UserVerification null;
        /// this one runs only when a second argument is passed.
        /// </summary>
        public ServerPublicKeyCredentialGetOptionsRequest(string username, string userVerificationRequirement = "preferred")
        {
            Username = username;
            UserVerification = userVerificationRequirement;
        }
    }
}

/*
 * Models the credential a client posts back after registration and checks it before further
 * processing. IsValid walks the fields in a fixed order and stops at the first failure, logging
 * one error and returning false. It passes only when the response is a registration reply with
 * client data and an attestation object, the id is non-empty, any token binding carries a
 * recognised status, an origin is present, and the type is exactly public-key. The converter on
 * Response chooses the concrete reply type while deserializing.
 */
using Newtonsoft.Json;
using CymeDor.Constants.FIDO2;
using CymeDor.Logging;
using CymeDor.Services;
using ElsaRix.JSON;
using log4net;
using ElsaRix.JSON.Type;

namespace CymeDor.FIDO.FIDO2
{
    public class ServerPublicKeyCredential
    {
        [JsonProperty("id",DefaultValueHandling=DefaultValueHandling.Include), JsonConverter(typeof(DataJsonConverter<Base64UrlData>))]
        public Base64UrlData Id { get; set; }
        
        [JsonProperty("rawId",DefaultValueHandling=DefaultValueHandling.Include), JsonConverter(typeof(DataJsonConverter<RawId>))]
        public RawId RawId { get; set; }

        /// <summary>
        /// May be ServerAuthenticatorAssertionResponse or ServerAuthenticatorAttestationResponse
        /// </summary>
        [JsonProperty("response"), JsonConverter(typeof(ServerAuthenticatorResponseConverter))]
        public ServerAuthenticatorResponse Response { get; set; }
        
        [JsonProperty("getClientExtensionResults",DefaultValueHandling=DefaultValueHandling.Include)]
        public AuthenticationExtensionsClientOutputs GetClientExtensionResults { get; set; }
        
        [JsonProperty("type",DefaultValueHandling=DefaultValueHandling.Include)]
        public string Type { get; set; }

        private static readonly ILog _log = LogManager.GetLogger(typeof(ServerPublicKeyCredential));
        
        /// <summary>
        /// Returns false rather than throwing, so each failure shows up only as a logged error.
        /// </summary>
        internal bool IsValid()
        {
            if (Response == null)
            {
                _log.ErrorWithContext("Credential response not provided.");
                return false;
            }

            // Assertion replies fail here, so this check accepts registration credentials only.
            if (!(Response is ServerAuthenticatorAttestationResponse))
            {
                _log.ErrorWithContext("Invalid authenticator attestation response type: " + Response.GetType().FullName);
                return false;
            }

            // An Id object whose encoded text is empty counts as missing.
            if (Id == null || string.IsNullOrEmpty(Id.Base64UrlEncoded))
            {
                _log.ErrorWithContext("Credential ID not provided.");
                return false;
            }

            // The cast cannot fail because the type check above has already run.
            var response = (ServerAuthenticatorAttestationResponse)Response;

            if (response.ClientDataJSON == null)
            {
                _log.ErrorWithContext("Response object invalid, Client Data not provided.");
                return false;
            }

            if (response.AttestationObject == null)
            {
                _log.ErrorWithContext("Response object invalid, Attestation not provided.");
                return false;
            }

            // Token binding is optional; only when the object is present must its status be
            // non-empty and accepted by TokenBindingStatus.Valid.
            if (response.ClientDataJSON.TokenBinding != null)
            {
                var tokenBindingStatus = response.ClientDataJSON.TokenBinding.Status;

                if (string.IsNullOrEmpty(tokenBindingStatus))
                {
                    _log.ErrorWithContext("TokenBinding status not provided");
                    return false;
                }

                if (!TokenBindingStatus.Valid(tokenBindingStatus))
                {
                    _log.ErrorWithContext("TokenBinding status not valid: " + tokenBindingStatus);
                    return false;
                }
            }

            if (string.IsNullOrEmpty(response.ClientDataJSON.Origin))
            {
                _log.ErrorWithContext("No origin value provided.");
                return false;
            }

            // The comparison is ordinal and case-sensitive, so "Public-Key" fails.
            if (string.IsNullOrEmpty(Type) || Type != "public-key")
            {
                _log.ErrorWithContext("Credential type invalid.");
                return false;
            }

            return true;
        }
    }
}

/*
 * Holds the client data JSON that a U2F client signs (typ, challenge, origin, cid_pubkey) and
 * checks it against what the server expects. Deserialisation fills the properties through
 * JsonObject and the Challenge converter. IsValid then runs its checks in a fixed order and stops
 * at the first failure, returning false with a ServerResponse carrying code 9999.
 */
using System;
using Newtonsoft.Json;
using FIDO.Common;
using CymeDor.Models;
using CymeDor.Utility;
using ElsaRix.JSON;
using ElsaRix.JSON.Type;
using DalsaRo.Crypto;


namespace CymeDor.FIDO.U2F
{
    public class ClientData : JsonObject<ClientData>
    {
        /// <summary>
        /// These are the accepted typ values; which one IsValid requires depends on its
        /// enrollRequest argument.
        /// </summary>
        public const string TYPE_FINISH_ENROLLMENT = "navigator.id.finishEnrollment";
        public const string TYPE_GET_ASSERTION = "navigator.id.getAssertion";

        [JsonProperty("typ", DefaultValueHandling = DefaultValueHandling.Include)]
        public string Type { get; set; }
        [JsonConverter(typeof(DataJsonConverter<Challenge>))]
        [JsonProperty("challenge", DefaultValueHandling = DefaultValueHandling.Include)]
        public Challenge Challenge { get; set; }
        [JsonProperty("origin", DefaultValueHandling = DefaultValueHandling.Include)]
        public string Origin { get; set; }
        [JsonProperty("cid_pubkey", DefaultValueHandling = DefaultValueHandling.Include)]
        public string CidPublicKey { get; set; }

        /// <summary>
        /// enrollRequest chooses the required typ: finishEnrollment for registration, getAssertion
        /// for signing. The order is typ present, typ matching, challenge present, challenge
        /// matching, origin present.
        /// </summary>
        public bool IsValid(string appId, string challenge, bool enrollRequest, out ServerResponse errorResponse)
        {
            errorResponse = null;
            if (string.IsNullOrEmpty(Type))
            {
                errorResponse = new ServerResponse("Missing typ in ClientData.", 9999L);
                return false;
            }
            if (enrollRequest && !this.Type.Equals(TYPE_FINISH_ENROLLMENT))
            {
                errorResponse = new ServerResponse(string.Format("Invalid typ in ClientData for RegistrationResponse: {0}", this.Type), 9999L);
                return false;
            }
            if (!enrollRequest && !Type.Equals(TYPE_GET_ASSERTION))
            {
                errorResponse = new ServerResponse(string.Format("Invalid typ in ClientData for SignResponse: {0}", this.Type), 9999L);
                return false;
            }
            if (Challenge.IsNullOrEmpty())
            {
                errorResponse = new ServerResponse("Missing challenge in ClientData.", 9999L);
                return false;
            }
            // The stored challenge is SHA-256 hashed and base64url-encoded before an ordinal
            // string comparison, so the caller must pass the expected challenge in that same
            // hashed, encoded form.
            string validChallenge = Base64Url.Encode(HashUtil.CreateSHA256Hash(Challenge.Bytes));
            if (!challenge.Equals(validChallenge))
            {
                errorResponse = new ServerResponse("Unmatched challenge in ClientData.", 9999L);
                return false;
            }
            if (string.IsNullOrEmpty(Origin))
            {
                errorResponse = new ServerResponse("Missing origin in ClientData.", 9999L);
                return false;
            }

            return true;
        }

    }
}

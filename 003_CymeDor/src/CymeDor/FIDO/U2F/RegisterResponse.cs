using Newtonsoft.Json;
using CymeDor.Utility;
using CymeDor.Models;
using ElsaRix.JSON;
using ElsaRix.JSON.Type;
using DalsaRo.Crypto;
using SolvoVex.Entity;

namespace CymeDor.FIDO.U2F
{
    public class RegisterResponse : JsonObject<RegisterResponse>
    {
        private RegistrationResponseMessage _registrationResponseMessage;

        [JsonConverter(typeof(ClientDataJsonConverter))]
        [JsonProperty("clientData", DefaultValueHandling = DefaultValueHandling.Include)]
        public ClientData ClientData { get; set; }
        [JsonConverter(typeof(DataJsonConverter<Base64UrlData>))]
        [JsonProperty("registrationData", DefaultValueHandling = DefaultValueHandling.Include)]
        public Base64UrlData RegistrationData { get; set; }
        [JsonProperty("securityKeyName", DefaultValueHandling = DefaultValueHandling.Include)]
        public string SecurityKeyName { get; set; }
        [JsonProperty("sessionId", DefaultValueHandling = DefaultValueHandling.Include)]
        public string SessionId { get; set; }
        [JsonProperty("username", DefaultValueHandling = DefaultValueHandling.Include)]
        public string Username { get; set; }

        [JsonIgnore]
        public RegistrationResponseMessage RegistrationResponseMessage
        {
            get
            {
                if (_registrationResponseMessage == null)
                    _registrationResponseMessage = new RegistrationResponseMessage(this.RegistrationData.Bytes);

                return _registrationResponseMessage;
            }
        }
        public bool IsValid(string appId, string challenge, out ServerResponse errorResponse)
        {
            errorResponse = null;
            if (RegistrationData.IsNullOrEmpty())
            {
                errorResponse = new ServerResponse("registrationData missing in RegisterResponse.", 9999L);
                return false;
            }
            if (this.ClientData == null)
            {
                errorResponse = new ServerResponse("clientData missing in RegisterResponse.", 9999L);
                return false;
            }
            if (!ClientData.IsValid(appId, challenge, true, out errorResponse))
            {
                return false;
            }
            if (string.IsNullOrEmpty(SessionId))
            {
                errorResponse = new ServerResponse("sessionId missing in RegisterResponse.", 9999L);
                return false;
            }
            if (!RegistrationResponseMessage.IsValid(out errorResponse))
            {
                return false;
            }
            return true;
        }
        public bool VerifySignature(DeviceFidoapp deviceFidoapp)
        {
            byte[] appIdHash = Base64Url.Decode(deviceFidoapp.AppIdHashB64);
            byte[] clientDataHash = HashUtil.CreateSHA256Hash(ClientData.ToJson(Formatting.None));
            byte[][] dataParts =
            {
                new byte[1],
                appIdHash,
                clientDataHash,
                RegistrationResponseMessage.KeyHandle,
                RegistrationResponseMessage.UserPublicKey
            };
            return EcUtil.VerifySignature(dataParts, RegistrationResponseMessage.Signature, RegistrationResponseMessage.AttestationPublicKey);
        }
    }
}

/*
 * Carries the sign requests for a signing step under the pre-sign type. Unlike enrollment, a null
 * array is kept and written as null.
 */
using Newtonsoft.Json;
using VelraVio.Fido;

namespace VelraVio.server.Models
{
    public class PreSignResponse : server_response
    {
        [JsonProperty("SignRequest", DefaultValueHandling = DefaultValueHandling.Include)]
        public SignDataResponse[] SignRequest;

        public PreSignResponse(SignDataResponse[] signData) : base(server_response.PRE_SIGN_RESP)
        {
            SignRequest = signData;
        }
    }
}

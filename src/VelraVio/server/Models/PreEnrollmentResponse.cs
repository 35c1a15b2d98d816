/*
 * Builds the reply for the first step of enrollment. It holds exactly one registration request,
 * made from the challenge, app id, session id and version, plus any sign requests. The type is
 * fixed to the pre-enroll constant.
 */
using Newtonsoft.Json;
using VelraVio.Fido;

namespace VelraVio.server.Models
{
    public class PreEnrollmentResponse : server_response
    {
        [JsonProperty("RegisterRequest", DefaultValueHandling = DefaultValueHandling.Include)]
        public ReregisterDataResponse[] RegisterRequest = new ReregisterDataResponse[1];

        [JsonProperty("SignRequest", DefaultValueHandling = DefaultValueHandling.Include)]
        public SignDataResponse[] SignRequest = new SignDataResponse[0];

        public PreEnrollmentResponse(string challenge, string appid, string sessionid, string version, SignDataResponse[] signdata = null) : base(PRE_ENROLL_RESP)
        {
            RegisterRequest[0] = new ReregisterDataResponse(challenge, appid, sessionid, version);

            // Null sign data becomes an empty array, so "SignRequest" serializes as [].
            SignRequest = signdata ?? new SignDataResponse[0];
        }
    }
}

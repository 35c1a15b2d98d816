/*
 * Returns the optional server challenge code and offline codes after an OATH OTP check. Fields
 * without a value are left out of the JSON entirely.
 */
namespace VelraVio.server.Models
{
    using Newtonsoft.Json;
    using SyleLioClassLib.Extensions;

    public class ValidateOathOtpResponse : VelraVio.Fido.server_response
    {
        #region Properties

        [JsonProperty("serverChallengeCode", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string ServerChallengeCode { get; }
        [JsonProperty("offlineCodes", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string OfflineCodes { get; }

        #endregion

        #region Public Constructors

        public ValidateOathOtpResponse(string serverChallengeCode, string offlineCodes, string type) : base(type)
        {
            // Empty strings are turned into null so that Ignore handling drops them from the JSON
            // just as it drops null.
            ServerChallengeCode = serverChallengeCode.IsNullOrEmpty() ? null : serverChallengeCode;
            OfflineCodes = offlineCodes.IsNullOrEmpty() ? null : offlineCodes;
        }

        #endregion
    }
}

/*
 * Carries the challenge, app id, session id and protocol version a client needs to re-register a
 * security key. Unlike most responses here, it does not derive from server_response and so carries
 * no type.
 */
namespace VelraVio.server.Models
{
    using Newtonsoft.Json;

    public class ReregisterDataResponse
    {
        #region Properties

        [JsonProperty("appId", DefaultValueHandling = DefaultValueHandling.Include)]
        public string AppId { get; }
        [JsonProperty("challenge", DefaultValueHandling = DefaultValueHandling.Include)]
        public string Challenge { get; }
        [JsonProperty("sessionId", DefaultValueHandling = DefaultValueHandling.Include)]
        public string SessionId { get; }
        [JsonProperty("version", DefaultValueHandling = DefaultValueHandling.Include)]
        public string Version { get; }

        #endregion

        #region Public Constructors

        /// <summary>
        /// The constructor takes the challenge first and the app id second, so callers must match
        /// this order rather than the JSON field order.
        /// </summary>
        public ReregisterDataResponse(string challenge, string appId, string sessionId, string version)
        {
            Challenge = challenge;
            AppId = appId;
            SessionId = sessionId;
            Version = version;
        }

        #endregion
    }
}

/*
 * Returns the request id of a push authentication so the caller can follow it up, along with the
 * response type.
 */
namespace VelraVio.server.Models
{
    using Newtonsoft.Json;

    public class PushMessageResponse : VelraVio.Fido.server_response
    {
        #region Properties

        [JsonProperty("authnUserReqId", DefaultValueHandling = DefaultValueHandling.Include)]
        public string AuthnUserReqId { get; }

        #endregion

        #region Public Constructors

        public PushMessageResponse(string authnUserReqId, string type) : base(type) => AuthnUserReqId = authnUserReqId;

        #endregion
    }
}

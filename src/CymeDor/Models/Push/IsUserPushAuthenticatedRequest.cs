/*
 * Asks whether a user has completed a push authentication. Attributes require both the username
 * and AuthnUserReqId, and limit the username to 50 characters.
 */
using Newtonsoft.Json;
using CymeDor.Constants;
using System.ComponentModel.DataAnnotations;

namespace CymeDor.Models.Push
{
    public class IsUserPushAuthenticatedRequest
    {
        [JsonProperty("username"), Required, StringLength(50)]
        public string Username { get; set; }

        [JsonProperty("AuthnUserReqId"), Required]
        public string AuthnUserReqId { get; set; }

        [JsonProperty("partnerDomain")]
        public string PartnerDomain { get; set; }
    }
}

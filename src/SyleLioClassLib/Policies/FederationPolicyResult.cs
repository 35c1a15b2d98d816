using Newtonsoft.Json;

namespace SyleLioClassLib.Policies
{
    /// <summary>The outcome of a FederationPolicyDecision, with what it was asked, for the trace.</summary>
    public class FederationPolicyResult
    {
        public bool Allowed { get; set; }
        public int PartnerId { get; set; }
        public int PartnerUserId { get; set; }
        public int SsoAppId { get; set; }
        public string Initiator { get; set; }
        public string CallerIpAddress { get; set; }
        public string ApiKeyName { get; set; }
        /// <summary>The policy that allowed the access (none when denied).</summary>
        public int? PolicyId { get; set; }
        public string PolicyName { get; set; }
        /// <summary>Why the access was denied.</summary>
        public string Reason { get; set; }

        public string ToJson()
        {
            return JsonConvert.SerializeObject(this);
        }
    }
}

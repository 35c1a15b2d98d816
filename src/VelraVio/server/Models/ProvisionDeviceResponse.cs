/*
 * Extends the OATH device provisioning reply with mobile provisioning details: username, account,
 * relying partner and provision token. The base class builds the device part from the device table
 * row. This constructor then copies the four values from provisionMobile, which must not be null.
 */
using Newtonsoft.Json;
using SyleLioClassLib.Database;
using static SyleLioClassLib.AuthServerApi;

//used by both Push and OATH token devices
namespace VelraVio.server.Models
{
    public class ProvisionDeviceResponse : ProvisionOathDeviceResponse
    {
        [JsonProperty("account", DefaultValueHandling = DefaultValueHandling.Include)]
        public string Account { get; }

        [JsonProperty("provisionToken", DefaultValueHandling = DefaultValueHandling.Include)]
        public string ProvisionToken { get; }

        [JsonProperty("relyingPartner", DefaultValueHandling = DefaultValueHandling.Include)]
        public string RelyingPartner { get; }

        [JsonProperty("username", DefaultValueHandling = DefaultValueHandling.Include)]
        public string Username { get; }

        public ProvisionDeviceResponse(TableDevice tDevice, ProvisionMobile provisionMobile, string type) : base(tDevice, type)
        {
            Username = provisionMobile.Username;
            Account = provisionMobile.Account;
            // The source member is RelyingParty, but the JSON key is "relyingPartner".
            RelyingPartner = provisionMobile.RelyingParty;
            ProvisionToken = provisionMobile.ProvisionToken;
        }
    }
}

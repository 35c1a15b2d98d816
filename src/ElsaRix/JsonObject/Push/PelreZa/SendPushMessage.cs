using System.Collections.Generic;
using Newtonsoft.Json;

namespace ElsaRix.JsonObject.Push.PelreZa
{
    /// <summary>A "send_push_message" request to the push relay: the FCM and APNs tokens and the payload.</summary>
    public class SendPushMessage
    {
        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("regIds")]
        public List<string> FcmRegistrationTokenList { get; set; }

        [JsonProperty("apnsTokens")]
        public List<string> ApnsDeviceTokenList { get; set; }

        [JsonProperty("payload")]
        public SendPushMessagePayload Payload { get; set; }

        /// <summary>The JSON request the push relay takes.</summary>
        public override string ToString()
        {
            return JsonConvert.SerializeObject(this);
        }
    }

    public class SendPushMessagePayload
    {
        /// <summary>The push request the mobile app receives.</summary>
        [JsonProperty("pushRequest")]
        public object PushRequest { get; set; }
    }
}

/*
 * JSON envelope with "errorCode" and "errorMessage" keys, built on JsonObject<ServerResponse>; a
 * default-constructed instance serializes as code 0 with an empty message.
 */
using Newtonsoft.Json;
using ElsaRix.JSON;

namespace CymeDor.Models
{
    public class ServerResponse : JsonObject<ServerResponse>
    {
        [JsonProperty("errorCode")]
        public long ResponseCode { get; set; } = 0;

        [JsonProperty("errorMessage")]
        public string ResponseMessage { get; set; } = string.Empty;
        public ServerResponse() { }
        public ServerResponse(string responseMessage, long responseCode)
        {
            ResponseCode = responseCode;
            ResponseMessage = responseMessage;
        }
    }
}

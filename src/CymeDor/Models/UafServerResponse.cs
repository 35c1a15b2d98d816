/*
 * Reply from UAF server handling. Every field is omitted from the JSON while at its default, so
 * only the values that were set appear.
 */
using CymeDor.FIDO.UAF;
using Newtonsoft.Json;
using ElsaRix.JSON;

namespace CymeDor.Models
{
    public class UafServerResponse
    {
        /// <summary>
        /// Because 0 is both the initial value and the default, a status code of 0 is never
        /// written, and a reader that finds no "statusCode" gets 0.
        /// </summary>
        [JsonProperty("statusCode", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public long StatusCode { get; set; } = 0;

        [JsonProperty("uafRequest", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string UafRequest { get; set; }

        [JsonProperty("message", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string Message { get; set; }

        [JsonProperty("additionalTokens", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public Token[] AdditionalTokens { get; set; }

        [JsonProperty("location", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string Location { get; set; } = null;

        [JsonProperty("postData", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string PostData { get; set; } = null;
    }
}

/*
 * Carries a content type, Base64Url content and PNG display characteristics for Json.NET; each
 * property is left out of the output when it holds its default, which is null for all three.
 */
using Newtonsoft.Json;
using ElsaRix.JSON;
using ElsaRix.JSON.Type;

namespace CymeDor.FIDO.UAF
{
    public class Transaction{
        private string contentType;
        private Base64UrlData? content = null;
        private DisplayPNGCharacteristicsDescriptor? tcDisplayPNGCharacteristics;

        public Transaction(string contentType, Base64UrlData content, DisplayPNGCharacteristicsDescriptor tcDisplayPNGCharacteristics) {
            this.contentType = contentType;
            this.content = content;
            this.tcDisplayPNGCharacteristics = tcDisplayPNGCharacteristics;
        }

        /// <summary>
        /// Json.NET can build an empty instance through this constructor and fill the properties
        /// afterwards.
        /// </summary>
        public Transaction(){

        }

        [JsonProperty("contentType", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string ContentType { get => this.contentType; set => this.contentType = value; }
        /// <summary>
        /// Content is written and read through DataJsonConverter rather than default object
        /// serialization.
        /// </summary>
        [JsonProperty("content", DefaultValueHandling = DefaultValueHandling.Ignore)]
        [JsonConverter(typeof(DataJsonConverter<Base64UrlData>))]
        public Base64UrlData Content { get => this.content; set => this.content = value; }

        [JsonProperty("tcDisplayPNGCharacteristics", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public DisplayPNGCharacteristicsDescriptor TcDisplayPNGCharacteristics { get => this.tcDisplayPNGCharacteristics; set => this.tcDisplayPNGCharacteristics = value; }
    }
}

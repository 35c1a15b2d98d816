/*
 * Pairs a token type with its value, written to JSON as "type" and "value".
 */
using Newtonsoft.Json;

namespace CymeDor.FIDO.UAF
{
    public class Token
    {
        public Token(string tokenType, string value)
        {
            this.TokenType = tokenType;
            this.Value = value;
        }

        [JsonProperty("type")]
        public string TokenType { get; set; }
        [JsonProperty("value")]
        public string Value { get; set; }
    }
}

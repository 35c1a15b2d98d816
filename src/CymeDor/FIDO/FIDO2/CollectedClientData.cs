using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using CymeDor.Utility;
using ElsaRix.JSON.Type;

namespace CymeDor.FIDO.FIDO2
{
    /// <summary>
    /// The clientDataJSON a WebAuthn client signs over; Bytes keeps the exact bytes received,
    /// since the hashes are taken over them.
    /// </summary>
    public class CollectedClientData
    {
        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("challenge")]
        public string Challenge { get; set; }

        [JsonProperty("origin")]
        public string Origin { get; set; }

        [JsonProperty("crossOrigin")]
        public bool? CrossOrigin { get; set; }

        [JsonProperty("tokenBinding")]
        public TokenBinding TokenBinding { get; set; }

        [JsonIgnore]
        public byte[] Bytes { get; private set; }

        /// <summary>Reads the Base64Url encoded clientDataJSON.</summary>
        public static CollectedClientData Decode(string base64UrlClientData)
        {
            byte[] bytes = Base64UrlData.Decode(base64UrlClientData);
            var clientData = JsonConvert.DeserializeObject<CollectedClientData>(Encoding.UTF8.GetString(bytes));
            clientData.Bytes = bytes;
            return clientData;
        }

        /// <summary>SHA-256 of the clientDataJSON bytes.</summary>
        public byte[] GetHash()
        {
            return SHA256.HashData(Bytes);
        }

        /// <summary>The hash of the clientDataJSON bytes under a FIDO signature algorithm's digest.</summary>
        public byte[] GetHash(ushort fidoAlgorithm)
        {
            return HashUtility.CreateHash(Bytes, fidoAlgorithm);
        }
    }
}

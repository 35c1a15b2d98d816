using System.Security.Cryptography;
using Newtonsoft.Json;
using ElsaRix.JSON.Type;

namespace CymeDor.FIDO.FIDO2
{
    /// <summary>
    /// What a client keeps to check later assertions of the credential without the server: the
    /// credential public key, its algorithm and a key id (SHA-256 of the key).
    /// </summary>
    public class OfflineCredential
    {
        [JsonProperty("publicKey")]
        public string PublicKey { get; set; }

        [JsonProperty("algorithm")]
        public string Algorithm { get; set; }

        [JsonProperty("keyId")]
        public string KeyId { get; set; }
    }

    public static class OfflineCredentialBuilder
    {
        /// <summary>
        /// Builds the offline credential of a stored key: 65 bytes = ES256 point, 259 = RS256 n||e.
        /// </summary>
        public static OfflineCredential Build(string publicKeyBase64Url, byte[] publicKey)
        {
            return new OfflineCredential
            {
                PublicKey = publicKeyBase64Url,
                Algorithm = publicKey.Length == 65 ? "ES256" : "RS256",
                KeyId = Base64UrlData.Encode(SHA256.HashData(publicKey))
            };
        }
    }
}

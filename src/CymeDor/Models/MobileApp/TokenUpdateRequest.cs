using Newtonsoft.Json;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Security;
using ElsaRix.JSON.Type;
using SolvoVex.Entity;

namespace CymeDor.Models.MobileApp
{
    /// <summary>
    /// A new push (device) token for a provisioned mobile token. When the device has a signing key,
    /// the update is authorized by a signature over token id, provision token, new token and the
    /// stored challenge.
    /// </summary>
    public class TokenUpdateRequest
    {
        private string tokenId;

        [JsonProperty("tuid")]
        public string TokenId
        {
            get => tokenId;
            set => tokenId = value;
        }

        [JsonProperty("tokenId")]
        public string TokenIdAlias
        {
            set => tokenId = value;
        }

        [JsonProperty("provisionToken")]
        public string ProvisionToken { get; set; }

        [JsonProperty("newToken")]
        public string NewToken { get; set; }

        /// <summary>Base64Url signature; absent on the first call, which asks for a challenge.</summary>
        [JsonProperty("signature")]
        public string Signature { get; set; }

        public bool ValidateSignature(MobilePushNotification mobilePushNotification)
        {
            SignatureData signatureData = new SignatureData();
            signatureData.Add(TokenId);
            signatureData.Add(ProvisionToken);
            signatureData.Add(NewToken);
            signatureData.Add(new Base64UrlData(mobilePushNotification.SignChallenge).Bytes);
            ISigner signer = SignerUtilities.GetSigner("SHA-256withECDSA");
            signer.Init(false, PublicKeyFactory.CreateKey(new Base64UrlData(mobilePushNotification.SigningPublicKey).Bytes));
            signatureData.PopulateSigner(signer);
            return signer.VerifySignature(new Base64UrlData(Signature).Bytes);
        }
    }

    public class TokenUpdateResponse
    {
        /// <summary>The challenge the device must sign to repeat the update.</summary>
        [JsonProperty("challenge", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public Base64UrlData Challenge { get; set; }
    }
}

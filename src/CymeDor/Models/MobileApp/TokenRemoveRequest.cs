/*
 * Models a token removal request whose signature is checked against a key and a challenge stored
 * on a MobilePushNotification entity. The signed message is the token id, then the provision
 * token, then the decoded challenge bytes, fed through SignatureData in that order.
 */
using Newtonsoft.Json;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Security;
using ElsaRix.JSON.Type;
using SolvoVex.Entity;

namespace CymeDor.Models.MobileApp
{
    public class TokenRemoveRequest 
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
        
        [JsonProperty("signature")]
        public Base64UrlData Signature { get; set; }

        public bool ValidateSignature(MobilePushNotification mobilePushNotification)
        {
             SignatureData signatureData = new SignatureData();
             signatureData.Add(TokenId);
             signatureData.Add(ProvisionToken);
             // Both the challenge and the public key come from the stored notification rather than
             // the request, so verification depends on data recorded earlier plus the client's
             // signature.
             Base64UrlData challengeData = new Base64UrlData(mobilePushNotification.SignChallenge);
             signatureData.Add(challengeData.Bytes);
             ISigner signer = SignerUtilities.GetSigner("SHA-256withECDSA");
             Base64UrlData publicKeyData = new Base64UrlData(mobilePushNotification.SigningPublicKey);
             var key = PublicKeyFactory.CreateKey(publicKeyData.Bytes);
             signer.Init(false, key);
             signatureData.PopulateSigner(signer);
             return signer.VerifySignature(Signature.Bytes);
        }
    }

    /// <summary>
    /// Carries a challenge back to the client; the field is omitted from the JSON when null.
    /// </summary>
    public class TokenRemoveResponse
    {
        [JsonProperty("challenge", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public Base64UrlData Challenge { get; set; }
    }
}

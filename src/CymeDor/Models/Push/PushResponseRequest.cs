/*
 * Carries a mobile app's answer to a push authentication request and checks it. Validate records
 * errors for a missing app request id or an unset response, and requires a token id only when a
 * signature is present. ValidateSignature rebuilds the signed payload from these fields plus the
 * caller's device token and challenge. It then verifies the ECDSA signature against the supplied
 * public key.
 */
using Castle.Core.Internal;
using Newtonsoft.Json;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using CymeDor.FIDO.FIDO2;
using CymeDor.Models.MobileApp;
using ElsaRix.JSON;
using ElsaRix.JSON.Type;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace CymeDor.Models.Push
{
    public class PushResponseRequest : MfaServerRequest
    {
        [JsonProperty("appReqId")]
        public string AppReqId { get; set; }

        /// <summary>
        /// Both "tuid" and the write-only "tokenId" alias set the same backing field, so either key
        /// fills TokenId when deserializing. Only "tuid" is written on serialization.
        /// </summary>
        [JsonProperty("tuid")]
        public string TokenId
        {
            get
            {
                return tokenId;
            }
            set
            {
                tokenId = value;
            }
        }

        private string tokenId;

        [JsonProperty("tokenId")]
        public string TokenIdAlias { set { tokenId = value; } }

        [JsonProperty("token")]
        public string MobileDeviceToken { get; set; }

        [JsonProperty("passwordlessChoice")]
        public string PasswordlessChoice { get; set; }

        [JsonProperty("authnResponse")]
        public AuthnResponse AuthnResponse { get; set; }

        [JsonProperty("fidoCredential")]
        public ServerPublicKeyCredential FidoCredential { get; set; }

        [JsonProperty("signature", DefaultValueHandling = DefaultValueHandling.Ignore), JsonConverter(typeof(DataJsonConverter<Base64UrlData>))]
        public Base64UrlData AuthnSignature { get; set; }


        public override IEnumerable<ValidationResult> Validate(ValidationContext validationContext)
        {
            if (AppReqId.IsNullOrEmpty())
            {
                ValidationResultList.Add(new ValidationResult("The AppReqId (appReqId) field is required.", new[] { "AppReqId" }));
            }
            // A value equal to 0, which is what an absent field leaves, is treated as missing or
            // invalid.
            if (AuthnResponse == 0)
            {
                ValidationResultList.Add(new ValidationResult("The AuthnResponse (authnResponse) field is missing or invalid.", new[] { "AuthnResponse" }));
            }

            // A token id is needed only for signed responses, because ValidateSignature puts it
            // into the signed data.
            if (AuthnSignature != null)
            {
                if (TokenId.IsNullOrEmpty())
                {
                    ValidationResultList.Add(new ValidationResult("The TokenId (tuid) field is required.", new[] { "TokenId" }));
                }
            }
            return ValidationResultList;
        }

        /// <summary>
        /// The order and content of the fields added here decide the bytes that are verified, so
        /// they must stay aligned with how the signer builds them. Expects AuthnSignature to be
        /// set.
        /// </summary>
        public bool ValidateSignature(Base64UrlData SigningPublicKey, Base64UrlData challenge, string mobileDeviceToken)
        {
            SignatureData signatureData = new SignatureData();
            signatureData.Add(AppReqId);
            signatureData.Add(TokenId);
            signatureData.Add(mobileDeviceToken);
            // Adds the enum name in lowercase, so Accepted becomes "accepted".
            signatureData.Add(Enum.GetName(AuthnResponse).ToLower());
            // The passwordless choice is part of the signed data only for an accepted response
            // with a non-empty choice.
            if (hasPasswordlessChoice())
            {
                signatureData.Add(PasswordlessChoice);
            }
            signatureData.Add(challenge.Bytes);

            // Verifies with SHA-256 ECDSA; PublicKeyFactory parses the key bytes as a DER-encoded
            // SubjectPublicKeyInfo.
            ISigner signer = SignerUtilities.GetSigner("SHA-256withECDSA");
            AsymmetricKeyParameter publicKey = PublicKeyFactory.CreateKey(SigningPublicKey.Bytes);
            // Passing false puts the signer in verify mode.
            signer.Init(false, publicKey);

            // Feeds the assembled fields into the signer in order, then checks them against the
            // signature bytes.
            signatureData.PopulateSigner(signer);
            return signer.VerifySignature(AuthnSignature.Bytes);
        }

        private bool hasPasswordlessChoice()
        {
            return AuthnResponse == Push.AuthnResponse.Accepted && !PasswordlessChoice.IsNullOrEmpty();
        }
    }
}

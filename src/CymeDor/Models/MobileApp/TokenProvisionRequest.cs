/*
 * Models a provisioning request that binds a push device to a token and carries a signature from a
 * device key. ValidateSignature rebuilds the signed message from the request fields plus a
 * caller-supplied challenge. It then checks the attached ECDSA signature against the public key
 * that the request itself carries. Validate overrides the base method and collects field errors
 * into the inherited ValidationResultList. It delegates to PushDevice, which in turn delegates to
 * whichever of PushApns or PushFcm is set.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Castle.Core.Internal;
using Newtonsoft.Json;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Security;
using CymeDor.Services;
using ElsaRix.JSON.Type;

namespace CymeDor.Models.MobileApp
{
    public class TokenProvisionRequest : MfaServerRequest
    {
        private string tokenId;

        [JsonProperty("tuid")]
        public string TokenId
        {
            get => tokenId;
            set => tokenId = value;
        }

        /// <summary>
        /// Write-only alias for TokenId, so clients may send either name, but only "tuid" is
        /// serialized.
        /// </summary>
        [JsonProperty("tokenId")]
        public string TokenIdAlias
        {
            set => tokenId = value;
        }

        [JsonProperty("username")]
        [StringLength(50)]
        public string Username { get; set; }

        [JsonProperty("password")]
        public string Password { get; set; }

        [JsonProperty("pcode")]
        public string ProvisioningCode { get; set; }

        [JsonProperty("pushDevice")]
        public PushDevice PushDevice { get; set; }

        [JsonProperty("pushAttestation")]
        public PushAttestation PushAttestation { get; set; }

        /// <summary>
        /// Returns false when the attestation or the device is missing; otherwise the byte sequence
        /// built below must match what the device signed, chunk for chunk and in this order.
        /// </summary>
        public bool ValidateSignature(string challengeBase64Url)
        {
            if (PushAttestation == null) return false;
            if (PushDevice == null) return false;
            SignatureData signatureData = new SignatureData();
            signatureData.Add(TokenId);
            // Credentials are signed only as a pair, and only when both are non-empty; a username
            // with an empty password adds neither.
            if (!Username.IsNullOrEmpty() && !Password.IsNullOrEmpty())
            {
                signatureData.Add(Username);
                signatureData.Add(Password);
            }

            if (!ProvisioningCode.IsNullOrEmpty())
            {
                signatureData.Add(ProvisioningCode);
            }

            // If both channels are present, both are added, the FCM token before the APNs token
            // and topic.
            if (PushDevice?.Fcm != null)
            {
                signatureData.Add(PushDevice.Fcm.Token);
            }

            if (PushDevice?.Apns != null)
            {
                signatureData.Add(PushDevice.Apns.Token);
                signatureData.Add(PushDevice.Apns.Topic);
            }

            signatureData.Add(PushDevice.Name);
            // The public key is part of the signed message and is also the key used to verify it,
            // so the signature shows the sender holds the matching private key.
            signatureData.Add(PushAttestation.PublicKey.Bytes);
            // The challenge is decoded from base64url so that its raw bytes, not its text, are
            // signed.
            Base64UrlData challengeData = new Base64UrlData(challengeBase64Url);
            signatureData.Add(challengeData.Bytes);
            ISigner signer = SignerUtilities.GetSigner("SHA-256withECDSA");
            var key = PublicKeyFactory.CreateKey(PushAttestation.PublicKey.Bytes);
            // Passing false initializes the signer for verification rather than signing.
            signer.Init(false, key);
            signatureData.PopulateSigner(signer);
            return signer.VerifySignature(PushAttestation.Signature.Bytes);
        }

        /// <summary>
        /// Appends to the inherited list rather than a fresh one, then returns that same list.
        /// </summary>
        public override IEnumerable<ValidationResult> Validate(ValidationContext validationContext)
        {
            if (string.IsNullOrWhiteSpace(TokenId))
            {
                ValidationResultList.Add(new ValidationResult("tokenId is required.", new[] { "tokenId" }));
            }

            // Uses whitespace checks, unlike the IsNullOrEmpty checks in ValidateSignature; a
            // password without a username is not flagged.
            if (!string.IsNullOrWhiteSpace(Username) && string.IsNullOrWhiteSpace(Password))
            {
                ValidationResultList.Add(new ValidationResult("When the username is provided, the password is required.", new[] { $"username-password" }));
            }

            // A missing pushDevice produces no error here, while ValidateSignature returns false
            // for it.
            PushDevice?.Validate(ValidationResultList);
            return ValidationResultList;
        }
    }

    /// <summary>
    /// Device public key and the signature that ValidateSignature checks with it.
    /// </summary>
    public class PushAttestation
    {
        [JsonProperty("publicKey")]
        public Base64UrlData PublicKey { get; set; }

        [JsonProperty("signature")]
        public Base64UrlData Signature { get; set; }
    }

    public class PushDevice
    {
        [JsonProperty("name")]
        public string Name { get; set; }
       
        [JsonProperty("fidoAttestationResponse")]
        [JsonConverter(typeof(ServerAuthenticatorResponseConverter))]
        public FIDO.FIDO2.ServerAuthenticatorAttestationResponse FidoAttestationResponse { get; set; }

        [JsonProperty("apns")]
        public PushApns Apns { get; set; }

        [JsonProperty("fcm")]
        public PushFcm Fcm { get; set; }

        /// <summary>
        /// Requires a name and exactly one of APNs or FCM; when neither or both are set it returns
        /// after one error and skips the channel-level checks.
        /// </summary>
        public void Validate(List<ValidationResult> validationResultList)
        {
            if (string.IsNullOrWhiteSpace(Name))
            {
                validationResultList.Add(new ValidationResult("pushDevice.name is required.", new[] { "pushDevice.name" }));
            }

            if (Apns == null && Fcm == null)
            {
                validationResultList.Add(new ValidationResult("pushDevice.apns or pushDevice.fcm is required.", new[] { "pushDevice.apns|fcm" }));
                return;
            }

            if (Apns != null && Fcm != null)
            {
                validationResultList.Add(new ValidationResult("Only one of the following are values are allowed: pushDevice.apns or pushDevice.fcm", new[] { "pushDevice.apns|fcm" }));
                return;
            }
            if (Apns != null)
            {
                Apns.Validate(validationResultList);
            }
            else
            {
                Fcm?.Validate(validationResultList);
            }
        }
    }

    public class PushApns
    {
        [JsonProperty("token")]
        public string Token { get; set; }
        [JsonProperty("topic")]
        public string Topic { get; set; }

        public void Validate(List<ValidationResult> validationResultList)
        {
            if (string.IsNullOrWhiteSpace(Token))
            {
                validationResultList.Add(new ValidationResult("pushDevice.apns.token is required.", new[] { $"pushDevice.apns.token" }));
            }

            if (string.IsNullOrWhiteSpace(Topic))
            {
                validationResultList.Add(new ValidationResult("pushDevice.apns.topic is required.", new[] { $"pushDevice.apns.topic" }));
            }
        }
    }

    public class PushFcm
    {
        [JsonProperty("token")]
        public string Token { get; set; }

        public void Validate(List<ValidationResult> validationResultList)
        {
            if (string.IsNullOrWhiteSpace(Token))
            {
                validationResultList.Add(new ValidationResult("pushDevice.fcm.token is required.", new[] { $"pushDevice.fcm.token" }));
            }
        }
    }
}

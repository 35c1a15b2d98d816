/*
 * Mints RS256-signed id_tokens as compact JWS strings. It checks its inputs, builds a header whose
 * kid comes from EamJsonWebKey, and builds a payload of identity, nonce, acr and time claims. The
 * base64url-encoded header and payload are then signed with the certificate's RSA private key.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Newtonsoft.Json;
using ElsaRix.Encoder;

namespace ElsaRix.DirectoryServices.EntraId.Eam
{
    /// <summary>
    /// Signs EAM id_tokens minted by this service before Entra receives them.
    /// The token carries the user's identity (sub), the nonce and the
    /// authentication context (acr/amr).
    /// </summary>
    public static class EamTokenSigner
    {
        /// <summary>
        /// Every required string must be non-blank and the certificate must hold a private key.
        /// Each check throws an ArgumentException naming the failing parameter. All checks run
        /// before any signing work.
        /// </summary>
        public static string CreateIdToken(
            X509Certificate2 signingCertificate,
            string issuer,
            string audience,
            string subject,
            string nonce,
            string authenticationContextClassReference,
            IEnumerable<string> authenticationMethods = null,
            TimeSpan? lifetime = null,
            IReadOnlyDictionary<string, object> additionalClaims = null)
        {
            if (signingCertificate == null)
            {
                throw new ArgumentNullException(nameof(signingCertificate));
            }

            if (!signingCertificate.HasPrivateKey)
            {
                throw new ArgumentException("Signing certificate must contain a private key.", nameof(signingCertificate));
            }

            if (string.IsNullOrWhiteSpace(issuer))
            {
                throw new ArgumentException("Issuer must be provided.", nameof(issuer));
            }

            if (string.IsNullOrWhiteSpace(audience))
            {
                throw new ArgumentException("Audience (client_id) must be provided.", nameof(audience));
            }

            if (string.IsNullOrWhiteSpace(subject))
            {
                throw new ArgumentException("Subject must be provided.", nameof(subject));
            }

            if (string.IsNullOrWhiteSpace(nonce))
            {
                throw new ArgumentException("Nonce must be provided.", nameof(nonce));
            }

            if (string.IsNullOrWhiteSpace(authenticationContextClassReference))
            {
                throw new ArgumentException("An acr value must be provided.", nameof(authenticationContextClassReference));
            }

            // iat and nbf are both the current second, and exp adds the lifetime. With the default
            // lifetime and a current time of T seconds, exp is T+300.
            DateTimeOffset now = DateTimeOffset.UtcNow;
            DateTimeOffset expiresAt = now.Add(lifetime ?? TimeSpan.FromMinutes(5));

            // kid is the certificate's base64url thumbprint, the same value EamJsonWebKey
            // publishes. A verifier can therefore select the matching JWK from a key set.
            Dictionary<string, object> header = new Dictionary<string, object>
            {
                { "alg", "RS256" },
                { "typ", "JWT" },
                { "kid", EamJsonWebKey.GetKeyId(signingCertificate) }
            };

            Dictionary<string, object> payload = new Dictionary<string, object>
            {
                { "iss", issuer },
                { "aud", audience },
                { "sub", subject },
                { "nonce", nonce },
                { "acr", authenticationContextClassReference },
                { "iat", now.ToUnixTimeSeconds() },
                { "nbf", now.ToUnixTimeSeconds() },
                { "exp", expiresAt.ToUnixTimeSeconds() }
            };

            // The methods are copied into a list so the sequence is enumerated once and serializes
            // as a JSON array. An empty sequence leaves amr out entirely rather than emitting [].
            if (authenticationMethods != null)
            {
                List<string> methods = new List<string>(authenticationMethods);
                if (methods.Count > 0)
                {
                    payload["amr"] = methods;
                }
            }

            // These claims are applied last and replace same-named entries. For example, passing
            // "exp" overrides the computed expiry.
            if (additionalClaims != null)
            {
                foreach (KeyValuePair<string, object> claim in additionalClaims)
                {
                    payload[claim.Key] = claim.Value;
                }
            }

            string encodedHeader = Base64Url.Encode(JsonBytes(header));
            string encodedPayload = Base64Url.Encode(JsonBytes(payload));
            // The JWS signing input is the ASCII bytes of the two base64url segments joined by a
            // dot.
            byte[] signingInput = Encoding.ASCII.GetBytes(encodedHeader + "." + encodedPayload);

            // HasPrivateKey does not guarantee an RSA key. A certificate with a non-RSA key yields
            // null here and throws. The RSA instance is disposed when the using block ends.
            using (RSA rsa = signingCertificate.GetRSAPrivateKey())
            {
                if (rsa == null)
                {
                    throw new InvalidOperationException("Signing certificate does not expose an RSA private key.");
                }

                // PKCS#1 v1.5 padding with SHA-256 is what the header's RS256 names. The result is
                // header.payload.signature.
                byte[] signature = rsa.SignData(signingInput, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                return encodedHeader + "." + encodedPayload + "." + Base64Url.Encode(signature);
            }
        }

        /// <summary>
        /// Uses Newtonsoft's default settings. Dictionary entries serialize in insertion order, so
        /// header and payload keys appear as they were added.
        /// </summary>
        private static byte[] JsonBytes(object value)
        {
            return Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(value));
        }
    }
}

using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using ElsaRix.DirectoryServices.EntraId.Eam;
using ElsaRix.Encoder;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ElsaRix.DirectoryServices.Oidc
{
    /// <summary>
    /// The token work of the OpenID Connect provider: RS256 id tokens and JWT access tokens signed with the
    /// tenant's certificate (the key id is the one its JWKS publishes), the check of an access token, PKCE S256,
    /// the hash under which codes and refresh tokens are stored, and the lifetime rules of a client.
    /// </summary>
    public static class OidcTokenService
    {
        /// <summary>The JOSE type of an access token (RFC 9068); an id token is a plain "JWT".</summary>
        private const string AccessTokenType = "at+jwt";

        /// <summary>The value stored in place of a code or refresh token: base64url of its SHA-256.</summary>
        public static string ComputeStorageHash(string value)
        {
            if (value == null)
            {
                throw new ArgumentNullException(nameof(value));
            }

            using (SHA256 sha256 = SHA256.Create())
            {
                return Base64Url.Encode(sha256.ComputeHash(Encoding.UTF8.GetBytes(value)));
            }
        }

        /// <summary>True when base64url(SHA-256(verifier)) is the challenge of the authorize request (RFC 7636 S256).</summary>
        public static bool VerifyPkceS256(string codeVerifier, string codeChallenge)
        {
            if (string.IsNullOrEmpty(codeVerifier) || string.IsNullOrEmpty(codeChallenge))
            {
                return false;
            }

            // the verifier's hash, compared byte by byte so the time taken tells nothing
            string computed;
            using (SHA256 sha256 = SHA256.Create())
            {
                computed = Base64Url.Encode(sha256.ComputeHash(Encoding.ASCII.GetBytes(codeVerifier)));
            }
            if (computed.Length != codeChallenge.Length)
            {
                return false;
            }
            int difference = 0;
            for (int i = 0; i < computed.Length; i++)
            {
                difference |= computed[i] ^ codeChallenge[i];
            }
            return difference == 0;
        }

        /// <summary>The client's lifetime in seconds when it sets a positive one, else the default.</summary>
        public static TimeSpan ResolveLifetime(int? configuredSeconds, TimeSpan defaultLifetime)
        {
            if (configuredSeconds.HasValue && configuredSeconds.Value > 0)
            {
                return TimeSpan.FromSeconds(configuredSeconds.Value);
            }
            return defaultLifetime;
        }

        /// <summary>
        /// True when the client caps a session (a positive number of seconds) and more than that time has passed
        /// since the chain's first sign-in.
        /// </summary>
        public static bool IsAbsoluteSessionCapExceeded(int? absoluteSessionLifetimeSeconds, DateTime? chainStartedAt, DateTime now)
        {
            // no cap, or nothing to count from
            if (!absoluteSessionLifetimeSeconds.HasValue || absoluteSessionLifetimeSeconds.Value <= 0 || !chainStartedAt.HasValue)
            {
                return false;
            }
            return now - chainStartedAt.Value > TimeSpan.FromSeconds(absoluteSessionLifetimeSeconds.Value);
        }

        /// <summary>
        /// An id token (OIDC Core 2) for the client: iss, sub, aud and azp, iat and exp, and the claims given
        /// (nonce, acr, amr, auth_time, sid); at_hash and c_hash bind the access token and code issued with it.
        /// </summary>
        public static string CreateIdToken(
            X509Certificate2 signingCertificate,
            string issuer,
            string clientId,
            string subject,
            string nonce,
            string acr,
            DateTimeOffset? authTime,
            string[] amr,
            string accessToken,
            string authorizationCode,
            TimeSpan lifetime,
            IReadOnlyDictionary<string, object> additionalClaims = null,
            string sessionId = null)
        {
            // the claims every id token has
            DateTimeOffset now = DateTimeOffset.UtcNow;
            Dictionary<string, object> payload = new Dictionary<string, object>
            {
                { "iss", issuer },
                { "sub", subject },
                { "aud", clientId },
                { "azp", clientId },
                { "iat", now.ToUnixTimeSeconds() },
                { "exp", now.Add(lifetime).ToUnixTimeSeconds() }
            };

            // the claims of the sign-in, where known
            AddIfPresent(payload, "nonce", nonce);
            AddIfPresent(payload, "acr", acr);
            AddIfPresent(payload, "sid", sessionId);
            if (authTime.HasValue)
            {
                payload["auth_time"] = authTime.Value.ToUnixTimeSeconds();
            }
            if (amr != null && amr.Length > 0)
            {
                payload["amr"] = amr;
            }

            // the hashes of what was issued with it
            if (!string.IsNullOrEmpty(accessToken))
            {
                payload["at_hash"] = LeftHalfHash(accessToken);
            }
            if (!string.IsNullOrEmpty(authorizationCode))
            {
                payload["c_hash"] = LeftHalfHash(authorizationCode);
            }

            AddClaims(payload, additionalClaims);
            return Sign(signingCertificate, "JWT", payload);
        }

        /// <summary>
        /// A JWT access token (RFC 9068): iss, sub, aud, client_id, scope, iat, exp and the given jti, plus the
        /// additional members (e.g. the claims the client asked userinfo for).
        /// </summary>
        public static string CreateAccessToken(
            X509Certificate2 signingCertificate,
            string issuer,
            string audience,
            string subject,
            string clientId,
            string scope,
            TimeSpan lifetime,
            IReadOnlyDictionary<string, object> additionalClaims,
            string jti)
        {
            // the token's claims
            DateTimeOffset now = DateTimeOffset.UtcNow;
            Dictionary<string, object> payload = new Dictionary<string, object>
            {
                { "iss", issuer },
                { "sub", subject },
                { "aud", audience },
                { "client_id", clientId },
                { "iat", now.ToUnixTimeSeconds() },
                { "exp", now.Add(lifetime).ToUnixTimeSeconds() },
                { "jti", string.IsNullOrEmpty(jti) ? Guid.NewGuid().ToString("N") : jti }
            };
            AddIfPresent(payload, "scope", scope);
            AddClaims(payload, additionalClaims);
            return Sign(signingCertificate, AccessTokenType, payload);
        }

        /// <summary>
        /// True, with its claims, when the token is an access token of this issuer signed (RS256) by the
        /// certificate's key and not expired.
        /// </summary>
        public static bool TryValidateAccessToken(string accessToken, X509Certificate2 signingCertificate, string issuer, out IReadOnlyDictionary<string, object> claims)
        {
            claims = null;
            if (string.IsNullOrEmpty(accessToken) || signingCertificate == null)
            {
                return false;
            }

            string[] parts = accessToken.Split('.');
            if (parts.Length != 3)
            {
                return false;
            }

            try
            {
                // an RS256 access token (an id token is not one)
                JObject header = JObject.Parse(Base64Url.DecodeToString(parts[0]));
                JObject payload = JObject.Parse(Base64Url.DecodeToString(parts[1]));
                if ((string)header["alg"] != "RS256" || (string)header["typ"] != AccessTokenType)
                {
                    return false;
                }

                // signed by the tenant's key
                using (RSA rsa = signingCertificate.GetRSAPublicKey())
                {
                    byte[] signingInput = Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]);
                    if (rsa == null || !rsa.VerifyData(signingInput, Base64Url.Decode(parts[2]), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                    {
                        return false;
                    }
                }

                // of this issuer, and not expired
                long? expires = (long?)payload["exp"];
                if ((string)payload["iss"] != issuer || !expires.HasValue || DateTimeOffset.FromUnixTimeSeconds(expires.Value) <= DateTimeOffset.UtcNow)
                {
                    return false;
                }

                // the claims: plain values as they are, others as their JSON
                Dictionary<string, object> result = new Dictionary<string, object>(StringComparer.Ordinal);
                foreach (JProperty property in payload.Properties())
                {
                    JValue value = property.Value as JValue;
                    result[property.Name] = value != null ? value.Value : property.Value.ToString(Formatting.None);
                }
                claims = result;
                return true;
            }
            catch (Exception)
            {
                // a token that does not decode is not valid
                return false;
            }
        }

        /// <summary>base64url of the left half of the value's SHA-256 (at_hash, c_hash for RS256).</summary>
        private static string LeftHalfHash(string value)
        {
            using (SHA256 sha256 = SHA256.Create())
            {
                byte[] hash = sha256.ComputeHash(Encoding.ASCII.GetBytes(value));
                byte[] half = new byte[hash.Length / 2];
                Array.Copy(hash, half, half.Length);
                return Base64Url.Encode(half);
            }
        }

        private static void AddIfPresent(Dictionary<string, object> payload, string name, string value)
        {
            if (!string.IsNullOrEmpty(value))
            {
                payload[name] = value;
            }
        }

        private static void AddClaims(Dictionary<string, object> payload, IReadOnlyDictionary<string, object> additionalClaims)
        {
            if (additionalClaims == null)
            {
                return;
            }
            foreach (KeyValuePair<string, object> claim in additionalClaims)
            {
                payload[claim.Key] = claim.Value;
            }
        }

        /// <summary>The compact JWS (RS256) of the payload, its kid that of the certificate in the JWKS.</summary>
        private static string Sign(X509Certificate2 signingCertificate, string type, Dictionary<string, object> payload)
        {
            if (signingCertificate == null)
            {
                throw new ArgumentNullException(nameof(signingCertificate));
            }

            // header and payload, base64url
            Dictionary<string, object> header = new Dictionary<string, object>
            {
                { "alg", "RS256" },
                { "typ", type },
                { "kid", EamJsonWebKey.GetKeyId(signingCertificate) }
            };
            string encodedHeader = Base64Url.Encode(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(header)));
            string encodedPayload = Base64Url.Encode(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(payload)));

            // the signature of both with the private key
            using (RSA rsa = signingCertificate.GetRSAPrivateKey())
            {
                if (rsa == null)
                {
                    throw new InvalidOperationException("The signing certificate has no RSA private key.");
                }
                byte[] signature = rsa.SignData(Encoding.ASCII.GetBytes(encodedHeader + "." + encodedPayload), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                return encodedHeader + "." + encodedPayload + "." + Base64Url.Encode(signature);
            }
        }
    }
}

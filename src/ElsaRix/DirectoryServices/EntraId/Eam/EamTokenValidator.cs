/*
 * Handles EAM tokens in both directions. EamJsonWebKey publishes signing certificates as an RSA
 * JWK set. EamRequestObjectSigner mints signed request objects. EamRequestObjectValidator checks
 * incoming tokens by fetching Entra's OpenID configuration, following its jwks_uri to the key
 * whose kid matches the token header, verifying the RS256 signature and then checking claims.
 * ValidateAsync maps a verified request object through EamRequestObject.FromPayload.
 * ValidateIdTokenHintAsync returns raw verified claims, which EamRequestObject.FromParameters
 * turns into the same model. Every validation failure about token content or remote metadata is
 * raised as EamValidationException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ElsaRix.Encoder;

namespace ElsaRix.DirectoryServices.EntraId.Eam
{
    /// <summary>
    /// Minimal JWKS export helpers for the certificates used to sign EAM tokens.
    /// </summary>
    public static class EamJsonWebKey
    {
        /// <summary>
        /// Key id derived from the certificate hash (SHA-1 thumbprint), base64url encoded.
        /// </summary>
        public static string GetKeyId(X509Certificate2 certificate)
        {
            if (certificate == null)
            {
                throw new ArgumentNullException(nameof(certificate));
            }

            // GetCertHash gives the SHA-1 hash of the certificate's DER bytes, so the same
            // certificate always yields the same kid. A renewed certificate gets a different kid.
            return Base64Url.Encode(certificate.GetCertHash());
        }

        /// <summary>
        /// Builds a canonical RSA public JWK for the certificate. Only RSA keys are
        /// supported.
        /// </summary>
        public static IDictionary<string, object> CreateRsaPublicJwk(X509Certificate2 certificate)
        {
            if (certificate == null)
            {
                throw new ArgumentNullException(nameof(certificate));
            }

            // GetRSAPublicKey returns null for non-RSA keys, which is turned into an exception.
            // The RSA instance is disposed once its parameters are copied out.
            using (RSA rsa = certificate.GetRSAPublicKey())
            {
                if (rsa == null)
                {
                    throw new InvalidOperationException("Certificate does not expose an RSA public key.");
                }

                // The false argument exports only the public modulus and exponent, never private
                // parts.
                RSAParameters parameters = rsa.ExportParameters(false);
                // kid and x5t carry the same base64url thumbprint. x5c uses standard base64 of the
                // DER certificate, not base64url, as JWK certificate chains are encoded.
                Dictionary<string, object> jwk = new Dictionary<string, object>
                {
                    { "kty", "RSA" },
                    { "use", "sig" },
                    { "alg", "RS256" },
                    { "kid", GetKeyId(certificate) },
                    { "x5t", GetKeyId(certificate) },
                    { "n", Base64Url.Encode(parameters.Modulus) },
                    { "e", Base64Url.Encode(parameters.Exponent) },
                    { "x5c", new[] { Convert.ToBase64String(certificate.RawData) } }
                };

                return jwk;
            }
        }

        /// <summary>
        /// Certificates appear in the key set in argument order, one JWK each. A null or non-RSA
        /// certificate throws from CreateRsaPublicJwk and aborts the whole set.
        /// </summary>
        public static string CreateJwksJson(params X509Certificate2[] certificates)
        {
            if (certificates == null || certificates.Length == 0)
            {
                throw new ArgumentException("At least one certificate must be provided.", nameof(certificates));
            }

            List<IDictionary<string, object>> keys = new List<IDictionary<string, object>>();
            foreach (X509Certificate2 certificate in certificates)
            {
                keys.Add(CreateRsaPublicJwk(certificate));
            }

            // Produces {"keys":[...]}, the JWKS shape that GetSigningKeyAsync reads back.
            return JsonConvert.SerializeObject(new Dictionary<string, object> { { "keys", keys } });
        }
    }

    /// <summary>
    /// Parsed, validated EAM request object - a single flat type, with FromPayload
    /// covering the raw-claims shape callers walk.
    /// </summary>
    public class EamRequestObject
    {
        /// <summary>
        /// These fields mirror the request object claims of the same snake_case names. Each is null
        /// when its claim is absent.
        /// </summary>
        public string ClientId { get; set; }

        public string ResponseType { get; set; }

        public string ResponseMode { get; set; }

        public string Scope { get; set; }

        public string RedirectUri { get; set; }

        public string Nonce { get; set; }

        public string State { get; set; }

        /// <summary>
        /// login_hint of the request, or the identity taken from the id_token_hint
        /// claims, if present. Used as the account-lookup key after the handoff.
        /// </summary>
        public string LoginHint { get; set; }

        /// <summary>
        /// Subject (sub) from the id_token_hint, if present.
        /// </summary>
        public string Subject { get; set; }

        /// <summary>
        /// Unique id (jti) from the id_token_hint, if present.
        /// </summary>
        public string RequestId { get; set; }

        /// <summary>
        /// Maps claims by name and does no checking of its own. ValidateAsync calls it only after
        /// the signature and claims pass. A missing claim becomes null.
        /// </summary>
        internal static EamRequestObject FromPayload(JObject payload)
        {
            return new EamRequestObject
            {
                ClientId = (string)payload["client_id"],
                ResponseType = (string)payload["response_type"],
                ResponseMode = (string)payload["response_mode"],
                Scope = (string)payload["scope"],
                RedirectUri = (string)payload["redirect_uri"],
                Nonce = (string)payload["nonce"],
                State = (string)payload["state"],
                LoginHint = (string)payload["login_hint"],
                Subject = (string)payload["sub"],
                RequestId = (string)payload["jti"]
            };
        }

        /// <summary>
        /// Builds the request object from already-validated claims, e.g. the
        /// output of <see cref="EamRequestObjectValidator.ValidateIdTokenHintAsync"/>.
        /// The request-level fields (client_id/response_type/response_mode/
        /// scope/redirect_uri/nonce/state) always come from explicit parameters;
        /// the claims-level fields (login_hint/sub/jti) are pulled from the
        /// supplied claims when present.
        /// </summary>
        public static EamRequestObject FromParameters(
            string clientId,
            string responseType,
            string responseMode,
            string scope,
            string redirectUri,
            string nonce,
            string state,
            JObject validatedIdTokenHintClaims)
        {
            // LoginHint is taken from the claims identity, not from a request parameter. When the
            // claims are null, LoginHint, Subject and RequestId are all null.
            string loginHint = ExtractSubject(validatedIdTokenHintClaims);

            return new EamRequestObject
            {
                ClientId = clientId,
                ResponseType = responseType,
                ResponseMode = responseMode,
                Scope = scope,
                RedirectUri = redirectUri,
                Nonce = nonce,
                State = state,
                LoginHint = loginHint,
                Subject = (string)validatedIdTokenHintClaims?["sub"],
                RequestId = (string)validatedIdTokenHintClaims?["jti"]
            };
        }

        /// <summary>
        /// Best-effort extraction of the authenticated identity from Entra
        /// claims: preferred_username, else upn, else email, else subject.
        /// </summary>
        private static string ExtractSubject(JObject claims)
        {
            if (claims == null)
            {
                return null;
            }

            // Empty strings count as absent, so a claim set with an empty preferred_username and a
            // non-empty upn yields the upn.
            string loginHint = (string)claims["preferred_username"];
            if (!string.IsNullOrEmpty(loginHint))
            {
                return loginHint;
            }

            string upn = (string)claims["upn"];
            if (!string.IsNullOrEmpty(upn))
            {
                return upn;
            }

            string email = (string)claims["email"];
            if (!string.IsNullOrEmpty(email))
            {
                return email;
            }

            // The final fallback returns sub as is, which may be null or empty when no identity
            // claim is present.
            return (string)claims["sub"];
        }
    }

    /// <summary>
    /// Separates token and metadata problems from caller mistakes. Missing arguments raise
    /// ArgumentException instead.
    /// </summary>
    public class EamValidationException : Exception
    {
        public EamValidationException(string message)
            : base(message)
        {
        }
    }

    /// <summary>
    /// Builds and signs an EAM request object JWT with an X509 certificate's
    /// private key. This is the signing counterpart of EamRequestObjectValidator.
    /// </summary>
    public static class EamRequestObjectSigner
    {
        /// <summary>
        /// Creates a signed (RS256-compact) EAM request object JWT.
        /// </summary>
        /// <param name="signingCertificate">X509 certificate containing the RSA private key used to sign.</param>
        /// <param name="clientId">Entra application (client) id that will receive the resulting id_token.</param>
        /// <param name="redirectUri">Where Entra will deliver the final id_token.</param>
        /// <param name="nonce">Opaque value that must be echoed back in the issued id_token.</param>
        /// <param name="loginHint">UPN/email to pre-fill Entra if it must demand a fresh sign-in.</param>
        /// <param name="issuer">Optional issuer (iss) claim; when omitted, left out of the token.</param>
        /// <param name="audience">Optional audience (aud) claim; when omitted, left out of the token.</param>
        /// <param name="state">Optional opaque state echoed back in the id_token.</param>
        /// <param name="requestId">Optional unique jti; a new GUID is generated when omitted.</param>
        /// <param name="lifetime">Optional token lifetime (iat..exp); defaults to 5 minutes.</param>
        /// <param name="additionalClaims">Optional extra claims merged into the payload.</param>
        /// <returns>A compact JWS "header.payload.signature" string.</returns>
        public static string CreateSignedRequestObject(
            X509Certificate2 signingCertificate,
            string clientId,
            string redirectUri,
            string nonce,
            string loginHint,
            string issuer = null,
            string audience = null,
            string state = null,
            string requestId = null,
            TimeSpan? lifetime = null,
            IReadOnlyDictionary<string, object> additionalClaims = null)
        {
            // login_hint is required here, while issuer, audience and state may be omitted. All
            // checks run before the clock is read or anything is signed.
            if (signingCertificate == null)
            {
                throw new ArgumentNullException(nameof(signingCertificate));
            }

            if (!signingCertificate.HasPrivateKey)
            {
                throw new ArgumentException("Signing certificate must contain a private key.", nameof(signingCertificate));
            }

            if (string.IsNullOrWhiteSpace(clientId))
            {
                throw new ArgumentException("client_id must be provided.", nameof(clientId));
            }

            if (string.IsNullOrWhiteSpace(redirectUri))
            {
                throw new ArgumentException("redirect_uri must be provided.", nameof(redirectUri));
            }

            if (string.IsNullOrWhiteSpace(nonce))
            {
                throw new ArgumentException("nonce must be provided.", nameof(nonce));
            }

            if (string.IsNullOrWhiteSpace(loginHint))
            {
                throw new ArgumentException("login_hint must be provided.", nameof(loginHint));
            }

            // Default timing matches EamTokenSigner: with the current time at T seconds, iat = nbf
            // = T and exp = T+300.
            DateTimeOffset now = DateTimeOffset.UtcNow;
            DateTimeOffset expiresAt = now.Add(lifetime ?? TimeSpan.FromMinutes(5));

            Dictionary<string, object> header = new Dictionary<string, object>
            {
                { "alg", "RS256" },
                { "typ", "JWT" },
                { "kid", EamJsonWebKey.GetKeyId(signingCertificate) }
            };

            // response_type, response_mode and scope are fixed. A blank requestId becomes a new
            // GUID in "N" format, 32 hex digits without hyphens.
            Dictionary<string, object> payload = new Dictionary<string, object>
            {
                { "client_id", clientId },
                { "response_type", "id_token" },
                { "response_mode", "form_post" },
                { "scope", "openid" },
                { "redirect_uri", redirectUri },
                { "nonce", nonce },
                { "login_hint", loginHint },
                { "jti", string.IsNullOrWhiteSpace(requestId) ? Guid.NewGuid().ToString("N") : requestId },
                { "iat", now.ToUnixTimeSeconds() },
                { "nbf", now.ToUnixTimeSeconds() },
                { "exp", expiresAt.ToUnixTimeSeconds() }
            };

            // Optional claims are added only when non-blank, so they are absent from the JSON
            // rather than null.
            if (!string.IsNullOrWhiteSpace(issuer))
            {
                payload["iss"] = issuer;
            }

            if (!string.IsNullOrWhiteSpace(audience))
            {
                payload["aud"] = audience;
            }

            if (!string.IsNullOrWhiteSpace(state))
            {
                payload["state"] = state;
            }

            // Applied after every other claim, so a key such as "scope" or "jti" replaces the
            // value set above.
            if (additionalClaims != null)
            {
                foreach (KeyValuePair<string, object> claim in additionalClaims)
                {
                    payload[claim.Key] = claim.Value;
                }
            }

            // Uses the same header.payload signing input and RS256 signature as EamTokenSigner, so
            // tokens verify against the certificate's JWK.
            string encodedHeader = Base64Url.Encode(JsonBytes(header));
            string encodedPayload = Base64Url.Encode(JsonBytes(payload));
            byte[] signingInput = Encoding.ASCII.GetBytes(encodedHeader + "." + encodedPayload);

            using (RSA rsa = signingCertificate.GetRSAPrivateKey())
            {
                if (rsa == null)
                {
                    throw new InvalidOperationException("Signing certificate does not expose an RSA private key.");
                }

                byte[] signature = rsa.SignData(signingInput, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                return encodedHeader + "." + encodedPayload + "." + Base64Url.Encode(signature);
            }
        }

        private static byte[] JsonBytes(object value)
        {
            return Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(value));
        }
    }

    /// <summary>
    /// Validates an incoming EAM request object JWT against the signing keys Entra
    /// publishes at jwks_uri. Validation includes signature, client id and basic
    /// expiry/nbf checks.
    /// </summary>
    public static class EamRequestObjectValidator
    {
        /// <summary>
        /// Argument checks, splitting and header parsing all happen before any network call. Each
        /// call then makes two HTTP GETs, one for discovery and one for the JWKS, with nothing
        /// cached between calls.
        /// </summary>
        public static async Task<EamRequestObject> ValidateAsync(
            string requestObjectJwt,
            string expectedClientId,
            string entraOpenIdConfigurationUrl,
            HttpClient httpClient = null,
            CancellationToken cancellationToken = default(CancellationToken))
        {
            if (string.IsNullOrWhiteSpace(requestObjectJwt))
            {
                throw new ArgumentException("The request object JWT must be provided.", nameof(requestObjectJwt));
            }

            if (string.IsNullOrWhiteSpace(expectedClientId))
            {
                throw new ArgumentException("The expected client id must be provided.", nameof(expectedClientId));
            }

            if (string.IsNullOrWhiteSpace(entraOpenIdConfigurationUrl))
            {
                throw new ArgumentException("The Entra OpenID configuration URL must be provided.", nameof(entraOpenIdConfigurationUrl));
            }

            // Any segment count other than three is rejected, e.g. "a.b" or "a.b.c.d". Empty
            // segments still pass this count check.
            string[] parts = requestObjectJwt.Split('.');
            if (parts.Length != 3)
            {
                throw new EamValidationException("The request object is not a well-formed JWS (expected 3 segments).");
            }

            // Both segments are parsed before verification only so the kid can be read. Claims are
            // not acted on until VerifySignature succeeds. Malformed JSON surfaces as a Newtonsoft
            // exception, not EamValidationException.
            Newtonsoft.Json.Linq.JObject header = Newtonsoft.Json.Linq.JObject.Parse(Base64Url.DecodeToString(parts[0]));
            Newtonsoft.Json.Linq.JObject payload = Newtonsoft.Json.Linq.JObject.Parse(Base64Url.DecodeToString(parts[1]));
            // The header's alg is not read. Verification always uses RS256.
            string kid = (string)header["kid"];

            if (string.IsNullOrEmpty(kid))
            {
                throw new EamValidationException("The request object header is missing a 'kid'.");
            }

            // A client created here is disposed in the finally block. A caller's client is left
            // open for reuse.
            bool ownsClient = httpClient == null;
            HttpClient client = httpClient ?? new HttpClient();

            try
            {
                // Discovery and JWKS are fetched in sequence, because the key set location comes
                // from the discovery document.
                string jwksUri = await GetJwksUriAsync(client, entraOpenIdConfigurationUrl, cancellationToken).ConfigureAwait(false);
                RSAParameters signingKey = await GetSigningKeyAsync(client, jwksUri, kid, cancellationToken).ConfigureAwait(false);

                // The signature is verified before the claims are checked, so claim values are
                // only trusted from a verified token.
                VerifySignature(parts, signingKey);
                ValidateClaims(payload, expectedClientId);

                return EamRequestObject.FromPayload(payload);
            }
            finally
            {
                if (ownsClient)
                {
                    client.Dispose();
                }
            }
        }

        /// <summary>
        /// Verifies an Entra-issued id_token (id_token_hint) against Entra's
        /// JWKS - the same signature + expiry checks ValidateAsync performs on
        /// a request object, but without the client_id claim rule. Returns the
        /// validated claims.
        /// </summary>
        public static async Task<Newtonsoft.Json.Linq.JObject> ValidateIdTokenHintAsync(
            string idTokenHint,
            string entraOpenIdConfigurationUrl,
            HttpClient httpClient = null,
            CancellationToken cancellationToken = default(CancellationToken))
        {
            // Shares the splitting, kid lookup, key fetch and signature path with ValidateAsync.
            // Only the claim checks after verification differ.
            if (string.IsNullOrWhiteSpace(idTokenHint))
            {
                throw new ArgumentException("The id_token_hint must be provided.", nameof(idTokenHint));
            }

            if (string.IsNullOrWhiteSpace(entraOpenIdConfigurationUrl))
            {
                throw new ArgumentException("The Entra OpenID configuration URL must be provided.", nameof(entraOpenIdConfigurationUrl));
            }

            string[] parts = idTokenHint.Split('.');
            if (parts.Length != 3)
            {
                throw new EamValidationException("The id_token_hint is not a well-formed JWS (expected 3 segments).");
            }

            Newtonsoft.Json.Linq.JObject header = Newtonsoft.Json.Linq.JObject.Parse(Base64Url.DecodeToString(parts[0]));
            Newtonsoft.Json.Linq.JObject payload = Newtonsoft.Json.Linq.JObject.Parse(Base64Url.DecodeToString(parts[1]));
            string kid = (string)header["kid"];

            if (string.IsNullOrEmpty(kid))
            {
                throw new EamValidationException("The id_token_hint header is missing a 'kid'.");
            }

            bool ownsClient = httpClient == null;
            HttpClient client = httpClient ?? new HttpClient();

            try
            {
                string jwksUri = await GetJwksUriAsync(client, entraOpenIdConfigurationUrl, cancellationToken).ConfigureAwait(false);
                RSAParameters signingKey = await GetSigningKeyAsync(client, jwksUri, kid, cancellationToken).ConfigureAwait(false);

                VerifySignature(parts, signingKey);
                // Only exp and nbf are enforced. iss, aud and nonce are returned unchecked, for
                // the caller to inspect.
                ValidateLifetime(payload);

                // The full claim set is returned. FromParameters reads preferred_username, upn,
                // email, sub and jti from it.
                return payload;
            }
            finally
            {
                if (ownsClient)
                {
                    client.Dispose();
                }
            }
        }

        private static async Task<string> GetJwksUriAsync(
            HttpClient client,
            string openIdConfigurationUrl,
            CancellationToken cancellationToken)
        {
            // Failures from GetStringAsync, such as a non-success status, propagate as
            // HttpRequestException rather than EamValidationException.
            string json = await client.GetStringAsync(openIdConfigurationUrl).ConfigureAwait(false);
            Newtonsoft.Json.Linq.JObject configuration = Newtonsoft.Json.Linq.JObject.Parse(json);
            string jwksUri = (string)configuration["jwks_uri"];

            if (string.IsNullOrEmpty(jwksUri))
            {
                throw new EamValidationException("Entra OpenID configuration did not contain a 'jwks_uri'.");
            }

            return jwksUri;
        }

        private static async Task<RSAParameters> GetSigningKeyAsync(
            HttpClient client,
            string jwksUri,
            string kid,
            CancellationToken cancellationToken)
        {
            string jwksJson = await client.GetStringAsync(jwksUri).ConfigureAwait(false);
            Newtonsoft.Json.Linq.JObject jwks = Newtonsoft.Json.Linq.JObject.Parse(jwksJson);
            // The "as" cast yields null both when "keys" is missing and when it is not an array,
            // and both cases give the same error.
            Newtonsoft.Json.Linq.JArray keys = jwks["keys"] as Newtonsoft.Json.Linq.JArray;

            if (keys == null)
            {
                throw new EamValidationException("Entra JWKS did not contain a 'keys' array.");
            }

            // kid is matched exactly and case-sensitively, and the first match wins. Keys without
            // a kid never match, because kid was already checked to be non-empty.
            Newtonsoft.Json.Linq.JToken key = keys.FirstOrDefault(k => (string)k["kid"] == kid);
            if (key == null)
            {
                throw new EamValidationException("No signing key with kid '" + kid + "' was found in Entra's JWKS.");
            }

            // Only n and e are used. Other JWK fields, such as kty, use or x5c, are ignored.
            string modulus = (string)key["n"];
            string exponent = (string)key["e"];

            if (string.IsNullOrEmpty(modulus) || string.IsNullOrEmpty(exponent))
            {
                throw new EamValidationException("The matching Entra signing key is missing RSA parameters.");
            }

            // The decoded values are the big-endian bytes that RSA.ImportParameters expects for a
            // public key.
            return new RSAParameters
            {
                Modulus = Base64Url.Decode(modulus),
                Exponent = Base64Url.Decode(exponent)
            };
        }

        private static void VerifySignature(string[] parts, RSAParameters publicKey)
        {
            // The signing input is rebuilt from the original base64url segments rather than from
            // re-serialized JSON. This checks exactly the bytes the issuer signed.
            byte[] signingInput = Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]);
            byte[] signature = Base64Url.Decode(parts[2]);

            using (RSA rsa = RSA.Create())
            {
                rsa.ImportParameters(publicKey);
                // VerifyData returns false on a mismatch instead of throwing, and that result is
                // turned into EamValidationException below.
                bool ok = rsa.VerifyData(signingInput, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);

                if (!ok)
                {
                    throw new EamValidationException("The request object signature could not be verified against Entra's JWKS.");
                }
            }
        }

        /// <summary>
        /// client_id is compared ordinally and case-sensitively. A missing claim reads as null and
        /// never equals the non-blank expected value, so it fails.
        /// </summary>
        private static void ValidateClaims(Newtonsoft.Json.Linq.JObject payload, string expectedClientId)
        {
            string clientId = (string)payload["client_id"];

            if (!string.Equals(clientId, expectedClientId, StringComparison.Ordinal))
            {
                throw new EamValidationException("The request object 'client_id' does not match the expected EAM client id.");
            }

            ValidateLifetime(payload);
        }

        private static void ValidateLifetime(Newtonsoft.Json.Linq.JObject payload)
        {
            // exp is rejected only when strictly in the past, with no allowance for clock skew.
            // With the current time at T, exp = T passes and exp = T-1 fails. A missing exp is not
            // checked.
            long? exp = (long?)payload["exp"];
            if (exp.HasValue && DateTimeOffset.FromUnixTimeSeconds(exp.Value) < DateTimeOffset.UtcNow)
            {
                throw new EamValidationException("The token has expired.");
            }

            long? nbf = (long?)payload["nbf"];
            if (nbf.HasValue)
            {
                // Allow a 5-minute forward skew.
                DateTimeOffset nbfTime = DateTimeOffset.FromUnixTimeSeconds(nbf.Value);
                // nbf may lie up to five minutes ahead. With the current time at T, nbf = T+240
                // passes and nbf = T+360 fails. A missing nbf is skipped.
                if (nbfTime > DateTimeOffset.UtcNow.AddMinutes(5))
                {
                    throw new EamValidationException("The token is not yet valid ('nbf' is in the future).");
                }
            }
        }
    }
}

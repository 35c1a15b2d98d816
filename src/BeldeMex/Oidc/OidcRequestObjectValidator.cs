using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ElsaRix.DirectoryServices.Oidc;
using SyleLioClassLib.Extensions;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;



namespace BeldeMex.Oidc
{
    /// <summary>
    /// Validates a Request Object presented to /authorize (RFC 9101). This validator verifies the JWS
    /// signature against the client's configured <c>tb_oidc_client.request_object_jwks_uri</c>, checks
    /// <c>alg</c>/<c>kid</c>, and validates the inner JWT lifetime. On success the verified inner-JWT
    /// claims are returned as a flat dictionary for the boundary layer to merge onto the
    /// query-string-derived request, with the inner values taking precedence (RFC 9101 §5).
    /// </summary>
    internal static partial class OidcRequestObjectValidator
    {
        private const string SupportedSigningAlg = "RS256";

        /// <summary>
        /// Maximum permitted size of a fetched Request Object, to bound memory and guard against a
        /// misbehaving request_uri endpoint returning a multi-megabyte body.
        /// </summary>
        private const int MaxRequestObjectBytes = 65536;

        /// <summary>
        /// JWKS cache TTL. Reasonable freshness for rotation without a remote call per request.
        /// </summary>
        private static readonly TimeSpan JwksCacheTtl = TimeSpan.FromMinutes(30);

        /// <summary>
        /// HTTP timeout for request_uri and JWKS retrieval.
        /// </summary>
        private static readonly TimeSpan HttpTimeout = TimeSpan.FromSeconds(10);

        private sealed class CachedJwks
        {
            internal CachedJwks(JObject jwks, DateTime expiresUtc)
            {
                Jwks = jwks;
                ExpiresUtc = expiresUtc;
            }

            internal JObject Jwks { get; }

            internal DateTime ExpiresUtc { get; }

            internal bool IsExpired { get { return DateTime.UtcNow >= ExpiresUtc; } }
        }

        private static readonly ConcurrentDictionary<string, CachedJwks> JwksCache = new ConcurrentDictionary<string, CachedJwks>(StringComparer.Ordinal);

        private static readonly HttpClient Http = CreateHttpClient();

        /// <summary>
        /// Resolves and validates the request object. Returns Ok with the verified inner-JWT claims in
        /// <paramref name="claims"/> on success; otherwise an error to be returned via the redirect:
        /// request_not_supported when the client has no JWKS configured, invalid_request_uri when the
        /// request object cannot be resolved, or invalid_request_object when it cannot be verified.
        /// </summary>
        internal static OidcRequestObjectResult Validate(TableOidcClient client, OidcAuthorizeRequest request, out IReadOnlyDictionary<string, string> claims)
        {
            claims = null;

            if (client == null)
            {
                throw new ArgumentNullException("client");
            }

            if (request == null)
            {
                throw new ArgumentNullException("request");
            }

            // A signed Request Object is mandatory; a client with no configured JWKS URI cannot send one.
            if (client.RequestObjectJwksUri.IsNullOrEmpty())
            {
                return OidcRequestObjectResult.RedirectError("request_not_supported", "This client is not configured to send signed request objects.");
            }

            // Resolve the raw JWT either from inline request or by fetching request_uri.
            string encodedRequestObject;
            try
            {
                encodedRequestObject = ResolveRawRequestObject(request);
            }
            catch (OidcRequestObjectException fetchEx)
            {
                SsoUtil.WriteDiagnosticTrace("OidcRequestObjectValidator: request object could not be resolved. " + fetchEx.Message);
                return OidcRequestObjectResult.RedirectError("invalid_request_uri", fetchEx.Message);
            }

            try
            {
                JObject payload = ValidateSignedJwt(encodedRequestObject, client);
                IReadOnlyDictionary<string, string> verifiedClaims = ToClaimDictionary(payload);

                // The request object's client_id (when present) must match the resolved client.
                if (verifiedClaims.TryGetValue("client_id", out string objectClientId) && !objectClientId.IsNullOrEmpty() && !string.Equals(objectClientId, client.ClientId, StringComparison.Ordinal))
                {
                    return OidcRequestObjectResult.RedirectError("invalid_request_object", "The request object client_id does not match the authenticated client.");
                }

                claims = verifiedClaims;
                return OidcRequestObjectResult.Ok();
            }
            catch (OidcRequestObjectException oreEx)
            {
                SsoUtil.WriteDiagnosticTrace("OidcRequestObjectValidator: request object rejected. " + oreEx.Message);
                return OidcRequestObjectResult.RedirectError("invalid_request_object", oreEx.Message);
            }
        }

        private static string ResolveRawRequestObject(OidcAuthorizeRequest request)
        {
            if (!request.RequestObject.IsNullOrEmpty())
            {
                return request.RequestObject;
            }

            // request_uri: fetch over HTTPS only (no file/http). The request object itself is signed,
            // so the integrity guarantee comes from the signature check below, not the transport.
            Uri uri;
            if (!Uri.TryCreate(request.RequestUri, UriKind.Absolute, out uri) || !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            {
                throw new OidcRequestObjectException("The request_uri must be an absolute HTTPS URL.");
            }

            // Use a bounded HttpClient with a 10s timeout and a response-size cap, so a misbehaving
            // request_uri cannot hang the IIS worker thread or buffer unbounded data into memory.
            return FetchRequestUri(uri);
        }

        private static string FetchRequestUri(Uri uri)
        {
            try
            {
                using (var cts = new CancellationTokenSource(HttpTimeout))
                {
                    HttpResponseMessage response = Http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, cts.Token).ConfigureAwait(false).GetAwaiter().GetResult();
                    try
                    {
                        response.EnsureSuccessStatusCode();

                        // Pre-check the declared Content-Length (when present) so we never read a
                        // suspiciously large body.
                        if (response.Content.Headers.ContentLength.HasValue && response.Content.Headers.ContentLength.Value > MaxRequestObjectBytes)
                        {
                            throw new OidcRequestObjectException("The request_uri content exceeds the permitted size.");
                        }

                        string body = response.Content.ReadAsStringAsync().ConfigureAwait(false).GetAwaiter().GetResult();
                        if (body.IsNullOrEmpty() || Encoding.UTF8.GetByteCount(body) > MaxRequestObjectBytes)
                        {
                            throw new OidcRequestObjectException("The request_uri content is empty or exceeds the permitted size.");
                        }

                        return body.Trim();
                    }
                    finally
                    {
                        response.Dispose();
                    }
                }
            }
            catch (OidcRequestObjectException)
            {
                throw;
            }
            catch (Exception fetchEx)
            {
                // The fetch error's detail goes to the trace only; the caller is told no more than that the fetch failed
                SsoUtil.WriteDiagnosticTrace("OidcRequestObjectValidator: request_uri could not be retrieved. " + fetchEx.Message);
                throw new OidcRequestObjectException("The request_uri could not be retrieved.");
            }
        }

        private static JObject ValidateSignedJwt(string jwt, TableOidcClient client)
        {
            string[] segments = jwt.Split('.');
            if (segments.Length != 3)
            {
                throw new OidcRequestObjectException("The request object is not a well-formed JWS (expected 3 segments).");
            }

            JObject header;
            JObject payload;
            try
            {
                header = JObject.Parse(ElsaRix.Encoder.Base64Url.DecodeToString(segments[0]));
                payload = JObject.Parse(ElsaRix.Encoder.Base64Url.DecodeToString(segments[1]));
            }
            catch (Exception decodeEx)
            {
                throw new OidcRequestObjectException("The request object header/payload could not be decoded: " + decodeEx.Message);
            }

            string alg = (string)header["alg"];
            if (!string.Equals(alg, SupportedSigningAlg, StringComparison.Ordinal))
            {
                throw new OidcRequestObjectException("Unsupported request object alg " + alg + "; only RS256 is accepted.");
            }

            string kid = (string)header["kid"];
            if (kid.IsNullOrEmpty())
            {
                throw new OidcRequestObjectException("The request object header is missing a kid.");
            }

            RSAParameters publicKey = GetSigningKey(client.RequestObjectJwksUri, kid);
            VerifySignature(segments, publicKey);
            ValidateLifetime(payload);

            return payload;
        }

        /// <summary>
        /// Returns the cached JWKS for the given URI if it is still inside its TTL window, otherwise
        /// fetches a fresh copy on the calling thread. The cache is keyed by the JWKS URI so a client
        /// repointing theirs takes effect on the next /authorize call. HTTPS-only transport is
        /// enforced inside RefreshJwks.
        /// </summary>
        private static JObject GetJwks(string jwksUri)
        {
            if (JwksCache.TryGetValue(jwksUri, out CachedJwks cached) && !cached.IsExpired)
            {
                return cached.Jwks;
            }

            return RefreshJwks(jwksUri);
        }

        private static JObject RefreshJwks(string jwksUri)
        {
            Uri uri;
            if (!Uri.TryCreate(jwksUri, UriKind.Absolute, out uri) || !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            {
                throw new OidcRequestObjectException("The client Request Object JWKS URI must be an absolute HTTPS URL.");
            }

            try
            {
                // Synchronous bridge from the sync ASP.NET boundary into the async HttpClient;
                // ConfigureAwait(false) avoids deadlocking on the SynchronizationContext in classic ASP.NET.
                string jwksJson = Http.GetStringAsync(uri).ConfigureAwait(false).GetAwaiter().GetResult();
                JObject fetched = JObject.Parse(jwksJson);
                JwksCache[jwksUri] = new CachedJwks(fetched, DateTime.UtcNow.Add(JwksCacheTtl));
                return fetched;
            }
            catch (OidcRequestObjectException)
            {
                throw;
            }
            catch (Exception fetchEx)
            {
                throw new OidcRequestObjectException("The client JWKS could not be retrieved from " + jwksUri + ": " + fetchEx.Message);
            }
        }

        private static void VerifySignature(string[] parts, RSAParameters publicKey)
        {
            byte[] signingInput = Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]);
            byte[] signature;
            try
            {
                signature = ElsaRix.Encoder.Base64Url.Decode(parts[2]);
            }
            catch (Exception decodeEx)
            {
                throw new OidcRequestObjectException("The request object signature is not valid Base64Url: " + decodeEx.Message);
            }

            using (RSA rsa = RSA.Create())
            {
                rsa.ImportParameters(publicKey);
                bool valid = rsa.VerifyData(signingInput, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                if (!valid)
                {
                    throw new OidcRequestObjectException("The request object signature could not be verified against the client JWKS.");
                }
            }
        }

        private static void ValidateLifetime(JObject payload)
        {
            // RFC 7519: exp/nbf are NumericDate. A missing exp is tolerated here (some clients omit it),
            // but a present-and-past exp or a future nbf is rejected.
            long? exp = (long?)payload["exp"];
            if (exp.HasValue && DateTimeOffset.FromUnixTimeSeconds(exp.Value) < DateTimeOffset.UtcNow)
            {
                throw new OidcRequestObjectException("The request object has expired.");
            }

            long? nbf = (long?)payload["nbf"];
            if (nbf.HasValue && DateTimeOffset.FromUnixTimeSeconds(nbf.Value) > DateTimeOffset.UtcNow.AddMinutes(5))
            {
                throw new OidcRequestObjectException("The request object is not yet valid (nbf is in the future).");
            }
        }

        private static IReadOnlyDictionary<string, string> ToClaimDictionary(JObject payload)
        {
            var result = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (JProperty property in payload.Properties())
            {
                if (property.Value == null || property.Value.Type == JTokenType.Null)
                {
                    continue;
                }

                result[property.Name] = property.Value.Type == JTokenType.String ? (string)property.Value : property.Value.ToString(Formatting.None);
            }

            return result;
        }

        private static HttpClient CreateHttpClient()
        {
            return new HttpClient
            {
                Timeout = HttpTimeout,
                MaxResponseContentBufferSize = MaxRequestObjectBytes
            };
        }
    }

    internal sealed class OidcRequestObjectException : Exception
    {
        internal OidcRequestObjectException(string message) : base(message)
        {
        }
    }

    internal sealed class OidcRequestObjectResult
    {
        private OidcRequestObjectResult()
        {
        }

        internal bool IsValid { get; private set; }

        internal string ErrorCode { get; private set; }

        internal string ErrorDescription { get; private set; }

        internal static OidcRequestObjectResult Ok()
        {
            return new OidcRequestObjectResult { IsValid = true };
        }

        internal static OidcRequestObjectResult RedirectError(string errorCode, string description)
        {
            return new OidcRequestObjectResult { ErrorCode = errorCode, ErrorDescription = description };
        }
    }
}

using ElsaRix.DirectoryServices.Oidc;
using SyleLioClassLib.Database;
using SyleLioClassLib.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;



namespace BeldeMex.Oidc
{
    /// <summary>
    /// Validates the /authorize request parameters against the registered client.
    /// </summary>
    internal static class OidcClientValidator
    {
        internal const string SupportedCodeChallengeMethod = "S256";
        private const string AuthorizationCodeGrant = "authorization_code";

        /// <summary>
        /// Loads the client by client_id and performs Tier 1 validation: it must exist, be enabled,
        /// and the redirect_uri must match one of the registered values exactly. No redirect back to
        /// the client occurs until the redirect_uri has been positively matched, so a bad client_id or
        /// redirect_uri fails closed rather than echoing an error status to the registered callback.
        /// Once the redirect_uri has been matched, <paramref name="client"/> holds the resolved client
        /// and the Tier 2 checks decide the result; otherwise it is null.
        /// </summary>
        internal static OidcClientValidationResult Validate(int partnerId, string clientId, string redirectUri, string responseType, string scope, string codeChallenge, string codeChallengeMethod, string nonce, out TableOidcClient client)
        {
            client = null;

            if (clientId.IsNullOrEmpty())
            {
                return OidcClientValidationResult.FailClosedError("The client_id is missing.");
            }

            TableOidcClient loaded = LoadClient(partnerId, clientId);
            if (loaded == null)
            {
                return OidcClientValidationResult.FailClosedError("Unknown client_id '" + clientId + "'.");
            }

            if (!loaded.Enabled)
            {
                return OidcClientValidationResult.FailClosedError("The client '" + clientId + "' is disabled.");
            }

            if (redirectUri.IsNullOrEmpty())
            {
                return OidcClientValidationResult.FailClosedError("The redirect_uri is missing.");
            }

            if (!IsRedirectUriRegistered(loaded, redirectUri))
            {
                return OidcClientValidationResult.FailClosedError("The redirect_uri '" + redirectUri + "' is not registered for client '" + clientId + "'.");
            }

            client = loaded;
            return ValidateLoadedClient(loaded, responseType, scope, codeChallenge, codeChallengeMethod, nonce);
        }

        /// <summary>
        /// Tier 2 validation: the per-client OAuth checks that happen after the redirect_uri has been
        /// positively matched. A failure here must be returned to the client via the validated
        /// redirect_uri (RFC 6749 s4.1.2.1), not as an opaque error page.
        /// </summary>
        internal static OidcClientValidationResult ValidateLoadedClient(TableOidcClient loaded, string responseType, string scope, string codeChallenge, string codeChallengeMethod, string nonce)
        {
            if (!string.Equals(responseType, "code", StringComparison.Ordinal))
            {
                return OidcClientValidationResult.RedirectError("unsupported_response_type", "Only response_type=code is supported.");
            }

            if (!IsGrantAllowed(loaded, AuthorizationCodeGrant))
            {
                return OidcClientValidationResult.RedirectError("unauthorized_client", "The client is not permitted to use the authorization_code grant.");
            }

            string scopeError = ValidateScopes(loaded, scope);
            if (scopeError != null)
            {
                return OidcClientValidationResult.RedirectError("invalid_scope", scopeError);
            }

            string pkceError = ValidatePkce(loaded, codeChallenge, codeChallengeMethod);
            if (pkceError != null)
            {
                return OidcClientValidationResult.RedirectError("invalid_request", pkceError);
            }

            if (loaded.FapiMode && nonce.IsNullOrEmpty())
            {
                return OidcClientValidationResult.RedirectError("invalid_request", "A nonce is required for this client.");
            }

            return OidcClientValidationResult.Ok();
        }

        /// <summary>
        /// Looks up an enabled client by client_id. Returns null if the lookup fails or the client is
        /// missing/disabled.
        /// </summary>
        internal static TableOidcClient TryLoadEnabledClient(int partnerId, string clientId)
        {
            if (clientId.IsNullOrEmpty())
            {
                return null;
            }

            TableOidcClient client = LoadClient(partnerId, clientId);
            return (client != null && client.Enabled) ? client : null;
        }

        private static TableOidcClient LoadClient(int partnerId, string clientId)
        {
            Connection conn = new Connection();
            try
            {
                if (!conn.Connect(false))
                {
                    SsoUtil.WriteDiagnosticTrace("OidcClientValidator: database connect failed. " + conn.GetLastError());
                    return null;
                }

                conn.OpenConnection();
                InterfaceOidcClient iface = new InterfaceOidcClient();
                return iface.GetOidcClientByClientId(conn, partnerId, clientId);
            }
            catch (Exception ex)
            {
                SsoUtil.WriteDiagnosticTrace(string.Format("OidcClientValidator: exception loading client '{0}' for partnerId={1}. {2}", clientId, partnerId, ex.Message));
                return null;
            }
            finally
            {
                conn.CloseConnection();
                conn.Dispose();
            }
        }

        private static bool IsRedirectUriRegistered(TableOidcClient client, string redirectUri)
        {
            return SplitList(client.RedirectUris).Any(uri => string.Equals(uri, redirectUri, StringComparison.Ordinal));
        }

        private static bool IsGrantAllowed(TableOidcClient client, string grant)
        {
            List<string> allowed = SplitList(client.AllowedGrantTypes);
            if (allowed.Count == 0)
            {
                // Defence-in-depth: a client with no configured grant set is treated as authorization_code only.
                return string.Equals(grant, AuthorizationCodeGrant, StringComparison.Ordinal);
            }

            return allowed.Any(g => string.Equals(g, grant, StringComparison.Ordinal));
        }

        private static string ValidateScopes(TableOidcClient client, string scope)
        {
            // RFC 6749 s3.3: scope tokens are space-delimited.
            string[] requestedScopes = (scope ?? string.Empty).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

            if (!requestedScopes.Contains("openid", StringComparer.Ordinal))
            {
                return "The 'openid' scope is required.";
            }

            List<string> allowed = SplitList(client.AllowedScopes);
            if (allowed.Count > 0)
            {
                string disallowed = requestedScopes.FirstOrDefault(s => !allowed.Contains(s, StringComparer.Ordinal));
                if (disallowed != null)
                {
                    return "The scope '" + disallowed + "' is not allowed for this client.";
                }
            }

            return null;
        }

        private static string ValidatePkce(TableOidcClient client, string codeChallenge, string codeChallengeMethod)
        {
            if (codeChallenge.IsNullOrEmpty())
            {
                return (client.RequirePkce || client.FapiMode) ? "PKCE is required: a code_challenge must be supplied." : null;
            }

            if (!string.Equals(codeChallengeMethod, SupportedCodeChallengeMethod, StringComparison.Ordinal))
            {
                return "Unsupported code_challenge_method; only S256 is supported.";
            }

            return null;
        }

        private static List<string> SplitList(string value)
        {
            if (value.IsNullOrEmpty())
            {
                return new List<string>();
            }

            return value.Split(new[] { ' ', '\t', '\r', '\n', ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(v => v.Trim())
                .Where(v => v.Length > 0)
                .ToList();
        }
    }

    /// <summary>
    /// Holds the result of validating the /authorize request parameters against the registered client.
    /// When FailClosed is true the request parameters themselves are unsafe and no redirect may occur
    /// (RFC 6749 s4.1.2.1): the IdP must respond with a plain error page instead.
    /// </summary>
    internal sealed class OidcClientValidationResult
    {
        private OidcClientValidationResult()
        {
        }

        internal bool IsValid { get; private set; }

        /// <summary>
        /// True when the request parameters are unsafe to echo back to the client (bad client_id or
        /// redirect_uri). The caller must render an error page and must NOT issue any redirect as
        /// it does not yet trust the supplied redirect_uri verbatim (RFC 6749 s4.1.2.1).
        /// </summary>
        internal bool FailClosed { get; private set; }

        internal string ErrorCode { get; private set; }

        internal string ErrorDescription { get; private set; }

        internal static OidcClientValidationResult Ok()
        {
            return new OidcClientValidationResult { IsValid = true };
        }

        internal static OidcClientValidationResult FailClosedError(string description)
        {
            return new OidcClientValidationResult
            {
                FailClosed = true,
                ErrorCode = "invalid_request",
                ErrorDescription = description
            };
        }

        internal static OidcClientValidationResult RedirectError(string errorCode, string description)
        {
            return new OidcClientValidationResult
            {
                ErrorCode = errorCode,
                ErrorDescription = description
            };
        }
    }

    /// <summary>
    /// A parsed /OIDC/authorize request (RFC 6749 s4.1.1). Parameters may come from the query string
    /// or, for signed request objects, from a merged JWT claim set (RFC 9101).
    /// </summary>
    internal sealed class OidcAuthorizeRequest
    {
        internal string ClientId { get; set; }

        internal string RedirectUri { get; set; }

        internal string ResponseType { get; set; }

        internal string Scope { get; set; }

        internal string State { get; set; }

        internal string Nonce { get; set; }

        internal string CodeChallenge { get; set; }

        internal string CodeChallengeMethod { get; set; }

        internal string Prompt { get; set; }

        internal string MaxAge { get; set; }

        internal string AcrValues { get; set; }

        internal string Claims { get; set; }

        internal string RequestObject { get; set; }

        internal string RequestUri { get; set; }

        internal bool HasRequestObject
        {
            get { return !RequestObject.IsNullOrEmpty() || !RequestUri.IsNullOrEmpty(); }
        }

        internal static OidcAuthorizeRequest FromHttpRequest(System.Web.HttpRequest request)
        {
            if (request == null)
            {
                throw new ArgumentNullException("request");
            }

            return new OidcAuthorizeRequest
            {
                ClientId = request["client_id"],
                RedirectUri = request["redirect_uri"],
                ResponseType = request["response_type"],
                Scope = request["scope"],
                State = request["state"],
                Nonce = request["nonce"],
                CodeChallenge = request["code_challenge"],
                CodeChallengeMethod = request["code_challenge_method"],
                Prompt = request["prompt"],
                MaxAge = request["max_age"],
                AcrValues = request["acr_values"],
                Claims = request["claims"],
                RequestObject = request["request"],
                RequestUri = request["request_uri"]
            };
        }

        /// <summary>
        /// Overlays validated Request Object claims onto this (query-string-derived) request. Per
        /// RFC 9101, parameters carried within the request object take precedence over the equivalent
        /// query-string parameters.
        /// </summary>
        internal void MergeRequestObjectClaims(IReadOnlyDictionary<string, string> claims)
        {
            if (claims == null)
            {
                return;
            }

            Overlay(claims, "client_id", value => ClientId = value);
            Overlay(claims, "redirect_uri", value => RedirectUri = value);
            Overlay(claims, "response_type", value => ResponseType = value);
            Overlay(claims, "scope", value => Scope = value);
            Overlay(claims, "state", value => State = value);
            Overlay(claims, "nonce", value => Nonce = value);
            Overlay(claims, "code_challenge", value => CodeChallenge = value);
            Overlay(claims, "code_challenge_method", value => CodeChallengeMethod = value);
            Overlay(claims, "prompt", value => Prompt = value);
            Overlay(claims, "max_age", value => MaxAge = value);
            Overlay(claims, "acr_values", value => AcrValues = value);
            Overlay(claims, "claims", value => Claims = value);
        }

        private static void Overlay(IReadOnlyDictionary<string, string> claims, string key, Action<string> assign)
        {
            string value;
            if (claims.TryGetValue(key, out value) && !value.IsNullOrEmpty())
            {
                assign(value);
            }
        }
    }
}

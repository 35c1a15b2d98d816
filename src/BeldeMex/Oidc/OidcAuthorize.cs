/*
 * Validates an incoming OIDC authorize request for a tenant domain, then sends the browser either
 * to the SSO login page or straight to the callback page. Page_Load runs its checks in a fixed
 * order: per-caller throttling, domain presence, tenant resolution, the optional signed request
 * object, client validation, and then prompt and max_age. Errors found before the redirect_uri has
 * been validated are written as plain-text responses. Later errors go back to the redirect_uri as
 * error, state and iss query parameters. An accepted request is stored as an OidcAuthContext in
 * the session, where OidcCallback reads it; the return URL, login state and auth instant session
 * slots are shared with the login and callback pages.
 */
using System;
using System.Collections.Generic;
using System.Text;
using SyleLioClassLib;
using SyleLioClassLib.Models;
using SyleLioClassLib.Database;
using SyleLioClassLib.Extensions;

namespace BeldeMex.Oidc
{
    /// <summary>
    /// Holds the validated OIDC authorize request across the SSOLogin.aspx redirect so that
    /// OidcCallback.aspx can rebuild the response-level authorize context once an MFA session is established.
    /// </summary>
    internal sealed class OidcAuthContext
    {
        /// <summary>
        /// Page_Load clears this slot at the start of every authorize request and fills it only
        /// after all validation passes. OidcCallback clears it once a code has been stored, so each
        /// context yields at most one code.
        /// </summary>
        internal const string SessionKey = "OidcAuthContext";
        // Stamped at the moment of MFA completion; consumed as the OIDC auth_time so it
        // reflects the actual login rather than the time the code is minted.
        internal const string AuthInstantSessionKey = "OidcAuthInstant";

        /// <summary>
        /// A session id (sid) generated once after MFA and stored in the session across
        /// token issuances. It stays constant for the entire authentication session so that
        /// front- and back-channel logout can target the specific session.
        /// </summary>
        internal const string SessionIdSessionKey = "OidcSessionId";

        internal string Domain { get; set; }
        internal int PartnerId { get; set; }
        internal string Issuer { get; set; }
        /// <summary>
        /// Holds the client id as returned by OidcClientValidator, not the raw request value.
        /// </summary>
        internal string ClientId { get; set; }
        internal string RedirectUri { get; set; }
        internal string Scope { get; set; }
        internal string State { get; set; }
        internal string Nonce { get; set; }
        internal string CodeChallenge { get; set; }
        internal string CodeChallengeMethod { get; set; }
        internal string Prompt { get; set; }
        /// <summary>
        /// Parsed max_age in seconds, or null when the request did not send one.
        /// </summary>
        internal int? MaxAge { get; set; }
        internal string AcrValues { get; set; }
        internal string Claims { get; set; }
        /// <summary>
        /// Page_Load leaves this false. OidcCallback skips its consent lookup only when it is true.
        /// </summary>
        internal bool ConsentGranted { get; set; }
    }

    /// <summary>
    /// Entry-point for the OIDC authorization code flow.
    /// </summary>
    public class OidcAuthorize : spCommonPage
    {
        /// <summary>
        /// Upper bound passed to OidcRateLimiter.IsAllowed for one caller key; a request over the
        /// bound gets a plain 429.
        /// </summary>
        private const int AuthorizeRequestsPerMinuteLimit = 30;

        /// <summary>
        /// Any failure ends the request with either a plain-text status or an error redirect, and
        /// nothing is written to the context slot. Only the final branch stores a context and
        /// redirects onward.
        /// </summary>
        protected void Page_Load(object sender, EventArgs e)
        {
            SsoUtil.WriteDiagnosticTrace("OidcAuthorize.aspx: Page_Load Entry");

            string domain = RouteHelper.GetDomainParameter(Request, Page.RouteData);
            string callerIp = GetCallingIpAddress();

            // The key combines caller IP and domain, so one IP is throttled separately per tenant.
            // This check runs before the domain is validated, so requests with an empty domain are
            // still counted, under "authorize|".
            if (!OidcRateLimiter.IsAllowed(OidcRateLimiter.BuildCallerKey(callerIp, $"authorize|{domain}"), AuthorizeRequestsPerMinuteLimit))
            {
                SsoUtil.WriteDiagnosticTrace($"OidcAuthorize.aspx: rate limit exceeded for domain={domain} ip={callerIp}.");
                WriteOidcAudit(SyleLioClassLib.Constants.AuditResultCode.ApiAccessViolation,
                    SyleLioClassLib.Constants.AuditSeverity.High,
                    $"OIDC authorize request throttled for domain '{domain}'.",
                    $"Domain={domain}|ClientIP={callerIp}");
                WriteError(429, "Too many requests. Please retry later.");
                return;
            }

            if (domain.IsNullOrEmpty())
            {
                SsoUtil.WriteDiagnosticTrace("OidcAuthorize.aspx: domain missing from authorize request.");
                WriteOidcAudit(SyleLioClassLib.Constants.AuditResultCode.ApiAccessViolation,
                    SyleLioClassLib.Constants.AuditSeverity.High,
                    "OIDC authorize request rejected: domain missing.",
                    "(none)");
                WriteError(400, "The domain is missing from the authorize request.");
                return;
            }

            // Unknown tenants stop here with 404, before any client lookup or session change.
            if (!OidcEndpointHelper.TryResolvePartnerId(domain, out int partnerId))
            {
                SsoUtil.WriteDiagnosticTrace("OidcAuthorize.aspx: unknown tenant domain=" + domain);
                WriteOidcAudit(SyleLioClassLib.Constants.AuditResultCode.PartnerNotFound,
                    SyleLioClassLib.Constants.AuditSeverity.High,
                    $"OIDC authorize request rejected: unknown tenant domain '{domain}'.",
                    $"Domain={domain}");
                WriteError(404, $"Unknown tenant domain '{domain}'.");
                return;
            }

            // Dropping the previous context means a request that fails below cannot leave an
            // earlier client's parameters for OidcCallback to issue a code against.
            Session[OidcAuthContext.SessionKey] = null;
            // The MFA return URL is single-use: clear it here so an authorize request that
            // skips the MFA step (existing session, prompt=none, SAML routing) can never be
            // hijacked into a stale code-issuing redirect by a later plain SSO login.
            if (string.Equals(Session["ReturnURL"] as string, "~/Oidc/OidcCallback.aspx", StringComparison.OrdinalIgnoreCase))
            {
                Session["ReturnURL"] = null;
            }

            // Builds the request from the HTTP request. The parameter locals below are read from
            // this object after any request-object merge.
            var request = OidcAuthorizeRequest.FromHttpRequest(Request);
            // The client is loaded before request-object verification because the validator needs
            // it. A null result is fatal only when a request object is present.
            var preRequestObjectResolution = OidcClientValidator.TryLoadEnabledClient(partnerId, request.ClientId);

            if (request.HasRequestObject)
            {
                if (preRequestObjectResolution == null)
                {
                    SsoUtil.WriteDiagnosticTrace("OidcAuthorize.aspx: request object supplied but client could not be resolved for domain=" + domain + ".");
                    WriteOidcAudit(SyleLioClassLib.Constants.AuditResultCode.ApiAccessViolation,
                        SyleLioClassLib.Constants.AuditSeverity.High,
                        $"OIDC authorize request object rejected (unknown client) for domain '{domain}'.",
                        $"Domain={domain}|ClientId={request.ClientId}|ClientIP={GetCallingIpAddress()}");
                    WriteError(400, "The client could not be resolved for the supplied request object.");
                    return;
                }

                // verifiedClaims is merged into request only when the result is valid.
                var requestObjectResult = OidcRequestObjectValidator.Validate(
                    preRequestObjectResolution, request, out IReadOnlyDictionary<string, string> verifiedClaims);
                if (!requestObjectResult.IsValid)
                {
                    SsoUtil.WriteDiagnosticTrace($"OidcAuthorize.aspx: request object rejected '{requestObjectResult.ErrorCode}' for domain={domain}. {requestObjectResult.ErrorDescription}");
                    WriteOidcAudit(SyleLioClassLib.Constants.AuditResultCode.ApiAccessViolation,
                        SyleLioClassLib.Constants.AuditSeverity.High,
                        $"OIDC authorize request object rejected for domain '{domain}': {requestObjectResult.ErrorCode} - {requestObjectResult.ErrorDescription}",
                        $"Domain={domain}|ClientId={request.ClientId}");
                    // The raw redirect_uri is not yet checked by the client validator, so the
                    // error is written directly instead of redirected.
                    WriteError(400, requestObjectResult.ErrorDescription);
                    return;
                }

                // After this merge, client_id, redirect_uri, scope and the other values read below
                // come from the request object as well as the query.
                request.MergeRequestObjectClaims(verifiedClaims);
            }
            else if (preRequestObjectResolution != null && preRequestObjectResolution.FapiMode)
            {
                // A FAPI client must always use a signed request object; plain query
                // parameters are never acceptable for it.
                SsoUtil.WriteDiagnosticTrace($"OidcAuthorize.aspx: FAPI client '{request.ClientId}' sent no signed request object for domain={domain}.");
                WriteOidcAudit(SyleLioClassLib.Constants.AuditResultCode.ApiAccessViolation,
                    SyleLioClassLib.Constants.AuditSeverity.High,
                    $"OIDC authorize request rejected for domain '{domain}': a signed request object is required for this client.",
                    $"Domain={domain}|ClientId={request.ClientId}");
                WriteError(400, "A signed request object is required for this client.");
                return;
            }

            string clientId     = request.ClientId;
            string redirectUri  = request.RedirectUri;
            string responseType = request.ResponseType;
            string scope        = request.Scope;
            string state        = request.State;
            string nonce        = request.Nonce;
            string codeChallenge        = request.CodeChallenge;
            string codeChallengeMethod  = request.CodeChallengeMethod;
            string prompt       = request.Prompt;
            string maxAge       = request.MaxAge;
            string acrValues    = request.AcrValues;

            SsoUtil.WriteDiagnosticTrace($"OidcAuthorize.aspx: domain={domain} partnerId={partnerId} method={Request.HttpMethod} "
                + $"client_id={clientId} response_type={responseType} scope={scope} redirect_uri={redirectUri} "
                + $"code_challenge_method={codeChallengeMethod} hasChallenge={!codeChallenge.IsNullOrEmpty()} hasState={!state.IsNullOrEmpty()} "
                + $"hasRequestObject={request.HasRequestObject}.");

            // Step 1 – client/redirect_uri/response_type/scope validation (fail-closed before redirect_uri is trusted).
            var clientResult = OidcClientValidator.Validate(
                partnerId, clientId, redirectUri, responseType, scope, codeChallenge, codeChallengeMethod, nonce,
                out var client);

            // A fail-closed result means the redirect_uri cannot be used, so the error goes to the
            // browser directly.
            if (clientResult.FailClosed)
            {
                SsoUtil.WriteDiagnosticTrace($"OidcAuthorize.aspx: fail-closed validation error for domain={domain}. {clientResult.ErrorDescription}");
                WriteOidcAudit(SyleLioClassLib.Constants.AuditResultCode.ApiAccessViolation,
                    SyleLioClassLib.Constants.AuditSeverity.High,
                    $"OIDC authorize request rejected (fail closed) for domain '{domain}': {clientResult.ErrorDescription}",
                    $"Domain={domain}|ClientId={clientId}|ClientIP={GetCallingIpAddress()}");
                WriteError(400, clientResult.ErrorDescription);
                return;
            }

            // From here on the redirect_uri has passed validation, so OAuth errors are returned to
            // the client through it.
            if (!clientResult.IsValid)
            {
                SsoUtil.WriteDiagnosticTrace($"OidcAuthorize.aspx: redirectable OAuth error '{clientResult.ErrorCode}' for domain={domain}. {clientResult.ErrorDescription}");
                WriteOidcAudit(SyleLioClassLib.Constants.AuditResultCode.ApiAccessViolation,
                    SyleLioClassLib.Constants.AuditSeverity.High,
                    $"OIDC authorize request rejected for domain '{domain}': {clientResult.ErrorCode} - {clientResult.ErrorDescription}",
                    $"Domain={domain}|ClientId={clientId}");
                RedirectError(redirectUri, clientResult.ErrorCode, clientResult.ErrorDescription, state);
                return;
            }

            // Step 2 – OIDC prompt / max_age handling.
            if (!TryParsePrompt(prompt, out HashSet<string> promptValues, out string promptError))
            {
                SsoUtil.WriteDiagnosticTrace($"OidcAuthorize.aspx: invalid prompt '{prompt}' for domain={domain}.");
                RedirectError(redirectUri, "invalid_request", promptError, state);
                return;
            }

            // Example: "0" parses as 0 and forces re-authentication below; "-5" or "abc" redirects
            // with invalid_request.
            if (!TryParseMaxAge(maxAge, out int? maxAgeSeconds, out string maxAgeError))
            {
                SsoUtil.WriteDiagnosticTrace($"OidcAuthorize.aspx: invalid max_age '{maxAge}' for domain={domain}.");
                RedirectError(redirectUri, "invalid_request", maxAgeError, state);
                return;
            }

            // authInstant comes back even when the session is not authenticated; it feeds only the
            // max_age comparison.
            bool hasAuthenticatedSession = HasAuthenticatedSession(out DateTime? sessionAuthInstant);
            // Re-authentication is forced by prompt=login or by an expired max_age. For example,
            // max_age=300 with the last login 400 seconds ago gives true. A missing auth instant
            // also gives true.
            bool forceReauthentication = promptValues.Contains("login")
                || (maxAgeSeconds.HasValue && IsSessionOlderThanMaxAge(sessionAuthInstant, maxAgeSeconds.Value));

            // prompt=none forbids showing UI. With no session the error is login_required; with a
            // session that must be refreshed it is interaction_required.
            if (promptValues.Contains("none") && (!hasAuthenticatedSession || forceReauthentication))
            {
                string errorCode = !hasAuthenticatedSession
                    ? "login_required"
                    : "interaction_required";
                SsoUtil.WriteDiagnosticTrace($"OidcAuthorize.aspx: prompt=none but interaction required ({errorCode}) for domain={domain}.");
                WriteOidcAudit(SyleLioClassLib.Constants.AuditResultCode.ApiAccessViolation,
                    SyleLioClassLib.Constants.AuditSeverity.Low,
                    $"OIDC authorize prompt=none could not complete silently for domain '{domain}': {errorCode}.",
                    $"Domain={domain}|ClientId={clientId}");
                RedirectError(redirectUri, errorCode, "Interactive authentication is required but prompt=none was set.", state);
                return;
            }

            // The context keeps the raw prompt string and the parsed max_age. It is written to the
            // session only after every check above has passed.
            var context = new OidcAuthContext
            {
                Domain               = domain,
                PartnerId            = partnerId,
                Issuer               = OidcEndpointHelper.GetIssuer(ssoWebUtil.GetSiteRootUrl(), domain),
                // Persist the canonical client-id form so the code exchange compares like-for-like.
                ClientId             = client.ClientId,
                RedirectUri          = redirectUri,
                Scope                = scope,
                State                = state,
                Nonce                = nonce,
                CodeChallenge        = codeChallenge,
                CodeChallengeMethod  = codeChallengeMethod,
                Prompt               = prompt,
                MaxAge               = maxAgeSeconds,
                AcrValues            = acrValues,
                Claims               = request.Claims
            };
            // OidcCallback reads this slot whether it is reached after SSOLogin.aspx or directly.
            Session[OidcAuthContext.SessionKey] = context;

            // This path clears the login state and sets the callback as the post-login return URL.
            if (forceReauthentication || !hasAuthenticatedSession)
            {
                // Start a fresh MFA flow; OidcCallback.aspx resumes once authentication completes.
                // Clear any leftover login state so the login's auth_time and authentication
                // methods are recorded afresh for the tokens minted after MFA.
                Session[spSession.SESSION_CONST] = null;
                // Clearing the authentication methods and the auth instant makes the callback
                // stamp a new auth_time and derive acr and amr from the new login only.
                Session["SsoAuthMethods"] = null;
                // Uses the same key as OidcAuthContext.AuthInstantSessionKey.
                Session["OidcAuthInstant"] = null;
                // The login page returns here after MFA. The check near the top of Page_Load
                // removes this value on the next authorize request if it is still set.
                Session["ReturnURL"] = "~/Oidc/OidcCallback.aspx";

                SsoUtil.WriteDiagnosticTrace($"OidcAuthorize.aspx: context stashed for domain={domain} client_id={client.ClientId}. Fresh MFA required (reauth={forceReauthentication}). Redirecting to SSOLogin.aspx. Page_Load Exit");
                // Passing false does not end the response, so Page_Load simply returns after this
                // call.
                Response.Redirect("~/SSOLogin.aspx", false);
            }
            else
            {
                SsoUtil.WriteDiagnosticTrace($"OidcAuthorize.aspx: existing MFA session reused for domain={domain} client_id={client.ClientId}. Redirecting to OidcCallback.aspx. Page_Load Exit");
                // An existing session that passed OTP and needs no re-authentication goes straight
                // to code issuance.
                Response.Redirect("~/Oidc/OidcCallback.aspx", false);
            }
        }

        /// <summary>
        /// Parses the OIDC prompt parameter into its set of space-delimited values.
        /// Returns true for an absent prompt (an empty set). Returns false with
        /// <paramref name="error"/> when a value is unrecognised or when "none" is
        /// mixed with any other value.
        /// </summary>
        internal static bool TryParsePrompt(string prompt, out HashSet<string> values, out string error)
        {
            // Comparison is ordinal, so "Login" is rejected as unsupported. Repeated values
            // collapse: "login login" yields one entry.
            var result = new HashSet<string>(StringComparer.Ordinal);
            values = result;
            error = null;

            if (prompt.IsNullOrEmpty())
            {
                return true;
            }

            // Only spaces separate values; runs of spaces produce no empty entries.
            foreach (string value in prompt.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (value != "none" && value != "login"
                    && value != "consent" && value != "select_account")
                {
                    error = $"Unsupported prompt value '{value}'.";
                    return false;
                }
                result.Add(value);
            }

            // Example: "none login" fails. "none none" collapses to one entry and is accepted.
            if (result.Contains("none") && result.Count > 1)
            {
                error = "prompt=none must not be combined with other prompt values.";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Parses the OIDC max_age parameter. Returns true for an absent parameter (null value).
        /// Returns false with <paramref name="error"/> when the value is not a non-negative integer.
        /// </summary>
        internal static bool TryParseMaxAge(string raw, out int? maxAge, out string error)
        {
            maxAge = null;
            error = null;

            if (raw.IsNullOrEmpty())
            {
                return true;
            }

            // Rejects negatives, non-numeric text and values beyond int range.
            if (!int.TryParse(raw, out int parsed) || parsed < 0)
            {
                error = "max_age must be a non-negative number of seconds.";
                return false;
            }

            maxAge = parsed;
            return true;
        }

        /// <summary>
        /// Authenticated means a current user exists and OTP has been validated; the auth instant
        /// is read separately from its own slot.
        /// </summary>
        private bool HasAuthenticatedSession(out DateTime? authInstant)
        {
            authInstant = Session[OidcAuthContext.AuthInstantSessionKey] as DateTime?;
            var session = Session[spSession.SESSION_CONST] as spSession;
            return session?.CurrentUser != null && session.OtpValidated;
        }

        /// <summary>
        /// True when the tracked authentication moment is missing or older than
        /// <paramref name="maxAgeSeconds"/> and a fresh authentication is required.
        /// </summary>
        internal static bool IsSessionOlderThanMaxAge(DateTime? authInstant, int maxAgeSeconds)
        {
            if (!authInstant.HasValue) { return true; }
            // Example: last login 10 minutes ago with maxAgeSeconds = 300 gives 600 s > 300 s, so
            // true. A difference exactly equal to the limit gives false.
            return DateTime.UtcNow.Subtract(authInstant.Value) > TimeSpan.FromSeconds(maxAgeSeconds);
        }

        private void RedirectError(string redirectUri, string errorCode, string errorDescription, string state)
        {
            string separator = redirectUri.IndexOf('?') >= 0 ? "&" : "?";
            var sb = new StringBuilder(redirectUri);
            sb.Append(separator);
            sb.Append("error=").Append(System.Web.HttpUtility.UrlEncode(errorCode));
            if (!errorDescription.IsNullOrEmpty())
                sb.Append("&error_description=").Append(System.Web.HttpUtility.UrlEncode(errorDescription));
            if (!state.IsNullOrEmpty())
                sb.Append("&state=").Append(System.Web.HttpUtility.UrlEncode(state));

            // RFC 9207: advertise which authorization server returned this response
            string domain = RouteHelper.GetDomainParameter(Request, Page.RouteData);
            // The issuer is derived from the route domain. It is left out when the route has no
            // domain.
            if (!domain.IsNullOrEmpty())
            {
                string issuer = OidcEndpointHelper.GetIssuer(ssoWebUtil.GetSiteRootUrl(), domain);
                sb.Append("&iss=").Append(System.Web.HttpUtility.UrlEncode(issuer));
            }

            // Passing false returns control to the caller, which then returns from Page_Load.
            Response.Redirect(sb.ToString(), false);
        }

        private void WriteError(int statusCode, string message)
        {
            // Clears anything already buffered, so only this status and text reach the client.
            // Response.End then stops further page processing.
            Response.Clear();
            Response.StatusCode = statusCode;
            Response.ContentType = "text/plain";
            Response.Write(message);
            Response.End();
        }

        private void WriteOidcAudit(SyleLioClassLib.Constants.AuditResultCode result,
            SyleLioClassLib.Constants.AuditSeverity severity, string message, string requestData)
        {
            // No user is passed, because the audit can run before any session user is known.
            SsoUtil.WriteLogInfo(null, null, SsoUtil.SsoInitiator.SP, result, severity, message, requestData, this);
        }
    }
}

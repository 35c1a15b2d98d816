using System;
using SyleLioClassLib;
using SyleLioClassLib.Models;
using SyleLioClassLib.Constants;
using SyleLioClassLib.Extensions;
using SyleLioClassLib.Services.Audit;
using SyleLioClassLib.Utility;
using ElsaRix.DirectoryServices.EntraId.Eam;

namespace BeldeMex.Eam
{
    /// <summary>
    /// Microsoft Entra ID External Authentication Methods (EAM) — inbound endpoint.
    /// Entra ID redirects the browser here with the Request Object JWT or with the
    /// request parameters plus an id_token_hint. This handler validates the request
    /// against the domain's configuration, stashes the validated context in the
    /// session, and hands off to the login flow (<c>~/SSOLogin.aspx</c>). Once the
    /// user is authenticated the login flow returns to <c>~/Eam/EamCallback.aspx</c>.
    /// </summary>
    public class EamAuthorize : spCommonPage
    {
        /// <summary>
        /// Mono's System.Web has no task-based PageAsyncTask, so the work runs on the request
        /// thread, which waits for the token validation.
        /// </summary>
        protected void Page_Load(object sender, EventArgs e)
        {
            HandleAuthorizeAsync();
        }

        /// <summary>
        /// Validates the inbound EAM request, client_secret, and request parameters,
        /// stashes the resolved context in the session, then hands off to SSOLogin.
        /// </summary>
        private void HandleAuthorizeAsync()
        {
            SsoUtil.WriteDiagnosticTrace("EamAuthorize.aspx: HandleAuthorizeAsync Entry");

            // Resolve the domain (tenant identifier) from this authorize request
            // and fail fast if it is missing, unknown, or EAM is disabled.
            var domain = RouteHelper.GetDomainParameter(Request, Page.RouteData);
            // Each rejection ends the response and returns, so later checks rely on the values
            // checked before them.
            if (StringExtensions.IsNullOrEmpty(domain))
            {
                SsoUtil.WriteDiagnosticTrace("EamAuthorize.aspx: domain missing from authorize request.");
                WriteEamAudit(AuditResultCode.ApiAccessViolation, AuditSeverity.Warning,
                    "EAM authorize request rejected: domain missing.", "(none)");
                WriteError(400, "The domain is missing from the authorize request.");
                return;
            }
            if (!EamConfig.IsEnabled(domain))
            {
                SsoUtil.WriteDiagnosticTrace("EamAuthorize.aspx: EAM not enabled for domain=" + domain);
                // A disabled domain gets a bare 404 with no audit record, so it looks no different
                // from an unknown endpoint.
                Response.StatusCode = 404;
                Response.End();
                return;
            }
            int partnerId;
            // Partner lookup comes after the enabled check, so a disabled domain is never looked
            // up.
            if (!EamEndpointHelper.TryResolvePartnerId(domain, out partnerId))
            {
                SsoUtil.WriteDiagnosticTrace("EamAuthorize.aspx: unknown tenant domain=" + domain);
                WriteEamAudit(AuditResultCode.PartnerNotFound, AuditSeverity.Warning,
                    "EAM authorize request rejected: unknown tenant domain '" + domain + "'.",
                    "Domain=" + domain);
                WriteError(404, "Unknown tenant domain '" + domain + "'.");
                return;
            }

            SsoUtil.WriteDiagnosticTrace(string.Format("EamAuthorize.aspx: resolved domain={0} partnerId={1}. Validating request object.", domain, partnerId));

            // Authenticate the EAM request using the per-domain configured secret
            // when one is required.
            if (EamConfig.IsClientSecretRequired(domain) && !EamConfig.IsClientSecretValid(domain, Request["client_secret"]))
            {
                SsoUtil.WriteDiagnosticTrace("EamAuthorize.aspx: client_secret mismatch for domain=" + domain + ".");
                WriteEamAudit(AuditResultCode.InvalidPartnerUserLogin, AuditSeverity.Critical,
                    "EAM authorize request rejected: invalid client_secret for domain '" + domain + "'.",
                    "Domain=" + domain);
                WriteError(401, "Invalid client credentials.");
                return;
            }

            var incomingRequest = Request["request"];
            var incomingIdTokenHint = Request["id_token_hint"];

            SsoUtil.WriteDiagnosticTrace("EamAuthorize.aspx: inbound shape for domain=" + domain
                + " method=" + Request.HttpMethod + " "
                + string.Format("hasRequest={0} hasIdTokenHint={1}.",
                    !StringExtensions.IsNullOrEmpty(incomingRequest),
                    !StringExtensions.IsNullOrEmpty(incomingIdTokenHint)));

            EamRequestObject validated;
            // A request object takes precedence; id_token_hint mode is used only when no request
            // object is present.
            if (!StringExtensions.IsNullOrEmpty(incomingRequest))
            {
                // Verbose: logs the full inbound 'request' compact JWT (header.payload.signature).
                SsoUtil.WriteSensitiveDiagnosticTrace("EamAuthorize.aspx: inbound request object=" + incomingRequest);
                try
                {
                    validated = EamRequestObjectValidator.ValidateAsync(incomingRequest,
                        EamConfig.ClientId(domain), EamConfig.EntraOpenIdConfigurationUrl(domain)).GetAwaiter().GetResult();
                }
                catch (EamValidationException vex)
                {
                    SsoUtil.WriteDiagnosticTrace("EamAuthorize.aspx: request object validation failed. " + vex.Message);
                    WriteEamAudit(AuditResultCode.SSOAuthnRequestSignatureInvalid, AuditSeverity.Critical,
                        "EAM authorize request rejected: request object failed validation for domain '"
                        + domain + "'. " + vex.Message,
                        "Domain=" + domain + "|ClientIP=" + GetCallingIpAddress());
                    WriteError(400, "The request object failed validation.");
                    return;
                }
            }
            else if (!StringExtensions.IsNullOrEmpty(incomingIdTokenHint))
            {
                SsoUtil.WriteDiagnosticTrace("EamAuthorize.aspx: no 'request' object; using parameter mode with 'id_token_hint' for domain=" + domain + ".");
                // Verbose: logs the raw inbound 'id_token_hint' token.
                SsoUtil.WriteSensitiveDiagnosticTrace("EamAuthorize.aspx: inbound id_token_hint=" + incomingIdTokenHint);
                // Parameter-mode flow: the request arrives as separate form fields plus
                // 'id_token_hint', which is validated before the request is built from the fields.
                var formClientId = Request["client_id"];
                // Ordinal equality: the client_id must match exactly, case included, before the
                // hint is validated.
                if (!string.Equals(formClientId, EamConfig.ClientId(domain), StringComparison.Ordinal))
                {
                    SsoUtil.WriteDiagnosticTrace("EamAuthorize.aspx: parameter-mode client_id mismatch for domain=" + domain + ".");
                    WriteEamAudit(AuditResultCode.ApiAccessViolation, AuditSeverity.Warning,
                        "EAM authorize request rejected: parameter-mode client_id mismatch for domain '" + domain + "'.",
                        "Domain=" + domain);
                    WriteError(400, "The client_id does not match the expected EAM client id.");
                    return;
                }
                try
                {
                    var hintClaims = EamRequestObjectValidator.ValidateIdTokenHintAsync(
                        incomingIdTokenHint, EamConfig.EntraOpenIdConfigurationUrl(domain)).GetAwaiter().GetResult();
                    // In this mode the request is built from plain form fields. Only the client_id
                    // and the hint are checked up to here, so the parameter checks below carry the
                    // rest.
                    validated = EamRequestObject.FromParameters(
                        formClientId,
                        Request["response_type"],
                        Request["response_mode"],
                        Request["scope"],
                        Request["redirect_uri"],
                        Request["nonce"],
                        Request["state"],
                        hintClaims);
                }
                catch (EamValidationException vex)
                {
                    SsoUtil.WriteDiagnosticTrace("EamAuthorize.aspx: id_token_hint validation failed. " + vex.Message);
                    WriteEamAudit(AuditResultCode.SSOAuthnRequestSignatureInvalid, AuditSeverity.Critical,
                        "EAM authorize request rejected: id_token_hint failed validation for domain '"
                        + domain + "'. " + vex.Message,
                        "Domain=" + domain + "|ClientIP=" + GetCallingIpAddress());
                    WriteError(400, "The id_token_hint failed validation.");
                    return;
                }
            }
            else
            {
                SsoUtil.WriteDiagnosticTrace("EamAuthorize.aspx: missing both 'request' and 'id_token_hint' for domain=" + domain);
                WriteEamAudit(AuditResultCode.ApiAccessViolation, AuditSeverity.Warning,
                    "EAM authorize request rejected: neither 'request' nor 'id_token_hint' was supplied for domain '"
                    + domain + "'.",
                    "Domain=" + domain);
                WriteError(400, "A signed 'request' object or 'id_token_hint' is required.");
                return;
            }

            // Runs for both modes, so response type, mode, scope, redirect URI and nonce are
            // enforced the same way either way.
            string reason;
            if (!ValidateRequestParameters(domain, validated, out reason))
            {
                SsoUtil.WriteDiagnosticTrace("EamAuthorize.aspx: parameter validation failed. " + reason);
                WriteEamAudit(AuditResultCode.ApiAccessViolation, AuditSeverity.Warning,
                    "EAM authorize request rejected: parameter validation failed for domain '" + domain + "'. " + reason,
                    "Domain=" + domain);
                WriteError(400, reason);
                return;
            }

            // Replay protection: reject a request whose jti has already been used.
            if (!StringExtensions.IsNullOrEmpty(validated.RequestId))
            {
                // TryAddRequestId fails for an id already seen, which blocks reuse within the
                // cache's reach. Requests without a jti skip this check.
                if (!SamlRequestIdCache.TryAddRequestId(validated.RequestId))
                {
                    var errorMsg = "SECURITY: EAM replay attack detected! Request object jti '"
                        + validated.RequestId + "' has already been used for domain '" + domain + "'. Request rejected.";
                    SsoUtil.WriteDiagnosticTrace("EamAuthorize.aspx: " + errorMsg);
                    WriteEamAudit(AuditResultCode.SSOReplayAttackDetected, AuditSeverity.Critical,
                        errorMsg,
                        "Domain=" + domain + "|RequestId=" + validated.RequestId + "|ClientIP=" + GetCallingIpAddress());
                    WriteError(400, "This authorization request has already been processed.");
                    return;
                }
            }
            else
            {
                // Log when jti is absent; replay cannot be checked.
                SsoUtil.WriteDiagnosticTrace("EamAuthorize.aspx: WARNING - request object has no 'jti'; cannot check for replay. domain=" + domain);
            }

            SsoUtil.WriteDiagnosticTrace("EamAuthorize.aspx: request object validated for domain=" + domain
                + " clientId=" + validated.ClientId
                + " response_type=" + validated.ResponseType
                + " response_mode=" + validated.ResponseMode
                + " scope=" + validated.Scope
                + " redirect_uri=" + validated.RedirectUri + ".");

            // Issuer is built from the site root URL and the domain.
            var siteRoot = ssoWebUtil.GetSiteRootUrl();
            // Issuer is computed once here so the callback signs with the same value this request
            // resolved.
            var context = new EamAuthContext
            {
                Domain = domain,
                PartnerId = partnerId,
                Issuer = EamConfig.GetIssuer(siteRoot, domain),
                Request = validated
            };

            // Stash per-EAM-session context and make sure no prior login
            // flow state lingers from an unrelated login attempt.
            Session[EamAuthContext.SessionKey] = context;
            // Clearing earlier login state forces a fresh sign-in instead of reusing another
            // attempt's session.
            Session[spSession.SESSION_CONST] = null;
            Session["SsoAuthMethods"] = null;
            // The login flow returns here after authentication, which is how control reaches the
            // EAM callback.
            Session["ReturnURL"] = "~/Eam/EamCallback.aspx";

            // Drop any stale second-factor marker from a prior EAM round in this session.
            Session["EamSecondFactor"] = null;

            SsoUtil.WriteDiagnosticTrace("EamAuthorize.aspx: context stashed for domain=" + domain
                + ". login_hint=" + validated.LoginHint + " sub=" + validated.Subject
                + ". Redirecting to SSOLogin.aspx. HandleAuthorizeAsync Exit");

            // false skips the thread abort, so the page can finish cleanly; nothing follows
            // it in this method.
            Response.Redirect("~/SSOLogin.aspx", false);
        }

        /// <summary>
        /// Validates the Entra-supplied OIDC parameters for the EAM profile.
        /// </summary>
        private static bool ValidateRequestParameters(string domain, EamRequestObject request, out string error)
        {
            error = null;

            // Ordinal compare: values must match exactly, case included.
            if (!string.Equals(request.ResponseType, "id_token", StringComparison.Ordinal))
            {
                error = "Unsupported response_type; only 'id_token' is supported.";
                return false;
            }

            if (!string.Equals(request.ResponseMode, "form_post", StringComparison.Ordinal))
            {
                error = "Unsupported response_mode; only 'form_post' is supported.";
                return false;
            }

            // Scope is split on single spaces and openid must appear as a whole token. Example:
            // "openid profile" passes, "openidx" fails.
            if (StringExtensions.IsNullOrEmpty(request.Scope)
                || Array.IndexOf(request.Scope.Split(new[] { ' ' }), "openid") < 0)
            {
                error = "The 'openid' scope is required.";
                return false;
            }

            if (!EamConfig.IsRedirectUriAllowed(domain, request.RedirectUri))
            {
                // The error lists the allowed URIs and the config keys, so a wrong redirect can be
                // fixed from the message itself.
                error = "The redirect_uri '" + request.RedirectUri + "' is not allow-listed. Expected one of: "
                    + string.Join(", ", EamConfig.RedirectUris(domain))
                    + ". Set Eam.RedirectUris (or Eam.{domain}.RedirectUris) to override the default.";
                return false;
            }

            // A nonce is required by the EAM profile.
            if (StringExtensions.IsNullOrEmpty(request.Nonce))
            {
                error = "A nonce is required.";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Response.End ends the request, so callers return right after this only to satisfy the
        /// compiler.
        /// </summary>
        private void WriteError(int statusCode, string message)
        {
            Response.Clear();
            Response.StatusCode = statusCode;
            Response.ContentType = "text/plain";
            Response.Write(message);
            Response.End();
        }

        /// <summary>
        /// Audit entries are tagged as SP-initiated with no user or partner record attached.
        /// </summary>
        private void WriteEamAudit(AuditResultCode result, AuditSeverity severity, string message, string requestData)
        {
            SsoUtil.WriteLogInfo(null,
                null,
                SsoUtil.SsoInitiator.SP,
                result,
                severity,
                message,
                requestData,
                this);
        }
    }
}

/*
 * Finishes an EAM authorization after the user has signed in. It reads the pending EamAuthContext
 * that the protocol stage left in Session and requires an spSession whose CurrentUser is set and
 * whose OtpValidated is true. It then checks that user's login name or e-mail against the
 * requested login_hint or sub. Next it loads the tenant's partner signing certificate through
 * EamEndpointHelper, chooses the acr (the tenant setting first, otherwise a value derived from the
 * first recorded auth method) and has EamTokenSigner mint the id_token. Each rejection writes a
 * trace line, an audit record and a plain-text status response before returning; on success the
 * context is cleared and the token is sent to the redirect_uri by form_post.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Web;
using ElsaRix.DirectoryServices.EntraId.Eam;
using SyleLioClassLib;
using SyleLioClassLib.Models;
using SyleLioClassLib.Authentication;
using SyleLioClassLib.Configuration;
using SyleLioClassLib.Constants;
using SyleLioClassLib.Database;
using SyleLioClassLib.Extensions;

namespace BeldeMex.Eam
{
    /// <summary>
    /// The handoff boundary between the EAM protocol stage and the SyleLio IdP.
    ///
    /// The protocol stage sets an <see cref="EamAuthContext"/> in Session and redirects here.
    /// Once the user has authenticated in the SyleLio session, this page checks that the
    /// authenticated user matches the requested subject, mints the id_token and posts it back
    /// to the client's redirect_uri.
    ///
    /// This page signs with the same <i>partner</i> certificate that partner SAML assertions
    /// are signed with; there is no EAM-specific key.
    /// </summary>
    public class EamCallback : spCommonPage
    {
        /// <summary>
        /// The checks run in a fixed order: pending context, tenant enabled, signed-in session,
        /// subject present, subject match, certificate, minting. Each failing step answers with its
        /// own status (400, 404, 401, 400, 403, 500, 500) and returns, so later steps can rely on
        /// what earlier ones proved.
        /// </summary>
        protected void Page_Load(object sender, EventArgs e)
        {
            SsoUtil.WriteDiagnosticTrace("EamCallback.aspx: Page_Load Entry");

            // The context is the only link to the original authorization request. Without it there
            // is no client_id, nonce, state or redirect_uri to answer with, so the request ends
            // with 400.
            EamAuthContext authContext = Session["EamAuthContext"] as EamAuthContext;
            if (authContext == null)
            {
                SsoUtil.WriteDiagnosticTrace("EamCallback.aspx: no pending EAM authorization context in session.");
                WriteEamAudit(AuditResultCode.ApiAccessViolation, AuditSeverity.Medium,
                    "EAM callback rejected: no pending EAM authorization context in session.", "(none)");
                WriteError(400, "No pending EAM authorization was found for this session.");
                return;
            }

            SsoUtil.WriteDiagnosticTrace("EamCallback.aspx: pending context found. domain=" + authContext.Domain
                + " clientId=" + authContext.Request.ClientId + " issuer=" + authContext.Issuer);

            // The enabled flag is read again from EamConfig rather than taken from the authorize
            // step. A disabled tenant gets a bare 404 with no audit record.
            if (!EamConfig.IsEnabled(authContext.Domain))
            {
                SsoUtil.WriteDiagnosticTrace("EamCallback.aspx: EAM not enabled for domain=" + authContext.Domain);
                Response.StatusCode = 404;
                Response.End();
                return;
            }

            spSession session = Session[spSession.SESSION_CONST] as spSession;
            TablePartnerUser user = null;
            // A CurrentUser alone is not enough; OtpValidated must compare equal to true, so a
            // false flag is rejected with 401 just like a missing user.
            if (session?.CurrentUser != null && session.OtpValidated == true)
            {
                user = session.CurrentUser;
            }
            else
            {
                // The reason only feeds the trace and the audit text; the client always receives
                // the same 401 message whichever check failed.
                string reason = session == null
                    ? "session is null"
                    : (session.CurrentUser == null ? "session CurrentUser is null" : "session OtpValidated is false");
                SsoUtil.WriteDiagnosticTrace("EamCallback.aspx: no authenticated session (" + reason + "); cannot issue id_token.");
                WriteEamAudit(AuditResultCode.InvalidPartnerUserLogin, AuditSeverity.Medium,
                    "EAM callback rejected: no authenticated session (" + reason + ") for domain '" + authContext.Domain + "'.",
                    "Domain=" + authContext.Domain);
                WriteError(401, "Authentication is required before an EAM token can be issued.");
                return;
            }

            // Both the protocol stage (login_hint / sub) and the authenticated SyleLio user are in hand.
            string requestedSubject = authContext.Request.LoginHint.IsNullOrEmpty() ? authContext.Request.Subject : authContext.Request.LoginHint;
            // The two fallbacks run in opposite orders. requestedSubject prefers login_hint and is
            // what the signed-in user is checked against, while subject prefers sub and becomes
            // the token's sub claim. Example: login_hint=u@d, sub empty gives u@d for both;
            // login_hint empty, sub=abc gives abc for both; when both are set, the match uses
            // login_hint and the token carries sub.
            string subject = authContext.Request.Subject.IsNullOrEmpty() ? authContext.Request.LoginHint : authContext.Request.Subject;
            // Only when both login_hint and sub are empty is requestedSubject empty, and then
            // subject is empty too. Stopping here with 400 means no token is minted without a sub.
            if (requestedSubject.IsNullOrEmpty())
            {
                SsoUtil.WriteDiagnosticTrace("EamCallback.aspx: no subject (login_hint/sub) supplied to bind the token to.");
                WriteEamAudit(AuditResultCode.PartnerNotFound, AuditSeverity.High,
                    "EAM callback rejected: no subject (login_hint/sub) supplied for domain '" + authContext.Domain + "'.",
                    "Domain=" + authContext.Domain);
                WriteError(400, "Entra did not supply a subject (login_hint) to bind the token to.");
                return;
            }

            // user is non-null here because the session check above returned otherwise. A mismatch
            // is audited as Critical with the signed-in login name and the caller's IP.
            if (!SubjectMatches(user.LoginName, user.Email, requestedSubject))
            {
                SsoUtil.WriteDiagnosticTrace("EamCallback.aspx: authenticated user does not match requested subject '"
                    + requestedSubject + "'.");
                WriteEamAudit(AuditResultCode.InvalidPartnerUserLogin, AuditSeverity.Critical,
                    "SECURITY: EAM callback rejected: authenticated user '" + user.LoginName
                    + "' does not match requested subject for domain '" + authContext.Domain + "'.",
                    "Domain=" + authContext.Domain + "|AuthenticatedUser=" + user.LoginName + "|ClientIP=" + GetCallingIpAddress());
                WriteError(403, "The authenticated user does not match the subject Entra requested.");
                return;
            }

            SsoUtil.WriteDiagnosticTrace("EamCallback.aspx: subject matched for domain=" + authContext.Domain
                + ". Loading signing certificate.");

            int partnerId;
            X509Certificate2 certificate;
            // A false return covers an empty or unknown domain, a failed database connect and any
            // exception inside the helper, all answered here with 500.
            if (!EamEndpointHelper.TryLoadSigningCertificate(authContext.Domain, out partnerId, out certificate))
            {
                SsoUtil.WriteDiagnosticTrace("EamCallback.aspx: could not load signing certificate for domain=" + authContext.Domain);
                WriteEamAudit(AuditResultCode.SSOCertificateError, AuditSeverity.Critical,
                    "EAM callback failed: signing certificate could not be loaded for domain '" + authContext.Domain + "'.",
                    "Domain=" + authContext.Domain);
                WriteError(500, "The signing certificate could not be loaded.");
                return;
            }

            // The amr reflects the authentication methods recorded in the session for this user.
            List<string> capturedMethodRefs = SsoUtil.GetAuthMethods(Session);
            // Only the first recorded method is reported as amr. "otp" is used when the session
            // holds no list, an empty list or a null first entry. Example: ["pwd","otp"] gives amr
            // ["pwd"].
            string capturedMethodRef = capturedMethodRefs?.FirstOrDefault() ?? "otp";

            // An acr configured via EamConfig.Acr(domain) wins; otherwise the acr derived from the
            // captured method is used.
            string derivedAcr = SamlAuthContextMapper.ResolveEamAcr(capturedMethodRef);
            string configuredAcr = EamConfig.Acr(authContext.Domain);
            // A configured acr that is only whitespace counts as absent; otherwise it is trimmed.
            // Example: a configured " c1 " gives acr c1 with acrSource EamConfig, and an empty
            // setting gives the derived value with acrSource derived.
            string resolvedAcr = string.IsNullOrWhiteSpace(configuredAcr)
                ? derivedAcr
                : configuredAcr.Trim();
            string acrSource = string.IsNullOrWhiteSpace(configuredAcr) ? "derived" : "EamConfig";

            SsoUtil.WriteDiagnosticTrace("EamCallback.aspx: issuing id_token. subject=" + subject
                + " localMatch=" + requestedSubject + " acr=" + resolvedAcr + " acrSource=" + acrSource
                + " amr=" + capturedMethodRef + " (capturedAmr=" + (capturedMethodRefs == null ? string.Empty : string.Join(",", capturedMethodRefs)) + ")");

            string idToken;
            try
            {
                // Issuer, client_id and nonce all come from the stored authorization request, so
                // the token is bound to that request and its audience.
                idToken = EamTokenSigner.CreateIdToken(
                    certificate,
                    authContext.Issuer,
                    authContext.Request.ClientId,
                    subject,
                    authContext.Request.Nonce,
                    resolvedAcr,
                    new[] { capturedMethodRef });
            }
            catch (Exception ex)
            {
                // Any exception from minting becomes an audited 500; the exception message goes
                // into both the trace and the audit text.
                SsoUtil.WriteDiagnosticTrace("EamCallback.aspx: id_token minting failed for domain=" + authContext.Domain + ". " + ex.Message);
                WriteEamAudit(AuditResultCode.SSOInternalError, AuditSeverity.Critical,
                    "EAM callback failed: id_token minting error for domain '" + authContext.Domain + "'. " + ex.Message,
                    "Domain=" + authContext.Domain);
                WriteError(500, "The EAM token could not be issued.");
                return;
            }
            finally
            {
                // The helper hands ownership of the certificate to this page. Disposing it in
                // finally covers both the success and failure paths, so nothing after this block
                // may use it.
                certificate?.Dispose();
            }

            SsoUtil.WriteSensitiveDiagnosticTrace("EamCallback.aspx: minted id_token=" + idToken);

            // The authorization context is single-use: clear it so it cannot be exchanged again.
            Session["EamAuthContext"] = null;
            // The EamSecondFactor entry is cleared together with the context, so neither outlives
            // the token just issued.
            Session["EamSecondFactor"] = null;

            SsoUtil.WriteDiagnosticTrace("EamCallback.aspx: form_post id_token to redirect_uri=" + authContext.Request.RedirectUri + ". Page_Load Exit");
            // This runs last, after Session is cleared. The state value is echoed back only when
            // the request carried one.
            WriteFormPost(authContext.Request.RedirectUri, idToken, authContext.Request.State);
        }

        /// <summary>
        /// Whether the authenticated SyleLio user is the subject the client requested.
        ///
        /// Matches against either the login name or the e-mail address, ignoring case.
        /// </summary>
        private static bool SubjectMatches(string loginName, string email, string expectedSubject)
        {
            // A null loginName or email just fails its own comparison; expectedSubject is already
            // known to be non-empty when this is called.
            return string.Equals(loginName, expectedSubject, StringComparison.OrdinalIgnoreCase)
                || string.Equals(email, expectedSubject, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Builds a page whose onload submits a hidden form to redirectUri, which is the form_post
        /// response mode the discovery document advertises. Every value is HTML-attribute-encoded
        /// before it is placed in an attribute. The noscript button lets a browser without scripts
        /// submit by hand.
        /// </summary>
        private void WriteFormPost(string redirectUri, string idToken, string state)
        {
            StringBuilder html = new StringBuilder();
            html.Append("<!DOCTYPE html><html><head><title>Working...</title></head>");
            html.Append("<body onload=\"document.forms[0].submit()\">");
            html.Append("<form method=\"post\" action=\"" + HttpUtility.HtmlAttributeEncode(redirectUri) + "\">");
            html.Append("<input type=\"hidden\" name=\"id_token\" value=\"" + HttpUtility.HtmlAttributeEncode(idToken) + "\" />");
            if (!state.IsNullOrEmpty())
            {
                html.Append("<input type=\"hidden\" name=\"state\" value=\"" + HttpUtility.HtmlAttributeEncode(state) + "\" />");
            }
            html.Append("<noscript><button type=\"submit\">Continue</button></noscript>");
            html.Append("</form></body></html>");

            Response.Clear();
            Response.ContentType = "text/html";
            Response.Write(html.ToString());
            Response.End();
        }

        /// <summary>
        /// Clears anything already buffered so the body is only the plain-text message, then ends
        /// the response; callers still return straight after it.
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
        /// The user is read from Session again, so an audit written before sign-in carries no user.
        /// </summary>
        private void WriteEamAudit(AuditResultCode result, AuditSeverity severity, string message, string requestData)
        {
            TablePartnerUser user = (Session[spSession.SESSION_CONST] as spSession)?.CurrentUser;
            SsoUtil.WriteLogInfo(null, user, SsoUtil.SsoInitiator.SP, result, severity, message, requestData, this);
        }
    }
}

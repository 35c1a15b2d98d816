/*
 * Issues the OIDC authorization code after login by reading the OidcAuthContext that OidcAuthorize
 * stored in the session. Page_Load runs checks in order: pending context, an authenticated session
 * with OTP, a usable subject, and consent. It then resolves acr and amr, reuses or creates the
 * session id, and generates a random code. Only the code's hash is persisted, with a 60-second
 * expiry. After storage succeeds, the context is cleared and the browser is redirected to the
 * client with code, state and iss. A consent redirect leaves the context in place, so a later
 * callback request can resume it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using SyleLioClassLib;
using SyleLioClassLib.Models;
using SyleLioClassLib.Authentication;
using SyleLioClassLib.Database;
using SyleLioClassLib.Extensions;
using ElsaRix.DirectoryServices.Oidc;
using ElsaRix.Encoder;
using SyleLioClassLib.Constants;

namespace BeldeMex.Oidc
{
    /// <summary>
    /// Issues the OIDC authorization code once an MFA session is established.
    /// </summary>
    public class OidcCallback : spCommonPage
    {
        /// <summary>
        /// Added to the current UTC time to give the stored ExpiresAt.
        /// </summary>
        private static readonly TimeSpan AuthorizationCodeLifetime = TimeSpan.FromSeconds(60);

        protected void Page_Load(object sender, EventArgs e)
        {
            SsoUtil.WriteDiagnosticTrace("OidcCallback.aspx: Page_Load Entry");

            // The context is removed after a successful issuance, so repeating this request
            // without a new authorize call gets 400 here.
            var context = Session[OidcAuthContext.SessionKey] as OidcAuthContext;
            if (context == null)
            {
                SsoUtil.WriteDiagnosticTrace("OidcCallback.aspx: no pending OIDC authorization context in session.");
                WriteOidcAudit(AuditResultCode.ApiAccessViolation, AuditSeverity.High,
                    "OIDC callback rejected: no pending OIDC authorization context in session.",
                    "(none)");
                WriteError(400, "No pending OIDC authorization was found for this session.");
                return;
            }

            SsoUtil.WriteDiagnosticTrace($"OidcCallback.aspx: pending context found. domain={context.Domain} client_id={context.ClientId} issuer={context.Issuer}");

            var session = Session[spSession.SESSION_CONST] as spSession;
            // Uses the same test as OidcAuthorize.HasAuthenticatedSession: a current user plus
            // validated OTP.
            if (session?.CurrentUser == null || !session.OtpValidated)
            {
                string reason = session == null ? "session is null" : (session.CurrentUser == null ? "session CurrentUser is null" : "session OtpValidated is false");
                SsoUtil.WriteDiagnosticTrace($"OidcCallback.aspx: no authenticated session ({reason}); cannot issue code.");
                WriteOidcAudit(AuditResultCode.InvalidPartnerUserLogin, AuditSeverity.High,
                    $"OIDC callback rejected: no authenticated session ({reason}) for domain '{context.Domain}'.",
                    $"Domain={context.Domain}");
                WriteError(401, "Authentication is required before an authorization code can be issued.");
                return;
            }

            TablePartnerUser user = session.CurrentUser;

            // Stamp the authentication moment once: OIDC auth_time must reflect the instant
            // the user authenticated (MFA completion), not the time the code was minted here.
            if (Session[OidcAuthContext.AuthInstantSessionKey] == null)
            {
                // Set only by the first callback after a login. OidcAuthorize clears this slot
                // before a fresh MFA, so a new login gets a new stamp.
                Session[OidcAuthContext.AuthInstantSessionKey] = DateTime.UtcNow;
            }
            // Falls back to the current time if the slot holds something other than a DateTime.
            DateTime authTime = Session[OidcAuthContext.AuthInstantSessionKey] as DateTime? ?? DateTime.UtcNow;

            // LoginName takes priority; Email is used only when LoginName is empty.
            string subject = user.LoginName.IsNullOrEmpty() ? user.Email : user.LoginName;
            if (subject.IsNullOrEmpty())
            {
                SsoUtil.WriteDiagnosticTrace("OidcCallback.aspx: authenticated user has no LoginName/Email to use as subject.");
                WriteOidcAudit(AuditResultCode.SSOInternalError, AuditSeverity.Critical,
                    $"OIDC callback failed: authenticated user has no usable subject for domain '{context.Domain}'.",
                    $"Domain={context.Domain}");
                WriteError(500, "The authenticated user has no usable subject identifier.");
                return;
            }

            // Step 3 – consent gate.
            if (!context.ConsentGranted && ConsentRequired(context, subject))
            {
                // The context stays in the session here, so a later callback request can continue
                // from it.
                SsoUtil.WriteDiagnosticTrace(
                    $"OidcCallback.aspx: consent required for domain={context.Domain} client_id={context.ClientId} subject={subject}. Redirecting to OidcConsent.aspx.");
                Response.Redirect("~/Oidc/OidcConsent.aspx", false);
                return;
            }

            // Resolve authentication-context (acr) and authentication-methods-reference (amr)
            // values from the authentication methods actually used for this login.
            IReadOnlyList<string> amrValues = SamlAuthContextMapper.ResolveAmr(SsoUtil.GetAuthMethods(Session));
            // A null client yields an override flag of false and null acr settings for the mapper.
            TableOidcClient clientForAcrRules = LoadOidcClient(context);
            string acrValue = SamlAuthContextMapper.ResolveOidcAcr(
                amrValues,
                context.AcrValues,
                clientForAcrRules?.OverrideRequestAcr ?? false,
                clientForAcrRules?.AcrMultiFactor,
                clientForAcrRules?.AcrSingleFactor);
            // Values are joined with single spaces, for example two values "a" and "b" give "a b".
            // An empty list is stored as null.
            string amrValue = amrValues.Count > 0 ? string.Join(" ", amrValues) : null;

            // Generate a stable SID once per authentication session; it is held in the session
            // across token issuances so that front- and back-channel logout can target it.
            string sid = Session["OidcSessionId"] as string;
            // OidcAuthorize never clears this key, so the same sid carries over into codes issued
            // after a re-login in the same session.
            if (sid.IsNullOrEmpty())
            {
                sid = GenerateSessionId();
                Session["OidcSessionId"] = sid;
            }

            // Only this plaintext code reaches the client, through the redirect below.
            string code = GenerateAuthorizationCode();

            // Store only the hash of the code: an authorization code read from the database is
            // not redeemable at the token endpoint.
            string codeHash = OidcTokenService.ComputeStorageHash(code);

            // The record copies the request parameters the token endpoint needs, along with
            // subject, auth_time, acr, amr and sid. ExpiresAt is 60 seconds from now.
            var authorizationCode = new TableOidcAuthorizationCode
            {
                CodeHash = codeHash,
                PartnerId = context.PartnerId,
                ClientId = context.ClientId,
                RedirectUri = context.RedirectUri,
                Subject = subject,
                Scope = context.Scope,
                Nonce = context.Nonce,
                State = context.State,
                CodeChallenge = context.CodeChallenge,
                CodeChallengeMethod = context.CodeChallengeMethod,
                AuthTime = authTime,
                Acr = acrValue,
                Amr = amrValue,
                RequestedClaims = context.Claims,
                SessionId = sid,
                ExpiresAt = DateTime.UtcNow.Add(AuthorizationCodeLifetime)
            };

            // On failure the context remains in the session and no code reaches the client.
            if (!StoreAuthorizationCode(authorizationCode))
            {
                SsoUtil.WriteDiagnosticTrace("OidcCallback.aspx: failed to persist authorization code for domain=" + context.Domain + ".");
                WriteOidcAudit(AuditResultCode.SSOInternalError, AuditSeverity.Critical,
                    $"OIDC callback failed: authorization code could not be persisted for domain '{context.Domain}'.",
                    $"Domain={context.Domain}");
                WriteError(500, "The authorization code could not be issued.");
                return;
            }

            // Cleared only after storage succeeds, which makes the context single-use.
            Session[OidcAuthContext.SessionKey] = null;

            SsoUtil.WriteDiagnosticTrace($"OidcCallback.aspx: authorization code issued for domain={context.Domain} client_id={context.ClientId} subject={subject} acr={acrValue} amr={amrValue}. Redirecting to redirect_uri. Page_Load Exit");
            // The code, state and issuer go only to the redirect_uri recorded in the context.
            RedirectWithCode(context.RedirectUri, code, context.State, context.Issuer);
        }

        /// <summary>
        /// Returns true when the user must be shown the consent UI before redeeming this request.
        /// Consent is needed when prompt=consent is present or when the client has RequireConsent=true
        /// and no existing active consent grant covers every scope requested in this authorize call.
        /// </summary>
        private static bool ConsentRequired(OidcAuthContext context, string subject)
        {
            // Splits on spaces and matches "consent" ordinally.
            bool promptContainsConsent = (context.Prompt ?? string.Empty)
                .Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
                .Contains("consent", StringComparer.Ordinal);

            var db = new Connection();
            try
            {
                // Any path that cannot confirm consent is unnecessary returns true, sending the
                // user to the consent page.
                if (!db.Connect(false))
                {
                    SsoUtil.WriteDiagnosticTrace("OidcCallback.aspx: consent check DB connect failed. " + db.GetLastError());
                    return true; // fail closed — force consent
                }
                db.OpenConnection();

                // prompt=consent always forces the UI, even for clients that do not require
                // consent.
                if (promptContainsConsent) { return true; }

                // Check whether the client even requires consent.
                var client = new InterfaceOidcClient().GetOidcClientByClientId(db, context.PartnerId, context.ClientId);
                if (client == null) { return true; } // fail closed
                // Clients that do not require consent skip the grant lookup entirely.
                if (!client.RequireConsent) { return false; }

                // Client requires consent — check for an existing active grant that covers
                // every scope in this request (incremental/downscoped consent re-prompt).
                var grant = new InterfaceOidcConsentGrant().GetActiveGrant(db, context.PartnerId, context.ClientId, subject);
                // A grant that lacks any requested scope forces consent again, even though a grant
                // exists.
                return grant == null || !GrantCoversRequestedScopes(grant.GrantedScopes, context.Scope);
            }
            catch (Exception ex)
            {
                SsoUtil.WriteDiagnosticTrace("OidcCallback.aspx: exception during consent check. " + ex.Message);
                return true; // fail closed — force consent on DB error
            }
            finally
            {
                db.CloseConnection();
                db.Dispose();
            }
        }

        /// <summary>
        /// Returns true when every scope in <paramref name="requestedScopes"/> is present in
        /// the space-delimited <paramref name="grantedScopes"/> set.
        /// </summary>
        internal static bool GrantCoversRequestedScopes(string grantedScopes, string requestedScopes)
        {
            // Example: granted "openid profile" with requested "openid email" gives false because
            // email is missing. An empty or null request gives true, since All over no items is
            // true.
            var granted = new HashSet<string>(
                (grantedScopes ?? string.Empty).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries),
                StringComparer.Ordinal);
            return (requestedScopes ?? string.Empty)
                .Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
                .All(scope => granted.Contains(scope));
        }

        /// <summary>
        /// Loads the normalized OIDC client for this authorize context so callback can enforce
        /// client acr override rules. Returns null when the client cannot be resolved.
        /// </summary>
        internal static TableOidcClient LoadOidcClient(OidcAuthContext context)
        {
            // Returns null on connection failure or an exception. The caller then applies default
            // acr rules.
            var db = new Connection();
            try
            {
                if (!db.Connect(false))
                {
                    SsoUtil.WriteDiagnosticTrace("OidcCallback.aspx: acr client load DB connect failed. " + db.GetLastError());
                    return null;
                }
                db.OpenConnection();

                return new InterfaceOidcClient().GetOidcClientByClientId(db, context.PartnerId, context.ClientId);
            }
            catch (Exception ex)
            {
                SsoUtil.WriteDiagnosticTrace("OidcCallback.aspx: exception loading client for acr resolution. " + ex.Message);
                return null;
            }
            finally
            {
                db.CloseConnection();
                db.Dispose();
            }
        }

        /// <summary>
        /// Draws 32 random bytes from the cryptographic generator and base64url-encodes them.
        /// </summary>
        private static string GenerateAuthorizationCode()
        {
            byte[] bytes = new byte[32];
            using (var rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(bytes);
            }
            return Base64Url.Encode(bytes);
        }

        /// <summary>
        /// Draws 16 random bytes, half the size of a code, from the same generator.
        /// </summary>
        private static string GenerateSessionId()
        {
            byte[] bytes = new byte[16];
            using (var rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(bytes);
            }
            return Base64Url.Encode(bytes);
        }

        /// <summary>
        /// Returns false on connection failure, a rejected insert or an exception; the reason goes
        /// only to the diagnostic trace.
        /// </summary>
        private static bool StoreAuthorizationCode(TableOidcAuthorizationCode code)
        {
            var db = new Connection();
            try
            {
                if (!db.Connect(false))
                {
                    SsoUtil.WriteDiagnosticTrace("OidcCallback.aspx: database connect failed. " + db.GetLastError());
                    return false;
                }
                db.OpenConnection();

                var storeObj = new InterfaceOidcAuthorizationCode();
                if (!storeObj.AddAuthorizationCode(db, code))
                {
                    SsoUtil.WriteDiagnosticTrace("OidcCallback.aspx: AddAuthorizationCode failed. " + storeObj.GetLastError());
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                SsoUtil.WriteDiagnosticTrace("OidcCallback.aspx: exception persisting authorization code. " + ex.Message);
                return false;
            }
            finally
            {
                db.CloseConnection();
                db.Dispose();
            }
        }

        private void RedirectWithCode(string redirectUri, string code, string state, string issuer)
        {
            string separator = redirectUri.IndexOf('?') >= 0 ? "&" : "?";
            var sb = new StringBuilder(redirectUri);
            sb.Append(separator);
            sb.Append("code=").Append(HttpUtility.UrlEncode(code));
            if (!state.IsNullOrEmpty())
                sb.Append("&state=").Append(HttpUtility.UrlEncode(state));

            // RFC 9207: advertise the authorization server identity so the client can reject
            // responses from a mix-up attacker (non-conformant clients ignore the extra parameter).
            if (!issuer.IsNullOrEmpty())
            {
                sb.Append("&iss=").Append(HttpUtility.UrlEncode(issuer));
            }

            Response.Redirect(sb.ToString(), false);
        }

        private void WriteError(int statusCode, string message)
        {
            Response.Clear();
            Response.StatusCode = statusCode;
            Response.ContentType = "text/plain";
            Response.Write(message);
            Response.End();
        }

        /// <summary>
        /// Includes the session user when one exists, so audits after login are tied to that user.
        /// </summary>
        private void WriteOidcAudit(AuditResultCode result, AuditSeverity severity, string message, string requestData)
        {
            var session = Session[spSession.SESSION_CONST] as spSession;
            SsoUtil.WriteLogInfo(null, session?.CurrentUser, SsoUtil.SsoInitiator.SP, result, severity, message, requestData, this);
        }
    }
}

/*
 * Serves the OIDC token endpoint for one tenant per request. Page_Load checks for POST, reads the
 * tenant domain from the route, throttles by caller IP and domain, turns the domain into a partner
 * id and dispatches on grant_type. Each grant handler authenticates the client inside that partner
 * and looks up the stored code or refresh token by the hash of the presented value. It then checks
 * tenant and client ownership and detects reuse before handing off to IssueTokens, which signs the
 * access and id tokens and may store a new refresh token. Every exit writes JSON through
 * WriteJson, which ends the response, so all database and cache work must be done before it.
 */
using Newtonsoft.Json;
using SyleLioClassLib.Constants;
using SyleLioClassLib.Database;
using SyleLioClassLib.Extensions;
using SyleLioClassLib.Utility;
using ElsaRix.DirectoryServices.Oidc;
using ElsaRix.Encoder;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Web;

namespace BeldeMex.Oidc
{
    /// <summary>
    /// OidcToken.aspx is the OIDC token endpoint (/{domain}/oidc/tokens).
    ///   - authorization_code: exchange a code for an access_token + signed id_token.
    ///   - refresh_token:      rotate a refresh token for new tokens; replay
    ///                         detection revokes the whole rotation chain.
    ///
    /// The tenant is resolved from the route, the caller authenticates with HTTP
    /// Basic or form client credentials, and tokens are signed with the resolved
    /// domain's signing key.
    /// </summary>
    public class OidcToken : spCommonPage
    {
        /// <summary>
        /// Fallback lifetimes handed to OidcTokenService.ResolveLifetime together with the client's
        /// own seconds setting; the access-token one is also used by
        /// RevokeAccessTokenForReplayedCode to size the deny-list window.
        /// </summary>
        private static readonly TimeSpan DefaultAccessTokenLifetime = TimeSpan.FromHours(1);
        private static readonly TimeSpan DefaultIdTokenLifetime = TimeSpan.FromMinutes(5);
        private static readonly TimeSpan DefaultRefreshTokenLifetime = TimeSpan.FromDays(14);
        /// <summary>
        /// Audience written into every access token this page mints, whichever client or tenant
        /// asked; the client id is passed to the token service as a separate argument.
        /// </summary>
        private const  string DefaultAccessTokenAudience = "urn:sylelio:oidc:api";

        protected void Page_Load(object sender, EventArgs e)
        {
            SsoUtil.WriteDiagnosticTrace("OidcToken.aspx: Page_Load Entry");

            // Any other method, including GET or HEAD, gets 405 before the tenant is read, so
            // credentials in a query string are never examined.
            if (!string.Equals(Request.HttpMethod, "POST", StringComparison.OrdinalIgnoreCase))
            {
                WriteError(405, "invalid_request", "The token endpoint only accepts POST.");
                return;
            }

            // -------------------------------------------------------------
            // Resolve the tenant FIRST.
            //
            // The ASPX token endpoint is /{domain}/oidc/tokens.  Route data is the
            // source of the tenant because Basic client credentials do not
            // identify the tenant by themselves.  Fail closed when the route is
            // missing; otherwise the client could be authenticated against one
            // tenant and the tokens could be minted against another.
            // -------------------------------------------------------------
            string domain = RouteHelper.GetDomainParameter(Request, Page.RouteData);
            // An empty route value is handled the same as an absent one, and both produce 400;
            // there is no fallback to a default tenant.
            if (StringExtensions.IsNullOrEmpty(domain))
            {
                SsoUtil.WriteDiagnosticTrace("OidcToken.aspx: domain missing from token request.");
                WriteError(400, "invalid_request", "The domain is missing from the token request.");
                return;
            }

            // The key combines the caller IP with "token|" plus the domain, so one IP is counted
            // separately per tenant. The check runs before the tenant lookup, so requests naming
            // unknown domains are throttled too; 30 is passed as the limit argument.
            string callingIp = GetCallingIpAddress();
            if (!OidcRateLimiter.IsAllowed(OidcRateLimiter.BuildCallerKey(callingIp, "token|" + domain), 30))
            {
                SsoUtil.WriteDiagnosticTrace("OidcToken.aspx: rate limit exceeded for domain=" + domain + " ip=" + callingIp + ".");
                WriteError(429, "invalid_request", "Too many requests. Please retry later.");
                return;
            }

            int partnerId;
            // Turns the route domain into the numeric partner id that scopes every later client,
            // code and token lookup; an unknown domain gets 404 and no further lookup happens.
            if (!OidcEndpointHelper.TryResolvePartnerId(domain, out partnerId))
            {
                SsoUtil.WriteDiagnosticTrace("OidcToken.aspx: unknown tenant domain=" + domain);
                WriteError(404, "invalid_request", "Unknown tenant domain '" + domain + "'.");
                return;
            }

            // Request[...] reads query and form values alike; a missing grant_type is null and
            // falls to the default branch below.
            string grantType = Request["grant_type"];
            SsoUtil.WriteDiagnosticTrace(string.Format(
                "OidcToken.aspx: domain={0} partnerId={1} grant_type={2}.",
                domain,
                partnerId,
                grantType));

            // Only these two exact, case-sensitive values are handled; "Authorization_Code" or
            // "client_credentials" reach the default and get unsupported_grant_type.
            switch (grantType)
            {
                case "authorization_code":
                    HandleAuthorizationCodeGrant(domain, partnerId);
                    break;

                case "refresh_token":
                    HandleRefreshTokenGrant(domain, partnerId);
                    break;

                default:
                    SsoUtil.WriteDiagnosticTrace("OidcToken.aspx: unsupported grant_type '" + grantType + "' for domain=" + domain + ".");
                    WriteError(400, "unsupported_grant_type", "The grant_type is missing or unsupported.");
                    break;
            }
        }

        /// <summary>
        /// RFC 6749 authorization_code grant with RFC 7636 PKCE.
        /// </summary>
        private void HandleAuthorizationCodeGrant(string domain, int partnerId)
        {
            // redirect_uri and code_verifier may be null here; each is checked later against what
            // the stored code demands.
            string code = Request["code"];
            string redirectUri = Request["redirect_uri"];
            string codeVerifier = Request["code_verifier"];

            // The code is checked for presence before client authentication, so an empty code
            // costs no database round trip.
            if (StringExtensions.IsNullOrEmpty(code))
            {
                WriteError(400, "invalid_request", "The authorization code is missing.");
                return;
            }

            TableOidcClient client;
            string authError;
            // Client authentication opens and closes its own connection before this method opens
            // the one used for the code. The detailed reason in authError goes only to the trace
            // and the audit row, while the caller sees a fixed message.
            if (!TryAuthenticateClient(partnerId, out client, out authError))
            {
                SsoUtil.WriteDiagnosticTrace("OidcToken.aspx: client authentication failed for domain=" + domain + ". " + authError);
                WriteOidcAudit(AuditResultCode.InvalidPartnerUserLogin, AuditSeverity.Warning,
                    "OIDC token request rejected: client authentication failed for domain '" + domain + "'. " + authError,
                    "Domain=" + domain + "|ClientIP=" + GetCallingIpAddress());
                WriteError(401, "invalid_client", "Client authentication failed.");
                return;
            }

            Connection conn = new Connection();
            try
            {
                if (!OpenConnection(conn))
                {
                    WriteError(500, "server_error", "A server error occurred.");
                    return;
                }

                // The raw code is never compared directly; its storage hash is the lookup key, so
                // a code matches only if it hashes to the value stored when it was issued.
                string codeHash = OidcTokenService.ComputeStorageHash(code);
                InterfaceOidcAuthorizationCode codeInterface = new InterfaceOidcAuthorizationCode();
                TableOidcAuthorizationCode authCode = codeInterface.GetAuthorizationCodeByHash(conn, codeHash);

                if (authCode == null)
                {
                    SsoUtil.WriteDiagnosticTrace("OidcToken.aspx: authorization code not found for domain=" + domain + ".");
                    WriteError(400, "invalid_grant", "The authorization code is invalid.");
                    return;
                }

                // Both the route's tenant and the authenticated client must equal what the code
                // was issued to. A valid code from another tenant or client is rejected as
                // invalid_grant, not invalid_client.
                if (authCode.PartnerId != partnerId || !string.Equals(authCode.ClientId, client.ClientId, StringComparison.Ordinal))
                {
                    SsoUtil.WriteDiagnosticTrace("OidcToken.aspx: authorization code client/tenant mismatch for domain=" + domain + ".");
                    WriteError(400, "invalid_grant", "The authorization code was not issued to this client.");
                    return;
                }

                if (!string.Equals(authCode.RedirectUri, redirectUri, StringComparison.Ordinal))
                {
                    SsoUtil.WriteDiagnosticTrace("OidcToken.aspx: redirect_uri mismatch for domain=" + domain + ".");
                    WriteError(400, "invalid_grant", "The redirect_uri does not match the authorization request.");
                    return;
                }

                // Reuse of a consumed code is the replay signal: revoke the access token
                // that was minted from it, then reject.
                if (authCode.ConsumedAt != null)
                {
                    SsoUtil.WriteDiagnosticTrace("OidcToken.aspx: SECURITY - authorization code replay for domain=" + domain + ".");
                    // Deny-lists a token only when the earlier exchange stamped its jti on the
                    // code; either way the caller gets the same invalid_grant as for any used
                    // code.
                    RevokeAccessTokenForReplayedCode(conn, domain, partnerId, client, authCode);
                    WriteOidcAudit(AuditResultCode.SSOReplayAttackDetected, AuditSeverity.Critical,
                        "SECURITY: OIDC authorization code replay detected for domain '" + domain + "' client '" + client.ClientId + "'.",
                        "Domain=" + domain + "|ClientId=" + client.ClientId + "|ClientIP=" + GetCallingIpAddress());
                    WriteError(400, "invalid_grant", "The authorization code has already been used.");
                    return;
                }

                // Expiry is tested after the replay check, so a reused code is still handled as a
                // replay once it has expired. ExpiresAt is compared with UtcNow, so it has to be
                // stored in UTC.
                if (authCode.ExpiresAt <= DateTime.UtcNow)
                {
                    SsoUtil.WriteDiagnosticTrace("OidcToken.aspx: authorization code expired for domain=" + domain + ".");
                    WriteError(400, "invalid_grant", "The authorization code has expired.");
                    return;
                }

                // The stored code drives PKCE. If the authorization request saved a challenge, a
                // verifier is mandatory and must pass the S256 check. If none was saved, the
                // client's RequirePkce flag decides whether the exchange may go ahead without one.
                if (!StringExtensions.IsNullOrEmpty(authCode.CodeChallenge))
                {
                    if (StringExtensions.IsNullOrEmpty(codeVerifier))
                    {
                        WriteError(400, "invalid_grant", "A code_verifier is required.");
                        return;
                    }

                    // A wrong verifier is audited as Critical with client id and IP, whereas a
                    // missing verifier is rejected without an audit row.
                    if (!OidcTokenService.VerifyPkceS256(codeVerifier, authCode.CodeChallenge))
                    {
                        SsoUtil.WriteDiagnosticTrace("OidcToken.aspx: PKCE verification failed for domain=" + domain + ".");
                        WriteOidcAudit(AuditResultCode.SSOAuthnRequestSignatureInvalid, AuditSeverity.Critical,
                            "OIDC token request rejected: PKCE verification failed for domain '" + domain + "' client '" + client.ClientId + "'.",
                            "Domain=" + domain + "|ClientId=" + client.ClientId + "|ClientIP=" + GetCallingIpAddress());
                        WriteError(400, "invalid_grant", "PKCE verification failed.");
                        return;
                    }
                }
                else if (client.RequirePkce)
                {
                    WriteError(400, "invalid_grant", "PKCE is required for this client.");
                    return;
                }

                // Atomically consume the code so that two concurrent exchanges of the
                // same code can't both succeed.
                if (!codeInterface.ConsumeAuthorizationCode(conn, authCode))
                {
                    // A false result is handled as another request having consumed the code first,
                    // so this path revokes and audits exactly like the replay branch above.
                    SsoUtil.WriteDiagnosticTrace("OidcToken.aspx: SECURITY - concurrent code consumption for domain=" + domain + ".");
                    RevokeAccessTokenForReplayedCode(conn, domain, partnerId, client, authCode);
                    WriteOidcAudit(AuditResultCode.SSOReplayAttackDetected, AuditSeverity.Critical,
                        "SECURITY: OIDC authorization code concurrent-use detected for domain '" + domain + "' client '" + client.ClientId + "'.",
                        "Domain=" + domain + "|ClientId=" + client.ClientId + "|ClientIP=" + GetCallingIpAddress());
                    WriteError(400, "invalid_grant", "The authorization code has already been used.");
                    return;
                }

                // Subject, scope, nonce, acr, amr, auth_time, requested claims and session id all
                // come from the stored code, not the token request. Passing authCode lets
                // IssueTokens stamp the new access token's jti back onto it. No chainStartedAt is
                // passed, so any refresh token issued here starts a new chain now.
                IssueTokens(conn, domain, partnerId, client,
                    subject: authCode.Subject, scope: authCode.Scope,
                    nonce: authCode.Nonce,
                    acr: authCode.Acr, amr: authCode.Amr, authTime: authCode.AuthTime,
                    authCode: authCode,
                    requestedClaims: authCode.RequestedClaims,
                    sessionId: authCode.SessionId);
            }
            catch (System.Threading.ThreadAbortException)
            {
                // WriteJson ends the response through Response.End, which in System.Web raises
                // ThreadAbortException. Rethrowing it stops the generic handler below from
                // replacing a finished response with a 500.
                throw;
            }
            catch (Exception ex)
            {
                // Only the exception message reaches the trace; the client gets a generic
                // server_error.
                SsoUtil.WriteDiagnosticTrace("OidcToken.aspx: exception in authorization_code grant for domain=" + domain + ". " + ex.Message);
                WriteError(500, "server_error", "A server error occurred.");
            }
            finally
            {
                // Runs on every exit, including the early returns and the abort raised by
                // Response.End, so the connection is released however the request ends.
                conn.CloseConnection();
                conn.Dispose();
            }
        }

        /// <summary>
        /// RFC 6749 section 6 refresh_token grant with rotation and reuse detection.
        /// </summary>
        private void HandleRefreshTokenGrant(string domain, int partnerId)
        {
            // scope is optional; when it is absent, ResolveRefreshScope keeps the scope stored
            // with the refresh token.
            string refreshToken = Request["refresh_token"];
            string requestedScope = Request["scope"];

            if (StringExtensions.IsNullOrEmpty(refreshToken))
            {
                WriteError(400, "invalid_request", "The refresh_token is missing.");
                return;
            }

            TableOidcClient client;
            string authError;
            // Same client authentication as the code grant, on its own connection; the refresh
            // token is looked up only after the client is known.
            if (!TryAuthenticateClient(partnerId, out client, out authError))
            {
                SsoUtil.WriteDiagnosticTrace("OidcToken.aspx: client authentication failed (refresh) for domain=" + domain + ". " + authError);
                WriteOidcAudit(AuditResultCode.InvalidPartnerUserLogin, AuditSeverity.Warning,
                    "OIDC refresh request rejected: client authentication failed for domain '" + domain + "'. " + authError,
                    "Domain=" + domain + "|ClientIP=" + GetCallingIpAddress());
                WriteError(401, "invalid_client", "Client authentication failed.");
                return;
            }

            Connection conn = new Connection();
            try
            {
                if (!OpenConnection(conn))
                {
                    WriteError(500, "server_error", "A server error occurred.");
                    return;
                }

                // Like codes, refresh tokens are matched by storage hash, so the lookup never
                // compares the raw value the client presents.
                string tokenHash = OidcTokenService.ComputeStorageHash(refreshToken);
                InterfaceOidcRefreshToken refreshInterface = new InterfaceOidcRefreshToken();
                TableOidcRefreshToken refreshRow = refreshInterface.GetRefreshTokenByHash(conn, tokenHash);

                if (refreshRow == null)
                {
                    SsoUtil.WriteDiagnosticTrace("OidcToken.aspx: refresh token not found for domain=" + domain + ".");
                    WriteError(400, "invalid_grant", "The refresh token is invalid.");
                    return;
                }

                // A token presented by another client of the same tenant, or through another
                // tenant's route, is rejected without touching the chain.
                if (refreshRow.PartnerId != partnerId || !string.Equals(refreshRow.ClientId, client.ClientId, StringComparison.Ordinal))
                {
                    SsoUtil.WriteDiagnosticTrace("OidcToken.aspx: refresh token client/tenant mismatch for domain=" + domain + ".");
                    WriteError(400, "invalid_grant", "The refresh token was not issued to this client.");
                    return;
                }

                // Reuse of a rotated (or already revoked) refresh token signals theft:
                // revoke the entire subject chain and reject.
                if (refreshRow.RotatedAt != null || refreshRow.RevokedAt != null)
                {
                    SsoUtil.WriteDiagnosticTrace("OidcToken.aspx: SECURITY - refresh token reuse for domain=" + domain + ". Revoking chain.");
                    // The chain is revoked by partner and subject, not by client id, so every
                    // refresh token that subject holds in this tenant is cut off. This check comes
                    // before expiry, so an expired but already rotated token still triggers it.
                    refreshInterface.RevokeAllForSubject(conn, partnerId, refreshRow.Subject);
                    WriteOidcAudit(AuditResultCode.SSOReplayAttackDetected, AuditSeverity.Critical,
                        "SECURITY: OIDC refresh token reuse detected for domain '" + domain + "' client '" + client.ClientId + "'. All tokens for the subject were revoked.",
                        "Domain=" + domain + "|ClientId=" + client.ClientId + "|ClientIP=" + GetCallingIpAddress());
                    WriteError(400, "invalid_grant", "The refresh token has already been used.");
                    return;
                }

                // Reached only for a token that is neither rotated nor revoked; plain expiry just
                // rejects, without revoking the chain.
                if (refreshRow.ExpiresAt <= DateTime.UtcNow)
                {
                    SsoUtil.WriteDiagnosticTrace("OidcToken.aspx: refresh token expired for domain=" + domain + ".");
                    WriteError(400, "invalid_grant", "The refresh token has expired.");
                    return;
                }

                // -------------------------------------------------------
                // Absolute session cap (offline_access hard ceiling).
                //
                // Rotation alone doesn't bound a session: a live RP chain could
                // refresh forever. The cap is measured from the ORIGINAL login of
                // the rotation chain, so refreshing never extends it. A capped
                // chain is terminated (revoked); the end user must re-authenticate.
                // -------------------------------------------------------
                int? absoluteCapSecs = client.AbsoluteSessionLifetimeSecs;
                // A row rotated from a parent carries ChainStartedAt, and a row without it falls
                // back to its own CreatedAt. The same expression is passed to IssueTokens below,
                // so the child row inherits this origin instead of restarting it.
                DateTime? chainOrigin = refreshRow.ChainStartedAt ?? refreshRow.CreatedAt;
                // absoluteCapSecs comes straight from the client row and may be null; how a null
                // cap is treated is left to IsAbsoluteSessionCapExceeded.
                if (OidcTokenService.IsAbsoluteSessionCapExceeded(absoluteCapSecs, chainOrigin, DateTime.UtcNow))
                {
                    SsoUtil.WriteDiagnosticTrace("OidcToken.aspx: refresh token chain exceeded absolute session cap for domain=" + domain + ". Revoking chain.");
                    // Hitting the cap revokes the subject's whole chain just as reuse does, but it
                    // is audited as SessionTokenInvalid at Medium severity rather than as a
                    // Critical replay.
                    refreshInterface.RevokeAllForSubject(conn, partnerId, refreshRow.Subject);
                    WriteOidcAudit(AuditResultCode.SessionTokenInvalid, AuditSeverity.Medium,
                        "OIDC refresh rejected: absolute session cap reached for domain '" + domain + "' client '" + client.ClientId + "'. Re-authentication required.",
                        "Domain=" + domain + "|ClientId=" + client.ClientId + "|ClientIP=" + GetCallingIpAddress());
                    WriteError(400, "invalid_grant", "The session has reached its maximum lifetime. Please sign in again.");
                    return;
                }

                // Scope is resolved before rotation, so an invalid_scope request leaves the
                // presented token unrotated. Example: stored "openid profile offline_access" with
                // requested "openid profile" yields "openid profile". Because offline_access is
                // dropped, IssueTokens then returns no new refresh token.
                string scope = ResolveRefreshScope(refreshRow.Scope, requestedScope, out string scopeError);
                if (scopeError != null)
                {
                    WriteError(400, "invalid_scope", scopeError);
                    return;
                }

                // Rotation is attempted before any token is minted, so a request whose rotation
                // fails returns without ever reaching IssueTokens.
                if (!refreshInterface.RotateRefreshToken(conn, refreshRow))
                {
                    // Lost a concurrent rotation race: another request already rotated the
                    // same token. Treat the loser as reuse of a leaked predecessor.
                    SsoUtil.WriteDiagnosticTrace("OidcToken.aspx: SECURITY - concurrent refresh rotation for domain=" + domain + ". Revoking chain.");
                    refreshInterface.RevokeAllForSubject(conn, partnerId, refreshRow.Subject);
                    WriteOidcAudit(AuditResultCode.SSOReplayAttackDetected, AuditSeverity.Critical,
                        "SECURITY: OIDC refresh token concurrent-use detected for domain '" + domain + "' client '" + client.ClientId + "'. All tokens for the subject were revoked.",
                        "Domain=" + domain + "|ClientId=" + client.ClientId + "|ClientIP=" + GetCallingIpAddress());
                    WriteError(400, "invalid_grant", "The refresh token has already been used.");
                    return;
                }

                // IssueTokens receives null nonce, acr, amr and auth_time, and no authCode,
                // requested claims or session id. It therefore records no jti and adds no session
                // participant. rotatedFromId links the new refresh row to the one just rotated.
                IssueTokens(conn, domain, partnerId, client,
                    subject: refreshRow.Subject, scope: scope,
                    nonce: null, acr: null, amr: null, authTime: null,
                    rotatedFromId: refreshRow.Id,
                    chainStartedAt: refreshRow.ChainStartedAt ?? refreshRow.CreatedAt);
            }
            catch (System.Threading.ThreadAbortException)
            {
                throw;
            }
            catch (Exception ex)
            {
                SsoUtil.WriteDiagnosticTrace("OidcToken.aspx: exception in refresh_token grant for domain=" + domain + ". " + ex.Message);
                WriteError(500, "server_error", "A server error occurred.");
            }
            finally
            {
                conn.CloseConnection();
                conn.Dispose();
            }
        }

        /// <summary>
        /// Issues an access_token + id_token pair, and a refresh_token when the
        /// granted scope includes offline_access, and writes the JSON
        /// response.  Shared by the authorization_code and refresh_token
        /// grants, which differ only in how subject/scope/auth metadata are
        /// resolved.
        /// </summary>
        private void IssueTokens(Connection conn, string domain, int partnerId, TableOidcClient client,
            string subject, string scope, string nonce, string acr, string amr, DateTime? authTime,
            int? rotatedFromId = null, DateTime? chainStartedAt = null,
            TableOidcAuthorizationCode authCode = null, string requestedClaims = null,
            string sessionId = null)
        {
            // The certificate is loaded per request for the route domain. On failure nothing has
            // been minted or stored yet, the failure is audited as Critical, and a 500 is written.
            if (!OidcEndpointHelper.TryLoadSigningCertificate(
                    domain, out int signingKid, out X509Certificate2 signingCert))
            {
                SsoUtil.WriteDiagnosticTrace("OidcToken.aspx: could not load signing certificate for domain=" + domain + ".");
                WriteOidcAudit(AuditResultCode.SSOCertificateError, AuditSeverity.Critical,
                    "OIDC token issuance failed: signing certificate could not be loaded for domain '" + domain + "'.",
                    "Domain=" + domain);
                WriteError(500, "server_error", "The signing certificate could not be loaded.");
                return;
            }

            try
            {
                // The issuer is derived from the site root URL and the route domain; the same
                // value is stored on the session participant below.
                string issuer = OidcEndpointHelper.GetIssuer(ssoWebUtil.GetSiteRootUrl(), domain);
                TimeSpan accessTokenLifetime = OidcTokenService.ResolveLifetime(client.AccessTokenLifetimeSecs, DefaultAccessTokenLifetime);
                TimeSpan idTokenLifetime = OidcTokenService.ResolveLifetime(client.IdTokenLifetimeSecs, DefaultIdTokenLifetime);

                // amr arrives as one space-separated string, so "pwd  mfa" becomes ["pwd", "mfa"],
                // while null or empty gives a null array rather than an empty one.
                string[] amrArray = StringExtensions.IsNullOrEmpty(amr)
                    ? null
                    : amr.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

                // The "N" format gives 32 hex digits without hyphens. The same jti goes into the
                // access token and, on the code path, back onto the code for replay revocation.
                string accessTokenJti = Guid.NewGuid().ToString("N");

                // Requested userinfo claims travel with the access token as an
                // additional "requested_claims" member.
                IReadOnlyDictionary<string, object> claimsHeaderMembers = null;
                // Relies on GetUserInfoClaimNames returning a set, possibly empty, for a null
                // argument, since the refresh path always passes null. Names are joined with
                // single spaces, so email and phone_number become "email phone_number".
                ISet<string> requestedClaimNames = OidcClaimsRequest.GetUserInfoClaimNames(requestedClaims);
                if (requestedClaimNames.Count > 0)
                {
                    claimsHeaderMembers = new Dictionary<string, object>
                    {
                        { "requested_claims", string.Join(" ", requestedClaimNames) }
                    };
                }

                // The audience is the fixed API audience, not the client id, whichever client
                // asked.
                string accessToken = OidcTokenService.CreateAccessToken(
                    signingCert, issuer, DefaultAccessTokenAudience, subject,
                    client.ClientId, scope,
                    accessTokenLifetime, claimsHeaderMembers, accessTokenJti);

                // SpecifyKind relabels the stored auth time as UTC without converting it, so a
                // stored 10:00 becomes 10:00 UTC whatever the server zone. The id_token uses its
                // own lifetime: 5 minutes by default, against 1 hour for the access token.
                string idToken = OidcTokenService.CreateIdToken(
                    signingCert, issuer, client.ClientId, subject, nonce,
                    acr, authTime == null ? (DateTimeOffset?)null : new DateTimeOffset(DateTime.SpecifyKind(authTime.Value, DateTimeKind.Utc)),
                    amrArray, accessToken, null, idTokenLifetime,
                    additionalClaims: null, sessionId: sessionId);

                // expires_in is the access-token lifetime truncated to whole seconds; the default
                // hour gives 3600.
                Dictionary<string, object> responseBody = new Dictionary<string, object>
                {
                    { "access_token", accessToken },
                    { "token_type", "Bearer" },
                    { "expires_in", (int)accessTokenLifetime.TotalSeconds },
                    { "id_token", idToken }
                };

                // scope is echoed only when non-empty, so a grant without scope omits the member
                // instead of sending an empty string.
                if (!StringExtensions.IsNullOrEmpty(scope))
                {
                    responseBody["scope"] = scope;
                }

                // offline_access must appear as a whole scope token; a refresh that narrowed it
                // away gets no new refresh token.
                if (ScopeContains(scope, "offline_access"))
                {
                    TimeSpan refreshTokenLifetime = OidcTokenService.ResolveLifetime(client.RefreshTokenLifetimeSecs, DefaultRefreshTokenLifetime);
                    // The raw token exists only in this response body; the row keeps just its
                    // hash, so the value cannot be read back from the database.
                    string rawRefreshToken = GenerateOpaqueToken();
                    // On the code path chainStartedAt and rotatedFromId are null, so the row
                    // starts a new chain now. On refresh both come from the rotated parent,
                    // keeping the origin that the absolute cap is measured from. ExpiresAt
                    // restarts with each rotation; the chain origin does not.
                    TableOidcRefreshToken refreshRow = new TableOidcRefreshToken
                    {
                        TokenHash = OidcTokenService.ComputeStorageHash(rawRefreshToken),
                        PartnerId = partnerId,
                        ClientId = client.ClientId,
                        Subject = subject,
                        Scope = scope,
                        RotatedFromId = rotatedFromId,
                        ChainStartedAt = chainStartedAt ?? DateTime.UtcNow,
                        ExpiresAt = DateTime.UtcNow.Add(refreshTokenLifetime)
                    };

                    // A failed insert does not fail the request: the caller still gets access and
                    // id tokens, only without refresh_token. On the refresh path the presented
                    // token has already been rotated by this point.
                    if (new InterfaceOidcRefreshToken().AddRefreshToken(conn, refreshRow))
                    {
                        responseBody["refresh_token"] = rawRefreshToken;
                    }
                    else
                    {
                        SsoUtil.WriteDiagnosticTrace(
                            "OidcToken.aspx: WARNING - failed to persist refresh token for domain=" + domain
                            + "; returning tokens without a refresh_token.");
                    }
                }

                // OIDC session cache population
                if (!StringExtensions.IsNullOrEmpty(sessionId))
                {
                    // Only code exchanges pass a session id, so only they register the client,
                    // with its logout URIs, as a participant of the OIDC session.
                    OidcSessionCache.AddParticipant(new OidcSessionParticipant
                    {
                        SessionId           = sessionId,
                        Subject             = subject,
                        ClientId            = client.ClientId,
                        PartnerId           = partnerId,
                        Issuer              = issuer,
                        BackchannelLogoutUri  = client.BackchannelLogoutUri,
                        FrontchannelLogoutUri = client.FrontchannelLogoutUri
                    });
                }

                SsoUtil.WriteDiagnosticTrace(
                    "OidcToken.aspx: issued tokens for domain=" + domain
                    + " client_id=" + client.ClientId
                    + " subject=" + subject
                    + " " + string.Format("scope={0} hasRefresh={1}. Page_Load Exit", scope, responseBody.ContainsKey("refresh_token")));

                // A code grant stamped the minted access token's own jti onto the
                // single-use code; record it for back-channel replay revocation.  The
                // refresh grant passes authCode = null (refresh tokens are covered by
                // refresh-token rotation).
                if (authCode != null)
                {
                    // The jti is stamped after the tokens are minted but before WriteJson, because
                    // Response.End stops the request and nothing after it runs. A failed stamp is
                    // only traced; the tokens are still returned.
                    InterfaceOidcAuthorizationCode codeInterface = new InterfaceOidcAuthorizationCode();
                    if (!codeInterface.RecordAccessTokenJti(conn, authCode, accessTokenJti))
                    {
                        // Inverse-replay revocation is keyed off this stamp; surface a DB
                        // failure (e.g. [Access Token Jti] column missing) instead of
                        // silently losing replay revocation.
                        SsoUtil.WriteDiagnosticTrace(
                            "OidcToken.aspx: WARNING - failed to record access-token jti for domain=" + domain
                            + " codeId=" + (authCode?.Id ?? 0)
                            + "; replay revocation will be unavailable for this token. "
                            + "Has Oidc_Schema.sql ([Access Token Jti] column) been applied? "
                            + codeInterface.GetLastError());
                    }
                }

                // Must remain the last step, since it clears the buffer, writes the body and ends
                // the response.
                WriteJson(200, responseBody);
            }
            finally
            {
                // Disposes the certificate on every exit from the try block, including the thread
                // abort raised inside WriteJson.
                signingCert?.Dispose();
            }
        }

        /// <summary>
        /// Deny-lists the access token minted from an authorization code when that
        /// code is replayed (RFC 6749 inverse-replay revocation).  No-op when the
        /// code carries no jti stamp (legacy/pre-deploy codes).
        /// </summary>
        private void RevokeAccessTokenForReplayedCode(Connection conn, string domain, int partnerId,
            TableOidcClient client, TableOidcAuthorizationCode authCode)
        {
            // A code with no stamped jti returns here, so its replay still gets the error response
            // but deny-lists nothing.
            if (authCode == null || StringExtensions.IsNullOrEmpty(authCode.AccessTokenJti))
            {
                return;
            }

            // The token expires on its own at (code minted) + AT lifetime; use that as
            // the deny-list retention window.
            TimeSpan accessTokenLifetime = OidcTokenService.ResolveLifetime(client.AccessTokenLifetimeSecs, DefaultAccessTokenLifetime);
            // Example: a code created at 12:00 with the default one-hour lifetime gives a
            // deny-list expiry of 13:00. A null CreatedAt falls back to now, giving now plus one
            // hour.
            DateTime mintedAtUtc = authCode.CreatedAt ?? DateTime.UtcNow;
            DateTime tokenExpiry = mintedAtUtc.Add(accessTokenLifetime);

            InterfaceOidcRevokedAccessToken revokeInterface = new InterfaceOidcRevokedAccessToken();
            // The entry is keyed by partner, client, subject and jti, with
            // "authorization_code_replay" passed as the reason. A false result is traced together
            // with the interface's last error.
            if (!revokeInterface.RevokeAccessToken(conn, partnerId, client.ClientId, authCode.Subject,
                    authCode.AccessTokenJti, tokenExpiry, "authorization_code_replay"))
            {
                // The code-replay response is still an error; surface a DB failure
                // (e.g. OidcRevokedAccessTokens table missing) instead of silently
                // returning without back-channel revocation.
                SsoUtil.WriteDiagnosticTrace(
                    "OidcToken.aspx: WARNING - failed to deny-list access token jti for replayed code "
                    + "(domain=" + domain + " codeId=" + (authCode?.Id ?? 0)
                    + "). Has Oidc_Schema.sql (OidcRevokedAccessTokens table) been applied? "
                    + revokeInterface.GetLastError());
            }
        }

        /// <summary>
        /// OIDC token endpoints accept HTTP Basic or form client credentials.  The
        /// tenant has already been derived from the route; the client is looked
        /// up inside that tenant and fails closed unless the partner owns it.
        /// </summary>
        private bool TryAuthenticateClient(int partnerId, out TableOidcClient client, out string error)
        {
            // Both out values are cleared first, so every false return leaves client null for the
            // caller.
            client = null;
            error = null;

            // ReadClientCredentials merges form and Basic credentials; only an empty client id
            // stops here, before any database access.
            ReadClientCredentials(out string clientId, out string clientSecret);
            if (StringExtensions.IsNullOrEmpty(clientId))
            {
                error = "The client_id is missing.";
                return false;
            }

            Connection conn = new Connection();
            try
            {
                if (!OpenConnection(conn))
                {
                    error = "A server error occurred.";
                    return false;
                }

                // The client is looked up within the route's partner, so the same client_id
                // registered under another tenant is not found.
                TableOidcClient candidate =
                    new InterfaceOidcClient().GetOidcClientByClientId(conn, partnerId, clientId);

                // A disabled client gets the same error text as an unknown one.
                if (candidate == null || !candidate.Enabled)
                {
                    error = "Unknown or disabled client '" + clientId + "'.";
                    return false;
                }

                // The IP allow-list applies only when the client has one configured; an empty list
                // admits any caller IP.
                if (!StringExtensions.IsNullOrEmpty(candidate.IpWhitelist) && !SyleLioClassLib.Util.ValidateClientIp(candidate.IpWhitelist, GetCallingIpAddress()))
                {
                    error = "The caller IP '" + GetCallingIpAddress() + "' is not in the allow-list for client '" + clientId + "'.";
                    return false;
                }

                // The stored hash alone decides whether a client is confidential. A non-empty hash
                // requires a secret that verifies against the stored salt and hash; an empty hash
                // forbids presenting any secret.
                if (!StringExtensions.IsNullOrEmpty(candidate.ClientSecretHash))
                {
                    // Confidential client: the presented secret must verify.
                    if (StringExtensions.IsNullOrEmpty(clientSecret))
                    {
                        error = "A client_secret is required for this client.";
                        return false;
                    }

                    if (!OidcClientSecret.Verify(clientSecret, candidate.ClientSecretSalt, candidate.ClientSecretHash))
                    {
                        error = "The client_secret is invalid.";
                        return false;
                    }
                }
                else if (!StringExtensions.IsNullOrEmpty(clientSecret))
                {
                    // Public client that nevertheless presented a secret.
                    error = "This client is public and must not present a client_secret.";
                    return false;
                }

                client = candidate;
                return true;
            }
            catch (Exception ex)
            {
                // Any exception during lookup or verification ends up as a false return, so the
                // caller answers invalid_client with 401 rather than 500.
                SsoUtil.WriteDiagnosticTrace("OidcToken.aspx: exception authenticating client. " + ex.Message);
                error = "A server error occurred.";
                return false;
            }
            finally
            {
                conn.CloseConnection();
                conn.Dispose();
            }
        }

        /// <summary>
        /// Reads client credentials from the form body and / or HTTP Basic header.
        /// The Basic header wins when both are present.
        /// </summary>
        private void ReadClientCredentials(out string clientId, out string clientSecret)
        {
            // Query or form values are read first and kept unless a usable Basic header replaces
            // them.
            clientId = Request["client_id"];
            clientSecret = Request["client_secret"];

            string authHeader = Request.Headers["Authorization"];
            // The scheme match ignores case, so "basic " also works; any other scheme, such as
            // Bearer, leaves the form values in place.
            if (StringExtensions.IsNullOrEmpty(authHeader) || !authHeader.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            try
            {
                string encoded = authHeader.Substring("Basic ".Length).Trim();
                // Invalid base64 throws FormatException, which the catch below swallows, leaving
                // the form values in place.
                string decoded = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(encoded));
                // Splits at the first colon, so the secret may itself contain colons; a decoded
                // value with no colon is ignored entirely.
                int separator = decoded.IndexOf(':');
                if (separator < 0)
                {
                    return;
                }

                // Both halves are URL-decoded: "my%3Aapp:s%2Bcret" yields client id "my:app" and
                // secret "s+cret", while a literal plus sign decodes to a space.
                clientId = HttpUtility.UrlDecode(decoded.Substring(0, separator));
                clientSecret = HttpUtility.UrlDecode(decoded.Substring(separator + 1));
            }
            catch (Exception ex)
            {
                // Only the message is traced and nothing is rethrown; authentication continues
                // with whatever credentials the form supplied.
                SsoUtil.WriteDiagnosticTrace("OidcToken.aspx: malformed Basic authorization header ignored. " + ex.Message);
            }
        }

        /// <summary>
        /// RFC 6749 section 6: the refreshed scope defaults to the original grant
        /// and may only narrow it.  Returns the resolved scope; sets error when
        /// the request asks for scopes the original grant never included.
        /// </summary>
        private static string ResolveRefreshScope(string originalScope, string requestedScope, out string error)
        {
            error = null;

            // An empty request keeps the stored scope unchanged, which may itself be null.
            if (StringExtensions.IsNullOrEmpty(requestedScope))
            {
                return originalScope;
            }

            HashSet<string> original = SplitScope(originalScope);
            HashSet<string> requested = SplitScope(requestedScope);

            // Matching is ordinal and per token. Requesting "openid email" against an original
            // "openid profile" fails on "email", returning null with the error set.
            string unmatched = requested.FirstOrDefault(s => !original.Contains(s, StringComparer.Ordinal));
            if (unmatched != null)
            {
                error = "The scope '" + unmatched + "' exceeds the originally granted scope.";
                return null;
            }

            // The set drops duplicates, so a request for "openid openid" resolves to "openid".
            return string.Join(" ", requested);
        }

        /// <summary>
        /// Null becomes an empty set and runs of spaces produce no empty entries. Only the space
        /// character separates tokens, and ordinal comparison keeps "OpenID" and "openid" distinct.
        /// </summary>
        private static HashSet<string> SplitScope(string scope)
        {
            return new HashSet<string>((scope ?? string.Empty).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries), StringComparer.Ordinal);
        }

        private static bool ScopeContains(string scope, string value)
        {
            // Whole-token test: "openid offline_access" contains offline_access, but
            // "offline_access_x" does not.
            return SplitScope(scope).Contains(value);
        }

        /// <summary>
        /// Opaque refresh token: 256 bits of CSPRNG entropy, base64url encoded.
        /// Stored only as its hash (see OidcTokenService.ComputeStorageHash).
        /// </summary>
        private static string GenerateOpaqueToken()
        {
            // 32 bytes give 256 bits from the platform's cryptographic generator, which is
            // disposed once the buffer is filled.
            byte[] entropy = new byte[32];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(entropy);
            }
            return Base64Url.Encode(entropy);
        }

        private static bool OpenConnection(Connection conn)
        {
            // Returns false only when Connect fails, after tracing the connection's last error;
            // callers turn that into server_error.
            if (!conn.Connect(false))
            {
                SsoUtil.WriteDiagnosticTrace("OidcToken.aspx: database connect failed. " + conn.GetLastError());
                return false;
            }

            conn.OpenConnection();
            return true;
        }

        private void WriteJson(int statusCode, IReadOnlyDictionary<string, object> body)
        {
            Response.Clear();
            Response.StatusCode = statusCode;
            Response.ContentType = "application/json";
            Response.Cache.SetCacheability(HttpCacheability.NoCache);
            Response.Cache.SetNoStore();
            Response.AppendHeader("Pragma", "no-cache");
            Response.Write(JsonConvert.SerializeObject(body));
            // Response.End stops the request by throwing ThreadAbortException, which is why the
            // grant handlers rethrow that exception and why no code after a WriteJson call runs.
            Response.End();
        }

        private void WriteError(int statusCode, string errorCode, string errorDescription)
        {
            Dictionary<string, object> body = new Dictionary<string, object>
            {
                { "error", errorCode },
                { "error_description", errorDescription }
            };
            // Only 401, which this page uses for invalid_client, adds a WWW-Authenticate challenge
            // naming the Basic scheme.
            if (statusCode == 401)
            {
                Response.AppendHeader("WWW-Authenticate", "Basic realm=\"oidc\"");
            }
            WriteJson(statusCode, body);
        }

        /// <summary>
        /// OIDC security audit adapter. Routes client credential / code /
        /// refresh-token / session failures through SsoUtil.WriteLogInfo onto
        /// <see cref="AuditResultCode"/> rows. No RelayState or SSO application
        /// is passed because a token-endpoint flow has none.
        /// </summary>
        private void WriteOidcAudit(AuditResultCode result, AuditSeverity severity, string message, string requestData)
        {
            // requestData is the pipe-separated Domain, ClientId and ClientIP string built by each
            // caller; it is passed through unchanged, with this page as the last argument.
            SsoUtil.WriteLogInfo(
                null,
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

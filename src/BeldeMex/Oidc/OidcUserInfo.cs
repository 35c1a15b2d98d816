/*
 * Serves the per-tenant OpenID Connect userinfo and discovery endpoints and holds the static
 * helper both of them use. Each page reads the tenant domain from the route and asks
 * OidcEndpointHelper to resolve it to an SSO-enabled partner. The helper opens and closes its own
 * database connection on every call and, for userinfo and JWKS, also loads signing certificates.
 * The caller owns those certificates and disposes them in a finally block. Every endpoint URL is
 * built from one issuer, siteRoot/oidc/domain. Each page writes JSON and ends the response through
 * Response.End, so code after a write runs only in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using System.Web;
using SyleLioClassLib;
using SyleLioClassLib.Constants;
using SyleLioClassLib.Database;
using SyleLioClassLib.Extensions;
using Newtonsoft.Json;
using ElsaRix.DirectoryServices.Oidc;

namespace BeldeMex.Oidc
{
    /// <summary>
    /// Userinfo endpoint. Checks run in this order: HTTP method, domain, token presence, tenant and
    /// certificate, token signature, revocation, user lookup. Each failure stops with a Bearer
    /// error response.
    /// </summary>
    public class OidcUserInfo : spCommonPage
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            SsoUtil.WriteDiagnosticTrace("OidcUserInfo.aspx: Page_Load Entry");

            var httpMethod = Request.HttpMethod;
            // Any other verb, such as PUT or HEAD, gets 405 with a JSON error body before the
            // domain or the token is read.
            if (!string.Equals(httpMethod, "GET", StringComparison.OrdinalIgnoreCase) && !string.Equals(httpMethod, "POST", StringComparison.OrdinalIgnoreCase))
            {
                WriteBearerError(405, "invalid_request", "The userinfo endpoint only accepts GET or POST.");
                return;
            }

            string domain = RouteHelper.GetDomainParameter(Request, Page.RouteData);
            if (domain.IsNullOrEmpty())
            {
                SsoUtil.WriteDiagnosticTrace("OidcUserInfo.aspx: domain missing from userinfo request.");
                WriteBearerError(400, "invalid_request", "The domain is missing from the userinfo request.");
                return;
            }

            // A missing token gets a bare 401, because WriteBearerError with a null error code
            // sends only the realm challenge and no body.
            var accessToken = ReadBearerToken();
            if (accessToken.IsNullOrEmpty())
            {
                SsoUtil.WriteDiagnosticTrace("OidcUserInfo.aspx: no Bearer access token presented.");
                WriteBearerError(401, null, null);
                return;
            }

            int partnerId;
            X509Certificate2 signingCertificate;
            // An unknown tenant, disabled SSO and a database failure all give the same 401
            // invalid_token response as a bad token. The specific cause goes only to the
            // diagnostic trace.
            if (!OidcEndpointHelper.TryLoadSigningCertificate(domain, out partnerId, out signingCertificate))
            {
                SsoUtil.WriteDiagnosticTrace("OidcUserInfo.aspx: unknown tenant or signing certificate unavailable for domain=" + domain + ".");
                WriteBearerError(401, "invalid_token", "The access token could not be validated.");
                return;
            }

            try
            {
                // The expected issuer is rebuilt from the current site root and the route domain,
                // e.g. root 'R/' and domain 'acme' give 'R/oidc/acme'.
                var expectedIssuer = OidcEndpointHelper.GetIssuer(ssoWebUtil.GetSiteRootUrl(), domain);
                IReadOnlyDictionary<string, object> claims;
                // On success, claims holds the token's decoded claims, and the reads below take
                // their values from it.
                if (!OidcTokenService.TryValidateAccessToken(accessToken, signingCertificate, expectedIssuer, out claims))
                {
                    SsoUtil.WriteDiagnosticTrace("OidcUserInfo.aspx: access token validation failed for domain=" + domain + ".");
                    WriteOidcAudit(AuditResultCode.SSOAuthnRequestSignatureInvalid, AuditSeverity.Warning, "OIDC userinfo request presented an invalid or expired access token.", "domain=" + domain);
                    WriteBearerError(401, "invalid_token", "The access token is invalid or has expired.");
                    return;
                }

                // A claim that is absent, or a claim set that is null, gives null. Any other value
                // is converted with Convert.ToString, so a non-string claim arrives as its string
                // form.
                var subject = GetClaimString(claims, "sub");
                if (subject.IsNullOrEmpty())
                {
                    SsoUtil.WriteDiagnosticTrace("OidcUserInfo.aspx: access token has no subject for domain=" + domain + ".");
                    WriteBearerError(401, "invalid_token", "The access token has no subject.");
                    return;
                }

                // scope, jti and requested_claims are optional. A null scope grants no scope-gated
                // claims, and a null jti skips the revocation check.
                var scope = GetClaimString(claims, "scope");
                var tokenId = GetClaimString(claims, "jti");
                var requestedClaims = GetClaimString(claims, "requested_claims");

                // BuildAndWriteUserInfo writes the whole response itself, success or error, and
                // ends the request.
                BuildAndWriteUserInfo(domain, partnerId, subject, scope, tokenId, requestedClaims);
            }
            catch (System.Threading.ThreadAbortException)
            {
                throw;
            }
            catch (Exception ex)
            {
                SsoUtil.WriteDiagnosticTrace("OidcUserInfo.aspx: exception building userinfo for domain=" + domain + ". " + ex.Message);
                // Any other exception, such as one thrown by GetIssuer or the database layer,
                // becomes a 500 server_error. The message is traced only.
                WriteBearerError(500, "server_error", "A server error occurred.");
            }
            finally
            {
                // Runs on every exit from the try block. The null-conditional call tolerates a
                // null certificate.
                signingCertificate?.Dispose();
            }
        }

        /// <summary>
        /// Uses one connection for both the revocation check and the user lookup. It then builds
        /// the response: sub always, and each other claim only when its scope was granted or it was
        /// requested individually, and only when the user's field has a value.
        /// </summary>
        private void BuildAndWriteUserInfo(string domain, int partnerId, string subject, string scope, string jti, string requestedClaims)
        {
            var connection = new Connection();
            try
            {
                // OpenConnection has already traced the connect error. The finally block below
                // still closes and disposes the connection.
                if (!OpenConnection(connection))
                {
                    WriteBearerError(500, "server_error", "A server error occurred.");
                    return;
                }

                // Refuse userinfo for an access token whose jti has been revoked.
                if (!jti.IsNullOrEmpty())
                {
                    // A token without a jti skips the deny-list lookup entirely.
                    var revocationStore = new InterfaceOidcRevokedAccessToken();
                    if (revocationStore.IsAccessTokenRevoked(connection, jti))
                    {
                        SsoUtil.WriteDiagnosticTrace("OidcUserInfo.aspx: access token jti '" + jti + "' is revoked for domain=" + domain + ".");
                        WriteOidcAudit(AuditResultCode.SSOAuthnRequestSignatureInvalid, AuditSeverity.Warning, "OIDC userinfo request presented a revoked access token.", "domain=" + domain);
                        WriteBearerError(401, "invalid_token", "The access token has been revoked.");
                        return;
                    }
                    // Reached only when IsAccessTokenRevoked returned false. A stored lookup error
                    // is traced, and the request still continues to the user lookup.
                    var revocationError = revocationStore.GetLastError();
                    if (!revocationError.IsNullOrEmpty())
                    {
                        SsoUtil.WriteDiagnosticTrace("OidcUserInfo.aspx: WARNING - access-token deny-list check failed for domain=" + domain + "; revocation could not be enforced. Has Oidc_Schema.sql been applied? " + revocationError);
                    }
                }

                // The subject is looked up within the partner resolved from the route domain. A
                // user that no longer exists gets 401 invalid_token even though the token itself
                // validated.
                var user = new InterfacePartnerUser().FindPartnerUser(connection, partnerId, subject, true);
                if (user == null)
                {
                    SsoUtil.WriteDiagnosticTrace("OidcUserInfo.aspx: subject '" + subject + "' not found for domain=" + domain + ".");
                    WriteBearerError(401, "invalid_token", "The subject of the access token no longer exists.");
                    return;
                }

                // sub is the only claim that is always present in a successful response.
                var response = new Dictionary<string, object>
                {
                    { "sub", subject }
                };

                // The access token may carry a "requested_claims" claim, a space-delimited list of individually
                // requested claims; treat those as additional grants so userinfo returns them.
                var requestedClaimSet = new HashSet<string>(StringComparer.Ordinal);
                // The split is on single spaces with empty entries dropped, so 'email
                // phone_number' yields two entries. Matching against the set is ordinal and
                // case-sensitive.
                if (!requestedClaims.IsNullOrEmpty())
                {
                    foreach (var requestedClaim in requestedClaims.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        requestedClaimSet.Add(requestedClaim);
                    }
                }

                // Each ScopeContains call splits the scope string again. With scope 'openid
                // email', includeEmail is true while includeProfile and includePhone are false.
                var includeProfile = ScopeContains(scope, "profile");
                var includeEmail = ScopeContains(scope, "email");
                var includePhone = ScopeContains(scope, "phone");

                // A profile claim is added when the profile scope was granted or that claim was
                // requested on its own. E.g. scope 'openid' with requested_claims 'given_name'
                // returns sub, plus given_name when FirstName is non-empty.
                if (includeProfile || requestedClaimSet.Contains("given_name"))
                {
                    AddClaimIfPresent(response, "given_name", user.FirstName);
                }
                if (includeProfile || requestedClaimSet.Contains("family_name"))
                {
                    AddClaimIfPresent(response, "family_name", user.LastName);
                }
                if (includeProfile || requestedClaimSet.Contains("name"))
                {
                    // name is derived through BuildFullName. It is dropped by AddClaimIfPresent
                    // when both names are empty, because the joined and trimmed result is then an
                    // empty string.
                    AddClaimIfPresent(response, "name", BuildFullName(user.FirstName, user.LastName));
                }
                if (includeProfile || requestedClaimSet.Contains("preferred_username"))
                {
                    AddClaimIfPresent(response, "preferred_username", user.LoginName);
                }
                // Requesting either email or email_verified returns both together. Neither is
                // returned when the user has no Email.
                if (includeEmail || requestedClaimSet.Contains("email") || requestedClaimSet.Contains("email_verified"))
                {
                    if (!user.Email.IsNullOrEmpty())
                    {
                        response["email"] = user.Email;
                        // email_verified is always reported as false whenever an email is
                        // returned.
                        response["email_verified"] = false;
                    }
                }
                // Phone follows the same rule as email: either phone claim brings both, nothing is
                // returned without a CellPhone, and verification is always false.
                if (includePhone || requestedClaimSet.Contains("phone_number") || requestedClaimSet.Contains("phone_number_verified"))
                {
                    if (!user.CellPhone.IsNullOrEmpty())
                    {
                        response["phone_number"] = user.CellPhone;
                        response["phone_number_verified"] = false;
                    }
                }

                SsoUtil.WriteDiagnosticTrace("OidcUserInfo.aspx: returning userinfo for domain=" + domain + " subject=" + subject + " scope=" + scope + ". Page_Load Exit");
                // WriteJson ends the request, so control leaves through the finally block below.
                WriteJson(200, response);
            }
            finally
            {
                // Runs on every exit, including the early returns after WriteBearerError and the
                // abort raised by Response.End.
                connection.CloseConnection();
                connection.Dispose();
            }
        }

        // OIDC Core 1.0 section 5.3: the access token MUST be presented as a Bearer token either in the Authorization
        // header (RECOMMENDED) or in the "access_token" request parameter.
        private string ReadBearerToken()
        {
            // The 'Bearer ' prefix match ignores case, so 'bearer abc' yields 'abc'. A header
            // holding only the scheme falls through to the parameter.
            var authorization = Request.Headers["Authorization"];
            if (!authorization.IsNullOrEmpty() && authorization.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
            {
                var token = authorization.Substring("Bearer ".Length).Trim();
                if (!token.IsNullOrEmpty())
                {
                    return token;
                }
            }

            // Request[...] searches the query string, form, cookies and server variables. A
            // whitespace-only value trims to an empty string, which Page_Load then treats as no
            // token.
            var parameter = Request["access_token"];
            return parameter.IsNullOrEmpty() ? null : parameter.Trim();
        }

        /// <summary>
        /// Returns null when the claim set is null or lacks the name, and otherwise the value's
        /// string form.
        /// </summary>
        private static string GetClaimString(IReadOnlyDictionary<string, object> claims, string name)
        {
            object value;
            if (claims == null || !claims.TryGetValue(name, out value))
            {
                return null;
            }
            return Convert.ToString(value);
        }

        /// <summary>
        /// Skips null and empty values, so claims whose user field is blank are left out instead of
        /// being sent as empty strings.
        /// </summary>
        private static void AddClaimIfPresent(IDictionary<string, object> response, string name, string value)
        {
            if (!value.IsNullOrEmpty())
            {
                response[name] = value;
            }
        }

        /// <summary>
        /// Joins with a space, trims, and replaces double spaces. E.g. 'Ann' and null give 'Ann',
        /// null and 'Lee' give 'Lee', and two nulls give an empty string.
        /// </summary>
        private static string BuildFullName(string firstName, string lastName)
        {
            return (string.Join(" ", firstName, lastName)).Trim().Replace("  ", " ");
        }

        /// <summary>
        /// Builds an ordinal, case-sensitive set of space-separated scope values. A null scope
        /// gives an empty set.
        /// </summary>
        private static HashSet<string> SplitScope(string scope)
        {
            return new HashSet<string>((scope ?? string.Empty).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries), StringComparer.Ordinal);
        }

        private static bool ScopeContains(string scope, string value)
        {
            return SplitScope(scope).Contains(value);
        }

        /// <summary>
        /// Returns false only when Connect fails, after tracing the connection's last error.
        /// OpenConnection is called only after a successful connect.
        /// </summary>
        private static bool OpenConnection(Connection conn)
        {
            if (!conn.Connect(false))
            {
                SsoUtil.WriteDiagnosticTrace("OidcUserInfo.aspx: database connect failed. " + conn.GetLastError());
                return false;
            }
            conn.OpenConnection();
            return true;
        }

        /// <summary>
        /// Clears anything already buffered and sets the status, JSON content type and no-cache
        /// headers. It then serializes the dictionary with Newtonsoft.Json and ends the request, so
        /// after a call only finally blocks run.
        /// </summary>
        private void WriteJson(int statusCode, IReadOnlyDictionary<string, object> body)
        {
            Response.Clear();
            Response.StatusCode = statusCode;
            Response.ContentType = "application/json";
            Response.Cache.SetCacheability(HttpCacheability.NoCache);
            Response.AppendHeader("Pragma", "no-cache");
            Response.Write(JsonConvert.SerializeObject(body));
            Response.End();
        }

        /// <summary>
        /// Records an SP-initiated audit entry with the page as context. The two leading arguments
        /// are passed as null.
        /// </summary>
        private void WriteOidcAudit(AuditResultCode result, AuditSeverity severity, string message, string requestData)
        {
            SsoUtil.WriteLogInfo(null, null, SsoUtil.SsoInitiator.SP, result, severity, message, requestData, this);
        }

        /// <summary>
        /// With a null or empty errorCode, only a WWW-Authenticate challenge naming the realm is
        /// sent, with no body. Page_Load uses this when no token is presented. Otherwise the
        /// challenge also carries error and error_description, and the same pair is written as a
        /// JSON body.
        /// </summary>
        private void WriteBearerError(int statusCode, string errorCode, string errorDescription)
        {
            Response.Clear();
            Response.StatusCode = statusCode;
            Response.Cache.SetCacheability(HttpCacheability.NoCache);
            Response.AppendHeader("Pragma", "no-cache");

            if (errorCode.IsNullOrEmpty())
            {
                Response.AppendHeader("WWW-Authenticate", "Bearer realm=\"" + OidcEndpointHelper.OidcRouteSegment + "\"");
            }
            else
            {
                // Double quotes in the description become single quotes so they cannot close the
                // quoted header parameter early. The JSON body keeps the original text.
                var escapedDescription = (errorDescription ?? string.Empty).Replace("\"", "'");
                Response.AppendHeader("WWW-Authenticate", "Bearer realm=\"" + OidcEndpointHelper.OidcRouteSegment + "\", error=\"" + errorCode + "\", error_description=\"" + escapedDescription + "\"");
                Response.ContentType = "application/json";
                var errorBody = new Dictionary<string, object>
                {
                    { "error", errorCode },
                    { "error_description", errorDescription }
                };
                Response.Write(JsonConvert.SerializeObject(errorBody));
            }
            // Ends the request in both branches, so the return statements that follow calls in
            // Page_Load are not reached.
            Response.End();
        }
    }

    /// <summary>
    /// Discovery endpoint. It confirms the route domain is a known, SSO-enabled tenant, then serves
    /// the metadata document, whose URLs all derive from the same issuer.
    /// </summary>
    public class OidcDiscovery : spCommonPage
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            var domain = RouteHelper.GetDomainParameter(Request, Page.RouteData);
            SsoUtil.WriteDiagnosticTrace("OidcDiscovery.aspx: Page_Load Entry domain=" + domain);

            if (domain.IsNullOrEmpty())
            {
                SsoUtil.WriteDiagnosticTrace("OidcDiscovery.aspx: domain missing from discovery request.");
                Response.StatusCode = 400;
                Response.End();
                return;
            }

            int partnerId;
            // An unknown tenant, disabled SSO or a database failure all give 404. The audit entry
            // records the domain and the calling IP.
            if (!OidcEndpointHelper.TryResolvePartnerId(domain, out partnerId))
            {
                SsoUtil.WriteDiagnosticTrace("OidcDiscovery.aspx: unknown domain=" + domain);
                WriteOidcAudit(AuditResultCode.PartnerNotFound, AuditSeverity.Warning, "OIDC discovery request rejected: unknown tenant domain '" + domain + "'.", "Domain=" + domain + "|ClientIP=" + GetCallingIpAddress());
                Response.StatusCode = 404;
                Response.End();
                return;
            }

            // The issuer and all five endpoint URLs come from the same site root and domain, so
            // each endpoint is the issuer plus a fixed suffix such as '/token'.
            var siteRootUrl = ssoWebUtil.GetSiteRootUrl();
            var issuer = OidcEndpointHelper.GetIssuer(siteRootUrl, domain);

            var discoveryDocument = BuildDiscoveryDocument(
                issuer,
                OidcEndpointHelper.GetAuthorizationEndpoint(siteRootUrl, domain),
                OidcEndpointHelper.GetTokenEndpoint(siteRootUrl, domain),
                OidcEndpointHelper.GetUserInfoEndpoint(siteRootUrl, domain),
                OidcEndpointHelper.GetJwksUri(siteRootUrl, domain),
                OidcEndpointHelper.GetEndSessionEndpoint(siteRootUrl, domain));

            Response.Clear();
            Response.ContentType = "application/json";
            Response.Write(JsonConvert.SerializeObject(discoveryDocument));

            SsoUtil.WriteDiagnosticTrace("OidcDiscovery.aspx: served discovery document for domain=" + domain + " issuer=" + issuer + ". Page_Load Exit");
            Response.End();
        }

        /// <summary>
        /// Depends only on its arguments plus fixed capability lists. It advertises the
        /// authorization code flow with S256 PKCE, refresh tokens, RS256 signatures and query
        /// response mode.
        /// </summary>
        internal static Dictionary<string, object> BuildDiscoveryDocument(string issuer, string authorizationEndpoint, string tokenEndpoint, string userInfoEndpoint, string jwksUri, string endSessionEndpoint)
        {
            var document = new Dictionary<string, object>();
            document["issuer"] = issuer;
            document["authorization_endpoint"] = authorizationEndpoint;
            document["token_endpoint"] = tokenEndpoint;
            document["userinfo_endpoint"] = userInfoEndpoint;
            document["jwks_uri"] = jwksUri;
            document["end_session_endpoint"] = endSessionEndpoint;
            // offline_access is advertised alongside the claim scopes. OidcUserInfo maps only
            // profile, email and phone to userinfo claims.
            document["scopes_supported"] = new[]
            {
                "openid",
                "profile",
                "email",
                "phone",
                "offline_access"
            };
            document["response_types_supported"] = new[]
            {
                "code"
            };
            document["response_modes_supported"] = new[]
            {
                "query"
            };
            document["grant_types_supported"] = new[]
            {
                "authorization_code",
                "refresh_token"
            };
            document["subject_types_supported"] = new[]
            {
                "public"
            };
            document["id_token_signing_alg_values_supported"] = new[]
            {
                "RS256"
            };
            // 'none' advertises that public clients can call the token endpoint without a client
            // secret.
            document["token_endpoint_auth_methods_supported"] = new[]
            {
                "client_secret_post",
                "client_secret_basic",
                "none"
            };
            document["code_challenge_methods_supported"] = new[]
            {
                "S256"
            };
            document["request_parameter_supported"] = true;
            document["request_uri_parameter_supported"] = true;
            document["require_request_uri_registration"] = false;
            document["request_object_signing_alg_values_supported"] = new[]
            {
                "RS256"
            };
            document["claims_parameter_supported"] = true;
            document["backchannel_logout_supported"] = true;
            document["backchannel_logout_session_supported"] = true;
            document["frontchannel_logout_supported"] = true;
            document["frontchannel_logout_session_supported"] = true;
            // Lists the ID token claims together with every claim that OidcUserInfo can place in a
            // userinfo response.
            document["claims_supported"] = new[]
            {
                "sub", "iss", "aud", "exp", "iat", "auth_time", "nonce", "acr", "amr", "azp", "at_hash", "c_hash", "sid",
                "name", "given_name", "family_name", "preferred_username",
                "email", "email_verified", "phone_number", "phone_number_verified"
            };
            return document;
        }

        private void WriteOidcAudit(AuditResultCode result, AuditSeverity severity, string message, string requestData)
        {
            SsoUtil.WriteLogInfo(null, null, SsoUtil.SsoInitiator.SP, result, severity, message, requestData, this);
        }
    }

    /// <summary>
    /// Shared helpers for the OpenID Connect provider endpoints. Resolves the hosted-page domain contract
    /// and builds the public issuer, revalidating the tenant and its signing certificate on every request.
    /// </summary>
    internal static class OidcEndpointHelper
    {
        /// <summary>
        /// Serves as both the issuer path segment and the Bearer realm in userinfo challenges.
        /// Changing it moves every endpoint URL and the issuer that tokens are checked against.
        /// </summary>
        internal const string OidcRouteSegment = "oidc";

        // Warn administrators when the partner signing certificate is inside this many days of expiry.
        private const int CertificateExpiryWarningDays = 30;

        /// <summary>
        /// The OIDC provider's issuer for a tenant: <c>{siteRoot}/oidc/{domain}</c>. The hosted endpoint paths below are
        /// built from this issuer so the discovery document, tokens, and metadata stay consistent.
        /// </summary>
        internal static string GetIssuer(string siteRootUrl, string domain)
        {
            // Empty inputs throw instead of producing a partial URL. The pages reach this only
            // after their own domain checks.
            if (siteRootUrl.IsNullOrEmpty())
            {
                throw new ArgumentException("Site root URL must be provided.", nameof(siteRootUrl));
            }
            if (domain.IsNullOrEmpty())
            {
                throw new ArgumentException("Domain must be provided.", nameof(domain));
            }
            // TrimEnd removes every trailing slash from the root, so 'R//' and 'R' both give
            // 'R/oidc/acme'. The domain is inserted as given, without encoding.
            return siteRootUrl.TrimEnd('/') + "/" + OidcRouteSegment + "/" + domain;
        }

        /// <summary>
        /// Each endpoint builder calls GetIssuer, so each inherits its argument checks and
        /// exceptions.
        /// </summary>
        internal static string GetAuthorizationEndpoint(string siteRootUrl, string domain)
        {
            return GetIssuer(siteRootUrl, domain) + "/authorize";
        }

        internal static string GetTokenEndpoint(string siteRootUrl, string domain)
        {
            return GetIssuer(siteRootUrl, domain) + "/token";
        }

        internal static string GetUserInfoEndpoint(string siteRootUrl, string domain)
        {
            return GetIssuer(siteRootUrl, domain) + "/userinfo";
        }

        internal static string GetEndSessionEndpoint(string siteRootUrl, string domain)
        {
            return GetIssuer(siteRootUrl, domain) + "/logout";
        }

        internal static string GetJwksUri(string siteRootUrl, string domain)
        {
            return GetIssuer(siteRootUrl, domain) + "/jwks";
        }

        /// <summary>
        /// Resolves a tenant domain to its partner id and confirms SSO is enabled (fail closed for unknown or
        /// SSO-disabled tenants).
        /// </summary>
        internal static bool TryResolvePartnerId(string domain, out int partnerId)
        {
            partnerId = 0;
            if (domain.IsNullOrEmpty())
            {
                return false;
            }

            // Each call opens its own connection and closes it in finally, so the helper keeps no
            // state between requests.
            var conn = new Connection();
            try
            {
                if (!conn.Connect(false))
                {
                    SsoUtil.WriteDiagnosticTrace("OidcEndpointHelper: database connect failed. " + conn.GetLastError());
                    return false;
                }
                conn.OpenConnection();

                // GetDomain yields null for an unknown domain. That case returns false without any
                // trace.
                TablePartner partner = new InterfacePartner().GetDomain(conn, domain);
                if (partner == null)
                {
                    return false;
                }
                // AllowSSO=0 (or missing SSO settings) disables OIDC for the tenant; fail closed here.
                if (!IsSsoEnabled(conn, partner.Id))
                {
                    SsoUtil.WriteDiagnosticTrace("OidcEndpointHelper: tenant domain=" + domain + " has SSO disabled (AllowSSO); failing closed.");
                    return false;
                }

                // partnerId is set only after every check passes, so each false result leaves it
                // at 0.
                partnerId = partner.Id;
                return true;
            }
            catch (Exception ex)
            {
                // Any exception, including one from the settings lookup, is traced and reported as
                // false.
                SsoUtil.WriteDiagnosticTrace("OidcEndpointHelper: exception resolving domain=" + domain + ". " + ex.Message);
                return false;
            }
            finally
            {
                conn.CloseConnection();
                conn.Dispose();
            }
        }

        // SSO must be explicitly enabled for the tenant (TablePartnerSSOSettings.AllowSSO == 1); a missing settings row
        // or a non-1 value fails closed. Must be called while the connection is open.
        private static bool IsSsoEnabled(Connection conn, int partnerId)
        {
            var settings = new InterfacePartnerSsoSettings().GetPartnerSsoSettingsByPartnerId(conn, partnerId);
            // A null AllowSSO counts as disabled, just like a missing row or a value other than 1.
            return settings != null && settings.AllowSSO.HasValue && settings.AllowSSO.Value == 1;
        }

        /// <summary>
        /// Resolves a tenant and loads its partner X.509 signing certificate (same as SAML assertion signing). The
        /// caller owns and must dispose the returned certificate.
        /// </summary>
        internal static bool TryLoadSigningCertificate(string domain, out int partnerId, out X509Certificate2 signingCertificate)
        {
            partnerId = 0;
            signingCertificate = null;
            if (domain.IsNullOrEmpty())
            {
                return false;
            }

            var conn = new Connection();
            try
            {
                if (!conn.Connect(false))
                {
                    SsoUtil.WriteDiagnosticTrace("OidcEndpointHelper: database connect failed. " + conn.GetLastError());
                    return false;
                }
                conn.OpenConnection();

                TablePartner partner = new InterfacePartner().GetDomain(conn, domain);
                if (partner == null)
                {
                    return false;
                }
                if (!IsSsoEnabled(conn, partner.Id))
                {
                    SsoUtil.WriteDiagnosticTrace("OidcEndpointHelper: tenant domain=" + domain + " has SSO disabled (AllowSSO); failing closed.");
                    return false;
                }

                partnerId = partner.Id;
                // The certificate is loaded on the same open connection used for the tenant
                // checks, before the finally block closes it.
                signingCertificate = SAML2Util.LoadPartnerSigningCertificate(conn, partner.Id);
                // Expiry is only traced here. An expired or not-yet-valid certificate is still
                // returned with true.
                TraceCertificateExpiry(domain, partnerId, signingCertificate);
                return true;
            }
            catch (Exception ex)
            {
                SsoUtil.WriteDiagnosticTrace("OidcEndpointHelper: exception loading signing certificate for domain=" + domain + ". " + ex.Message);
                return false;
            }
            finally
            {
                conn.CloseConnection();
                conn.Dispose();
            }
        }

        /// <summary>
        /// Resolves a tenant and loads every signing certificate published on its JWKS: the current certificate
        /// first, then the secondary certificate when one is configured, so a relying party can validate tokens
        /// across a staged key rollout. The caller owns and must dispose every returned certificate.
        /// </summary>
        internal static bool TryLoadSigningCertificates(string domain, out int partnerId, out X509Certificate2[] signingCertificates)
        {
            partnerId = 0;
            signingCertificates = null;
            if (domain.IsNullOrEmpty())
            {
                return false;
            }

            var conn = new Connection();
            try
            {
                if (!conn.Connect(false))
                {
                    SsoUtil.WriteDiagnosticTrace("OidcEndpointHelper: database connect failed. " + conn.GetLastError());
                    return false;
                }
                conn.OpenConnection();

                TablePartner partner = new InterfacePartner().GetDomain(conn, domain);
                if (partner == null)
                {
                    return false;
                }
                if (!IsSsoEnabled(conn, partner.Id))
                {
                    SsoUtil.WriteDiagnosticTrace("OidcEndpointHelper: tenant domain=" + domain + " has SSO disabled (AllowSSO); failing closed.");
                    return false;
                }

                partnerId = partner.Id;
                X509Certificate2 currentCertificate = SAML2Util.LoadPartnerSigningCertificate(conn, partner.Id);
                // A null current certificate fails the whole call, which the JWKS page turns into
                // 404.
                if (currentCertificate == null)
                {
                    return false;
                }
                // Only the current certificate goes through the expiry trace. The secondary one is
                // published without it.
                TraceCertificateExpiry(domain, partnerId, currentCertificate);

                X509Certificate2 secondaryCertificate = SAML2Util.TryLoadPartnerSecondarySigningCertificate(conn, partner.Id);
                if (secondaryCertificate == null)
                {
                    // The current certificate is always at index 0, and the secondary, when
                    // present, at index 1.
                    signingCertificates = new[] { currentCertificate };
                }
                else
                {
                    SsoUtil.WriteDiagnosticTrace("OidcEndpointHelper: publishing secondary signing key for domain=" + domain
                        + " partnerId=" + partnerId + " (current thumbprint=" + currentCertificate.Thumbprint
                        + ", secondary thumbprint=" + secondaryCertificate.Thumbprint + ") for two-key rotation.");
                    signingCertificates = new[] { currentCertificate, secondaryCertificate };
                }
                return true;
            }
            catch (Exception ex)
            {
                // An exception raised after a certificate has loaded leaves the out array null, so
                // that certificate reaches no caller.
                SsoUtil.WriteDiagnosticTrace("OidcEndpointHelper: exception loading signing certificates for domain=" + domain + ". " + ex.Message);
                return false;
            }
            finally
            {
                conn.CloseConnection();
                conn.Dispose();
            }
        }

        // Warns when the partner signing certificate is expired or inside the expiry warning window. Issued token
        // signatures become unverifiable by relying parties once the certificate lapses, so surface it to operators.
        private static void TraceCertificateExpiry(string domain, int partnerId, X509Certificate2 signingCertificate)
        {
            if (signingCertificate == null)
            {
                return;
            }

            // X509Certificate2.NotBefore and NotAfter are in local time, matching DateTime.Now, so
            // the comparisons below use one clock.
            var now = DateTime.Now;
            var notBefore = signingCertificate.NotBefore;
            var notAfter = signingCertificate.NotAfter;

            // Branches are tested in order: expired, not yet valid, inside the window, then valid.
            // E.g. with NotAfter 20 days ahead, now plus 30 days passes NotAfter, so the
            // expires-soon branch fires.
            if (now > notAfter)
            {
                SsoUtil.WriteDiagnosticTrace("OidcEndpointHelper: WARNING - OIDC signing certificate for domain=" + domain
                    + " partnerId=" + partnerId + " has EXPIRED (NotBefore=" + notBefore.ToString("u")
                    + " NotAfter=" + notAfter.ToString("u") + " thumbprint=" + signingCertificate.Thumbprint + "). "
                    + "Relying parties will reject issued token signatures. RENEW/REPLACE the partner signing certificate.");
            }
            else if (now < notBefore)
            {
                SsoUtil.WriteDiagnosticTrace("OidcEndpointHelper: WARNING - OIDC signing certificate for domain=" + domain
                    + " partnerId=" + partnerId + " is NOT YET VALID (NotBefore=" + notBefore.ToString("u")
                    + " NotAfter=" + notAfter.ToString("u") + " thumbprint=" + signingCertificate.Thumbprint + "). "
                    + "Relying parties will reject issued token signatures until the certificate becomes valid.");
            }
            else if (now.AddDays(CertificateExpiryWarningDays) >= notAfter)
            {
                SsoUtil.WriteDiagnosticTrace("OidcEndpointHelper: WARNING - OIDC signing certificate for domain=" + domain
                    + " partnerId=" + partnerId + " expires soon on " + notAfter.ToString("u")
                    + " (thumbprint=" + signingCertificate.Thumbprint + "). "
                    + "Renew the partner signing certificate before it expires to avoid relying parties rejecting tokens.");
            }
            else
            {
                // Reached only when now lies between NotBefore and NotAfter and more than 30 days
                // remain.
                SsoUtil.WriteDiagnosticTrace("OidcEndpointHelper: OIDC signing certificate for domain=" + domain + " partnerId=" + partnerId
                    + " is valid (NotBefore=" + notBefore.ToString("u") + " NotAfter=" + notAfter.ToString("u")
                    + " thumbprint=" + signingCertificate.Thumbprint + ").");
            }
        }
    }
}

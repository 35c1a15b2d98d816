/*
 * Serves the OpenID Connect discovery JSON for one tenant. The domain comes from the route; EAM
 * must be enabled for it and it must resolve to a partner, otherwise the request ends with 400 or
 * 404. The issuer and the authorization and JWKS endpoints are all built by EamConfig from the
 * same site root, so they share one /eam/<domain> prefix. The remaining entries are fixed lists
 * describing id_token-only responses returned by form_post and signed with RS256.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using System.Web;
using Newtonsoft.Json;
using SyleLioClassLib;
using SyleLioClassLib.Configuration;
using SyleLioClassLib.Constants;
using SyleLioClassLib.Extensions;

namespace BeldeMex.Eam
{
    /// <summary>
    /// OIDC discovery document for a single EAM tenant.
    ///
    /// The tenant is identified by a URL path segment taken from the incoming request. This
    /// page runs before authentication, so no user, session or claim is referenced here.
    /// </summary>
    public class EamDiscovery : spCommonPage
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            string domain = RouteHelper.GetDomainParameter(Request, this.Page.RouteData);

            SsoUtil.WriteDiagnosticTrace("EamDiscovery.aspx: Page_Load Entry domain=" + domain);

            // An empty domain is answered with 400 before any configuration or database lookup.
            if (domain.IsNullOrEmpty())
            {
                SsoUtil.WriteDiagnosticTrace("EamDiscovery.aspx: domain missing from discovery request.");
                Response.StatusCode = 400;
                Response.End();
                return;
            }

            // A disabled tenant gets 404 without an audit record, the same status an unknown
            // domain receives below.
            if (!EamConfig.IsEnabled(domain))
            {
                SsoUtil.WriteDiagnosticTrace("EamDiscovery.aspx: EAM not enabled for domain=" + domain);
                Response.StatusCode = 404;
                Response.End();
                return;
            }

            int partnerId;
            // Only the partner id is resolved here and no certificate is loaded, so the state of
            // the signing certificate does not affect whether discovery is served.
            if (!EamEndpointHelper.TryResolvePartnerId(domain, out partnerId))
            {
                SsoUtil.WriteDiagnosticTrace("EamDiscovery.aspx: unknown domain=" + domain);
                WriteEamAudit(AuditResultCode.PartnerNotFound, AuditSeverity.Medium,
                    "EAM discovery request rejected: unknown tenant domain '" + domain + "'.",
                    "Domain=" + domain + "|ClientIP=" + GetCallingIpAddress());
                Response.StatusCode = 404;
                Response.End();
                return;
            }

            string siteRootUrl = ssoWebUtil.GetSiteRootUrl();
            // GetIssuer trims trailing '/' from the site root, so a root R/ and domain d give
            // issuer R/eam/d, with authorization endpoint R/eam/d/authorize and jwks_uri
            // R/eam/d/jwks.
            string issuer = EamConfig.GetIssuer(siteRootUrl, domain);

            Dictionary<string, object> document = new Dictionary<string, object>();
            // The issuer is the /eam/<domain> base URL; the endpoints below live beneath it.
            document["issuer"] = issuer;
            document["authorization_endpoint"] = EamConfig.GetAuthorizationEndpoint(siteRootUrl, domain);
            document["jwks_uri"] = EamConfig.GetJwksUri(siteRootUrl, domain);
            document["response_types_supported"] = new[] { "id_token" };
            document["response_modes_supported"] = new[] { "form_post" };
            document["subject_types_supported"] = new[] { "public" };
            document["id_token_signing_alg_values_supported"] = new[] { "RS256" };
            document["scopes_supported"] = new[] { "openid" };
            // This tells clients they may send a signed request object, with RS256 as the only
            // advertised algorithm.
            document["request_parameter_supported"] = true;
            document["request_object_signing_alg_values_supported"] = new[] { "RS256" };

            document["claims_supported"] = new[] { "sub", "iss", "aud", "exp", "iat", "nonce", "acr", "amr" };

            // Clearing first keeps any output already buffered by the page out of the JSON body.
            Response.Clear();
            Response.ContentType = "application/json";
            Response.Write(JsonConvert.SerializeObject(document));

            SsoUtil.WriteDiagnosticTrace("EamDiscovery.aspx: served discovery document for domain=" + domain + " issuer=" + issuer + ". Page_Load Exit");

            Response.End();
        }

        private void WriteEamAudit(AuditResultCode result, AuditSeverity severity, string message, string requestData)
        {
            // No SyleLio user context exists on an unauthenticated EAM request.
            SsoUtil.WriteLogInfo(null, null, SsoUtil.SsoInitiator.SP, result, severity, message, requestData, this);
        }
    }
}

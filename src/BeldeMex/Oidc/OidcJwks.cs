/*
 * Serves a tenant's JSON Web Key Set. The domain comes from the route and is passed to
 * OidcEndpointHelper.TryLoadSigningCertificates, which returns the current signing certificate
 * and, when one is configured, a secondary one. EamJsonWebKey turns those certificates into the
 * JSON body. A missing domain gets 400 with an empty body. An unknown tenant, a tenant with SSO
 * disabled, a database error or a missing current certificate gets 404 and an audit entry.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using System.Web;
using SyleLioClassLib;
using SyleLioClassLib.Constants;
using SyleLioClassLib.Database;
using SyleLioClassLib.Extensions;
using Newtonsoft.Json;
using ElsaRix.DirectoryServices.EntraId.Eam;

namespace BeldeMex.Oidc
{
    public class OidcJwks : spCommonPage
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            var domain = RouteHelper.GetDomainParameter(Request, Page.RouteData);
            SsoUtil.WriteDiagnosticTrace("OidcJwks.aspx: Page_Load Entry domain=" + domain);

            if (domain.IsNullOrEmpty())
            {
                SsoUtil.WriteDiagnosticTrace("OidcJwks.aspx: domain missing from jwks request.");
                Response.StatusCode = 400;
                Response.End();
                return;
            }

            X509Certificate2[] signingCertificates;
            int partnerId;
            // In every false case the out array stays null, so this early return has nothing to
            // dispose.
            if (!OidcEndpointHelper.TryLoadSigningCertificates(domain, out partnerId, out signingCertificates))
            {
                SsoUtil.WriteDiagnosticTrace("OidcJwks.aspx: could not load signing certificate for domain=" + domain);
                WriteOidcAudit(AuditResultCode.SSOCertificateError, AuditSeverity.Warning, "OIDC JWKS request failed: signing certificate could not be loaded for domain '" + domain + "'.", "Domain=" + domain);
                Response.StatusCode = 404;
                Response.End();
                return;
            }

            // Response.End stops the request by raising ThreadAbortException. The certificates are
            // therefore disposed in the finally block, whether the write succeeds or not.
            try
            {
                var jwksJson = EamJsonWebKey.CreateJwksJson(signingCertificates);

                Response.Clear();
                Response.ContentType = "application/json";
                Response.Write(jwksJson);

                SsoUtil.WriteDiagnosticTrace("OidcJwks.aspx: served JWKS ("
                    + signingCertificates.Length + " key(s)) for domain=" + domain + ". Page_Load Exit");
                Response.End();
            }
            finally
            {
                // The null check and the null-conditional Dispose tolerate an array that was never
                // assigned or a null element.
                if (signingCertificates != null)
                {
                    foreach (var certificate in signingCertificates)
                    {
                        certificate?.Dispose();
                    }
                }
            }
        }

        private void WriteOidcAudit(AuditResultCode result, AuditSeverity severity, string message, string requestData)
        {
            SsoUtil.WriteLogInfo(null, null, SsoUtil.SsoInitiator.SP, result, severity, message, requestData, this);
        }
    }
}

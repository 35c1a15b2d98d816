using System;
using System.Web;
using ElsaRix.DirectoryServices.EntraId.Eam;
using SyleLioClassLib;
using SyleLioClassLib.Configuration;
using SyleLioClassLib.Constants;
using SyleLioClassLib.Extensions;

namespace BeldeMex.Eam
{
    /// <summary>
    /// Public JWKS for a single EAM tenant.
    /// Runs before any authentication - the tenant is identified only by the URL path segment.
    /// No user, session, or claim exists here by definition.
    ///
    /// Serves the <i>partner</i> signing certificate's public key - the same one the id_token
    /// is signed with.
    /// </summary>
    public class EamJwks : spCommonPage
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            string domain = RouteHelper.GetDomainParameter(Request, this.Page.RouteData);

            SsoUtil.WriteDiagnosticTrace("EamJwks.aspx: Page_Load Entry domain=" + domain);

            if (domain.IsNullOrEmpty())
            {
                SsoUtil.WriteDiagnosticTrace("EamJwks.aspx: domain missing from jwks request.");
                Response.StatusCode = 400;
                Response.End();
                return;
            }

            if (!EamConfig.IsEnabled(domain))
            {
                SsoUtil.WriteDiagnosticTrace("EamJwks.aspx: EAM not enabled for domain=" + domain);
                Response.StatusCode = 404;
                Response.End();
                return;
            }

            int partnerId;
            System.Security.Cryptography.X509Certificates.X509Certificate2 certificate;
            // An unknown domain, a database failure and a certificate error all land here and are
            // audited as a certificate error with a 404.
            if (!EamEndpointHelper.TryLoadSigningCertificate(domain, out partnerId, out certificate))
            {
                SsoUtil.WriteDiagnosticTrace("EamJwks.aspx: could not load signing certificate for domain=" + domain);
                WriteEamAudit(AuditResultCode.SSOCertificateError, AuditSeverity.Medium,
                    "EAM JWKS request failed: signing certificate could not be loaded for domain '" + domain + "'.",
                    "Domain=" + domain);
                Response.StatusCode = 404;
                Response.End();
                return;
            }

            // Response.End aborts the request thread, but the finally block still runs, so the
            // certificate is disposed on the success path too.
            try
            {
                // The set holds only this one key, which must be the key signing the id_token.
                string jwks = EamJsonWebKey.CreateJwksJson(new[] { certificate });

                Response.Clear();
                Response.ContentType = "application/json";
                Response.Write(jwks);

                SsoUtil.WriteDiagnosticTrace("EamJwks.aspx: served JWKS for domain=" + domain + ". Page_Load Exit");

                Response.End();
            }
            finally
            {
                // The null check is needed because TryLoadSigningCertificate can return true with
                // a null certificate.
                certificate?.Dispose();
            }
        }

        private void WriteEamAudit(AuditResultCode result, AuditSeverity severity, string message, string requestData)
        {
            // No SyleLio user context exists on an unauthenticated EAM request.
            SsoUtil.WriteLogInfo(null, null, SsoUtil.SsoInitiator.SP, result, severity, message, requestData, this);
        }
    }
}

/*
 * Looks up a tenant domain's partner record and, when asked, that partner's signing certificate
 * for the EAM pages. Both lookups open their own Connection and return false instead of throwing
 * when the domain is empty, the connect fails, no partner matches or an exception occurs. The
 * connection is closed and disposed in a finally block. TryLoadSigningCertificate also traces the
 * certificate's validity window through TraceCertificateExpiry, which only logs and never changes
 * the result.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using SyleLioClassLib.Database;
using SyleLioClassLib.Extensions;

namespace BeldeMex.Eam
{
    /// <summary>Resolves a tenant's domain to the data the EAM protocol pages need to answer an Entra request.</summary>
    internal static class EamEndpointHelper
    {
        /// <summary>Days ahead of a certificate's NotAfter that a soon-to-expire warning is logged.</summary>
        private const int CertificateExpiryWarningDays = 30;

        /// <summary>Resolves a tenant domain to its SyleLio partner id without loading the certificate.</summary>
        internal static bool TryResolvePartnerId(string domain, out int partnerId)
        {
            // The out value is set first so every false return leaves partnerId at 0.
            partnerId = 0;
            if (domain.IsNullOrEmpty())
            {
                return false;
            }

            Connection cn = new Connection();
            try
            {
                // Connect(false) is checked before OpenConnection. A failed connect is traced with
                // the connection's last error and reported as false, just like an unknown domain.
                if (!cn.Connect(false))
                {
                    SsoUtil.WriteDiagnosticTrace("EamEndpointHelper: database connect failed. " + cn.GetLastError());
                    return false;
                }

                cn.OpenConnection();

                InterfacePartner partnerInterface = new InterfacePartner();
                TablePartner partner = partnerInterface.GetDomain(cn, domain);
                if (partner == null)
                {
                    return false;
                }

                partnerId = partner.Id;
                return true;
            }
            catch (Exception ex)
            {
                // Exceptions are reduced to a trace line and false, so callers cannot tell a
                // database error from a missing partner.
                SsoUtil.WriteDiagnosticTrace("EamEndpointHelper: exception resolving domain=" + domain + ". " + ex.Message);
                return false;
            }
            finally
            {
                // The finally block also runs after the early returns inside the try, including
                // the one after a failed connect.
                cn.CloseConnection();
                cn.Dispose();
            }
        }

        /// <summary>
        /// Resolves a tenant domain to its SyleLio partner and loads the signing certificate.
        ///
        /// On success, <paramref name="signingCertificate"/> is the partner signing certificate;
        /// the caller owns the returned instance and must dispose it.
        /// </summary>
        /// <returns>
        /// True when the domain resolves to a partner and its certificate was loaded, false otherwise
        /// (including unexpected exceptions).
        /// </returns>
        internal static bool TryLoadSigningCertificate(string domain, out int partnerId, out X509Certificate2 signingCertificate)
        {
            // Both outs are reset first, so the early false returns leave them at 0 and null.
            partnerId = 0;
            signingCertificate = null;

            if (domain.IsNullOrEmpty())
            {
                return false;
            }

            Connection cn = new Connection();
            try
            {
                if (!cn.Connect(false))
                {
                    SsoUtil.WriteDiagnosticTrace("EamEndpointHelper: database connect failed. " + cn.GetLastError());
                    return false;
                }

                cn.OpenConnection();

                InterfacePartner partnerInterface = new InterfacePartner();
                TablePartner partner = partnerInterface.GetDomain(cn, domain);
                if (partner == null)
                {
                    return false;
                }

                partnerId = partner.Id;
                // The loaded certificate belongs to the caller from here on; the callback and JWKS
                // pages dispose it in their finally blocks. If the loader returns null,
                // TraceCertificateExpiry skips it and this method still returns true.
                signingCertificate = SAML2Util.LoadPartnerSigningCertificate(cn, partner.Id);

                // The expiry check only writes trace lines, so a certificate outside its validity
                // window is still returned and used for signing.
                TraceCertificateExpiry(domain, partnerId, signingCertificate);
                return true;
            }
            catch (Exception ex)
            {
                SsoUtil.WriteDiagnosticTrace("EamEndpointHelper: exception loading signing certificate for domain=" + domain + ". " + ex.Message);
                return false;
            }
            finally
            {
                cn.CloseConnection();
                cn.Dispose();
            }
        }

        /// <summary>
        /// Logs the certificate's validity status only; this never rejects the certificate.
        /// </summary>
        private static void TraceCertificateExpiry(string domain, int partnerId, X509Certificate2 signingCertificate)
        {
            if (signingCertificate == null)
            {
                return;
            }

            // X509Certificate2 reports NotBefore and NotAfter in local time, matching
            // DateTime.Now, so the comparisons below use one clock.
            DateTime now = DateTime.Now;
            DateTime notBefore = signingCertificate.NotBefore;
            DateTime notAfter = signingCertificate.NotAfter;

            // The checks run from most to least severe and each returns after its trace line, so
            // exactly one message is written per call.
            if (now > notAfter)
            {
                SsoUtil.WriteDiagnosticTrace($"EamEndpointHelper: WARNING - EAM signing certificate for domain={domain} partnerId={partnerId} " +
                    $"has EXPIRED (NotBefore={notBefore:u} NotAfter={notAfter:u} thumbprint={signingCertificate.Thumbprint}). " +
                    "Entra ID will reject the id_token signature (AADSTS5001256). RENEW/REPLACE the partner signing certificate.");
                return;
            }

            if (now < notBefore)
            {
                SsoUtil.WriteDiagnosticTrace($"EamEndpointHelper: WARNING - EAM signing certificate for domain={domain} partnerId={partnerId} " +
                    $"is NOT YET VALID (NotBefore={notBefore:u} NotAfter={notAfter:u} thumbprint={signingCertificate.Thumbprint}). " +
                    "Entra ID will reject the id_token signature until the certificate becomes valid.");
                return;
            }

            // With the 30-day window, a NotAfter 20 days away triggers the warning and one 31 days
            // away falls through to the valid message. Because of the >=, a NotAfter exactly 30
            // days away also warns.
            if (now.AddDays(CertificateExpiryWarningDays) >= notAfter)
            {
                SsoUtil.WriteDiagnosticTrace($"EamEndpointHelper: WARNING - EAM signing certificate for domain={domain} partnerId={partnerId} " +
                    $"expires soon on {notAfter:u} (thumbprint={signingCertificate.Thumbprint}). " +
                    "Renew the partner signing certificate before it expires to avoid Entra rejecting the id_token.");
                return;
            }

            SsoUtil.WriteDiagnosticTrace($"EamEndpointHelper: EAM signing certificate for domain={domain} partnerId={partnerId} is valid " +
                $"(NotBefore={notBefore:u} NotAfter={notAfter:u} thumbprint={signingCertificate.Thumbprint}).");
        }
    }
}

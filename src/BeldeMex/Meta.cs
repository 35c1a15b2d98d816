/*
 * Serves SAML identity provider metadata as XML for one partner domain. Page_Load takes the
 * domain, and ValidateDomain looks it up in the database and returns the partner's public
 * certificate through a ref parameter. The metadata is then built from the site root URL, the
 * domain and that certificate. On any failure an audit record is written and a short error text
 * goes to the response instead.
 */
using System;
using SyleLioClassLib;
using SyleLioClassLib.Database;
using SyleLioClassLib.Constants;
using SyleLioClassLib.Utility;
using SyleLioClassLib.Saml2Util;
using SyleLioClassLib.Extensions;

namespace BeldeMex
{
    public class Meta : spCommonPage
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            // The route value wins; the query string "d" is read only when the route gives null or
            // empty.
            String domain = RouteHelper.GetDomainParameter(Request, this.Page.RouteData);
            if (string.IsNullOrEmpty(domain))
            {
                domain = Request["d"];
            }
            // When neither source gives a domain, this handler writes nothing.
            if (string.IsNullOrEmpty(domain) == false)
            {
                string base64cert = string.Empty;
                if (ValidateDomain(domain, ref base64cert))
                {
                    // Clear discards any buffered output so the body holds only the metadata XML.
                    Response.Clear();
                    Response.ContentType = "text/xml";
                    Response.Write(SyleLioClassLib.Saml2Util.Helper.ExportIdentityProviderMetadata(ssoWebUtil.GetSiteRootUrl(), domain, base64cert, "support@identity-vendor.example"));
                }
                else
                {
                    // The error text was already written by ValidateDomain; End stops the page so
                    // nothing else is appended.
                    Response.End();
                }
            }
        }

        /// <summary>
        /// Returns true only when the partner exists and its SSO settings load without exception;
        /// base64Cert is set only on that path. Each failure path audits and writes error text, and
        /// the finally block closes and disposes the connection even on early returns.
        /// </summary>
        private bool ValidateDomain(string domain, ref string base64Cert)
        {
            Connection dbCon = new Connection();
            try
            {
                if (dbCon.Connect(false))
                {
                    dbCon.OpenConnection();
                    InterfacePartner ipr = new SyleLioClassLib.Database.InterfacePartner();
                    try
                    {
                       TablePartner partner = ipr.GetDomain(dbCon, domain);
                        if (partner == null)
                        {
                            // Audit the attempt
                            string sMsg;
                            if (domain.IsNullOrEmpty())
                            {
                                sMsg = GetSystemMessage("frmTitleDefaultDomain_aspxMsgNoDomainSpecificedAudit").Replace("%1", GetCallingIpAddress());
                            }
                            else
                            {
                                // %1 becomes the domain and %2 the caller's IP.
                                sMsg = GetSystemMessage("frmTitleDefaultDomain_aspxMsgInvalidDomainAudit").Replace("%1", domain).Replace("%2", GetCallingIpAddress());
                            }
                            WriteAuditRecord(null, AuditResultCode.PartnerUserLoginFailedInvalidDomain.Code, AuditSeverity.WARNING, AuditAction.IdentityProviderLogin.Id, sMsg, "");
                            Response.Write("Error. Check log");
                            return false;
                        }

                        InterfacePartnerSsoSettings sso = new SyleLioClassLib.Database.InterfacePartnerSsoSettings();
                        TablePartnerSSOSettings partnerSsoSetting = sso.GetPartnerSsoSettingsByPartnerId(dbCon, partner.Id);
                        // A missing public certificate does not fail the request; a placeholder
                        // text goes into the metadata instead.
                        base64Cert = !(partnerSsoSetting.SSOCertPublic.IsNullOrEmpty()) ? partnerSsoSetting.SSOCertPublic : "No certifcate on file";
                    }
                    catch (Exception ex)
                    {
                        // This catch logs the full exception text at CRITICAL, while the outer
                        // catch logs only the message at WARNING.
                        string sMsg = ex.ToString();
                        sMsg = AppendIpAddress(sMsg);
                        WriteAuditRecord(null, AuditResultCode.PartnerLoginFailed.Code, AuditSeverity.CRITICAL, AuditAction.IdentityProviderLogin.Id, sMsg, "");
                        Response.Write("Error Check log");
                        return false;
                    }
                }
                else
                {
                    // A failed Connect is audited with the caller's IP and the connection's last
                    // error.
                    string sMsg = " [" + GetCallingIpAddress() + "] " + dbCon.GetLastError();
                    WriteAuditRecord(null, AuditResultCode.PartnerUserLoginFailedInvalidDomain.Code, AuditSeverity.WARNING, AuditAction.IdentityProviderLogin.Id, sMsg, "");
                    Response.Write("Error Check log");
                    return false;
                }
            }
            catch (Exception ex)
            {
                string sMsg = " [" + GetCallingIpAddress() + "] " + ex.Message;
                WriteAuditRecord(null, AuditResultCode.PartnerUserLoginFailedInvalidDomain.Code, AuditSeverity.WARNING, AuditAction.IdentityProviderLogin.Id, sMsg, "");
                Response.Write("Error Check log");
                return false;
            }
            finally
            {
                dbCon.CloseConnection();
                dbCon.Dispose();
            }
            return true;
        }
    }
}

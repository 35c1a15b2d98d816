/*
 * Streams a partner's stored SSO public certificate to the browser as a file download. On first
 * load it picks the partner: the session filter or the user's own partner for super admins, and
 * always the session partner for anyone else. It loads that partner's SSO settings and partner
 * record, decodes the base64 certificate and sends it as "<domain>.cer", then writes an audit
 * record. Every failure is written as plain text into the response.
 */
using SyleLioClassLib;
using SyleLioClassLib.Constants;
using SyleLioClassLib.Database;
using SyleLioClassLib.Extensions;
using SyleLioClassLib.Models;
using SyleLioClassLib.Utility;
using System;
using System.Web.UI;

namespace VelraVio
{
  public partial class ClientCustomizeSsoDownloadCert : spCommonPage
  {
    /// <summary>
    /// -1 until Page_Load resolves the partner for this request.
    /// </summary>
    int _partnerId = -1;

    protected void Page_Load(object sender, EventArgs e)
    {

      // The session is read directly, so a timeout gives a plain text message instead of a
      // redirect.
      m_ospSession = (spSession)Session[spSession.SESSION_CONST];

      if (m_ospSession == null)
      {
        Response.Write("Session timeout close window");
        return;
      }

      // The download happens only on the first request; postbacks do nothing.
      if (IsPostBack)
        return;

      if (Session["FilterPartnerId"] != null)
        _partnerId = (int)Session["FilterPartnerId"];
      else
        _partnerId = m_ospSession.CurrentUser.PartnerId;

      // This overrides any filter, so users who are not super admins can only download their own
      // partner's certificate.
      if (!SyleLioUserRoleUtility.IsUserSuperAdmin(m_ospSession.CurrentUser))
        _partnerId = m_ospSession.PartnerId;

      Connection conn = new Connection();
      InterfacePartner partnerInterface = new InterfacePartner();
      InterfacePartnerSsoSettings ssoSettingsInterface = new InterfacePartnerSsoSettings();

      try
      {
        if (conn.Connect())
        {
          conn.OpenConnection();
          TablePartnerSSOSettings ssoSettingsTable = ssoSettingsInterface.GetPartnerSsoSettingsByPartnerId(conn, _partnerId);
          if (ssoSettingsTable != null)
          {
            TablePartner partner = partnerInterface.GetPartner(conn, _partnerId);
            if (partner != null)
            {
              if (ssoSettingsTable.SSOCertPublic.IsNullOrEmpty())
              {
                Response.Write("No Certificate to write");
                return;
              }

              // Get the base64 encoded data
              byte[] clientCert = Convert.FromBase64String(ssoSettingsTable.SSOCertPublic);

              string fileName = partner.DomainName + ".cer";

              // The file time changes on every request, so Last-Modified and the ETag, which is
              // the URL-encoded file name followed by these digits, never repeat.
              string lastmod = DateTime.Now.ToFileTimeUtc().ToString();

              string eTag = fileName.HtmlUrlEncode() + lastmod;

              // Clear discards any page output already buffered, so the response body holds only
              // the certificate bytes, whose decoded length is sent as Content-Length.
              Response.Clear();
              Response.Buffer = false;

              Response.AddHeader("Accept-Ranges", "bytes");
              Response.AppendHeader("ETag", "\"" + eTag + "\"");
              Response.AppendHeader("Last-Modified", lastmod);
              Response.ContentType = "application/octet-stream";
              Response.AddHeader("Content-Disposition", "attachment;filename="
                                        + fileName);
              Response.AddHeader("Content-Length", clientCert.Length.ToString());
              Response.AddHeader("Connection", "Keep-Alive");
              Response.ContentEncoding = System.Text.Encoding.UTF8;

              Response.BinaryWrite(clientCert);
              Response.Flush();

              // The audit record is written after the bytes are flushed, so it records a download
              // that has already been sent.
              WriteModifiedObjectAuditRecord(conn, _partnerId, AuditResultCode.Success, AuditSeverity.Informational, AuditObjectType.Sso, 
                AuditObjectAction.View, "", "Certificate Downloaded");
            }
            else
            {
              Response.Write(partnerInterface.GetLastError());
              // A missing partner is audited with Error severity but still uses the Success result
              // code.
              WriteModifiedObjectAuditRecord(conn, _partnerId, AuditResultCode.Success, AuditSeverity.Error, AuditObjectType.Sso,
                AuditObjectAction.Update, "Download Certificate", partnerInterface.GetLastError());
            }
          }
          else
          {
            Response.Write(ssoSettingsInterface.GetLastError());
          }
        }
        else
        {
          Response.Write(conn.GetLastError());
        }
      }
      catch (Exception exp)
      {
        Response.Write(exp.Message);
      }
      finally
      {
        conn.CloseConnection();
      }
      return;
    }
  }
}

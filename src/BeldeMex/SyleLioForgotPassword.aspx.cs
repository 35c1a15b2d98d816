/*
 * Handles a forgot-password request: the user enters a domain and an email, and the page emails
 * that user's stored login password when the account qualifies. btnLogin_Click opens a database
 * connection and passes it to ValidateDomain, which resolves the domain to a partner id. It then
 * looks up the user by email and checks the user's MFA bypass flag, disabled date and registered
 * devices. SendEmail decrypts the password according to the partner's key provider and sends it
 * through the notification service. The _sentEmail flag, kept in ViewState between postbacks,
 * turns the button into a return-to-login action once a success message has been shown.
 */
using System;
using System.Collections.Generic;
using SyleLioClassLib;
using SyleLioClassLib.Configuration;
using SyleLioClassLib.Constants;
using SyleLioClassLib.Database;
using SyleLioClassLib.Extensions;
using SyleLioClassLib.Services.Notification;
using SyleLioClassLib.Services.Notification.Models;
using System.Web.UI;
using SyleLioClassLib.Enums;
using System.Drawing;
using BeldeMex;

namespace BeldeMex
{
    public class SyleLioForgotPassword : spCommonPage
    {
        /// <summary>
        /// False until a request ends with the "email sent" message; it only survives postbacks
        /// because Page_Load copies it to and from ViewState["SentMail"].
        /// </summary>
        private bool _sentEmail;
        protected System.Web.UI.HtmlControls.HtmlHead Head1;
        protected System.Web.UI.HtmlControls.HtmlLink PageTitleIcon;
        protected System.Web.UI.HtmlControls.HtmlForm form2;
        protected System.Web.UI.HtmlControls.HtmlImage ssologo;
        protected System.Web.UI.HtmlControls.HtmlGenericControl divMessageBar;
        protected System.Web.UI.WebControls.PlaceHolder phErrorMsgBox;
        protected System.Web.UI.WebControls.Label lblDomain;
        protected System.Web.UI.WebControls.TextBox tbxDomain;
        protected System.Web.UI.WebControls.Label lblEmail_Name;
        protected System.Web.UI.WebControls.TextBox tbxEmail_Name;
        protected System.Web.UI.WebControls.Label lblInstructions;
        protected System.Web.UI.WebControls.Button btnLogin;
        protected System.Web.UI.WebControls.Label lblCopy;

        //************************** Form Events ********************************
        protected void Page_Load(object sender, System.EventArgs e)
        {
            // On the first request the false flag is seeded into ViewState, so the unboxing cast
            // in the postback branch never meets a null entry. A domain remembered in
            // Session["save_domain"] prefills the domain box.
            if (!IsPostBack)
            {
                ViewState["SentMail"] = _sentEmail;
                if (!String.IsNullOrEmpty((string)Session["save_domain"]))
                {
                    tbxDomain.Text = (string)Session["save_domain"];
                }
            }
            else
            {
                _sentEmail = (bool) ViewState["SentMail"];        // retrieve from ViewState
            }

            // Labels and the title are reset on every request, postbacks included, so
            // btnLogin.Text reverts to the send text here. A click handler that runs later in the
            // same request may then switch it to the login text.
            SetPageTitle();
            lblInstructions.Text = GetSystemMessage("frmTitleIdentityProvider_aspxMsgEnterEmail");
            lblEmail_Name.Text = GetSystemMessage("frmTitleIdentityProvider_aspxLabelEmail");
            lblDomain.Text = GetSystemMessage("frmTitleIdentityProvider_aspxLabelDomain");
            btnLogin.Text      = GetSystemMessage("frmTitleIdentityProvider_aspxButtonSendPassword");
            lblCopy.Text = GetSystemMessage("frmCopyright");
            PageTitleIcon.Href = GetSystemMessage("frmPageTitleIcon");

        }

        protected void btnLogin_Click(object sender, EventArgs e)
        {
            // A click after a success message does not process the form again; it sends the user
            // to the main login page.
            if (_sentEmail)
            {
                Response.Redirect("~/SSOLogin.aspx");      // back to main login page
                return;
            }
            // Nothing touches the database unless both fields are filled; ValidateInputFields has
            // already shown the message for the first blank field.
            if (ValidateInputFields())
            {
                var conn = new Connection();
                try
                {
                    // Connect(false) must succeed before OpenConnection; on failure the
                    // connection's last error is shown. The return statements inside this try
                    // still pass through the finally block, so the connection is closed and
                    // disposed on every path.
                    if (conn.Connect(false))
                    {
                        conn.OpenConnection();
                    }
                    else
                    {
                        SetErrorMsg(conn.GetLastError());
                        return;
                    }

                    // When ValidateDomain returns -1 it has already audited the reason, and for an
                    // unknown or non-SSO domain it has also shown the message.
                    int partnerId = ValidateDomain(tbxDomain.Text, conn);
                    if (partnerId == -1)
                    {
                        return;
                    }

                    InterfacePartnerUser iplib = new InterfacePartnerUser();
                    TablePartnerUser partnerUser = iplib.FindPartnerUserByEmail(conn, partnerId, tbxEmail_Name.Text);
                    // An unknown email gets the same success message and button change as a real
                    // send, so the page output is identical whether or not the address matches an
                    // account.
                    if (partnerUser == null)
                    {
                        SetOkMsg(GetSystemMessage("frmTitleIdentityProvider_aspxMsgEmailSent"));
                        btnLogin.Text = GetSystemMessage("frmTitleIdentityProvider_aspxButtonLogin");
                        _sentEmail = true;
                        ViewState["SentMail"] = _sentEmail;
                        return;
                    }
                    var device = new InterfaceDevice();
                    // Devices are looked up by the user's id with a null serial number argument; a
                    // null or empty array counts as no registered device.
                    TableDevice[] devices = device.FindDeviceByPrintedSerialNumber(conn, partnerUser.Id, null);
                    bool hasDevice = ((devices != null) && (devices.Length != 0));
                    // No email is sent when BypassMFA is 1, a disabled date is set, or no device
                    // exists. For example, an enabled user with BypassMFA 0 and one device goes on
                    // to SendEmail, while the same user with no devices gets only the success
                    // message.
                    if (partnerUser.BypassMFA == 1 || partnerUser.DisabledDate.HasValue == true || hasDevice == false)
                    {
                        SetOkMsg(GetSystemMessage("frmTitleIdentityProvider_aspxMsgEmailSent"));
                        btnLogin.Text = GetSystemMessage("frmTitleIdentityProvider_aspxButtonLogin");
                        _sentEmail = true;
                        ViewState["SentMail"] = _sentEmail;
                        return;
                    }

                    // SendEmail audits its own outcome. Only a false result shows the failure
                    // message, and it leaves _sentEmail false so the user can try again.
                    bool sent = SendEmail(conn, partnerUser);
                    if (sent)
                    {
                        SetOkMsg(GetSystemMessage("frmTitleIdentityProvider_aspxMsgEmailSent"));
                        btnLogin.Text = GetSystemMessage("frmTitleIdentityProvider_aspxButtonLogin");
                        _sentEmail = true;
                        ViewState["SentMail"] = _sentEmail;
                    }
                    else
                    {
                        SetErrorMsg(GetSystemMessage("frmTitleIdentityProvider_aspxMsgEmailFailure"));
                    }
                }
                catch (Exception ex)
                {
                    // Any exception from the lookups is shown as its message text, and the finally
                    // block still releases the connection.
                    SetErrorMsg(ex.Message);
                }
                finally
                {
                    conn.CloseConnection();
                    conn.Dispose();
                }
            }
        }



        /// <summary>
        /// Returns true only when the notification service reports success. Every failure,
        /// including exceptions thrown while loading settings or decrypting, is audited at LOG_CRIT
        /// with the failure message plus the error text, and returns false. The connection is used
        /// but not closed here; the caller owns it.
        /// </summary>
        private bool SendEmail(Connection conn, TablePartnerUser partnerUser)
        {
            try
            {
                InterfacePartnerSettings libpps = new InterfacePartnerSettings();
                TablePartnerSettings partnerSetting = libpps.FindPartnerSettingsByPartnerId(conn, partnerUser.PartnerId);
                var objCrypto = libpps.GetKeyProviderInfo(conn, partnerSetting.PartnerId);
                var pwd = partnerUser.LoginPassword;
                // The stored password is decrypted according to the partner's key provider.
                // LocalKms uses local decryption, any provider other than None uses remote
                // decryption, and None sends the stored value unchanged.
                if (objCrypto.KeyProvider == KeyManagementProviderEnum.LocalKms)
                {
                    pwd = objCrypto.LocalDecVariableStringFromBase64(partnerUser.LoginPassword);
                }
                else if (objCrypto.KeyProvider != KeyManagementProviderEnum.None)
                {
                    pwd = objCrypto.RemoteDecVariableStringFromBase64(partnerUser.LoginPassword);
                }
                var notificationService = new NotificationService();
                // A null password becomes an empty string, so the "password" placeholder always
                // has a value.
                var placeholders = new Dictionary<string, string>{{"password", pwd ?? string.Empty}};
                // A missing or empty template setting is passed as null rather than as an empty
                // name.
                var templateName = SyleLioConfiguration.GetAppSetting("Saml2.AccountLoginInfoTemplateName");
                var notificationRequest = new NotificationRequest
                {
                    PartnerId = partnerUser.PartnerId,
                    PartnerUserId = partnerUser.Id,
                    TemplateCode = NotificationTemplateEnum.TempPwd,
                    NotificationType = NotificationTransportEnum.Email,
                    Recipients = new List<string>() { partnerUser.Email },
                    Placeholders = placeholders,
                    IpAddressData = GetIpAddressData(),
                    TemplateName = templateName.IsNullOrEmpty() ? null : templateName
                };
                var result = notificationService.SendNotification(conn, notificationRequest);
                // The local copy of the decrypted text is cleared once the request has been made,
                // whatever its result.
                pwd = string.Empty;

                if (!result.Success)
                {
                    string errMsg = GetSystemMessage("frmTitleIdentityProvider_aspxMsgEmailSendFailure") +
                                    result.ErrorMessage;
                    WriteAuditRecord(partnerUser,
                        AuditResultCode.PartnerUserForgetPasswordFailed.Code,
                        AuditSeverity.LOG_CRIT,
                        AuditAction.IdentityProviderLogin.Id,
                        errMsg, "");
                    return false;
                }
            }
            catch (Exception ex)
            {
                string errMsg = GetSystemMessage("frmTitleIdentityProvider_aspxMsgEmailSendFailure") + ex.Message;
                WriteAuditRecord(partnerUser,
                    AuditResultCode.PartnerUserForgetPasswordFailed.Code,
                    AuditSeverity.LOG_CRIT,
                    AuditAction.IdentityProviderLogin.Id,
                    errMsg, "");
                return false;
            }

            // Success is audited at LOG_INFO with the same text the user sees.
            string okMsg = GetSystemMessage("frmTitleIdentityProvider_aspxMsgEmailSent");
            WriteAuditRecord(partnerUser,
                AuditResultCode.Success.Code,
                AuditSeverity.LOG_INFO,
                AuditAction.IdentityProviderLogin.Id,
                okMsg, "");
            return true;
        }

        //************************** Private Methods ********************************
        private void SetErrorMsg(string msg)
        {
            ssoWebUtil.DisplayLocalFormErrorMsg(phErrorMsgBox, msg, Color.Red);
        }

        private void SetOkMsg(string msg)
        {
            ssoWebUtil.DisplayLocalFormErrorMsg(phErrorMsgBox, msg, Color.Green);
        }

        private void SetPageTitle()
        {
            Title = GetSystemMessage("frmTitleIdentityProviderPrefix") + " : " + GetSystemMessage("frmTitleIdentityProvider_aspxMsgForgetPassword");
        }

        /// <summary>
        /// Resolves the typed domain to a partner id, or returns -1 after auditing the reason. The
        /// partner must exist and have SSO settings whose AllowSSO value prints as "1"; a missing
        /// settings row, a null AllowSSO or any other value counts as not enabled.
        /// </summary>
        private int ValidateDomain(string domain, Connection conn)
        {
            try
            {
                InterfacePartner libp = new InterfacePartner();
                TablePartner partner = libp.GetDomain(conn, domain);
                if (partner == null)
                {
                    string sMsg;
                    // The audit text differs between a blank domain (%1 = caller IP) and an
                    // unknown domain (%1 = domain, %2 = caller IP); the on-screen message is the
                    // same for both.
                    if (String.IsNullOrEmpty(domain))
                    {
                        sMsg = GetSystemMessage("frmTitleDefaultDomain_aspxMsgNoDomainSpecificedAudit");
                        sMsg = sMsg.Replace("%1", GetCallingIpAddress());
                    }
                    else
                    {
                        sMsg = GetSystemMessage("frmTitleDefaultDomain_aspxMsgInvalidDomainAudit");
                        sMsg = sMsg.Replace("%1", domain).Replace("%2", GetCallingIpAddress());
                    }
                    WriteAuditRecord(null,
                        AuditResultCode.PartnerUserLoginFailedInvalidDomain.Code,
                        AuditSeverity.LOG_WARNING,
                        AuditAction.IdentityProviderLogin.Id,
                        sMsg, "");

                    sMsg = GetSystemMessage("frmTitleDefaultDomain_aspxMsgInvalidDomain");
                    SetErrorMsg(sMsg);
                    return -1;
                }
                TablePartnerSSOSettings tablePartnerSso = new InterfacePartnerSsoSettings().GetPartnerSsoSettingsByPartnerId(conn, partner.Id);
                bool isPartnerAllowedSSO = false;
                if (tablePartnerSso != null)
                {
                    if (tablePartnerSso.AllowSSO != null)
                    {
                        // AllowSSO is compared through its string form, so a value of 1 passes and
                        // 0 or 2 do not.
                        if (tablePartnerSso.AllowSSO.ToString().Equals("1"))
                        {
                            isPartnerAllowedSSO = true;
                        }
                    }
                }
                if (!isPartnerAllowedSSO)
                {
                    string sMsg = GetSystemMessage("frmTitleDefaultDomain_aspxMsgDomainNotEnabledForSSO");
                    sMsg = sMsg.Replace("%1", domain).Replace("%2", GetCallingIpAddress());
                    WriteAuditRecord(null,
                        AuditResultCode.PartnerUserLoginFailedInvalidDomain.Code,
                        AuditSeverity.LOG_WARNING,
                        AuditAction.IdentityProviderLogin.Id,
                        sMsg, "");

                    // The on-screen copy of the message fills %2 with an empty string, so the
                    // caller's IP appears only in the audit record.
                    sMsg = GetSystemMessage("frmTitleDefaultDomain_aspxMsgDomainNotEnabledForSSO");
                    sMsg = sMsg.Replace("%1", domain).Replace("%2", "");
                    SetErrorMsg(sMsg);
                    return -1;
                }

                return partner.Id;
            }
            catch (Exception ex)
            {
                // An exception is audited with its full ToString text and the caller's IP, but no
                // message is set on the page; the method then falls through to return -1.
                string sMessage = ex.ToString();
                sMessage = AppendIpAddress(sMessage);
                WriteAuditRecord(null,
                    AuditResultCode.PartnerUserForgetPasswordFailed.Code,
                    AuditSeverity.LOG_ERR,
                    AuditAction.IdentityProviderLogin.Id,
                    sMessage, "");
            }
            return -1;
        }

        /// <summary>
        /// Checks the domain before the email, so only the first blank field gets the message and
        /// the focus.
        /// </summary>
        private bool ValidateInputFields()
        {
            if (tbxDomain.Text.IsNullOrEmpty())
            {
                SetErrorMsg(GetSystemMessage("frmTitleIdentityProvider_aspxMsgDomainBlank"));
                SetFocus(tbxDomain);
                return false;
            }
            if (tbxEmail_Name.Text.IsNullOrEmpty())
            {
                SetErrorMsg(GetSystemMessage("frmTitleIdentityProvider_aspxMsgEmailBlank"));
                SetFocus(tbxEmail_Name);
                return false;
            }
            return true;
        }
    }
}

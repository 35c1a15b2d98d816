/*
 * Runs a hosted-install wizard that lets a super administrator enroll a new client company through
 * the auth server, optionally give it an API key, and then preview and send a welcome email built
 * from the TenantWelcome template. Page_Load guards access and, on the first request only, fills
 * labels and default values through SetControls, which also loads the unrendered template preview.
 * btnAction_Click validates the form with CheckControls, enrolls the company, adds the API key,
 * renders the preview with real values and shows the send button. btnSendEmailNotification_Click
 * runs on a later postback, finds the new tenant again by domain name, and sends the mail from the
 * same template. Each handler opens its own Connection and closes it in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Net.Mail;
using System.Drawing;

using SyleLioClassLib;
using SyleLioClassLib.Database;
using KeyManagement = SyleLioClassLib.Database.KeyProviderInfo;
using SyleLioClassLib.Extensions;
using SyleLioClassLib.Enums;
using SyleLioClassLib.Constants;
using SyleLioClassLib.Services;
using SyleLioClassLib.Services.Email;
using SyleLioClassLib.Services.Notification;
using SyleLioClassLib.Services.Notification.Models;
using SyleLioClassLib.Utility;

namespace VelraVio
{
    public partial class ClientSetupWizard : VelraVio.spCommonPage
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            CheckSession(this.GetType().Name, null);
            m_ospSession.HostedInstall = true;


            // Users who are not super administrators get a role-violation audit record and are
            // sent to the home page before any control is touched.
            if (SyleLioUserRoleUtility.IsUserSuperAdmin(m_ospSession.CurrentUser) == false ||
                m_ospSession.HostedInstall == false)
            {
                WriteRoleViolationAudit(this.GetType().Name, String.Empty);

                Response.Redirect("home.aspx", endResponse: true);
                return;
            }

            if (IsPostBack != false)
            {
                // On a postback these labels go back to black, so any label that CheckControls or
                // the send handler turned red on an earlier request is cleared before this
                // request's checks run again.
                lblDomain_Name.ForeColor = System.Drawing.Color.Black;
                lblPartner_Name.ForeColor = System.Drawing.Color.Black;
                lblLogin_Name.ForeColor = System.Drawing.Color.Black;
                lblLogin_Password.ForeColor = System.Drawing.Color.Black;
                lblEmail.ForeColor = System.Drawing.Color.Black;
                lblCellPhone.ForeColor = System.Drawing.Color.Black;
            }
            else  // Not Post Back
            {
                // Set Page Text
                lblPartner_Name.Text = GetSystemMessage("frmTitleClientSetupWizard_aspxLabelName");
                lblDomain_Name.Text = GetSystemMessage("frmTitleClientSetupWizard_aspxLabelDomainName");
                lblDeviceType.Text = GetSystemMessage("frmTitleClientSetupWizard_aspxLabelDeviceType");
                lblpdivGeneralInfo.Text = GetSystemMessage("frmTitleClientSetupWizard_aspxLabelDivAccountInfo");
                lblpdivUserCredentials.Text = GetSystemMessage("frmTitleClientSetupWizard_aspxLabelUserInfo");
                lblEmailPreview.Text = GetSystemMessage("frmTitleClientSetupWizard_aspxLabelEmailPreview");
                lblEmail.Text = GetSystemMessage("frmTitleClientSetupWizard_aspxLabelEmail");
                lblFirst_Name.Text = GetSystemMessage("frmTitleClientSetupWizard_aspxLabelFirstName");
                lblLast_Name.Text = GetSystemMessage("frmTitleClientSetupWizard_aspxLabelLastName");
                lblLogin_Name.Text = GetSystemMessage("frmTitleClientSetupWizard_aspxLabelLoginName");
                lblLogin_Password.Text = GetSystemMessage("frmTitleClientSetupWizard_aspxLabelLoginPassword");
                lblCellPhone.Text = GetSystemMessage("frmTitleClientSetupWizard_aspxLabelCellPhone");
                this.tbxCellPhone.ToolTip = GetSystemMessage("GEN_ToolTipCellPhone");
                lblLicenseType.Text = GetSystemMessage("frmTitleClientSetupWizard_aspxLabelLicenseType");
                lblEncyptionType.Text = GetSystemMessage("frmTitleClientSettings_aspxLabelEncryption");

                lbldivApiAccessControlKeys.Text = GetSystemMessage("frmTitleClientDetailAdd_aspxLabelDivLoginCredentials");
                lblKeyName.Text = GetSystemMessage("frmTitleClientDetailKeysAdd_aspxLabelKeyName");
                lblKeyIdentifier.Text = GetSystemMessage("frmTitleClientDetailKeysAdd_aspxLabelAuthServerLoginName");
                lblKeyToken.Text = GetSystemMessage("frmTitleClientDetailKeysAdd_aspxLabelAuthServerLoginPassword");
                lblAccessPermissions.Text = GetSystemMessage("frmTitleClientDetailKeysAdd_aspxLabelPermissionTemplates");
                lblAddApiKey.Text = GetSystemMessage("frmTitleClientDetailKeysAdd_aspx");

                btnClose.Text = GetSystemMessage("GEN_ButtonClose");
                btlClose.Text = GetSystemMessage("GEN_ButtonClose");

                btnCopyKeyIdentifier.InnerText = GetSystemMessage("GEN_LabelCopy");
                // The client-side copy button passes the rendered ids of the key textbox and of
                // its "copied" label, so the script can read the value and show the confirmation
                // next to it.
                btnCopyKeyIdentifier.Attributes.Add("onclick", "javascript:copyToClipboard('" + tbxKeyIdentifier.ClientID + "', '" + lblLoginCopied.ClientID + "'); return true");
                btnCopyKeyToken.InnerText = GetSystemMessage("GEN_LabelCopy");
                btnCopyKeyToken.Attributes.Add("onclick", "javascript:copyToClipboard('" + tbxKeyToken.ClientID + "', '" + lblPasswordCopied.ClientID + "'); return true");
                
                btnSendEmailNotification.Text = GetSystemMessage("GEN_ButtonSendEmail");
                // Stays hidden until btnAction_Click enrolls a company, because the send handler
                // needs that tenant to exist.
                btnSendEmailNotification.Visible = false;

                Grid1.Columns[0].HeaderText = GetSystemMessage("GEN_LabelGridAllow");
                Grid1.Columns[1].HeaderText = GetSystemMessage("GEN_LabelApiPermission");
                Grid1.Columns[2].HeaderText = GetSystemMessage("GEN_LabelApiMethod");
                Grid1.Columns[3].HeaderText = GetSystemMessage("GEN_LabelApiCategory");

                // Only runs on the first request: it generates the password and key values, and
                // running it again on a postback would overwrite what the user typed or generated.
                SetControls();
            }

            // Runs on every request, postbacks included, so the header, tab and button captions
            // are always set.
            SetPageTitle();
        }

        protected void btnAction_Click(object sender, EventArgs e)
        {
            Connection conn = new Connection();

            try
            {
                if (conn.Connect() == true)
                {
                    conn.OpenConnection();

                    // Validation runs after the connection is open; returning here still goes
                    // through the finally block, which closes the connection.
                    if (CheckControls() == false)
                    {
                        return;
                    }

                    InterfacePartner partnerDb = new InterfacePartner();
                    // The signed-in administrator's own partner record supplies the auth server
                    // login name and password that EnrollCompany uses to authorize the enrollment.
                    TablePartner partnerCredentials = partnerDb.GetPartner(conn, m_ospSession.CurrentUser.PartnerId);
                    if (partnerCredentials == null)
                    {
                        AddToastErrorMessage(this.Page, this.GetType(), GetSystemMessage("ClientSetupWizardAddFailed"));
                        DisplayFormErrorMsg(partnerDb.GetLastError(), Color.Red);
                        return;
                    }

                    // The encryption dropdown holds the numeric value of
                    // KeyManagementProviderEnum, which SetControls sets with ToString("D"), so it
                    // is parsed back as a number.
                    KeyManagement keyManagement = new KeyManagement((KeyManagementProviderEnum)ddlEncryptionType.SelectedValue.ToInt16());

                    AuthServerApi authServerApi = new AuthServerApi();
                    authServerApi.AdminAuthRequest = true;
                    authServerApi.IpAddressData = GetIpAddressData();

                    // Only the ref values loginName is read afterwards; licenseTier, userId and
                    // customerId are filled by EnrollCompany but not used on this page.
                    int licenseType = ddlLicenseType.SelectedValue.ToInt32();
                    string licenseTier = "";
                    string userId = "";
                    string loginName = String.Empty;
                    string customerId = String.Empty;
                    // DeviceType.Find maps the dropdown id to a device type; only the mobile
                    // authenticator type passes the mobile usage flags from ucMobileUsage, every
                    // other type passes MobileUsage.DEFAULT_NONE.
                    DeviceType deviceType = DeviceType.Find(ddlDeviceType.SelectedValue.ToInt32());
                    int partnerId = -1;
                    bool bStatus = authServerApi.EnrollCompany(conn, partnerCredentials.AuthServerLoginName, partnerCredentials.AuthServerLoginPassword, tbxPartner_Name.Text, tbxDomain_Name.Text, tbxFirst_NameData.Text, tbxLast_NameData.Text, tbxLogin_NameData.Text, tbxLogin_PasswordData.Text, new List<string>() { tbxEmailData.Text }, tbxCellPhone.Text, deviceType.Id.ToString(), ddlLicenseType.SelectedValue, true, ref licenseTier, ref userId, ref loginName, ref customerId, keyManagement, deviceType == DeviceType.SyleLioAuthenticatorMobile ? ucMobileUsage.GetMobileUsage() : MobileUsage.DEFAULT_NONE);
                    if (bStatus == true)
                    {
                        // The new partner is looked up through the login name returned by
                        // EnrollCompany; if that lookup fails, partnerId stays -1, AddApiKey then
                        // returns false, and the audit record is written with -1.
                        TablePartner tablePartner = partnerDb.GetPartnerIdByLoginName(conn, loginName);
                        partnerId = (tablePartner != null) ? tablePartner.Id : -1;

                        // Starts true so the "create the API key manually" note appears only when
                        // a key was requested and InsertPartnerApi or the partner lookup failed.
                        bool partnerApiKeyAdded = true;
                        if (chkAddApiKey.Checked == true)
                        {
                            partnerApiKeyAdded = AddApiKey(conn, partnerId);
                        }

                        // Get TenantWelcome email template and show preview
                        var notifService = new NotificationTemplateService();
                        string authServerUrl = WebUtil.GetAuthServerRootDomain(Request);
                        
                        // Check if this tenant has a device to activate
                        string activateUrl = null;
                        // Looks for an activation link: the first device of the new login whose
                        // UniqueIdentifier is non-empty gives authServerUrl plus
                        // "/activate.aspx?DeviceId=" and that identifier; if no such device exists
                        // the placeholder becomes an empty string.
                        if (partnerId > 0)
                        {
                            var partnerUserDb = new InterfacePartnerUser();
                            var newPartnerUser = partnerUserDb.FindPartnerUser(conn, partnerId, tbxLogin_NameData.Text, false);
                            if (newPartnerUser != null)
                            {
                                var deviceDb = new InterfaceDevice();
                                var devices = deviceDb.FindDeviceByPrintedSerialNumber(conn, newPartnerUser.Id);
                                if (devices != null)
                                {
                                    foreach (var d in devices)
                                    {
                                        if (!d.UniqueIdentifier.IsNullOrEmpty())
                                        {
                                            activateUrl = authServerUrl + "/activate.aspx?DeviceId=" + d.UniqueIdentifier;
                                            break;
                                        }
                                    }
                                }
                            }
                        }

                        // The placeholders are built from the form fields, not from stored
                        // records, so the preview shows exactly what was typed, including the
                        // plain password.
                        var placeholders = new PlaceholderBuilder
                        {
                            User = new TablePartnerUser { FirstName = tbxFirst_NameData.Text, LastName = tbxLast_NameData.Text, LoginName = tbxLogin_NameData.Text },
                            Tenant = new TablePartner { PartnerName = tbxPartner_Name.Text, DomainName = tbxDomain_Name.Text },
                            Password = tbxLogin_PasswordData.Text ?? string.Empty,
                            LoginUrl = authServerUrl,
                            ServerUrl = authServerUrl,
                            ActivateDeviceUrl = activateUrl ?? string.Empty,
                            IpAddress = GetIpAddressData()?.ToString()
                        }.ToDictionary();
                        
                        // Adds a "loginUrl" key only when ToDictionary did not already produce
                        // one, so templates using that key still get the auth server URL.
                        if (!placeholders.ContainsKey("loginUrl")) placeholders["loginUrl"] = authServerUrl;
                        var template = notifService.GetEffectiveTemplate(conn, null, NotificationTemplateEnum.TenantWelcome, NotificationTransportEnum.Email);
                        if (template != null)
                        {
                            // The preview box receives the output of RenderTemplate with the
                            // wizard's values filled in, replacing the raw template body that
                            // LoadEmailTemplatePreview showed on the first request.
                            string subject = notifService.RenderTemplate(template, placeholders);
                            tbxPreview.Text = subject;
                        }
                        else
                        {
                            tbxPreview.Text = "There is no email template. You need to create one.";
                        }
                        btnSendEmailNotification.Visible = true;

                        // "%1" in the success message is replaced by the company name; when the
                        // key was not added, the same message is rebuilt with a sentence about
                        // creating the key manually.
                        var msg = GetSystemMessage("frmTitleClientSetupWizard_aspxMsgSuccess").Replace("%1", tbxPartner_Name.Text);
                        if (partnerApiKeyAdded == false)
                        {
                            msg = GetSystemMessage("frmTitleClientSetupWizard_aspxMsgSuccess").Replace("%1", tbxPartner_Name.Text) + ". You will need to manually create the API Key";
                        }
                        AddToastSuccessMessage(this.Page, this.GetType(), msg);
                    }
                    else
                    {
                        AddToastErrorMessage(this.Page, this.GetType(), GetSystemMessage("ClientSetupWizardAddFailed"));
                        DisplayFormErrorMsg(authServerApi.ErrorMsg, Color.Red);
                    }

                    // An audit record is written for both outcomes: on success with an empty
                    // detail, on failure with DatabaseError, Error severity and the auth server's
                    // error text. It is skipped only when the connection fails or an exception is
                    // thrown.
                    WriteModifiedObjectAuditRecord(conn, partnerId, (bStatus == true) ? AuditResultCode.Success : AuditResultCode.DatabaseError, (bStatus == true) ? AuditSeverity.Success : AuditSeverity.Error, AuditObjectType.Partner, AuditObjectAction.Add, tbxPartner_Name.Text, (bStatus == true) ? string.Empty : authServerApi.ErrorMsg);
                }
                else
                {
                    // The database could not be reached, so nothing was enrolled and the
                    // connection's last error is shown under the form.
                    AddToastErrorMessage(this.Page, this.GetType(), GetSystemMessage("ClientSetupWizardAddFailed"));
                    DisplayFormErrorMsg(conn.GetLastError(), Color.Red);
                }
            }
            catch (Exception ex)
            {
                // Any exception from enrollment, key creation or preview rendering ends up here;
                // the audit record above is not written in that case.
                AddToastErrorMessage(this.Page, this.GetType(), GetSystemMessage("ClientSetupWizardAddFailed"));
                DisplayFormErrorMsg(ex.Message, Color.Red);
            }
            finally
            {
                conn.CloseConnection();
            }

            SetPageTitle();
        }

        protected void btnClose_Click(object sender, EventArgs e)
        {
            // Super administrators go back to the client list; anyone else goes to the home page.
            Response.Redirect((SyleLioUserRoleUtility.IsUserSuperAdmin(m_ospSession.CurrentUser) == true) ? "clients.aspx" : "home.aspx");
        }

        protected void btnEditEmailTemplate_Click(object sender, EventArgs e)
        {
            // This handler repeats the super-admin check because it redirects to the template
            // editor and writes to session state.
            if (!SyleLioUserRoleUtility.IsUserSuperAdmin(m_ospSession.CurrentUser))
            {
                Response.Redirect("home.aspx", endResponse: true);
                return;
            }

            // The current path and query are URL-encoded and stored in session so the template
            // editor can send the user back to this wizard.
            string returnUrl = Server.UrlEncode(Request.Url.PathAndQuery);
            int templateType = 1; // Email only for now
            
            Connection conn = new Connection();
            try
            {
                if (conn.Connect())
                {
                    conn.OpenConnection();
                    
                    var notifService = new NotificationTemplateService();
                    var template = notifService.GetEffectiveTemplate(conn, null, NotificationTemplateEnum.TenantWelcome, NotificationTransportEnum.Email);
                    // An existing template with a positive id is handed over through session;
                    // otherwise the editor gets id=-1 in the query string together with the
                    // template code, type and system=true, and the session id is cleared so an old
                    // value is not reused.
                    if (template != null && template.Id > 0)
                    {
                        Session["NotificationTemplateId"] = template.Id;
                        Session["NotificationReturnUrl"] = returnUrl;
                        Response.Redirect("clienteditnotificationtemplate.aspx", endResponse: true);
                    }
                    else
                    {
                        string code = NotificationTemplateEnum.TenantWelcome.ToString();
                        Session["NotificationTemplateId"] = null;  // No template found, create new one
                        Session["NotificationReturnUrl"] = returnUrl;
                        Response.Redirect($"clienteditnotificationtemplate.aspx?id=-1&code={code}&type={templateType}&system=true", endResponse: true);
                    }
                }
                else
                {
                    // This handler has no form error label output, so a connection failure is
                    // reported only as a toast.
                    AddToastErrorMessage(this.Page, this.GetType(), "Unable to connect to database.");
                }
            }
            catch (Exception ex)
            {
                AddToastErrorMessage(this.Page, this.GetType(), "Error loading template: " + ex.Message);
            }
            finally
            {
                conn.CloseConnection();
            }
        }

        protected void btnNewKeyToken_Click(Object sender, EventArgs e)
        {
            // Sets a new 40-character key token and makes the copy button visible for it.
            tbxKeyToken.Text = Util.GenerateStrongPassword(40, false);
            btnCopyKeyToken.Visible = true;
        }
        
        protected void btnSendEmailNotification_Click(object sender, EventArgs e)
        {
            try
            {
                // The email address is checked again because it can be changed after enrollment
                // and before this button is clicked.
                if (tbxEmailData.Text.IsEmailValid() == false)
                {
                    lblEmail.ForeColor = Color.Red;

                    DisplayFormErrorMsg(GetSystemMessage("frmTitlePartnerUserSetupWizard_aspxMsgInvalidEmail"), System.Drawing.Color.Red);
                    AddToastErrorMessage(this.Page, this.GetType(), GetSystemMessage("ClientSetupWizardSendEmailFailed"));

                    return;
                }

                Connection conn = new Connection();

                try
                {
                    if (conn.Connect() == true)
                    {
                        conn.OpenConnection();

                        var notifService = new NotificationTemplateService();

                        var addressTo = new List<string>() { tbxEmailData.Text };
                        string name = tbxFirst_NameData.Text + " " + tbxLast_NameData.Text;
                        // The URL comes from configuration and falls back to the scheme and
                        // authority of the current request; the trailing slash is removed so
                        // "/activate.aspx" joins with a single slash. btnAction_Click gets its URL
                        // from WebUtil.GetAuthServerRootDomain instead.
                        string authServerUrl = SyleLioClassLib.Configuration.SyleLioConfiguration.AuthorizationServerUrl;
                        if (authServerUrl.IsNullOrEmpty())
                        {
                            authServerUrl = Request.Url.Scheme + "://" + Request.Url.Authority;
                        }
                        authServerUrl = authServerUrl.TrimEnd('/');

                        string activateUrl = null;
                        // The partner id from btnAction_Click is a local variable and is gone on
                        // this postback, so the new tenant is found again by the domain name still
                        // in the form.
                        var tenantByDomain = new InterfacePartner().GetDomain(conn, tbxDomain_Name.Text);
                        if (tenantByDomain != null)
                        {
                            var partnerUserDb = new InterfacePartnerUser();
                            var newPartnerUser = partnerUserDb.FindPartnerUser(conn, tenantByDomain.Id, tbxLogin_NameData.Text, false);
                            if (newPartnerUser != null)
                            {
                                var deviceDb = new InterfaceDevice();
                                var devices = deviceDb.FindDeviceByPrintedSerialNumber(conn, newPartnerUser.Id);
                                if (devices != null)
                                {
                                    foreach (var d in devices)
                                    {
                                        if (!d.UniqueIdentifier.IsNullOrEmpty())
                                        {
                                            activateUrl = authServerUrl + "/activate.aspx?DeviceId=" + d.UniqueIdentifier;
                                            break;
                                        }
                                    }
                                }
                            }
                        }

                        var placeholders = new PlaceholderBuilder
                        {
                            User = new TablePartnerUser { FirstName = tbxFirst_NameData.Text, LastName = tbxLast_NameData.Text, LoginName = tbxLogin_NameData.Text },
                            Tenant = new TablePartner { PartnerName = tbxPartner_Name.Text, DomainName = tbxDomain_Name.Text },
                            Password = tbxLogin_PasswordData.Text ?? string.Empty,
                            LoginUrl = authServerUrl,
                            ServerUrl = authServerUrl,
                            ActivateDeviceUrl = activateUrl ?? string.Empty,
                            IpAddress = GetIpAddressData()?.ToString()
                        }.ToDictionary();
                        
                        // Same "loginUrl" fallback as in btnAction_Click, so the sent mail and the
                        // preview use the same keys.
                        if (!placeholders.ContainsKey("loginUrl")) placeholders["loginUrl"] = authServerUrl;

                        var template = notifService.GetEffectiveTemplate(conn, null, NotificationTemplateEnum.TenantWelcome, NotificationTransportEnum.Email);

                        bool isEmailSent = false;
                        // Without a template nothing is sent and no audit record is written; the
                        // user is told to create one with the edit button.
                        if (template != null)
                        {
                            string body = notifService.RenderTemplate(template, placeholders);
                            string subject = notifService.RenderSubject(template.Subject, placeholders);
                            var emailService = new EmailService();
                            // Sender address and name come from the template and fall back to the
                            // configured defaults when the template leaves them null; the last
                            // argument marks the body as HTML only for the Html content format.
                            emailService.Send(
                                template.FromAddress ?? SyleLioClassLib.Configuration.SyleLioConfiguration.DefaultFromEmailAddress,
                                template.FromName ?? SyleLioClassLib.Configuration.SyleLioConfiguration.DefaultFromEmailName,
                                subject,
                                body,
                                addressTo,
                                name,
                                null,
                                MailPriority.High,
                                (template.ContentFormat == NotificationContentFormatEnum.Html)
                            );
                            // Set only after Send returns; if Send throws, the outer catch reports
                            // the failure and no audit record is written.
                            isEmailSent = true;
                            string displayMsg = GetSystemMessage("frmTitlePartnerUserDetailUpdate_aspxMsgEmailSent").Replace("%1", tbxEmailData.Text);
                            AddToastSuccessMessage(this.Page, this.GetType(), displayMsg);
                        }
                        else
                        {
                            AddToastErrorMessage(this.Page, this.GetType(), "No TenantWelcome email template found. Please create one using the Edit Email Template button.");
                        }

                        if (isEmailSent == true)
                        {
                            // The audit entry uses the tenant found by domain, or the
                            // administrator's own partner id when no tenant matched.
                            int partnerId = tenantByDomain?.Id ?? m_ospSession.CurrentUser.PartnerId;
                            WriteModifiedObjectAuditRecord(conn, partnerId, AuditResultCode.Success, AuditSeverity.Success, AuditObjectType.NotificationTemplate, AuditObjectAction.Add, "TenantWelcome email sent to " + tbxEmailData.Text, string.Empty, AuditAction.EnrollCompany);
                        }
                    }
                    else
                    {
                        DisplayFormErrorMsg(conn.GetLastError(), System.Drawing.Color.Red);
                        AddToastErrorMessage(this.Page, this.GetType(), GetSystemMessage("ClientSetupWizardSendEmailFailed"));
                    }
                }
                finally
                {
                    // This inner finally closes the connection even when an exception goes on to
                    // the outer catch below.
                    conn.CloseConnection();
                }
            }
            catch (Exception ex)
            {
                
                    // "%1" in the failure message is replaced by the exception text, so the user
                    // sees why the send or the database work failed.
                    DisplayFormErrorMsg(GetSystemMessage("frmTitleClientSetupWizard_aspxMsgSendEmailFailed").Replace("%1", ex.Message), Color.Red);
                    AddToastErrorMessage(this.Page, this.GetType(), GetSystemMessage("ClientSetupWizardSendEmailFailed"));
                
            }
        }
        
        protected void chkAddApiKey_CheckedChanged(object sender, EventArgs e)
        {
            // Both the key fields table and the permissions grid table follow the checkbox; the
            // grid is rebuilt only when it is shown, so it reflects the currently selected
            // permission template.
            tblApiPermissionKey.Visible = chkAddApiKey.Checked;
            tblApiPermissionKeyGrid.Visible = chkAddApiKey.Checked;

            if (chkAddApiKey.Checked == true)
            {
                BuildPermissionsGrid();
            }
        }

        protected void ddlAccessPermissions_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Changing the permission template rebuilds the grid, and with it the default checked
            // permissions that GetAccessRights will read later.
            BuildPermissionsGrid();
        }

        protected void ddlDeviceType_SelectedIndexChanged(object sender, EventArgs e)
        {
            // The mobile usage control is shown only while the selected device id matches the
            // mobile authenticator's id.
            ucMobileUsage.Visible = (ddlDeviceType.SelectedValue == DeviceType.SyleLioAuthenticatorMobile.Id.ToString());
        }

        private bool AddApiKey(Connection conn, int partnerId)
        {
            // -1 is the value btnAction_Click uses when the new partner could not be found, so no
            // key row is inserted without a partner.
            if (partnerId == -1)
            {
                return false;
            }

            // The key values are trimmed before saving; the creator is the signed-in
            // administrator, and the rights come from the checked grid rows.
            TablePartnerApi partnerApi = new TablePartnerApi
            {
                AccessLogin = tbxKeyIdentifier.Text.Trim(),
                CreatedByPartnerUserId = m_ospSession.CurrentUser.Id,
                PartnerId = partnerId,
                AccessRights = GetAccessRights(),
                AccessKey = tbxKeyToken.Text.Trim(),
                Description = tbxKeyName.Text.Trim(),
            };

            InterfacePartnerApi partnerApiDb = new InterfacePartnerApi();
            return partnerApiDb.InsertPartnerApi(conn, partnerApi);
        }

        private void BuildPermissionsGrid()
        {
            Connection conn = new Connection();

            try
            {
                if (conn.Connect() == true)
                {
                    conn.OpenConnection();

                    string apiPermissionType = ddlAccessPermissions.SelectedValue;
                    // Enum.IsDefined with a string checks for an exact member name of
                    // ApiPermissionTemplatesEnum; an unknown value returns early and leaves the
                    // grid as it was.
                    if (!Enum.IsDefined(typeof(ApiPermissionTemplatesEnum), apiPermissionType))
                    {
                        return;
                    }

                    // The grid rows are built from the template name alone; the open connection is
                    // not passed to WebUtil.BuildApiKeyPermissionsGrid.
                    Grid1.DataSource = WebUtil.BuildApiKeyPermissionsGrid(apiPermissionType);
                    Grid1.DataBind();
                }
                else
                {
                    DisplayFormErrorMsg(conn.GetLastError(), System.Drawing.Color.Red);
                }
            }
            catch (Exception ex)
            {
                DisplayFormErrorMsg(ex.Message, System.Drawing.Color.Red);
            }
            finally
            {
                conn.CloseConnection();
            }
        }

        private bool CheckControls()
        {
            // The checks run in a fixed order and stop at the first failure, so only one message
            // and one red label are shown per submit.
            if (tbxDomain_Name.Text.IsNullOrEmpty() == true)
            {
                DisplayFormErrorMsg(GetSystemMessage("frmTitleClientSetupWizard_aspxMsgNoDomain"), System.Drawing.Color.Red);
                lblDomain_Name.ForeColor = System.Drawing.Color.Red;
                return false;
            }

            if (tbxPartner_Name.Text.IsNullOrEmpty() == true)
            {
                DisplayFormErrorMsg(GetSystemMessage("frmTitleClientSetupWizard_aspxMsgNoPartnerName"), System.Drawing.Color.Red);
                lblPartner_Name.ForeColor = System.Drawing.Color.Red;
                return false;
            }

            if (tbxLogin_NameData.Text.IsNullOrEmpty() == true)
            {
                DisplayFormErrorMsg(GetSystemMessage("frmTitleClientSetupWizard_aspxMsgNoLoginName"), System.Drawing.Color.Red);
                lblLogin_Name.ForeColor = System.Drawing.Color.Red;
                return false;
            }

            // IsPasswordStrong decides what is acceptable; the password SetControls generates is
            // meant to pass unless the user changes it.
            if (tbxLogin_PasswordData.Text.IsPasswordStrong() == false)
            {
                lblLogin_Password.ForeColor = System.Drawing.Color.Red;

                DisplayFormErrorMsg(GetSystemMessage("frmTitlePartnerUserDetailUpdate_aspxMsgSmallPasssword"), System.Drawing.Color.Red);
                return false;
            }

            if (tbxEmailData.Text.IsEmailValid() == false)
            {
                lblEmail.ForeColor = Color.Red;

                DisplayFormErrorMsg(GetSystemMessage("frmTitlePartnerUserSetupWizard_aspxMsgInvalidEmail"), System.Drawing.Color.Red);
                return false;
            }

            // The key name is required only when an API key is requested; the else branch resets
            // the label color because Page_Load does not reset it.
            if (chkAddApiKey.Checked == true)
            {
                if (tbxKeyName.Text.IsNullOrEmpty() == true)
                {
                    DisplayFormErrorMsg(GetSystemMessage("frmTitleClientDetailKeyAdd_aspxMsgNoKeyName"), System.Drawing.Color.Red);
                    lblKeyName.ForeColor = System.Drawing.Color.Red;
                    return false;
                }
                else
                {
                    lblKeyName.ForeColor = System.Drawing.Color.Black;
                }
            }

            // An empty cell phone is allowed; a non-empty one is parsed with "US" as the default
            // region, and a non-null second tuple item from TryCreate counts as a parse error.
            if (tbxCellPhone.Text.IsNullOrEmpty() == false)
            {
                // validate cell phone
                if (ElsaRix.Types.PhoneNumber.TryCreate(tbxCellPhone.Text, "US").Item2 != null)
                {
                    lblCellPhone.ForeColor = Color.Red;

                    DisplayFormErrorMsg(GetSystemMessage("frmTitleClientSetupWizard_aspxMsgInvalidCellPhone"), System.Drawing.Color.Red);
                    return false;
                }
            }

            // Reaching this line means every required field and every optional field that was
            // filled in passed its check.
            return true;
        }

        private string GetAccessRights()
        {
            List<int> filteredValues = new List<int>();

            // Each checked grid row's key must be a member name of ApiPermissionsEnum; rows with
            // other keys are skipped and do not fail the save.
            foreach (EO.Web.GridItem gridItem in Grid1.CheckedItems)
            {
                string key = gridItem.Key.ToString();
                if (!Enum.IsDefined(typeof(ApiPermissionsEnum), key))
                {
                    continue;
                }

                ApiPermissionsEnum apiPermissionsEnum = (ApiPermissionsEnum)Enum.Parse(typeof(ApiPermissionsEnum), key);
                filteredValues.Add((int)apiPermissionsEnum);
            }

            // The rights are stored as the numeric enum values joined by ";"; for example, checked
            // rows whose members have values 3 and 7 give "3;7", and no checked rows give an empty
            // string.
            return String.Join(";", filteredValues);
        }

        private void SetControls()
        {
            // A 16-character password is generated for the first login; it is shown in the textbox
            // and later placed in the welcome email as the password placeholder.
            tbxLogin_PasswordData.Text = Util.GenerateStrongPassword(16, true);

            ddlDeviceType.PopulateDeviceType(default_value: DeviceType.SyleLioAuthenticatorMobile.Id);

            // The default flags allow the mobile app to use standard mobile authentication and
            // Face ID.
            ucMobileUsage.SetMobileUsageFlags(MobileUsage.FlagsEnum.MobileAuth | MobileUsage.FlagsEnum.FaceId);  // allow SyleLio ID mobile app to do standard mobile password, OTP, Face ID

            ddlLicenseType.PopulateLicenseType();

            // When KMS encryption is allowed, AmazonKms is preselected; otherwise ThalesLunaKsm is
            // preselected. In both cases the value is written as a number with ToString("D").
            bool isKmsAllowed = WebUtil.IsKmsEncryptionAllowed();
            ddlEncryptionType.Enabled = true;
            string default_kms = (isKmsAllowed == true) ? KeyManagementProviderEnum.AmazonKms.ToString("D") : KeyManagementProviderEnum.ThalesLunaKsm.ToString("D");
            ddlEncryptionType.PopulateEncryptionType(forceSelection: default_kms, required: false, isKmsAllowed: isKmsAllowed);

            // The key identifier and the token both get fresh 40-character values on the first
            // request; the token can be replaced later with btnNewKeyToken_Click.
            tbxKeyIdentifier.Text = Util.GenerateStrongPassword(40, false);
            tbxKeyToken.Text = Util.GenerateStrongPassword(40, false);

            // MfaApiAdmin is the default permission template, and the grid is built immediately so
            // its rows exist if the API key box is checked later.
            ddlAccessPermissions.PopulateApiPermissions(ApiPermissionTemplatesEnum.MfaApiAdmin.ToString());
            BuildPermissionsGrid();
            
            // Load email template preview
            LoadEmailTemplatePreview();
        }
        
        /// <summary>
        /// Shows the stored TenantWelcome body as it is, with its placeholders not filled in,
        /// because no company or user exists yet on the first request.
        /// </summary>
        private void LoadEmailTemplatePreview()
        {
            Connection conn = new Connection();
            
            try
            {
                // If the connection fails, the preview box is left unchanged and no message is
                // shown.
                if (conn.Connect(false) == true)
                {
                    conn.OpenConnection();
                    
                    var notifService = new NotificationTemplateService();
                    
                    // Build context with available placeholders
                    // We don't have the actual tenant/user data yet, so use placeholder names
                    var context = new Dictionary<string, string>
                    {
                        { "user.firstName", "{{user.firstName}}" },
                        { "user.lastName", "{{user.lastName}}" },
                        { "user.fullName", "{{user.fullName}}" },
                        { "user.loginName", "{{user.loginName}}" },
                        { "name", "{{name}}" },
                        { "username", "{{username}}" },
                        { "password", "{{password}}" },
                        { "tenant.name", "{{tenant.name}}" },
                        { "tenant.domain", "{{tenant.domain}}" },
                        { "domain", "{{domain}}" },
                        { "loginurl", SyleLioClassLib.Configuration.SyleLioConfiguration.AuthorizationServerUrl ?? "{{loginurl}}" }
                    };
                    
                    var template = notifService.GetEffectiveTemplate(conn, null, NotificationTemplateEnum.TenantWelcome, NotificationTransportEnum.Email);
                    if (template != null)
                    {
                        // A template with a null body shows an empty preview rather than the "no
                        // template" message.
                        tbxPreview.Text = template.Body ?? string.Empty;
                    }
                    else
                    {
                        tbxPreview.Text = "No TenantWelcome email template found. Click 'Edit Email Template' to create one.";
                    }
                }
            }
            catch (Exception)
            {
                // Any exception only changes the preview text, so a template problem does not stop
                // the wizard from loading.
                tbxPreview.Text = "Unable to load email template preview.";
            }
            finally
            {
                conn.CloseConnection();
            }
        }

        private void SetPageTitle()
        {
            // Marks the "new" item under the client tab as active and sets the header, the window
            // title, and both add-account buttons from system messages.
            SetCurrentTab(NavigationTabs.m_ClientTab, NavigationTabs.m_ClientTabNew, null);
            lblPageHeader.Text = GetSystemMessage("frmTitleClientSetupWizard");
            btnAction.Text = GetSystemMessage("GEN_ButtonAddAccount");
            // The window title is the system prefix, " :: ", and the wizard title.
            this.Title = GetSystemMessage("frmTitlePrefix") + " :: " + GetSystemMessage("frmTitleClientSetupWizard");
            btlSave.Text = GetSystemMessage("GEN_ButtonAddAccount");
        }
    }
}

/*
 * Web Forms admin page for one partner's SAML2 single sign-on settings: the SSO flags, the logo
 * URL, the first-factor auth engine and its endpoints, the signing certificate, and which SSO apps
 * are enabled. On first load, Page_Load works out the partner (an admin's own partner, or Session
 * "FilterPartnerId" for a super admin) and stores it in ViewState. It then fills the app grid and
 * calls SetDataFields, which loads the settings row or creates a default one with a new
 * certificate and stores its Id in ViewState. On postbacks Page_Load restores _id and _partnerId
 * from ViewState before any event handler runs, and every handler relies on those two fields.
 * Saving copies controls into the record through GetControls, persists it, then applies grid
 * checkbox changes through UpdateApps. Certificate renewal and app deletion each go through an EO
 * dialog; deletion hands its ids to the confirm click through Session.
 */
using System;
using System.Data;
using System.Collections;
using System.Configuration;
using System.Text;

using System.ServiceModel;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;

using System.Security.Cryptography.X509Certificates;

using SyleLioClassLib;
using SyleLioClassLib.Constants;
using SyleLioClassLib.Enums;
using SyleLioClassLib.Extensions;
using SyleLioClassLib.Database;
using SyleLioClassLib.Utility;

using EO.Web;
using KeyManagement = SyleLioClassLib.Database.KeyProviderInfo;

namespace VelraVio
{
    public partial class ClientCustomizeSso : spCommonPage
    {
        /// <summary>
        /// Id of the partner's SSO settings row, or -1 when none is loaded. SetDataFields writes it
        /// to ViewState "Id" and Page_Load reads it back on each postback.
        /// </summary>
        private int _id = -1;
        /// <summary>
        /// Partner whose settings are shown. It is restored from ViewState "PartnerId" on postbacks
        /// and changed only by Page_Load and ddlClient_SelectedIndexChanged.
        /// </summary>
        private int _partnerId = -1;

        protected void Page_Load(object sender, EventArgs e)
        {
            // Runs on first loads and postbacks alike, so the admin role check applies to every
            // event handler as well.
            this.CheckSession(this.GetType().Name, SyleLioUserRoleUtility.GetAdminRoleList());
            this.SetCurrentTab(NavigationTabs.m_SSOTab, NavigationTabs.m_SSOTabSSOSettings);
            // IsSuperAdmin decides where the partner id comes from and whether the partner picker
            // is filled.
            this.IsSuperAdmin = SyleLioUserRoleUtility.IsUserSuperAdmin(m_ospSession.CurrentUser);
            bool isAdmin = SyleLioUserRoleUtility.IsUserAdmin(m_ospSession.CurrentUser);

            if (!IsPostBack)
            {
                lblAllowSSO.Text = GetSystemMessage("frmTitleClientSettingsCustomizeSSO_aspxLabelAllowSSO");
                lblAllowSingleFactor.Text = GetSystemMessage("frmTitleClientSettingsCustomizeSSO_aspxLabelSSOAllowSingleFactor");
                lblAllowChangePassword.Text = GetSystemMessage("frmTitleClientSettingsCustomizeSSO_aspxLabelSSOAllowChangePassword");
                lblSSOLogoURL.Text = GetSystemMessage("frmTitleClientSettingsCustomizeSSO_aspxLabelLoginScreenLogo");

                lblpdivSSOSettings.Text = GetSystemMessage("frmTitleClientSettingsCustomizeSSO_aspxdivSSOSettings");
                lblpdivSSOApps.Text = GetSystemMessage("frmTitleClientSettingsCustomizeSSO_aspxdivSSOApps");

                btnDownloadCert.Text = GetSystemMessage("frmTitleClientSettingsCustomizeSSO_aspxbtnDownLoadCert");
                lblSSOPublicCert.Text = GetSystemMessage("frmTitleClientSettingsCustomizeSSO_aspxlblSSOPublicCert");

                hplNewCustomApp.Text = GetSystemMessage("GEN_LabelNewSSOSAML2App");

                lblStartIdp.Text = GetSystemMessage("frmTitleClientSettingsCustomizeSSO_aspxlblStartIdp");
                lblIdpMetaData.Text = GetSystemMessage("frmTitleClientSettingsCustomizeSSO_aspxlblIdpMetaData");

                btnShowCert.Value = GetSystemMessage("frmTitleClientSettingsCustomizeSSO_aspxbtnShowCert");
                btnShowCert.Attributes.Add("onclick", "javascript:toggleCert(); return true");

                btnCopy.InnerText = GetSystemMessage("GEN_LabelCopy");
                btnCopy.Attributes.Add("onclick", "javascript:copyToClipboard('" + tbxCert.ClientID + "', '" + lblLoginCopied.ClientID + "'); return true");

                lblpdivSecureSSOSettings.Text = GetSystemMessage("frmTitleClientSettingsCustomizeSSO_aspxdivSecureSSOSettings");
                lbl2FAAuthEndPoint.Text = GetSystemMessage("frmTitleClientSettingsCustomizeSSO_aspxlbl2FAAEndPoint");
                lblUserAuth.Text = GetSystemMessage("frmTitleClientSettingsCustomizeSSO_aspxlbl1FAAEngine");
                lblUserAuthEndPoint.Text = GetSystemMessage("frmTitleClientSettingsCustomizeSSO_aspxlbl1FAAEndPoint");

                // Because && binds tighter than ||, this reads IsSuperAdmin || (flag && isAdmin).
                // Super admins can always renew; plain admins can renew only when
                // "System.AllowAdminRenewCert" is true, and it defaults to false.
                btnRenewCert.Enabled = IsSuperAdmin || SyleLioClassLib.Configuration.SyleLioConfiguration.GetConfigParameterBool("System.AllowAdminRenewCert", false) && isAdmin;
                
                btnRenewCert.Text = GetSystemMessage("frmTitleClientSettingsCustomizeSSO_aspxbtnRenewCert");
                lblMessage.Text = GetSystemMessage("frmTitleClientSettingsCustomizeSSO_aspxlblDialogMessage");
                btnDownloadCert.Attributes.Add("onclick", "javascript:downloadCert(); return true;");

                // Admins are pinned to their session partner. A super admin must already have
                // picked a partner, which is stored in Session "FilterPartnerId".
                if (!IsSuperAdmin) 
                {
                    _partnerId = this.m_ospSession.PartnerId;
                }
                else 
                {
                    if (Session["FilterPartnerId"] != null)            
	                {
                        _partnerId = (Int32)Session["FilterPartnerId"];
                    }
                    else 
                    {
                        // With no partner chosen, the request is audited as a role violation and
                        // sent home. The return keeps the rest of the setup from running.
                        this.WriteRoleViolationAudit(this.GetType().Name, "invalid request");
                        Response.Redirect("home.aspx", true);
                        return;                        
                    }
                }

                // LoadPartners preselects _partnerId, so it must run after the partner is resolved
                // above.
                if (IsSuperAdmin)
                {
                    lblClient.Text = GetSystemMessage("GEN_LabelPartner");
                    LoadPartners();
                }

                this.ViewState["PartnerId"] = _partnerId;

                // Column 0's header is raw HTML whose checkbox calls the client function
                // check_all_apps. Indexes 0 to 5 must match the column order in the grid markup,
                // and UpdateApps reads the checkbox from cell 0.
                GridApps.Columns[0].HeaderText = "<input id=\"header_checkbox\" type=\"checkbox\" onclick=\"check_all_apps();\" />";
                GridApps.Columns[1].HeaderText = GetSystemMessage("GEN_LabelGridAction");
                GridApps.Columns[2].HeaderText = GetSystemMessage("frmTitleClientSettingsCustomizeSSO_aspxLabelSSOApplications");
                GridApps.Columns[3].HeaderText = GetSystemMessage("frmTitleClientSettingsCustomizeSSO_aspxLabelSSOApplicationLibrary");
                GridApps.Columns[4].HeaderText = GetSystemMessage("frmTitleClientSettingsCustomizeSSO_aspxLabelSSOApplicationType");
                GridApps.Columns[5].HeaderText = GetSystemMessage("frmTitleClientSettingsCustomizeSSO_aspxLabelSSOApplicationPolicies");

                BuildSsoAppGrid();
                SetDataFields();
            }
            else
            {
                // GetControls turns these labels red when an endpoint is missing. Resetting them
                // to black on each postback clears a highlight left by an earlier failed save.
                lblUserAuthEndPoint.ForeColor = System.Drawing.Color.Black;
                lbl2FAAuthEndPoint.ForeColor = System.Drawing.Color.Black;

                // SetDataFields writes "Id" as -1 before doing anything else, so the key is
                // present even when loading failed.
                _id = (Int32)this.ViewState["Id"];
                _partnerId = (Int32)this.ViewState["PartnerId"];
            }

            // Called on every request, so the title and button captions are set on postbacks too.
            SetPageTitle();
        }

        /// <summary>
        /// Registers a script block that calls the page's client function openWindow with the URL
        /// that GetIdpStartUpUrl returns for the current partner.
        /// </summary>
        protected void btlIdpMetaData_Click(object sender, EventArgs e)
        {
            System.Text.StringBuilder script = new System.Text.StringBuilder();
            string url = SyleLioClassLib.Saml2Util.Helper.GetIdpStartUpUrl(_partnerId);

            script.Append("<script type=\"text/javascript\">");
            script.Append("openWindow('" + url + "', 'Downloading SAML2 meta data...');");
            script.Append("</script>");

            ClientScript.RegisterClientScriptBlock(this.GetType(), "openMetaDatatWindow", script.ToString());
        }

        /// <summary>
        /// Registers a script block that calls openCenteredWindow with the URL from
        /// GetIdpMetaDataUrl for the current partner. It uses a different script key from the
        /// handler above, so both blocks can be registered on one request.
        /// </summary>
        protected void btlStartIdp_Click(object sender, EventArgs e)
        {
            System.Text.StringBuilder script = new System.Text.StringBuilder();
            string url = SyleLioClassLib.Saml2Util.Helper.GetIdpMetaDataUrl(_partnerId);

            script.Append("<script type=\"text/javascript\">");
            script.Append("openCenteredWindow('" + url + "', 'Starting SyleLioId SAML2 IdP');");
            script.Append("</script>");

            ClientScript.RegisterClientScriptBlock(this.GetType(), "openIdpWindow", script.ToString());
        }

        /// <summary>
        /// Save path: reload the settings row by _id, copy the form into it, persist it, and only
        /// then apply the app selections. The audit record reflects only the outcome of the
        /// settings update, not of the app changes.
        /// </summary>
        protected void btnAction_Click(object sender, EventArgs e)
        {
            Connection conn = new Connection();
            InterfacePartnerSsoSettings partnerSsoSettingsInterface = new InterfacePartnerSsoSettings();

            try
            {
                if (conn.Connect(false))
                {
                    conn.OpenConnection();

                    TablePartnerSSOSettings partnerSsoSettings = partnerSsoSettingsInterface.GetPartnerSsoSettings(conn, _id);

                    // When no row comes back, nothing is saved and no audit record is written.
                    if (partnerSsoSettings == null)
                    {
                        this.DisplayFormErrorMsg(GetSystemMessage("frmTitleClientSettingsCustomizeSSO_aspxMsgErrorNoRecordToUpdate"), System.Drawing.Color.Red, this.phErrorMsgBoxLocal);
                    }
                    else
                    {
                        string partnerUserAudit = string.Empty;

                        // On a validation failure GetControls has already shown the error.
                        // Returning skips the save and the audit, while finally still closes the
                        // connection.
                        if (!GetControls(partnerSsoSettings, out partnerUserAudit))
                        {
                            return;
                        }

                        bool result = partnerSsoSettingsInterface.UpdatePartnerSsoSettings(conn, partnerSsoSettings);

                        if (result)
                        {
                            // App changes are applied only after the settings saved. The success
                            // toast needs both steps to pass, and the grid is rebuilt so it shows
                            // the stored assignments.
                            if (UpdateApps(conn))
                            {
                                this.AddToastSuccessMessage(this.Page, this.GetType(), GetSystemMessage("SsoUpdateSucceeded"));
                                BuildSsoAppGrid();
                            }
                            else
                            {
                                this.AddToastErrorMessage(this.Page, this.GetType(), GetSystemMessage("SsoUpdateFailed"));
                            }
                        }
                        else
                        {
                            this.DisplayFormErrorMsg(partnerSsoSettingsInterface.GetLastError(), System.Drawing.Color.Red, this.phErrorMsgBoxLocal);
                        }

                        // On success the audit detail is the change text built by GetControls; on
                        // failure it is the interface's last error.
                        this.WriteModifiedObjectAuditRecord(conn, _id, result ? AuditResultCode.Success : AuditResultCode.DatabaseError, result ? AuditSeverity.Informational : AuditSeverity.Error, AuditObjectType.Sso, AuditObjectAction.Update, "General Settings", result ? partnerUserAudit : partnerSsoSettingsInterface.GetLastError());
                    }
                }
                else
                {
                    this.DisplayFormErrorMsg(conn.GetLastError(), System.Drawing.Color.Red, this.phErrorMsgBoxLocal);
                }
            }
            catch (Exception exc) // catches any unhandled
            {
                this.DisplayFormErrorMsg(exc.Message, System.Drawing.Color.Red, this.phErrorMsgBoxLocal);
            }
            finally
            {
                // Runs on every path, including the early return above.
                conn.CloseConnection();
            }

            SetPageTitle();
        }

        protected void btnAction_Close(object sender, EventArgs e)
        {
            // Unlike the other redirects on this page, endResponse is false here.
            this.Response.Redirect("home.aspx", false);
        }

        protected void btnDownloadCert_Click(object sender, EventArgs e)
        {
            System.Text.StringBuilder script = new System.Text.StringBuilder();

            script.Append("<script type=\"text/javascript\">");
            // Opens the certificate download page in a 700 by 450 centered window without location
            // bar, status bar or toolbar.
            script.Append("openCenteredWindow('clientcustomizessodownloadcert.aspx', 'Print', 700, 450, 'location=0, status=0, toolbar=0,resizable=0');");
            script.Append("</script>");

            ClientScript.RegisterClientScriptBlock(this.GetType(), "openPrintWindow", script.ToString());
        }

        protected void btnRenewCert_Click(object sender, EventArgs e)
        {
            // Only opens the confirmation dialog. The new certificate is made in btnConfirm_Click
            // when the user confirms.
            dlgConfirmCertRenew.InitialState = DialogState.Open;
        }
        
        protected void btnShowCert_Click(object sender, EventArgs e)
        {
            // Both branches flip ShowCert, so the net effect is a toggle, after which the data
            // fields are reloaded.
            if (ShowCert)
            {
                ShowCert = !ShowCert;
            }
            else
            {
                ShowCert = !ShowCert;
            }

            SetDataFields();
        }

        protected void ddlClient_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Super-admin partner switch. The new id is written to Session so later page visits
            // pick it up, and to ViewState so this page's postbacks keep it.
            _partnerId = ddlClient.SelectedValue.ToInt32();
            Session["FilterPartnerId"] = _partnerId;
            this.ViewState["PartnerId"] = _partnerId;

            // SetDataFields resets ViewState "Id" to the new partner's settings row before the
            // grid is rebuilt for the same partner.
            SetDataFields();
            BuildSsoAppGrid();
        }

        /// <summary>
        /// Shows or enables the endpoint rows for the chosen engine. None hides both rows. Verisign
        /// shows only the first row. The four Radius options show both rows, relabelled as server
        /// IP and shared secret. Any other value leaves the controls as they are. This repeats the
        /// branch in SetControls and matches what GetControls requires, so the three should change
        /// together.
        /// </summary>
        protected void ddlUserAuthType_SelectedIndexChanged(object sender, EventArgs e)
        {
            short authType = ddlUserAuthType.SelectedValue.ToInt16();

            if (authType == (short)UserAuthOption.None)
            {
                trEndpoint1FA1.Visible = false;
                tbxUserAuthEndPoint.Enabled = false;
                ImageCheckAuthDir.Enabled = false;

                trEndpoint2FA1.Visible = false;
                tbx2FAAuthEndPoint.Enabled = false;
                ImageCheck2FAAuthDir.Enabled = false;
            }
            else if (authType == (short)UserAuthOption.VerisignTokenEndpoint)
            {
                trEndpoint1FA1.Visible = true;
                tbxUserAuthEndPoint.Enabled = true;
                ImageCheckAuthDir.Enabled = true;
                lblUserAuthEndPoint.Text = GetSystemMessage("frmTitleClientSettingsCustomizeSSO_aspxLabelVerisignEndpoint");
                trEndpoint2FA1.Visible = false;
                tbx2FAAuthEndPoint.Enabled = false;
                ImageCheck2FAAuthDir.Enabled = false;
            }
            else if (authType == (short)UserAuthOption.Radius_Otp ||
                     authType == (short)UserAuthOption.Radius_NativeMfa ||
                     authType == (short)UserAuthOption.Radius_Otp_AD ||
                     authType == (short)UserAuthOption.Radius_Native_AD)
            {
                trEndpoint1FA1.Visible = true;
                tbxUserAuthEndPoint.Enabled = true;
                ImageCheckAuthDir.Enabled = true;
                lblUserAuthEndPoint.Text = GetSystemMessage("frmTitleClientSettingsCustomizeSSO_aspxLabelRadiusIP");

                trEndpoint2FA1.Visible = true;
                lbl2FAAuthEndPoint.Text = GetSystemMessage("frmTitleClientSettingsCustomizeSSO_aspxLabelRadiusSecret");
                tbx2FAAuthEndPoint.Enabled = true;
                ImageCheck2FAAuthDir.Enabled = true;
            }
        }

        protected void hplNewCustomApp_Click(object sender, EventArgs e)
        {
            // Clears any app id that an earlier Edit command stored, before going to the app
            // detail page.
            Session["FilterPartnerSSOAppId"] = null;
            Response.Redirect("clientcustomizessopartnerappdetail.aspx", true);
        }

        protected void ImageCheckAuthDir_Click(object sender, ImageClickEventArgs e)
        {
            // Shows the connection-OK toast directly when clicked.
            AddToastSuccessMessage(this.Page, this.GetType(), GetSystemMessage("frmTitleClientSettings_aspxMsgDirEndPointConnectionOk"));
        }

        protected void ImageCheck2FAAuthDir_Click(object sender, ImageClickEventArgs e)
        {
            AddToastSuccessMessage(this.Page, this.GetType(), GetSystemMessage("frmTitleClientSettings_aspxMsgDirEndPointConnectionOk"));
        }

        /// <summary>
        /// Grid commands carry the app id in CommandArgument. Edit stores that id in Session
        /// "FilterPartnerSSOAppId" and routes by app type: 1 or 2 go to the web app detail page, 0
        /// to the app detail page, and any other type stays on this page. Delete only prepares the
        /// confirmation dialog.
        /// </summary>
        protected void scriptEvent_Command(object sender, CommandEventArgs e)
        {
            int appId = e.CommandArgument.ToString().ConvertIdToInt32();

            if (e.CommandName.Equals("Edit", StringComparison.OrdinalIgnoreCase))
            {
                Session["FilterPartnerSSOAppId"] = appId;

                Connection conn = new Connection();

                try 
                {
                    if (!conn.Connect(false))
                    {
                        this.DisplayFormErrorMsg(conn.GetLastError(), System.Drawing.Color.Red, this.phErrorMsgBoxLocal);
                        return;
                    }

                    conn.OpenConnection();
                
                    TablePartnerSSOApps partnerSsoAppsData = GetPartnerSsoAppByAppId(conn, appId);

                    if (partnerSsoAppsData == null)
                    {
                        this.DisplayFormErrorMsg(GetSystemMessage("frmTitleSSOApps_aspxMsgCannotFindApp"), System.Drawing.Color.Red, this.phErrorMsgBoxLocal);
                        return;
                    }
                    
                    // The id is stored in Session before this lookup, so the detail page can read
                    // it after the redirect.
                    if (partnerSsoAppsData.SSOAppType == 1 || partnerSsoAppsData.SSOAppType == 2)
                    {
                        Response.Redirect("clientcustomizessopartnerwebappdetail.aspx", true);
                    }
                    else if (partnerSsoAppsData.SSOAppType == 0) // SSOApp 
                    {
                        Response.Redirect("clientcustomizessopartnerappdetail.aspx", true);
                    }  

                }
                catch (Exception ex)
                {
                    this.DisplayFormErrorMsg(ex.Message, System.Drawing.Color.Red, this.phErrorMsgBoxLocal);
                    return;
                }
                finally
                {
                    // The connection is closed and disposed on every path, including the early
                    // returns above.
                    conn.CloseConnection();
                    conn.Dispose();
                }
            }
            else if (e.CommandName.Equals("Delete", StringComparison.OrdinalIgnoreCase))
            {
                DeleteItems(appId);
            }
        }
        /// <summary>
        /// Performs no deletion itself. It looks up the app, builds the confirmation text with the
        /// app's name, and stores the id list and name list in Session. It then opens the dialog;
        /// the actual delete happens in btnConfirmDelete_Click on a later request. Each list holds
        /// exactly one entry.
        /// </summary>
        private void DeleteItems(int deviceId)
        {
            ArrayList al             = new ArrayList();
            ArrayList deletedDeviceNames = new ArrayList();
            ArrayList deviceNames = new ArrayList();

            // The %1 placeholder in the message template is replaced with the item kind before the
            // app name is appended.
            StringBuilder html = new StringBuilder(GetSystemMessage("DeleteConfirmationMessage").Replace("%1","SAML2 Custom Application")).Append("<br/><br/>");

            Connection conn = new Connection();

            try
            {
                if (!conn.Connect(false))
                {
                    DisplayFormErrorMsg(conn.GetLastError(), System.Drawing.Color.Red, this.phErrorMsgBoxLocal);
                    return;
                }

                conn.OpenConnection();

                TablePartnerSSOApps partnerSsoAppsData = GetPartnerSsoAppByAppId(conn, deviceId);

                if (partnerSsoAppsData == null)
                {
                    DisplayFormErrorMsg(GetSystemMessage("frmTitleSSOApps_aspxMsgCannotFindApp"), System.Drawing.Color.Red, this.phErrorMsgBoxLocal);
                    return;
                }

                html.Append(partnerSsoAppsData.SSOAppName).Append("<br/>");
                deviceNames.Add(partnerSsoAppsData.SSOAppName);

                deletedDeviceNames.Add(partnerSsoAppsData.SSOAppName);
                al.Add(deviceId);

                // These must be in Session before the dialog opens, because the confirm button
                // posts back as a separate request and reads the lists from there.
                Session["DeletedDeviceIds"]           = al;
                Session["DeleteDeviceFromPartnerUser"] = true;
                Session["DeleteDeviceAudit"]           = deviceNames;

                lblDeleteMessage.Text = html.ToString();

                dlgDeleteCustomApp.InitialState = EO.Web.DialogState.Open;
            }
            catch (Exception ex)
            {
                DisplayFormErrorMsg(ex.Message, System.Drawing.Color.Red, this.phErrorMsgBoxLocal);
                return;
            }
            finally
            {
                conn.CloseConnection();
                conn.Dispose();
            }
        }

        protected void tbx2FAAuthEndPoint_TextChanged(object sender, EventArgs e)
        {

        }

        protected void tbxUserAuthEndPoint_TextChanged(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Rebinds GridApps from the first table that WebUtil.BuildSsoAppsGridEx returns for
        /// _partnerId. It is called on first load, after a save, after a partner change and after a
        /// delete.
        /// </summary>
        private void BuildSsoAppGrid()
        {
            Connection conn = new Connection();

            try
            {
                if (conn.Connect(false))
                {
                    conn.OpenConnection();

                    DataSet dsApp = WebUtil.BuildSsoAppsGridEx(conn, _partnerId);

                    GridApps.DataSource = dsApp.Tables[0];
                    GridApps.DataBind();
                }
                else
                {
                    this.DisplayFormErrorMsg(conn.GetLastError(), System.Drawing.Color.Red, this.phErrorMsgBoxLocal);
                }
            }
            catch (Exception exc) // catches any unhandled
            {
                this.DisplayFormErrorMsg(exc.Message, System.Drawing.Color.Red, this.phErrorMsgBoxLocal);
            }
            finally
            {
                conn.CloseConnection();
            }        
        }

        /// <summary>
        /// Generates new certificate material through GetDefaultSettings, using the partner's key
        /// provider info and domain name. Only PartnerId, SSOCert, SSOPassword and SSOCertPublic
        /// are copied into the given record; every other setting is left unchanged. Nothing is
        /// saved here, so callers must call Update themselves. Returns false after showing the
        /// error.
        /// </summary>
        private bool CreateAndAddCertFields(SyleLioClassLib.Database.Connection conn, TablePartner partner, ref TablePartnerSSOSettings partnerSsoSettings)
        {
            try
            {
                InterfacePartnerSettings partnerSettingsInterface = new InterfacePartnerSettings();
                InterfacePartnerSsoSettings partnerSsoSettingsInterface = new InterfacePartnerSsoSettings();

                // The key is looked up by _partnerId while PartnerId is set from partner.Id, so
                // callers must pass the partner loaded for _partnerId.
                KeyManagement key = partnerSettingsInterface.GetKeyProviderInfo(conn, _partnerId);
                TablePartnerSSOSettings tempPartnerSsoSettings = partnerSsoSettingsInterface.GetDefaultSettings(key, partner.DomainName);

                if (tempPartnerSsoSettings == null)
                {
                    this.DisplayFormErrorMsg(partnerSsoSettingsInterface.GetLastError(), System.Drawing.Color.Red, this.phErrorMsgBoxLocal);
                    return false;
                }

                partnerSsoSettings.PartnerId = partner.Id;
                partnerSsoSettings.SSOCert = tempPartnerSsoSettings.SSOCert;
                partnerSsoSettings.SSOPassword = tempPartnerSsoSettings.SSOPassword;
                partnerSsoSettings.SSOCertPublic = tempPartnerSsoSettings.SSOCertPublic;
            }
            catch (Exception exc) // catches any unhandled
            {
                this.DisplayFormErrorMsg(exc.Message, System.Drawing.Color.Red, this.phErrorMsgBoxLocal);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Turns a flag into the localized Enabled or Disabled label that is used in the audit
        /// text.
        /// </summary>
        private string GetOptionStatus(bool enabled)
        {
            if (!enabled)
            {
                return GetSystemMessage("GEN_LabelDeviceStatusDisabled");
            }
            else
            {
                return GetSystemMessage("GEN_LabelDeviceStatusEnabled");
            }
        }

        /// <summary>
        /// Copies the form into the record and builds the audit text as it goes. On a false return
        /// the record may already be partly changed, but the only caller does not save it then.
        /// </summary>
        private bool GetControls(TablePartnerSSOSettings partnerSsoSettings, out string partnerUserAudit)
        {
            StringBuilder audit = new StringBuilder();

            partnerUserAudit = string.Empty;

            partnerSsoSettings.LogoURL = tbxSSOLogoURL.Text;
            audit.Append(this.FormatAuditModificationChangeItem(lblSSOLogoURL.Text, tbxSSOLogoURL.Text));
         
            try
            {
                // The dropdown values are shorts in which 1 means enabled, matching the == 1 tests
                // passed to GetOptionStatus.
                partnerSsoSettings.AllowSSO = ddlAllowSSO.SelectedValue.ToInt16();
                audit.Append(this.FormatAuditModificationChangeItem(lblAllowSSO.Text, GetOptionStatus(partnerSsoSettings.AllowSSO == 1)));

                partnerSsoSettings.AllowSingleFactor = ddlAllowSingleFactor.SelectedValue.ToInt16();
                audit.Append(this.FormatAuditModificationChangeItem(lblAllowSingleFactor.Text, GetOptionStatus(partnerSsoSettings.AllowSingleFactor == 1)));

                partnerSsoSettings.AllowChangePassword = ddlAllowChangePassword.SelectedValue.ToInt16();
                audit.Append(this.FormatAuditModificationChangeItem(lblAllowChangePassword.Text, GetOptionStatus(partnerSsoSettings.AllowChangePassword == 1)));

                partnerSsoSettings.SingleFactorAuthEngine = ddlUserAuthType.SelectedValue.ToInt16();
                audit.Append(this.FormatAuditModificationChangeItem(lblUserAuth.Text, ddlUserAuthType.SelectedItem.Text));

                // Both endpoints are cleared first, so switching to None or another engine does
                // not keep endpoints stored for an earlier engine.
                partnerSsoSettings.SingleFactorEndpoint = null;
                partnerSsoSettings.TwoFactorEndpoint = null;

                // Verisign needs only the first endpoint. The Radius options need both the server
                // and the shared secret. A missing value turns its label red, shows the error and
                // returns false. Endpoint values are stored but not added to the audit text.
                if (partnerSsoSettings.SingleFactorAuthEngine == (short)UserAuthOption.VerisignTokenEndpoint)
                {
                    if (tbxUserAuthEndPoint.Text.IsNullOrEmpty())
                    {
                        lblUserAuthEndPoint.ForeColor = System.Drawing.Color.Red;
                        this.DisplayFormErrorMsg(GetSystemMessage("frmTitleClientSettingsCustomizeSSO_aspxMsgUserEndPointMissing"), System.Drawing.Color.Red, this.phErrorMsgBoxLocal);
                        return false;
                    }
                    else
                    {
                        partnerSsoSettings.SingleFactorEndpoint = tbxUserAuthEndPoint.Text;
                    }
                }
                else if (partnerSsoSettings.SingleFactorAuthEngine == (short)UserAuthOption.Radius_Otp ||
                         partnerSsoSettings.SingleFactorAuthEngine == (short)UserAuthOption.Radius_NativeMfa ||
                         partnerSsoSettings.SingleFactorAuthEngine == (short)UserAuthOption.Radius_Otp_AD ||
                         partnerSsoSettings.SingleFactorAuthEngine == (short)UserAuthOption.Radius_Native_AD)
                {
                    if (tbxUserAuthEndPoint.Text.IsNullOrEmpty())
                    {
                        lblUserAuthEndPoint.ForeColor = System.Drawing.Color.Red;
                        this.DisplayFormErrorMsg(GetSystemMessage("frmTitleClientSettingsCustomizeSSO_aspxMsgRadiusServerMissing"), System.Drawing.Color.Red, this.phErrorMsgBoxLocal);
                        return false;
                    }
                    else
                    {
                        partnerSsoSettings.SingleFactorEndpoint = tbxUserAuthEndPoint.Text;
                    }

                    if (tbx2FAAuthEndPoint.Text.IsNullOrEmpty())
                    {
                        lbl2FAAuthEndPoint.ForeColor = System.Drawing.Color.Red;
                        this.DisplayFormErrorMsg(GetSystemMessage("frmTitleClientSettingsCustomizeSSO_aspxMsgRadiusSharedSecret"), System.Drawing.Color.Red, this.phErrorMsgBoxLocal);
                        return false;
                    }
                    else
                    {
                        partnerSsoSettings.TwoFactorEndpoint = tbx2FAAuthEndPoint.Text;
                    }
                }

                // The audit text is assigned only after all checks pass, so on a failure the out
                // value stays empty.
                partnerUserAudit = audit.ToString();
            }
            catch (Exception exc) // catches any unhandled
            {
                this.DisplayFormErrorMsg(exc.Message, System.Drawing.Color.Red, this.phErrorMsgBoxLocal);
                return false;
            }

            return true;
        }

        private TablePartnerSSOApps GetPartnerSsoAppByAppId(Connection conn, int ssoPartnerAppId)
        {
            InterfacePartnerSsoApps partnerSsoAppIf = new InterfacePartnerSsoApps();

            return partnerSsoAppIf.GetPartnerSsoAppById(conn, ssoPartnerAppId);
        }

        /// <summary>
        /// Fills ddlClient with partners and preselects _partnerId.
        /// </summary>
        private void LoadPartners()
        {
            Connection conn = new Connection();

            try
            {
                if (conn.Connect(false))
                {
                    conn.OpenConnection();

                    SyleLioControlUtility.PopulatePartner(conn, this.ddlClient, _partnerId);
                }
                else
                {
                    this.DisplayFormErrorMsg(conn.GetLastError(), System.Drawing.Color.Red, this.phErrorMsgBoxLocal);
                }
            }
            catch (Exception exc) // catches any unhandled
            {
                this.DisplayFormErrorMsg(exc.Message, System.Drawing.Color.Red, this.phErrorMsgBoxLocal);
            }
            finally
            {
                conn.CloseConnection();
            }        
        }

        /// <summary>
        /// Pushes the stored record into the controls. Text boxes are overwritten only when the
        /// stored value is non-empty; otherwise they keep their current text. Endpoint row
        /// visibility follows the same engine branches as ddlUserAuthType_SelectedIndexChanged, and
        /// the certificate controls are refreshed last.
        /// </summary>
        private void SetControls(Connection conn, TablePartnerSSOSettings partnerSsoSettings)
        {
            if (!partnerSsoSettings.LogoURL.IsNullOrEmpty())
            {
                tbxSSOLogoURL.Text = partnerSsoSettings.LogoURL;
            }

            SyleLioClassLib.Extensions.DropDownListExtensions.PopulateEnabledDisabled(ddlAllowSSO, partnerSsoSettings.AllowSSO.ToString());
            SyleLioClassLib.Extensions.DropDownListExtensions.PopulateEnabledDisabled(ddlAllowSingleFactor, partnerSsoSettings.AllowSingleFactor.ToString());
            SyleLioClassLib.Extensions.DropDownListExtensions.PopulateEnabledDisabled(ddlAllowChangePassword, partnerSsoSettings.AllowChangePassword.ToString());

            SyleLioClassLib.Extensions.DropDownListExtensions.PopulateSsoUserAuthenticationType(ddlUserAuthType, partnerSsoSettings.SingleFactorAuthEngine.ToString());

            if (partnerSsoSettings.SingleFactorAuthEngine == (int)UserAuthOption.None)
            {
                trEndpoint1FA1.Visible = false;
                tbxUserAuthEndPoint.Enabled = false;
                ImageCheckAuthDir.Enabled = false;

                trEndpoint2FA1.Visible = false;
                tbx2FAAuthEndPoint.Enabled = false;
                ImageCheck2FAAuthDir.Enabled = false;
            }
            else if (partnerSsoSettings.SingleFactorAuthEngine == (int)UserAuthOption.VerisignTokenEndpoint)
            {
                if (!partnerSsoSettings.SingleFactorEndpoint.IsNullOrEmpty())
                {
                    tbxUserAuthEndPoint.Text = partnerSsoSettings.SingleFactorEndpoint;
                }

                trEndpoint1FA1.Visible = true;
                tbxUserAuthEndPoint.Enabled = true;
                ImageCheckAuthDir.Enabled = true;
                lblUserAuthEndPoint.Text = GetSystemMessage("frmTitleClientSettingsCustomizeSSO_aspxLabelVerisignEndpoint");
                trEndpoint2FA1.Visible = false;
                tbx2FAAuthEndPoint.Enabled = false;
                ImageCheck2FAAuthDir.Enabled = false;
            }
            else if (partnerSsoSettings.SingleFactorAuthEngine == (int)UserAuthOption.Radius_Otp ||
                     partnerSsoSettings.SingleFactorAuthEngine == (int)UserAuthOption.Radius_NativeMfa ||
                     partnerSsoSettings.SingleFactorAuthEngine == (int)UserAuthOption.Radius_Otp_AD ||
                     partnerSsoSettings.SingleFactorAuthEngine == (int)UserAuthOption.Radius_Native_AD)
            {
                if (!partnerSsoSettings.SingleFactorEndpoint.IsNullOrEmpty())
                {
                    tbxUserAuthEndPoint.Text = partnerSsoSettings.SingleFactorEndpoint;
                }

                trEndpoint1FA1.Visible = true;
                tbxUserAuthEndPoint.Enabled = true;
                ImageCheckAuthDir.Enabled = true;
                lblUserAuthEndPoint.Text = GetSystemMessage("frmTitleClientSettingsCustomizeSSO_aspxLabelRadiusIP");

                if (!partnerSsoSettings.TwoFactorEndpoint.IsNullOrEmpty())
                {
                    tbx2FAAuthEndPoint.Text = partnerSsoSettings.TwoFactorEndpoint;
                }

                trEndpoint2FA1.Visible = true;
                lbl2FAAuthEndPoint.Text = GetSystemMessage("frmTitleClientSettingsCustomizeSSO_aspxLabelRadiusSecret");
                tbx2FAAuthEndPoint.Enabled = true;
                ImageCheck2FAAuthDir.Enabled = true;
            }

            SetCertControls(conn, partnerSsoSettings);
        }

        /// <summary>
        /// Shows the thumbprint and the certificate text. SSOCertPublic holds the base64 encoding
        /// of the certificate. A null or empty value gets its own message in the thumbprint box,
        /// and "No Cert" goes between the markers. The expiry check runs only for a certificate
        /// that was parsed.
        /// </summary>
        private void SetCertControls(Connection conn, TablePartnerSSOSettings partnerSsoSettings)
        {
            string cert = "No Cert";

            lblThumbPrint.Text = GetSystemMessage("frmTitleClientSettingsCustomizeSSO_aspxLabelThumbPrint");

            if (partnerSsoSettings.SSOCertPublic == null)
            {
                tbxThumbPrint.Text = "No cert (Is Null)";
            }
            else if (partnerSsoSettings.SSOCertPublic.IsNullOrEmpty())
            {
                tbxThumbPrint.Text = "No cert (empty)";
            }
            else
            {
                cert = partnerSsoSettings.SSOCertPublic;

                // A value that is not valid base64 or not a certificate throws here; the exception
                // reaches the try block of the caller, SetDataFields or btnConfirm_Click.
                X509Certificate2 x509Crt = new X509Certificate2(Convert.FromBase64String(partnerSsoSettings.SSOCertPublic));
                tbxThumbPrint.Text = x509Crt.Thumbprint;

                tbxCert.ToolTip = x509Crt.ToString();
                tbxThumbPrint.ToolTip = x509Crt.ToString();

                CheckCertExpiration(conn, partnerSsoSettings, x509Crt);
            }
            // The stored base64 goes between the BEGIN and END lines exactly as stored, with one
            // newline on each side and no line wrapping added.
            tbxCert.Text = "-----BEGIN CERTIFICATE-----";
            tbxCert.Text += "\n";
            tbxCert.Text += cert;
            tbxCert.Text += "\n";
            tbxCert.Text += "-----END CERTIFICATE-----";
        }

        /// <summary>
        /// Checks expiry only while AllowSSO is 1. An expired certificate gives an error toast and
        /// an audit record. One ending within 30 days gives a warning toast and record: a NotAfter
        /// 20 days ahead warns, while 40 days ahead produces nothing. Because it runs each time the
        /// certificate controls are set, every load of an expiring certificate writes another audit
        /// record.
        /// </summary>
        private void CheckCertExpiration(Connection conn, TablePartnerSSOSettings partnerSsoSettings, X509Certificate2 crt)
        {
            if (partnerSsoSettings == null) return;
            if (partnerSsoSettings.AllowSSO != 1 || crt == null) return;

            DateTime now = DateTime.Now;
            DateTime endDate = crt.NotAfter;

            if (endDate <= now)
            {
                string msg = string.Format(GetSystemMessage("frmTitleClientSettingsCustomizeSSO_aspxMsgSaml2CertExpired"), endDate.ToShortDateString());

                AddToastErrorMessage(this.Page, this.GetType(), msg);
                WriteModifiedObjectAuditRecord(conn, _partnerId, AuditResultCode.Success, AuditSeverity.Error, AuditObjectType.Sso, AuditObjectAction.View, "SAML2 Certificate", msg);
            }
            else
            {
                double days = 30;

                if (endDate <= now.AddDays(days))
                {
                    string msg = string.Format(GetSystemMessage("frmTitleClientSettingsCustomizeSSO_aspxMsgSaml2CertExpiring"), endDate.ToShortDateString());
                
                    AddToastWarningMessage(this.Page, this.GetType(), msg);
                    WriteModifiedObjectAuditRecord(conn, _partnerId, AuditResultCode.Success, AuditSeverity.Warning, AuditObjectType.Sso, AuditObjectAction.View, "SAML2 Certificate", msg);
                }
            }
        }

        /// <summary>
        /// Set only by btnShowCert_Click. It is not stored in ViewState, so it starts false on
        /// every request.
        /// </summary>
        public bool ShowCert
        {
            get;
            private set;
        }

        /// <summary>
        /// Loads the partner and its settings for _partnerId into the controls. ViewState "Id" is
        /// set to -1 first, and a missing partner returns silently leaving it at -1. An existing
        /// row without SSOCert gets new certificate material, saved with Update. When no row
        /// exists, defaults are built, inserted with Add, and their Id is stored.
        /// </summary>
        private void SetDataFields()
        {
            Connection conn = new Connection();
            InterfacePartnerSettings partnerSettingsInterface = new InterfacePartnerSettings();
            InterfacePartnerSsoSettings partnerSsoSettingsInterface = new InterfacePartnerSsoSettings();
            InterfacePartner partnerIf = new InterfacePartner();

            try
            {
                this.ViewState["Id"] = -1;

                if (conn.Connect(false))
                {
                    conn.OpenConnection();

                    TablePartner partner = partnerIf.GetPartner(conn, _partnerId);

                    if (partner == null)
                    {
                        return;
                    }

                    // The link text is the URL itself, and it is used as the navigation target
                    // too.
                    this.btlIdpMetaData.Text = SyleLioClassLib.Saml2Util.Helper.GetIdpMetaDataUrl(conn, _partnerId);
                    this.btlIdpMetaData.NavigateUrl = this.btlIdpMetaData.Text;

                    this.btlStartIdp.Text = SyleLioClassLib.Saml2Util.Helper.GetIdpStartUpUrl(conn, _partnerId);
                    this.btlStartIdp.NavigateUrl = this.btlStartIdp.Text;

                    TablePartnerSSOSettings partnerSsoSettings = partnerSsoSettingsInterface.GetPartnerSsoSettingsByPartnerId(conn, _partnerId);
                
                    if (partnerSsoSettings != null)
                    {
                        if (partnerSsoSettings.SSOCert.IsNullOrEmpty()) // if we do not have certs, regenerate 
                        {
                            // The row is updated only when generation succeeded. Otherwise the
                            // controls show the row without a private certificate, and the error
                            // has already been displayed.
                            if (CreateAndAddCertFields(conn, partner, ref partnerSsoSettings))
                            {                                
                                partnerSsoSettings.Update(conn);
                            }
                        }
                        
                        SetControls(conn, partnerSsoSettings);
                        this.ViewState["Id"] = partnerSsoSettings.Id;
                    }
                    else // we need to create new settings
                    {
                        KeyManagement key = partnerSettingsInterface.GetKeyProviderInfo(conn, _partnerId);
                        partnerSsoSettings = partnerSsoSettingsInterface.GetDefaultSettings(key, partner.DomainName);

                        if (partnerSsoSettings != null)
                        {                            
                            partnerSsoSettings.PartnerId = _partnerId;
                            partnerSsoSettings.Add(conn);
                            // Stored so that btnAction_Click can reload this row on a later
                            // postback.
                            this.ViewState["Id"] = partnerSsoSettings.Id;

                            SetControls(conn, partnerSsoSettings);
                        }
                        else
                        {
                            this.DisplayFormErrorMsg(partnerSsoSettingsInterface.GetLastError(), System.Drawing.Color.Red, this.phErrorMsgBoxLocal);
                            this.ViewState["Id"] = -1;
                        }
                    }
                }
                else
                {
                    this.DisplayFormErrorMsg(conn.GetLastError(), System.Drawing.Color.Red, this.phErrorMsgBoxLocal);
                }
            }
            catch (Exception exc)
            {
                this.DisplayFormErrorMsg(exc.Message, System.Drawing.Color.Red, this.phErrorMsgBoxLocal);
            }
            finally
            {
                conn.CloseConnection();
            }
        }

        /// <summary>
        /// Sets the browser title, the header and the button captions. The link buttons btlSave and
        /// btlClose copy the captions of btnAction and btnClose.
        /// </summary>
        private void SetPageTitle()
        {
            this.Title = GetSystemMessage("frmTitlePrefix") + " :: " + GetSystemMessage("frmTitleClientSettingsCustomizeSSO_aspx");
                
            this.lblPageHeader.Text = GetSystemMessage("frmTitleClientSettingsCustomizeSSO_aspx");
            this.btnClose.Text = GetSystemMessage("GEN_ButtonClose");
            this.btnAction.Text = GetSystemMessage("GEN_ButtonUpdate");
            this.btlSave.Text = this.btnAction.Text;
            this.btlClose.Text = this.btnClose.Text;
        }

        /// <summary>
        /// Compares each grid row's checkbox with the partner's stored app assignment, using one
        /// lookup per row. A checked row with no assignment goes to enabledApps (as a string); an
        /// unchecked row with an assignment goes to disabledApps (as an int); unchanged rows go to
        /// neither. Example: A checked and unassigned, B unchecked and assigned, C checked and
        /// assigned gives enabled [A] and disabled [B]. Both lists and the partner's domain name go
        /// to UpdateAllPartnerSsoApps in one call.
        /// </summary>
        private bool UpdateApps(Connection conn)
        {
            InterfacePartnerSsoApps partnerSsoAppsIf = new InterfacePartnerSsoApps();

            ArrayList disabledApps = new ArrayList();
            ArrayList enabledApps = new ArrayList();

            foreach (GridItem gridApps in GridApps.Items)
            {
                int appId = ((object)gridApps.Key).ToString().ConvertIdToInt32();

                TablePartnerSSOApps partnerSsoData = partnerSsoAppsIf.GetPartnerSsoAppByPartnerIdByAppId(conn, _partnerId, appId);

                // Cell 0 is the checkbox column whose header is set in Page_Load, and its value is
                // cast to bool.
                if ((bool)((object)gridApps.Cells[0].Value))
                {
                    if (partnerSsoData == null)
                    {
                        enabledApps.Add(appId.ToString());
                    }
                }
                else
                {
                    if (partnerSsoData != null)
                    {
                        disabledApps.Add(appId);
                    }
                }
            }

            bool result = partnerSsoAppsIf.UpdateAllPartnerSsoApps(conn, _partnerId, enabledApps, disabledApps, SyleLioClassLib.Saml2Util.Helper.GetDomainName(_partnerId));
        
            if (!result)
            {
                this.DisplayFormErrorMsg(partnerSsoAppsIf.GetLastError(), System.Drawing.Color.Red, this.phErrorMsgBoxLocal);
            }

            return result;
        }

        /// <summary>
        /// Confirmed certificate renewal. It reloads the partner and settings, generates new
        /// certificate fields, saves them and refreshes the certificate display. A missing partner
        /// or settings row shows an error toast and returns before any audit is written; otherwise
        /// the audit records whether generation succeeded.
        /// </summary>
        protected void btnConfirm_Click(object sender, EventArgs e)
        {
            Connection conn = new Connection();
            InterfacePartnerSsoSettings partnerSsoSettingsInterface = new InterfacePartnerSsoSettings();
            InterfacePartner partnerIf = new InterfacePartner();

            try
            {
                if (conn.Connect(false))
                {
                    conn.OpenConnection();

                    TablePartner partner = partnerIf.GetPartner(conn, _partnerId);

                    if (partner == null)
                    {
                        this.DisplayFormErrorMsg(partnerIf.GetLastError(), System.Drawing.Color.Red, this.phErrorMsgBoxLocal);

                        this.AddToastErrorMessage(this.Page, this.GetType(), GetSystemMessage("SsoUpdateFailed"));
                        return;
                    }
                     
                    TablePartnerSSOSettings partnerSsoSettings = partnerSsoSettingsInterface.GetPartnerSsoSettingsByPartnerId(conn, _partnerId);
                
                    if (partnerSsoSettings == null)
                    {
                        this.DisplayFormErrorMsg(partnerSsoSettingsInterface.GetLastError(), System.Drawing.Color.Red, this.phErrorMsgBoxLocal);
                        this.AddToastErrorMessage(this.Page, this.GetType(), GetSystemMessage("SsoUpdateFailed"));
                        return;
                    }

                    bool createResult = CreateAndAddCertFields(conn, partner, ref partnerSsoSettings);
                
                    if (createResult)
                    {
                        partnerSsoSettings.Update(conn);
                        SetCertControls(conn, partnerSsoSettings);
                        this.AddToastSuccessMessage(this.Page, this.GetType(), GetSystemMessage("SsoUpdateSucceeded"));
                                                                
                    }
                    else
                    {
                        this.AddToastErrorMessage(this.Page, this.GetType(), GetSystemMessage("SsoUpdateFailed"));
                    }
                    
                    this.WriteModifiedObjectAuditRecord(conn, _partnerId, createResult ? AuditResultCode.Success : AuditResultCode.DatabaseError, createResult ? AuditSeverity.Informational : AuditSeverity.Error, AuditObjectType.Sso, AuditObjectAction.Update, "Update certificate", createResult ? "New certificate created." : "Error creating new certificate.");
                }
                else
                {
                    this.DisplayFormErrorMsg(conn.GetLastError(), System.Drawing.Color.Red, this.phErrorMsgBoxLocal);
                    this.AddToastErrorMessage(this.Page, this.GetType(), GetSystemMessage("SsoUpdateFailed"));
                }
            }
            catch (Exception exc) // catches any unhandled
            {
                this.DisplayFormErrorMsg(exc.Message, System.Drawing.Color.Red, this.phErrorMsgBoxLocal);                
                this.AddToastErrorMessage(this.Page, this.GetType(), GetSystemMessage("SsoUpdateFailed"));
            }
            finally
            {
                conn.CloseConnection();
            }
        }

        /// <summary>
        /// Reads the id and name lists that DeleteItems stored in Session and passes them to
        /// WebUtil.DeleteItems as a SAML2 custom app deletion for the current user's partner. The
        /// grid is rebuilt whether or not the delete succeeded.
        /// </summary>
        protected void btnConfirmDelete_Click(object sender, EventArgs e)
        {
            string result;
            
            if (WebUtil.DeleteItems(DeleteDialogItemEnum.Saml2CustomApp, m_ospSession.CurrentUser.PartnerId, (ArrayList)Session["DeletedDeviceIds"], (ArrayList)Session["DeleteDeviceAudit"], false, out result, this))
            {
                this.AddToastSuccessMessage(this.Page, this.GetType(), GetSystemMessage("SsoDeleteSaml2CustomAppSucceeded"));
            }
            else
            {
                this.AddToastErrorMessage(this.Page, this.GetType(), GetSystemMessage("SsoDeleteSaml2AppTemplateFailed"));
            }

            BuildSsoAppGrid();
        }
    }
}

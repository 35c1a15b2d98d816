/*
 * Drives a web form for building, loading and downloading an ADFS configuration text file for one
 * partner. Page_Load resolves the partner id. On a postback that carries an uploaded file, it
 * parses that file into the form; on the first request it only sets label texts. Create fills the
 * server URL and the key, mode and start-method lists, and btnGenerate_Click validates the form
 * and passes every field to a file service whose output lands in a text box that btnDownload_Click
 * sends back as an attachment. The chosen API access control key is looked up by id among the
 * partner's keys each time it is needed, and which keys are offered depends on the checked send
 * methods.
 */
using SyleLioClassLib;
using SyleLioClassLib.Constants;
using SyleLioClassLib.Database;
using SyleLioClassLib.Domain.Tenant.Entities;
using SyleLioClassLib.Extensions;
using SyleLioClassLib.Utility;
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace VelraVio
{
    public partial class adfsconfiguration : spCommonPage
    {
        #region Members

        /// <summary>
        /// Stays -1 until Page_Load resolves it; every key lookup passes this value to
        /// WebUtil.GetApiAccessControlKeys.
        /// </summary>
        private int _partnerId = -1;

        #endregion

        #region Protected Methods

        protected void Page_Load(object sender, EventArgs e)
        {
            CheckSession(GetType().Name);
            // Super-admins work under the client tab and everyone else under the home tab; the
            // sub-tab argument is the same in both cases.
            SetCurrentTab(!SyleLioUserRoleUtility.IsUserSuperAdmin(m_ospSession.CurrentUser)
                            ? NavigationTabs.m_HomeTab
                            : NavigationTabs.m_ClientTab, NavigationTabs.m_ClientTabUpdateSettings);

            // Non-super-admins are bound to their own session partner. A super-admin must already
            // have a partner in Session["FilterPartnerId"], or the request is audited as a role
            // violation and sent to home.aspx.
            if (!SyleLioUserRoleUtility.IsUserSuperAdmin(m_ospSession.CurrentUser))
                _partnerId = m_ospSession.PartnerId;
            else if (Session["FilterPartnerId"] != null)
                _partnerId = (int)Session["FilterPartnerId"];
            else
            {
                WriteRoleViolationAudit(GetType().Name, "invalid request");
                // Passing true ends the response, so nothing below runs for this request.
                Response.Redirect("home.aspx", true);
                return;
            }

            // The id is copied into ViewState here and read back below, after any file load.
            ViewState["PartnerId"] = _partnerId;

            // A postback with a chosen file refills the whole form from that file and shows the
            // settings panel; an empty file name means no file was chosen.
            if (IsPostBack && FileUpload1.PostedFile != null && FileUpload1.PostedFile.FileName.Length > 0)
                LoadExisting();

            _partnerId = (int)ViewState["PartnerId"];

            // Label texts set below persist through view state, so postbacks skip this block.
            if (IsPostBack)
                return;


            /*
               * Initialize UI Labels
               */

            lblPageHeader.Text = GetSystemMessage("ADFSFileConfigurationHeaderText");
            LinkButton1.Text = GetSystemMessage("ADFSFileConfigurationCreateButtonText");
            lblADFSConfigurationSettingsHeader.Text = GetSystemMessage("ADFSFileConfigurationSettingsHeaderText");

            // Field labels get a trailing colon, while section headers and button texts do not.
            lblAuthServerUrl.Text = GetSystemMessage("ADFSFileConfigurationAuthServerUrlText") + ":";
            lblWaitForPush.Text = GetSystemMessage("ADFSFileConfigurationWaitForPushResponseText") + ":";
            lblTraceOn.Text = GetSystemMessage("ADFSFileConfigurationTraceText") + ":";
            lblSyleLioUseUpn.Text = GetSystemMessage("ADFSFileConfigurationSyleLioIDUseUserPrincipalNameText") + ":";
            lblSyleLioUseVerifyMethod.Text =
                GetSystemMessage("ADFSFileConfigurationSyleLioIDUseVerifyMethodText") + ":";

            lblSecurtitySettingsHeader.Text = GetSystemMessage("ADFSFileConfigurationSecuritySettingsText");

            lblPushAppName.Text = GetSystemMessage("ADFSFileConfigurationPushAppNameText") + ":";
            lblPushAuthenticationReason.Text =
                GetSystemMessage("ADFSFileConfigurationPushAuthenticationReasonText") + ":";
            lblAllowSMS.Text = GetSystemMessage("ADFSFileConfigurationAllowSMSText") + ":";
            lblAllowPushSMS.Text = GetSystemMessage("ADFSFileConfigurationAllowPushSMSText") + ":";
            lblAllowEmail.Text = GetSystemMessage("ADFSFileConfigurationAllowEmailText") + ":";
            lblAllowPushApp.Text = GetSystemMessage("ADFSFileConfigurationAllowPushAppText") + ":";
            lblAllowCall.Text = GetSystemMessage("ADFSFileConfigurationAllowCallText") + ":";
            lblAllowPushCall.Text = GetSystemMessage("ADFSFileConfigurationAllowPushCallText") + ":";
            lblAllowOtp.Text = GetSystemMessage("ADFSFileConfigurationAllowOtpText") + ":";

            lblUserInterfaceSettings.Text = GetSystemMessage("ADFSFileConfigurationUserInterfaceSettingsText");

            lblSecureCookieName.Text = GetSystemMessage("ADFSFileConfigurationSecureCookieNameText") + ":";
            lblDoNotShowCookieName.Text = GetSystemMessage("ADFSFileConfigurationDoNotShowCookieNameText") + ":";
            lblSessionDays.Text = GetSystemMessage("ADFSFileConfigurationSessionDaysText") + ":";
            lblDoNotShowDays.Text = GetSystemMessage("ADFSFileConfigurationDoNotShowDaysText") + ":";

            lblGenericErrorText.Text = GetSystemMessage("ADFSFileConfigurationGenericErrorResponseText") + ":";
            lblMRDDNSText.Text = GetSystemMessage("ADFSFileConfigurationRMDDNSText") + ":";
            lblRMDDNSButtonText.Text = GetSystemMessage("ADFSFileConfigurationRMDDNSButtonText") + ":";
            lblRememberMyDeviceText.Text = GetSystemMessage("ADFSFileConfigurationRememberMyDeviceText") + ":";
            lblDoNotShowAgainText.Text = GetSystemMessage("ADFSFileConfigurationDoNotShowAgainText") + ":";
            lblSupportText.Text = GetSystemMessage("ADFSFileConfigurationSupportText") + ":";
            lblNoValidAuthenticationMethodsText.Text =
                GetSystemMessage("ADFSFileConfigurationNoValidAuthenticationMethodsText") + ":";

            lblApiAccessControlKeysHeader.Text = GetSystemMessage("ADFSFileConfigurationApiAccessControlKeysText");
            lblNoApiAccessControlKeysFound.Text =
                GetSystemMessage("ADFSFileConfigurationNoValidApiAccessControlKeysFoundText");
            lblKeyName.Text = GetSystemMessage("ADFSFileConfigurationKeyNameText") + ":";
            lblLoginName.Text = GetSystemMessage("ADFSFileConfigurationKeyIdentifierText") + ":";
            lblLoginKey.Text = GetSystemMessage("ADFSFileConfigurationKeyTokenText") + ":";

            lblMiscellaneousSettings.Text = GetSystemMessage("ADFSFileConfigurationMiscellaneousSettingsText");
            lblAutoStartMethod.Text = GetSystemMessage("ADFSFileConfigurationAutoStartMethodText") + ":";
            lblAuthenticationMode.Text = GetSystemMessage("ADFSFileConfigurationAuthenticationModeText") + ":";

            lblPreview.Text = GetSystemMessage("ADFSFileConfigurationPreviewButtonText");
            btnGenerate.Text = GetSystemMessage("ADFSFileConfigurationGenerateButtonText");
            btnDownload.Text = GetSystemMessage("ADFSFileConfigurationDownloadButtonText");
            btnCancel.Text = GetSystemMessage("ADFSFileConfigurationCancelButtonText");
        }

        protected void btnCancel_Click(object sender, EventArgs e)
        {
            // Switches back to the options panel; the entered field values are left as they are.
            divADFSConfigurationSettings.Visible = false;
            divADFSConfigurationOptions.Visible = true;
        }

        protected void btnCreate_Click(object sender, EventArgs e)
        {
            Create();
        }

        protected void btnDownload_Click(object sender, EventArgs e)
        {
            // The box holds either generated output or the full text of a loaded file, and it is
            // sent after trimming only.
            var ldapServiceAccountConfiguration = tbxADFSConfiguration.Text.Trim();
            if (ldapServiceAccountConfiguration.Length == 0)
            {
                DisplayFormErrorMsg("Invalid ADFS Configuration File");
                return;
            }

            Response.Clear();
            Response.AddHeader("content-disposition", "attachment; filename=ADFSConfiguration.txt");
            Response.ContentType = "text/plain";
            Response.Write(ldapServiceAccountConfiguration);
            // Ending the response right after the write keeps page markup out of the downloaded
            // file.
            Response.End();
        }

        protected void btnGenerate_Click(object sender, EventArgs e)
        {
            // Messages are joined with line breaks, and any non-empty result blocks generation.
            var validationMessage = GetValidationMessage();
            if (!validationMessage.IsNullOrEmpty())
            {
                DisplayFormErrorMsg(validationMessage);
                return;
            }

            Page.MaintainScrollPositionOnPostBack = true;

            // Whether the real key or a masked copy goes into the file is decided in GetLoginKey.
            var loginKey = GetLoginKey();

            // Empty push app name and reason fall back to "Adfs" and "Login". The check runs
            // before trimming, so text of only spaces passes it and trims to an empty string
            // instead of taking the default.
            var pushAppName = !tbxPushAppName.Text.IsNullOrEmpty() ? tbxPushAppName.Text.Trim() : "Adfs";
            var pushAuthenticationReason = !tbxPushAuthenticationReason.Text.IsNullOrEmpty() ? tbxPushAuthenticationReason.Text.Trim() : "Login";

            var service = new SyleLioClassLib.Services.ADFS.ADFSConfigurationFileService();
            // The server URL and login name are passed untrimmed, while the other texts are
            // trimmed. The day fields go through ToInt32, the auto start method is found by the
            // dropdown's numeric value, and the authentication mode is that value cast to the
            // enum.
            var configuration = new SyleLioClassLib.Services.ADFS.ADFSConfigurationFileCreateCommand(tbxAuthServerUrl.Text, tbxLoginName.Text, loginKey, chkboxTrace.Checked, tbxSecureCookieName.Text.Trim(), tbxDoNotShowCookieName.Text.Trim(),
                chkboxSyleLioUseUpn.Checked, tbxSessionDays.Text.Trim().ToInt32(), tbxDoNotShowDays.Text.Trim().ToInt32(), chkboxWaitForPushResponse.Checked, tbxGenericErrorText.Text.Trim(),
                chkboxAllowSMS.Checked, chkboxAllowEmail.Checked, chkboxAllowCall.Checked, chkboxAllowOtp.Checked, chkboxAllowPushApp.Checked, chkboxAllowPushSMS.Checked, chkboxAllowPushVoice.Checked,
                chkboxSyleLioUseVerifyMethod.Checked, pushAppName, pushAuthenticationReason, tbxRMDDNSText.Text.Trim(), tbxRMDDNSButtonText.Text.Trim(), tbxRememberMyDeviceText.Text.Trim(),
                tbxDoNotShowAgainText.Text.Trim(), tbxSupportText.Text.Trim(), tbxNoValidAuthenticationMethodsText.Text.Trim(), AutoStartMethod.Find(ddlAutoStartMethod.SelectedValue.ToInt32()), (AuthenticationMode)ddlAuthenticationMode.SelectedValue.ToInt32());

            // The generated text replaces the box content, and only then is the download button
            // shown.
            tbxADFSConfiguration.Text = service.Generate(configuration);
            btnDownload.Visible = true;
        }

        protected void chkboxPermission_CheckedChanged(object sender, EventArgs e)
        {
            LoadAccessKeys();
        }

        protected void ddlApiAccessControlKey_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Keys are fetched again for the partner and matched by the selected id; First throws
            // if that id is no longer among them.
            var apiAccessControlKeys = WebUtil.GetApiAccessControlKeys(_partnerId);
            var selectedApiAccessTokenKey = ddlApiAccessControlKey.SelectedValue.ToInt32();
            var apiAccessTokenKey = apiAccessControlKeys.First(apiAccessControlKey =>
                apiAccessControlKey.Id == selectedApiAccessTokenKey);

            tbxLoginName.Text = apiAccessTokenKey.Login;
            // Only a masked form is displayed, with a third of the key length passed to Mask
            // (integer division, so a 32-character key gives 10).
            tbxLoginKey.Text = apiAccessTokenKey.Key.Mask(apiAccessTokenKey.Key.Length / 3);
        }
        #endregion

        #region Private Methods

        private void Create()
        {
            try
            {
                tbxAuthServerUrl.Text = "https://" + Request.Url.Host + (Request.Url.Port > 0 && Request.Url.Port != 443 ? $":{Request.Url.Port}" : string.Empty) + "/api/mfa/v1";

                // LoadAccessKeys reads the send-method check boxes, so the keys offered depend on
                // their state at this moment.
                LoadAccessKeys();
                LoadAuthenticationMode();
                LoadAutoStartMethod();

                divADFSConfigurationSettings.Visible = true;
                divADFSConfigurationOptions.Visible = false;

            }
            catch (Exception exception)
            {
                // Any failure while preparing the form keeps the options panel visible and shows
                // the exception message in red.
                DisplayFormErrorMsg("Cannot create ADFS configuration file. Error=" + exception.Message, Color.Red);
            }
        }

        private string GetLoginKey()
        {
            var apiAccessControlKeys = WebUtil.GetApiAccessControlKeys(_partnerId);
            var selectedApiAccessTokenKey = ddlApiAccessControlKey.SelectedValue.ToInt32();
            var apiAccessTokenKey = apiAccessControlKeys.First(apiAccessControlKey =>
                apiAccessControlKey.Id == selectedApiAccessTokenKey);
            // A key that has been used before goes into the file masked, and the masked value is
            // also written back to the key box; only a never-used key is returned in full.
            if (apiAccessTokenKey.LastUsed != null)
                return tbxLoginKey.Text = apiAccessTokenKey.Key.Mask(apiAccessTokenKey.Key.Length / 3);

            return apiAccessTokenKey.Key;
        }

        private IEnumerable<ApiPermission> GetRequiredApiPermissions()
        {
            // ValidateOtp is always required, and each checked send method adds one more
            // permission; chkboxAllowOtp adds nothing here.
            var requiredAccessTokenPermission =
                new List<ApiPermission>
                    {
                        ApiPermission.ValidateOtp
                    };

            if (chkboxAllowCall.Checked)
                requiredAccessTokenPermission.Add(ApiPermission.SendOtpVoice);
            if (chkboxAllowEmail.Checked)
                requiredAccessTokenPermission.Add(ApiPermission.SendOtpEmail);
            if (chkboxAllowSMS.Checked)
                requiredAccessTokenPermission.Add(ApiPermission.SendOtpSms);
            if (chkboxAllowPushApp.Checked)
                requiredAccessTokenPermission.Add(ApiPermission.SendPushApp);
            if (chkboxAllowPushSMS.Checked)
                requiredAccessTokenPermission.Add(ApiPermission.SendPushSms);
            if (chkboxAllowPushVoice.Checked)
                requiredAccessTokenPermission.Add(ApiPermission.SendPushVoice);

            return requiredAccessTokenPermission;
        }

        private string GetValidationMessage()
        {
            var validationMessage = new StringBuilder();
            // The URL, account and password boxes are checked after trimming, so whitespace alone
            // counts as missing.
            if (tbxAuthServerUrl.Text.Trim().IsNullOrEmpty())
                validationMessage.AppendLine("Auth Server Url is required.");

            if (tbxLoginName.Text.Trim().IsNullOrEmpty())
                validationMessage.AppendLine("Account is required.");

            if (tbxLoginKey.Text.Trim().IsNullOrEmpty())
                validationMessage.AppendLine("Password is required.");

            // The day rule applies only when both fields parse as integers: session 30 with
            // do-not-show 30 fails, while 29 passes. Unparsable text produces no message here.
            var isSessionDaysNumber = int.TryParse(tbxSessionDays.Text.Trim(), out var sessionDays);
            var isDoNotShowDaysNumber = int.TryParse(tbxDoNotShowDays.Text.Trim(), out var doNotShowDays);
            if (isSessionDaysNumber && isDoNotShowDaysNumber && doNotShowDays >= sessionDays)
                validationMessage.AppendLine("Do Not Show Days must be less than Session Days.");

            return validationMessage.ToString();
        }

        /// <summary>
        /// With both a login name and a key, the key matching that pair is preselected; without
        /// them the first permitted key is. If no key passes the permission filter or none matches
        /// the pair, an error is shown and the key table is hidden.
        /// </summary>
        private void LoadAccessKeys(string loginName = null, string loginKey = null)
        {
            var apiAccessControlKeys = WebUtil.GetApiAccessControlKeys(_partnerId);
            // Each call rebuilds the list and blanks the login fields, so toggling a send-method
            // check box discards the current selection.
            ddlApiAccessControlKey.Items.Clear();
            tbxLoginName.Text = string.Empty;
            tbxLoginKey.Text = string.Empty;
            // A partner with no keys at all hides the table without an error message.
            if (!apiAccessControlKeys.Any())
            {
                divNoApiAccessControlKeysFound.Visible = true;
                tblApiAccessControlKeys.Visible = false;
                return;
            }

            var requiredApiPermissions = GetRequiredApiPermissions();
            // Filter is given the permissions that the checked send methods require.
            apiAccessControlKeys = apiAccessControlKeys.Filter(requiredApiPermissions);

            ddlApiAccessControlKey.Items.AddRange(apiAccessControlKeys.Select(apiAccessControlKey => new ListItem(apiAccessControlKey.Description, apiAccessControlKey.Id.ToString())).ToArray());

            // Matching on the loaded pair compares the full key value, so it relies on the
            // unmasked key read from the file.
            var selectedApiAccessControlKey = !loginName.IsNullOrEmpty() && !loginKey.IsNullOrEmpty() ? apiAccessControlKeys.FirstOrDefault(apiAccessControlKey => apiAccessControlKey.Login == loginName && apiAccessControlKey.Key == loginKey) : apiAccessControlKeys.FirstOrDefault();
            if (selectedApiAccessControlKey == null)
            {
                DisplayFormErrorMsg("The Api Access Control Key that was loaded in from file doesn't exist in the database.");
                divNoApiAccessControlKeysFound.Visible = true;
                tblApiAccessControlKeys.Visible = false;
                return;
            }

            tbxLoginName.Text = selectedApiAccessControlKey.Login;
            tbxLoginKey.Text = selectedApiAccessControlKey.Key.Mask(selectedApiAccessControlKey.Key.Length / 3);
            // Selecting by id keeps the dropdown consistent with the login fields just filled.
            ddlApiAccessControlKey.SelectedValue = selectedApiAccessControlKey.Id.ToString();

            divNoApiAccessControlKeysFound.Visible = false;
            tblApiAccessControlKeys.Visible = true;
        }

        private void LoadAuthenticationMode(int? authenticationModeId = null)
        {
            // The helper receives the id to preselect, or null when the list is only being filled.
            ddlAuthenticationMode.PopulateAuthenticationMode(authenticationModeId);
        }

        private void LoadAutoStartMethod(int? autoStartMethodId = null)
        {
            ddlAutoStartMethod.PopulateAutoStartMethod(autoStartMethodId);
        }

        private void LoadExisting()
        {
            var service = new SyleLioClassLib.Services.ADFS.ADFSConfigurationFileService();
            // Load parses the uploaded stream, and its values then overwrite the form fields
            // below.
            var adfsConfigurationFile = service.Load(FileUpload1.PostedFile.InputStream);

            tbxAuthServerUrl.Text = adfsConfigurationFile.AuthServerUrl;
            chkboxTrace.Checked = adfsConfigurationFile.TraceOn;
            tbxSecureCookieName.Text = adfsConfigurationFile.SecureCookieName;
            tbxDoNotShowCookieName.Text = adfsConfigurationFile.DoNotShowCookieName;
            chkboxSyleLioUseUpn.Checked = adfsConfigurationFile.SyleLioUseUpn;
            tbxSessionDays.Text = adfsConfigurationFile.SessionDays.ToString();
            tbxDoNotShowDays.Text = adfsConfigurationFile.DoNotShowDays.ToString();
            chkboxWaitForPushResponse.Checked = adfsConfigurationFile.WaitForPushResponse;
            tbxGenericErrorText.Text = adfsConfigurationFile.GenericErrorResponseText;
            chkboxAllowSMS.Checked = adfsConfigurationFile.AllowSms;
            chkboxAllowEmail.Checked = adfsConfigurationFile.AllowEmail;
            chkboxAllowCall.Checked = adfsConfigurationFile.AllowCall;
            chkboxAllowOtp.Checked = adfsConfigurationFile.AllowOtp;
            chkboxAllowPushApp.Checked = adfsConfigurationFile.AllowPushApp;
            chkboxAllowPushSMS.Checked = adfsConfigurationFile.AllowPushSms;
            chkboxAllowPushVoice.Checked = adfsConfigurationFile.AllowPushVoice;
            chkboxSyleLioUseVerifyMethod.Checked = adfsConfigurationFile.SyleLioUseVerifyMethod;
            tbxPushAppName.Text = adfsConfigurationFile.PushAppName;
            tbxPushAuthenticationReason.Text = adfsConfigurationFile.PushAuthenticationReason;
            tbxRMDDNSText.Text = adfsConfigurationFile.RMD_DNSText;
            tbxRMDDNSButtonText.Text = adfsConfigurationFile.RMD_DNSButtonText;
            tbxRememberMyDeviceText.Text = adfsConfigurationFile.RememberMyDeviceText;
            tbxDoNotShowAgainText.Text = adfsConfigurationFile.DoNotShowAgainText;
            tbxSupportText.Text = adfsConfigurationFile.SupportText;
            tbxNoValidAuthenticationMethodsText.Text = adfsConfigurationFile.NoValidAuthenticationMethodsText;
            // The loaded file's full text is shown unchanged, so Download can return it without
            // generating again.
            tbxADFSConfiguration.Text = adfsConfigurationFile.FullText;
            // This runs after the check boxes are set, because LoadAccessKeys filters keys by the
            // send methods they select.
            LoadAccessKeys(adfsConfigurationFile.LoginName, adfsConfigurationFile.LoginKey);
            LoadAuthenticationMode(adfsConfigurationFile.AuthenticationMode.Id());

            // A file with no auto start method falls back to the mobile app method's id.
            var autoStartMethodId = adfsConfigurationFile.AutoStartMethod?.Id ?? AutoStartMethod.SyleLioIDMobileApp.Id;
            LoadAutoStartMethod(autoStartMethodId);

            // Loading a file shows the settings panel directly, the same as Create does.
            divADFSConfigurationSettings.Visible = true;
            divADFSConfigurationOptions.Visible = false;
        }

        #endregion
    }
}

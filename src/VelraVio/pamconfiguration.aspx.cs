/*
 * Builds, previews and downloads a PAM client configuration for one partner, or loads an uploaded
 * one for editing. Page_Load resolves the partner id from the session: non-super admins get their
 * own partner, and super admins get a partner filter chosen earlier. On first load it localizes
 * labels and calls Create to prefill defaults. The checkbox and dropdown handlers re-run
 * LoadAccessKeys so the key list matches the chosen push and passcode options. Generate validates
 * the form, resolves the login key and renders text through PAMConfigurationFileService; Download
 * sends that text back as a file.
 */
using SyleLioClassLib;
using SyleLioClassLib.Constants;
using SyleLioClassLib.Domain.Tenant.Entities;
using SyleLioClassLib.Extensions;
using SyleLioClassLib.Services.PAM;
using SyleLioClassLib.Utility;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web.UI.WebControls;

namespace VelraVio
{
    public partial class pamconfiguration : spCommonPage
    {
        /// <summary>
        /// Stays -1 until Page_Load resolves it; every key lookup passes this id to
        /// WebUtil.GetApiAccessControlKeys, so those lookups depend on Page_Load having run first.
        /// </summary>
        private int _partnerId = -1;

        #region Page Events

        protected void Page_Load(object sender, EventArgs e)
        {
            this.CheckSession(this.GetType().Name);

            bool isSuperAdmin = SyleLioUserRoleUtility.IsUserSuperAdmin(this.m_ospSession.CurrentUser);
            // Super admins see the client tab highlighted, others the home tab.
            this.SetCurrentTab(isSuperAdmin ? NavigationTabs.m_ClientTab : NavigationTabs.m_HomeTab, Page.Title);

            // A non-super admin is always bound to their own partner. A super admin needs a
            // partner stored in Session["FilterPartnerId"]; without one the request is audited and
            // redirected.
            if (!SyleLioUserRoleUtility.IsUserSuperAdmin(this.m_ospSession.CurrentUser))
            {
                this._partnerId = this.m_ospSession.PartnerId;
            }
            else if (this.Session["FilterPartnerId"] != null)
            {
                // Direct cast: the session value must be a boxed int, or this throws.
                this._partnerId = (int)this.Session["FilterPartnerId"];
            }
            else
            {
                this.WriteRoleViolationAudit(this.GetType().Name, "invalid request");

                Response.Redirect("home.aspx", true);
                return;
            }

            // Stored in view state and read back below within the same request, so the value read
            // back is the one written here.
            this.ViewState["PartnerId"] = this._partnerId;

            if (this.IsPostBack)
            {
                // On any postback with a posted file that has a non-empty name, the file is loaded
                // here, before control event handlers run. Those handlers then see the uploaded
                // settings in the form.
                if (this.FileUpload1.PostedFile != null && this.FileUpload1.PostedFile.FileName.Length > 0)
                {
                    this.LoadExisting();
                }
            }

            this._partnerId = (int)this.ViewState["PartnerId"];

            // Labels and dropdown items persist in view state, so postbacks stop here.
            if (this.IsPostBack)
            {
                return;
            }

            this.lblPAMConfigurationFileHeader.Text = this.GetSystemMessage("PAMFileConfigurationHeaderText");
            this.lbCreateButton.Text = this.GetSystemMessage("PAMFileConfigurationCreateButtonText");
            this.lblPamApplicationKeyHeader.Text = this.GetSystemMessage("PamApplicationKeyHeader");
            this.lblPamNoValidApplicationKeysFound.Text = this.GetSystemMessage("PamNoValidApplicationKeysFoundText");
            this.lblKeyName.Text = this.GetSystemMessage("PAMFileConfigurationKeyNameText") + ":";
            this.lblLoginName.Text = this.GetSystemMessage("PAMFileConfigurationKeyIdentifierText") + ":";
            this.lblLoginKey.Text = this.GetSystemMessage("PAMFileConfigurationKeyTokenText") + ":";

            this.lblPamAuthenticationServerHeader.Text = this.GetSystemMessage("PamAuthenticationServerHeader");
            this.lblHost.Text = this.GetSystemMessage("PAMFileConfigurationHostText") + ":";
            this.lblPort.Text = this.GetSystemMessage("PAMFileConfigurationPortText") + ":";
            this.lblPath.Text = this.GetSystemMessage("PAMFileConfigurationPathText") + ":";

            this.lblProxyServerHeader.Text = this.GetSystemMessage("PamProxyServerHeader");
            this.lblProxyServer.Text = this.GetSystemMessage("PAMFileConfigurationProxyServerText") + ":";
            this.lblProxyPort.Text = this.GetSystemMessage("PAMFileConfigurationProxyPortText") + ":";
            this.lblProxyUsername.Text = this.GetSystemMessage("PAMFileConfigurationProxyLoginText") + ":";
            this.lblProxyPassword.Text = this.GetSystemMessage("PAMFileConfigurationProxyPasswordText") + ":";

            this.lblPamAuthenticaionModeHeader.Text = this.GetSystemMessage("PamAuthenticationModeHeader");
            this.lblPamAuthenticatioMode.Text = this.GetSystemMessage("PamAuthenticationMode");

            this.ddlAuthenticationMode.Items.Clear();
            // Each item's value is the string passed to the generator; the text is only what the
            // user sees.
            this.ddlAuthenticationMode.Items.Add(new ListItem("First-factor Only", "auth_mode_1fa"));
            this.ddlAuthenticationMode.Items.Add(new ListItem("Second-factor Only", "auth_mode_2fa"));
            this.ddlAuthenticationMode.Items.Add(new ListItem("First-factor and Second-factor", "auth_mode_1fa_2fa"));
            // Defaults to second-factor only, so the first-factor password mode row is not needed
            // until the mode changes.
            this.ddlAuthenticationMode.SelectedValue = "auth_mode_2fa";

            this.ddlFirstFactorPassworMode.Items.Clear();
            this.ddlFirstFactorPassworMode.Items.Add(new ListItem("prompt_pass", "prompt_pass"));
            this.ddlFirstFactorPassworMode.Items.Add(new ListItem("try_first_pass", "try_first_pass"));
            this.ddlFirstFactorPassworMode.Items.Add(new ListItem("use_first_pass", "use_first_pass"));
            this.ddlFirstFactorPassworMode.SelectedValue = "prompt_pass";

            this.lblPamPushAuthenticationHeader.Text = this.GetSystemMessage("PamPushAuthenticationHeader");
            this.lblAllowPushAuthentication.Text = this.GetSystemMessage("PAMFileConfigurationAllowPushAuthenticationText") + ":";
            this.lblPushAppName.Text = this.GetSystemMessage("PAMFileConfigurationPushAppNameText") + ":";
            this.lblPushReason.Text = this.GetSystemMessage("PAMFileConfigurationPushReasonText") + ":";

            this.lblPamOneTimePasscodeHeader.Text = this.GetSystemMessage("PamOneTimePasscodeHeader");
            this.lblSendOneTimePasscode.Text = this.GetSystemMessage("PAMFileConfigurationSendOneTimePasscodeText") + ":";
            this.lblOneTimePasscodeType.Text = this.GetSystemMessage("PAMFileConfigurationOneTimePasscodeTypeText") + ":";

            this.lblPamMiscellaneousHeader.Text = this.GetSystemMessage("PamMiscellaneousHeader");
            this.lblCACertFilePath.Text = this.GetSystemMessage("PAMFileConfigurationCACertFileText") + ":";
            this.lblDisplayEchoVerificationCode.Text = this.GetSystemMessage("PAMFileConfigurationDisplayEchoVerificationCodeText") + ":";
            this.lblEnableDebugging.Text = this.GetSystemMessage("PAMFileConfigurationEnableDebuggingText") + ":";
            this.lblIncludeComments.Text = this.GetSystemMessage("PAMFileConfigurationIncludeCommentsText") + ":";

            this.lblPreview.Text = this.GetSystemMessage("PAMFileConfigurationPreviewText");
            this.btnGenerate.Text = this.GetSystemMessage("PAMFileConfigurationGenerateButtonText");
            this.btnDownload.Text = this.GetSystemMessage("PAMFileConfigurationDownloadButtonText");
            this.btnCancel.Text = this.GetSystemMessage("PAMFileConfigurationCancelButtonText");

            // Prefills host, port, path and the key list, and shows the settings panel.
            this.Create();
        }

        #endregion Page Event

        #region Control Events

        protected void btnCancel_Click(object sender, EventArgs e)
        {
            // Returns to the choice between creating a new configuration and uploading a file.
            this.divPAMConfigurationSettings.Visible = false;
            this.divPAMConfigurationOptions.Visible = true;
        }

        protected void btnCreate_Click(object sender, EventArgs e)
        {
            Create();
        }

        protected void btnDownload_Click(object sender, EventArgs e)
        {
            // Downloads exactly what is in the preview box, including any hand edits, rather than
            // generating afresh.
            string configFileText = this.tbxPAMConfiguration.Text.Trim();

            if (configFileText.Length == 0)
            {
                DisplayFormErrorMsg("Invalid PAM Configuration File", System.Drawing.Color.Red);

                return;
            }

            // Clears the buffered page output first, and End stops processing afterwards, so no
            // page markup follows the config text in the downloaded file.
            this.Response.Clear();
            Response.AddHeader("content-disposition", "attachment; filename=pam_sylelioid.conf");
            Response.ContentType = "text/plain";
            Response.Write(configFileText);
            Response.End();
        }

        protected void btnGenerate_Click(object sender, EventArgs e)
        {
            // Any validation line stops generation; the lines come newline-separated from
            // GetValidationMessage.
            string validatioMsg = this.GetValidationMessage();
            if (!validatioMsg.IsNullOrEmpty())
            {
                DisplayFormErrorMsg(validatioMsg, System.Drawing.Color.Red);

                return;
            }

            this.Page.MaintainScrollPositionOnPostBack = true;

            string proxyServer = this.tbxProxyServer.Text.Trim();
            // A failed parse leaves proxyPort at 0.
            int.TryParse(this.tbxProxyPort.Text.Trim(), out int proxyPort);
            // With no proxy server, the parsed value passes through unchanged; with a server, 0
            // becomes 8080. Example: server "proxy" with an empty port gives 8080, and server
            // "proxy" with port "3128" gives 3128.
            proxyPort = proxyServer.IsNullOrEmpty() ? proxyPort : (proxyPort == 0 ? 8080 : proxyPort);

            // May return the masked key rather than the stored one, depending on whether the key
            // has been used before.
            string loginKey = this.GetLoginKey();

            PAMConfigurationFileService pamConfigFileService = new PAMConfigurationFileService();
            // The port text has already passed int.TryParse in GetValidationMessage. The passcode
            // type is sent as 0 when passcodes are off, whatever the dropdown holds.
            PAMConfigurationFileCreateCommand createCommand = new PAMConfigurationFileCreateCommand(
                this.tbxHost.Text,
                this.tbxPath.Text,
                this.tbxPort.Text.ToInt32(),
                this.tbxLoginName.Text,
                loginKey,
                this.tbxCACertFilePath.Text.Trim(),
                this.chkboxSendOneTimePasscode.Checked,
                (this.chkboxSendOneTimePasscode.Checked ? this.ddlOneTimePasscodeType.SelectedValue.ToInt32() : 0),
                this.chkboxAllowPushAuthentication.Checked,
                this.chkboxEnableDebugging.Checked,
                this.chkboxIncludeComments.Checked,
                this.chkboxDisplayEchoVerificationCode.Checked,
                this.tbxPushAppName.Text.Trim(),
                this.tbxPushReason.Text.Trim(),
                proxyServer,
                proxyPort,
                this.tbxProxyUsername.Text.Trim(),
                this.tbxProxyPassword.Text.Trim(),
                this.ddlAuthenticationMode.SelectedValue,
                this.ddlFirstFactorPassworMode.SelectedValue,
                this.tbxPasswordPrompt.Text,
                this.tbxOtpPrompt.Text,
                this.tbxPushPrompt.Text
                );

            this.tbxPAMConfiguration.Text = pamConfigFileService.Generate(createCommand);
            // Download appears once there is generated text to send.
            this.btnDownload.Visible = true;
        }

        protected void chkboxAllowPushAuthentication_CheckedChanged(object sender, EventArgs e)
        {
            bool isChecked = this.chkboxAllowPushAuthentication.Checked;

            // The push permission changes which keys qualify, so the key list is rebuilt; this
            // clears and refills the login name and key boxes.
            this.LoadAccessKeys();

            this.trPushAppName.Visible = isChecked;
            this.trPushReason.Visible = isChecked;
        }
        protected void chkboxSendOneTimePasscode_CheckedChanged(object sender, EventArgs e)
        {
            bool isChecked = this.chkboxSendOneTimePasscode.Checked;

            if (isChecked)
            {
                // The type list is populated only when the box is turned on; turning it off just
                // hides the row.
                this.ddlOneTimePasscodeType.PopulateOneTimePasscodeType();
            }

            // Must come after the type list is populated, because LoadAccessKeys reads the
            // selected type to choose the passcode permission.
            this.LoadAccessKeys();

            this.trOneTimePasscodeType.Visible = isChecked;
        }

        protected void ddlAuthenticationMode_SelectedIndexChanged(object sender, EventArgs e)
        {
            string selectedValue = this.ddlAuthenticationMode.SelectedValue.ToString();
            // The first-factor password mode row is shown only for the modes that include a first
            // factor.
            if (selectedValue.Equals("auth_mode_1fa") || selectedValue.Equals("auth_mode_1fa_2fa"))
            {
                this.trFirstFactorPasswordMode.Visible = true;
            }
            else
            {
                this.trFirstFactorPasswordMode.Visible = false;
            }
        }

        protected void ddlApiAccessControlKey_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Re-fetches the partner's keys; First throws if the selected id is not among them.
            IEnumerable<ApiAccessControlKey> acks = WebUtil.GetApiAccessControlKeys(this._partnerId);

            int apiAccessControlKeyId = this.ddlApiAccessControlKey.SelectedValue.ToInt32();
            ApiAccessControlKey selectedAck = acks.First(apiAccessControlKey => apiAccessControlKey.Id == apiAccessControlKeyId);

            this.tbxLoginName.Text = selectedAck.Login;
            // The key box shows the masked form; Mask receives a third of the key length, for
            // example 10 for a 30-character key.
            this.tbxLoginKey.Text = selectedAck.Key.Mask(selectedAck.Key.Length / 3, '*');
        }

        protected void ddlOneTimePasscodeType_SelectedIndexChanged(object sender, EventArgs e)
        {
            this.LoadAccessKeys();
        }
        #endregion Control Events

        #region Private Methods
        private void Create()
        {
            // The defaults come from the URL this page was requested on.
            this.tbxHost.Text = Request.Url.Host;

            int port = this.Request.Url.Port;
            // A port that is not positive falls back to 443.
            this.tbxPort.Text = port > 0 ? this.Request.Url.Port.ToString() : "443";
            tbxPath.Text = "/api/mfa/v1";
            tbxCACertFilePath.Text = "/etc/pki/ca-trust/extracted/pem/tls-ca-bundle.pem";

            this.LoadAccessKeys();

            this.divPAMConfigurationSettings.Visible = true;
            this.divPAMConfigurationOptions.Visible = false;
        }

        private string GetLoginKey()
        {
            // Looks the selected key up again instead of reading the key text box.
            IEnumerable<ApiAccessControlKey> acks = WebUtil.GetApiAccessControlKeys(this._partnerId);

            int apiAccessControlKeyId = this.ddlApiAccessControlKey.SelectedValue.ToInt32();
            ApiAccessControlKey selectedAck = acks.First(apiAccessControlKey => apiAccessControlKey.Id == apiAccessControlKeyId);

            // A key with a LastUsed value yields the masked text, which is also written back to
            // the key box; a key never used yields the full stored key.
            if (selectedAck.LastUsed != null)
            {
                return this.tbxLoginKey.Text = selectedAck.Key.Mask(selectedAck.Key.Length / 3, '*');
            }
            else
            {
                return selectedAck.Key;
            }
        }

        /// <summary>
        /// Collects every problem at once, one line per failure; an empty string means the form
        /// passed.
        /// </summary>
        private string GetValidationMessage()
        {
            StringBuilder msg = new StringBuilder();

            if (this.tbxHost.Text.Trim().IsNullOrEmpty())
            {
                msg.AppendLine("Host is required.");
            }

            // An empty port fails both this parse and the required check below, so two lines are
            // reported for it.
            if (!int.TryParse(this.tbxPort.Text.Trim(), out int port))
            {
                msg.AppendLine("Port must be a valid number.");
            }

            if (this.tbxPort.Text.Trim().IsNullOrEmpty())
            {
                msg.AppendLine("Port is required.");
            }

            if (this.tbxLoginName.Text.Trim().IsNullOrEmpty())
            {
                msg.AppendLine("Account is required.");
            }

            // Checks the key box contents, which hold the masked form after a load.
            if (this.tbxLoginKey.Text.Trim().IsNullOrEmpty())
            {
                msg.AppendLine("Password is required.");
            }

            if (this.chkboxAllowPushAuthentication.Checked)
            {
                if (this.tbxPushAppName.Text.Trim().IsNullOrEmpty())
                {
                    msg.AppendLine("Push App Name is required when Allow Push Authentication is checked.");
                }

                if (this.tbxPushReason.Text.Trim().IsNullOrEmpty())
                {
                    msg.AppendLine("Push Reason is required when Allow Push Authentication is checked.");
                }
            }

            return msg.ToString();
        }

        /// <summary>
        /// Rebuilds the key dropdown from the partner's keys, filtered by the permissions the
        /// current options need, then selects one and fills in the login and masked key. When
        /// loginName and loginKey are both given, the key must match both exactly; otherwise the
        /// first filtered key is chosen.
        /// </summary>
        private void LoadAccessKeys(string loginName = null, string loginKey = null)
        {
            IEnumerable<ApiAccessControlKey> acks =
                WebUtil.GetApiAccessControlKeys(this._partnerId);
            this.ddlApiAccessControlKey.Items.Clear();
            // Cleared up front, so an empty or unmatched load never leaves a previous key's values
            // showing.
            this.tbxLoginName.Text = string.Empty;
            this.tbxLoginKey.Text = string.Empty;

            // With no keys at all for the partner, the key table is hidden and the not-found panel
            // shown, without an error message.
            if (!acks.Any())
            {
                this.divNoApiAccessControlKeysFound.Visible = true;
                this.tblApiAccessControlKeys.Visible = false;
                return;
            }

            // Every configuration needs OTP validation; the push and passcode options add further
            // permissions.
            var apiPermission = new List<ApiPermission>
            {
                ApiPermission.ValidateOtp
            };

            if (this.chkboxAllowPushAuthentication.Checked)
            {
                apiPermission.Add(ApiPermission.SendPushApp);
            }

            if (this.chkboxSendOneTimePasscode.Checked)
            {
                OneTimePasscodeType selectedType = OneTimePasscodeType.Find(this.ddlOneTimePasscodeType.SelectedValue.ToInt32());

                // Email and SMS map directly; any other type, including whatever Find returns for
                // an unknown id, adds the voice permission.
                if (selectedType == OneTimePasscodeType.Email)
                {
                    apiPermission.Add(ApiPermission.SendOtpEmail);
                }
                else if (selectedType == OneTimePasscodeType.SMS)
                {
                    apiPermission.Add(ApiPermission.SendOtpSms);
                }
                else
                {
                    apiPermission.Add(ApiPermission.SendOtpVoice);
                }
            }

            // The Filter extension narrows the keys against the permission list before the
            // dropdown is filled.
            acks = acks.Filter(apiPermission);

            this.ddlApiAccessControlKey.Items
                .AddRange(acks.Select(apiAccessControlKey => new ListItem(apiAccessControlKey.Description, apiAccessControlKey.Id.ToString())).ToArray());

            // Example: a loaded file with login "a" and key "k" selects only a key carrying both;
            // if none matches, the branch below runs.
            ApiAccessControlKey selectedAck =
                !string.IsNullOrEmpty(loginName) && !string.IsNullOrEmpty(loginKey) ?
                acks.FirstOrDefault(apiAccessControlKey => apiAccessControlKey.Login == loginName && apiAccessControlKey.Key == loginKey) :
                acks.FirstOrDefault();

            // Reached when the filter leaves no key, or when no key matches the pair passed in;
            // the key table is hidden as in the no-keys case.
            if (selectedAck == null)
            {
                this.DisplayFormErrorMsg("The Api Access Control Key that was loaded in from file doesn't exist in the database.", System.Drawing.Color.Red);
                this.divNoApiAccessControlKeysFound.Visible = true;
                this.tblApiAccessControlKeys.Visible = false;
                return;
            }

            this.tbxLoginName.Text = selectedAck.Login;
            this.tbxLoginKey.Text = selectedAck.Key.Mask(selectedAck.Key.Length / 3, '*');
            // Set after the items are added, so the value exists in the list.
            this.ddlApiAccessControlKey.SelectedValue = selectedAck.Id.ToString();

            this.divNoApiAccessControlKeysFound.Visible = false;
            this.tblApiAccessControlKeys.Visible = true;
        }

        /// <summary>
        /// Reads the uploaded file through PAMConfigurationFileService and copies its settings into
        /// the form, then reloads the keys and shows the settings panel.
        /// </summary>
        private void LoadExisting()
        {
            PAMConfigurationFileService service = new PAMConfigurationFileService();
            PAMConfigurationFile file = service.Load(this.FileUpload1.PostedFile.InputStream);

            this.tbxHost.Text = file.Host;
            // A port that is not positive shows as 443, as in Create.
            this.tbxPort.Text = file.Port > 0 ? file.Port.ToString() : "443";
            this.tbxPath.Text = file.Path;

            this.chkboxSendOneTimePasscode.Checked = file.SendOneTimePasscode;
            if (file.SendOneTimePasscode)
            {
                // The type list is filled, with the file's type preselected, only when the file
                // enables passcodes.
                this.ddlOneTimePasscodeType.PopulateOneTimePasscodeType(file.OneTimePasscodeTypeId);
            }
            this.trOneTimePasscodeType.Visible = file.SendOneTimePasscode;

            this.chkboxAllowPushAuthentication.Checked = file.AllowPushNotification;
            this.trPushAppName.Visible = file.AllowPushNotification;
            this.trPushReason.Visible = file.AllowPushNotification;

            // Push fields are cleared when the file disables push.
            this.tbxPushAppName.Text = file.AllowPushNotification ? file.PushAppName : string.Empty;
            this.tbxPushReason.Text = file.AllowPushNotification ? file.PushReason : string.Empty;

            this.tbxCACertFilePath.Text = file.CACertFilePath;

            this.tbxProxyServer.Text = file.ProxyServer;
            this.tbxProxyPort.Text = file.ProxyPort > 0 ? file.ProxyPort.ToString() : string.Empty;
            this.tbxProxyUsername.Text = file.ProxyUsername;
            this.tbxProxyPassword.Text = file.ProxyPassword;

            this.chkboxDisplayEchoVerificationCode.Checked = file.DisplayEchoVerificationCode;
            this.chkboxEnableDebugging.Checked = file.EnableDebug;
            // The include-comments box is ticked when the loaded file had any comments.
            this.chkboxIncludeComments.Checked = !file.Comments.IsNullOrEmpty();

            // The preview shows the file's full text, so it can be downloaded without
            // regenerating.
            this.tbxPAMConfiguration.Text = file.FullText;

            // Runs after the checkboxes and passcode type are set, so those decide which keys
            // qualify and the file's login and key pick the selection.
            this.LoadAccessKeys(file.LoginName, file.LoginKey);

            this.divPAMConfigurationSettings.Visible = true;
            this.divPAMConfigurationOptions.Visible = false;
        }
        #endregion Private Methods
    }
}

/*
 * Code-behind for the signed-in user's device page: it lists the user's tokens in a side menu and
 * shows details for the selected one. It also adds soft, offline and FIDO tokens, deletes tokens
 * and security keys, toggles device status, and renames FIDO keys. Each handler calls the
 * authentication server API, reloads the user with FindUser, then calls BuildLeftPanel and
 * SetControls to redraw the page. The selected menu index lives in _id for one request. Between
 * requests it is kept in Session["CurrentTokenArrayId"] and the hdnTokenIndex hidden field.
 * SetControls must therefore run after BuildLeftPanel, because it reads Menu1.Items to pick and
 * highlight the current device.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Drawing;
using BellaFen.Extensions;
using QuariVo;
using System.Text;
using BellaFen.Framework.Controls;
using BellaFen.Enums;
using DeviceTypes = QuariVo.Constants.DeviceTypes;
using OTPTypes = QuariVo.Constants.OTPTypes;

namespace BellaFen
{
    public partial class Main : spCommonPage
    {
        /// <summary>
        /// Index of the selected device in CurrentUser.Devices, which is also the menu item index.
        /// -1 means nothing is chosen yet, and SetControls turns it into 0. A new page object
        /// handles each request, so handlers reload this value from Session or the hidden field
        /// before using it.
        /// </summary>
        private int _id = -1;
        /// <summary>
        /// Actions rendered in the FIDO key grid's first column, in this order, so the Edit icon
        /// comes before the Delete icon.
        /// </summary>
        private static readonly GridActionTypeEnum[] SECURITY_KEY_GRID_ACTIONS = new GridActionTypeEnum[]
        {
            GridActionTypeEnum.EDIT,
            GridActionTypeEnum.DELETE
        };


        /// <summary>
        /// Placeholders: {0} is the command name posted to scriptEvent_Command, {1} the event
        /// argument (normally the grid's own {0} row token), {2} the tooltip text and {3} the icon
        /// path.
        /// </summary>
        private static string GRID_ACTION_ICON_FMT = @"<a href=""javascript:raisesGridEvent('{0}', {1});""><img title=""{2}"" src=""{3}"" height=""20"" width=""20"" /></a>";

        #region Page Events
        /// <summary>
        /// Runs on every request; the session check comes first because every later step reads
        /// m_ospSession.
        /// </summary>
        protected void Page_Load(object sender, EventArgs e)
        {
            //Check for valid session
            CheckSession(true);
            // Sets the build label on every request, postbacks included.
            SetBuildDate();

            // Test if the one time password is validated for this session
            // This is required for all of the security features that use Server authentication
            if (!m_ospSession.OtpValidated && !m_ospSession.CurrentUser.BypassMFA)
            {
                // A user who reached this page without passing the one-time password check, and
                // without an MFA bypass, gets an audit entry built from domain, login name and
                // caller IP, then is sent back to the login page.
                var auditString = GetSystemMessage("frmTitleMain_aspxMsgUserAttemptedByPassingOTP")
                        .Replace("%1", m_ospSession.DomainName)
                        .Replace("%2", m_ospSession.CurrentUser.LoginName)
                        .Replace("%3", GetCallingIpAddress());

                // Write audit record
                WriteAuditRecord(m_ospSession.CurrentUser,
                            9051,
                            (short)4,
                            auditString);

                // Passing true ends the response here, so none of the page setup below runs for
                // such a user.
                Response.Redirect("default.aspx", true);
            }

            // Labels, menu and device details are built only on the first GET; on postbacks they
            // come from view state and the event handlers.
            if (!IsPostBack)
            {
                lblLeftContent.Text = GetSystemMessage("frmTitleMain_aspxLeftContentIntro", true);

                lblDeviceType.Text = GetSystemMessage("GEN_LabelOTPDeviceType");
                lblDeviceStatus.Text = GetSystemMessage("GEN_LabelDeviceStatus");
                lblActivationStatus.Text = GetSystemMessage("GEN_LabelActivationStatus");
                lblOTP_Type.Text = GetSystemMessage("GEN_LabelOTPType");
                lblTokenId.Text = GetSystemMessage("GEN_LabelTokenId");

                btnEnroll.Value = GetSystemMessage("frmTitleMain_aspxLabelEnrollU2F");
                btnDeleteKey.Text = GetSystemMessage("frmTitleMain_aspxLabelDeleteKeyU2F");
                lblSecretKeyName.Text = GetSystemMessage("frmTitleMain_aspxLabelSecretKeyName");
                lblFidoTokenName.Text = GetSystemMessage("frmTitleMain_aspxLabelTokenName");

                // Restores the device selected on an earlier visit, so returning to the page shows
                // the same token.
                if (Session["CurrentTokenArrayId"] != null)
                {
                    _id = (int)Session["CurrentTokenArrayId"];
                }

                // Any exception while building the panel is swallowed, and the page then renders
                // without device details.
                try
                {
                    var tokenType = (string)Session["main.aspx_SelectedTokenType"];
                    var tokenUsage = (string)Session["main.aspx_TokenUsage"];

                    // The menu must be filled before SetControls, which selects an item from
                    // Menu1.Items.
                    BuildLeftPanel();

                    // showLast false keeps the restored index; both status messages are allowed on
                    // first display.
                    SetControls(false, true, true);
                }
                catch (Exception)
                {
                }
            }

            // Called outside the IsPostBack block, so button texts and config-driven visibility
            // are applied on every request.
            SetPageTitle();
        }
        #endregion

        #region Button Events
        /// <summary>
        /// Opens the activation page unless the user has no devices at all, in which case an error
        /// is shown in place.
        /// </summary>
        protected void btnAction_Click(object sender, EventArgs e)
        {
            try
            {
                if (m_ospSession.CurrentUser.Devices.Length == 0)
                {
                    DisplayErrorMsg(phErrorMsgBox, GetSystemMessage("frmTitleMain_aspxMsgNoDevicesToActivate"), Color.Red, false);
                }
                else
                {
                    Response.Redirect("activate.aspx", true);
                }
            }
            catch (Exception ex)
            {
                DisplayErrorMsg(phErrorMsgBox, ex.Message, Color.Red, false);
            }
        }

        /// <summary>
        /// Reloads the user from the server so devices added or removed elsewhere appear. If
        /// FindUser returns null, the API error is shown and the page is left as it was.
        /// </summary>
        protected void btnRefreshTokenList_Click(object sender, EventArgs e)
        {
            var apiUser = GetAuthServerApi(Context);

            // The refreshed user replaces the session copy; the menu and details are rebuilt from
            // it with the current index kept.
            var refreshedUser = apiUser.FindUser(m_ospSession.CurrentUser.LoginName, true);
            if (refreshedUser == null)
            {
                DisplayErrorMsg(phErrorMsgBox, FormatApiErrorMessage(apiUser.ErrorCode, apiUser.ErrorMsg), Color.Red, false);
                return;
            }
            m_ospSession.CurrentUser = refreshedUser;
            BuildLeftPanel();
            SetControls(false, true, true);
        }

        /// <summary>
        /// Creates a soft token using the configured default device type and OTP type. The Util
        /// helpers get each configured value along with a fallback constant, plus the configured
        /// window, drift and usage.
        /// </summary>
        protected void btnActionNew_Click(object sender, EventArgs e)
        {
            var tokenTypes = SyleLioConfiguration.DefaultNewSoftTokens;
            var otpTypes = SyleLioConfiguration.DefaultNewSoftTokenOtpType;

            try
            {
                AddSoftToken((short)Util.GetConfigDeviceType(tokenTypes, DeviceTypes.CIRRUS_MOBILE),
                             (short)Util.GetConfigOtpType(otpTypes, OTPTypes.EVENT_BASED_OTP),
                              Util.GetGonfigOtpTokenWindowSize(),
                              Util.GetConfigOtpTokenDriftSize(),
                              Util.GetConfigOtpTokenUsage(Constants.DeviceUsage.AUTH));
            }
            catch (Exception ex)
            {
                DisplayErrorMsg(phErrorMsgBox, ex.Message, Color.Red, false);
            }
        }

        /// <summary>
        /// Adds a FIDO token with HTTP callback notification. Nothing happens when no default FIDO
        /// token types are configured.
        /// </summary>
        protected void btnActionNewFidoU2F_Click(object sender, EventArgs e)
        {
            var tokenTypes = SyleLioConfiguration.DefaultNewFidoTokens;
            var fidoOtpTypes = SyleLioConfiguration.DefaultNewFidoTokenType;

            try
            {
                if (tokenTypes != null)
                {
                    var apiUser = GetAuthServerApi(Context);
                    // Create a new FIDO U2F topen
                    if (apiUser.AddU2FToken(m_ospSession.CurrentUser.LoginName,
                            (short)DeviceTypes.FIDO_U2F,
                            Constants.NotificationTransport.HTTP_CALLBACK,
                            Util.GetConfigOtpType(fidoOtpTypes, OTPTypes.FIDO_U2F_2FA_TOKEN),
                            null) == false)
                    {
                        string msg = FormatApiErrorMessage(apiUser.ErrorCode, apiUser.ErrorMsg);
                        DisplayErrorMsg(phErrorMsgBox, msg, Color.Red, false);
                        return;
                    }

                    // Updated U2F Tokens
                    var apiUser2 = apiUser.FindUser(m_ospSession.CurrentUser.LoginName, false);
                    // A null user after a successful add returns without a message; the menu keeps
                    // showing the old device list.
                    if (apiUser2 == null)
                    {
                        return;
                    }
                    else
                    {
                        // showLast true selects the last menu item after the rebuild.
                        m_ospSession.CurrentUser = apiUser2;
                        BuildLeftPanel();
                        SetControls(true, true, true);
                    }
                }
            }
            catch (Exception ex)
            {
                DisplayErrorMsg(phErrorMsgBox, ex.Message, Color.Red, false);
            }
        }

        /// <summary>
        /// Adds a time-based SHA1 soft token with fixed values 60 and 0 for window and drift. The
        /// usage is the first name in the configured usage list, parsed into DeviceUsage.
        /// </summary>
        protected void btnActionOffLine_Click(object sender, EventArgs e)
        {
            var tokenUsages = SyleLioConfiguration.DefaultNewSoftTokenUsages;
            var tokenUsage = Constants.DeviceUsage.AUTH;

            if (tokenUsages != null)
            {
                try
                {
                    // A name that is not a DeviceUsage member, and an empty list (First throws),
                    // both land in the catch and keep AUTH.
                    tokenUsage = (Constants.DeviceUsage)Enum.Parse(typeof(Constants.DeviceUsage), tokenUsages.First());
                }
                catch (Exception)
                {
                }
            }

            AddSoftToken(
                (short)DeviceTypes.CIRRUS_MOBILE,
                (short)OTPTypes.TIME_BASED_OTP_SHA1,
                60, 0,
                tokenUsage);
        }

        protected void btnChangePassword_Click(object sender, EventArgs e)
        {
            // The change-password page reads these two session keys; the intro text depends on
            // whether VPN PIN reset is allowed.
            Session["ChangePasswordo.aspx_IntialMessage"] = (SyleLioConfiguration.IsVpnResetPinAllowed())
                ? GetSystemMessage("frmTitleDefault_aspxMsgMustChangePin")
                : GetSystemMessage("frmTitleDefault_aspxMsgMustChangePassword");

            Session["ChangePasswordo.aspx_IntialUser"] = null;
            // Passing false lets the current request finish instead of ending it at the redirect.
            Response.Redirect("changepassword.aspx", false);
        }
        protected void btnClose_Click(object sender, EventArgs e)
        {
        }
        /// <summary>
        /// Second step of deleting a FIDO key: DeleteItem stored the key id in Session and opened
        /// the dialog, and this confirm button performs the delete.
        /// </summary>
        protected void btnConfirm_Click(object sender, EventArgs e)
        {
            var apiUser = GetAuthServerApi(Context);

            var appId = SyleLioConfiguration.AppId;
            var deletedKeyId = (int)Session["DeletedDeviceId"];

            // Fetches keys with the page header text as the token argument, then finds the one
            // whose Id matches the stored id; no match shows an error.
            var keys = apiUser.GetKeys(m_ospSession.CurrentUser.LoginName, lblPageHeader.Text, appId);
            var key = keys.FirstOrDefault(x => x.Id == deletedKeyId);

            if (key == null)
            {
                DisplayErrorMsg(phErrorMsgBox, GetSystemMessage("DeleteSecurityKeyErrorMessage"), Color.Red, false);
                return;
            }

            // Deletion is by the key's SecurityKeyName, not by its id.
            if (apiUser.DeleteKey(m_ospSession.CurrentUser.LoginName, key.SecurityKeyName, appId) == false)
            {
                string msg = FormatApiErrorMessage(apiUser.ErrorCode, apiUser.ErrorMsg);
                DisplayErrorMsg(phErrorMsgBox, GetSystemMessage("DeleteSecurityKeyErrorMessage") + " " + msg, Color.Red, false);
                return;
            }

            // The grid is redrawn from the list already fetched minus the deleted key, without
            // asking the server again.
            var newKeys = keys.ToList();
            newKeys.Remove(key);

            BuildDeviceFidoGrid(newKeys.ToArray());
        }

        /// <summary>
        /// Deletes a key by the name in the secret-key text box; a FIDO app id must be configured
        /// first.
        /// </summary>
        protected void btnDeleteKey_Click(object sender, EventArgs e)
        {
            try
            {
                var apiUser = GetAuthServerApi(Context);
                var appId = SyleLioConfiguration.AppId;
                if (appId.IsNullOrEmpty())
                {
                    DisplayErrorMsg(phErrorMsgBox, GetSystemMessage("GEN_MessageNoFidoAppIdInConfig"), Color.Red, false);
                    return;
                }
                apiUser.DeleteKey(m_ospSession.CurrentUser.LoginName, tbxSecretKeyName.Text, appId);

                // Success is judged by ErrorCode rather than by the call's return value.
                if (apiUser.ErrorCode != 0)
                {
                    string apiErrorMessage = FormatApiErrorMessage(apiUser.ErrorCode, apiUser.ErrorMsg);

                    DisplayErrorMsg(phErrorMsgBox, apiErrorMessage, Color.Red, false);
                    return;
                }

                // Reload the current device
                _id = (int)Session["CurrentTokenArrayId"];
                // Reloads the current device without the U2F message. The success message shows
                // only when SetControls returns true, which it does not when the app id is missing
                // or the key fetch fails.
                if (SetControls(false, false))
                {
                    DisplayErrorMsg(phErrorMsgBox, GetSystemMessage("frmTitleMain_aspxMsgKeyHasBeenDeleted"), Color.Green, false);
                }
            }
            catch (Exception ex)
            {
                DisplayErrorMsg(phErrorMsgBox, ex.Message, Color.Red, false);
            }
        }

        /// <summary>
        /// Deletes the selected token unless it is the user's only device, so an account never
        /// loses its last device here.
        /// </summary>
        protected void btnDeleteToken_Click(object sender, EventArgs e)
        {
            try
            {
                // Test if last device in list
                if (m_ospSession.CurrentUser.Devices.Length == 1)
                {
                    DisplayErrorMsg(phErrorMsgBox, GetSystemMessage("frmTitleMain_aspxMsgTokenCannotBeDeletedOneLeft"),
                                    Color.Red, false);
                }
                else
                {
                    _id = (int)Session["CurrentTokenArrayId"];

                    // Delete the current token
                    var apiUser = GetAuthServerApi(Context);
                    // The token is identified by its printed serial number at the stored index.
                    apiUser.DeleteToken(m_ospSession.CurrentUser.LoginName, m_ospSession.CurrentUser.Devices[_id].PrintedSerialNumber);

                    if (apiUser.ErrorCode != 0)
                    {
                        string msg = FormatApiErrorMessage(apiUser.ErrorCode, apiUser.ErrorMsg);
                        DisplayErrorMsg(phErrorMsgBox, GetSystemMessage("DeleteSecurityKeyErrorMessage") + " " + msg, Color.Red, false);
                    }
                    else
                    {
                        // Read from the old device array before CurrentUser is replaced, so the
                        // message names the token that was removed.
                        var tokenPrintedSerialNumber = m_ospSession.CurrentUser.Devices[_id].PrintedSerialNumber;
                        // Updated Tokens
                        var apiUser2 = apiUser.FindUser(m_ospSession.CurrentUser.LoginName, false);
                        if (apiUser2 != null)
                        {
                            m_ospSession.CurrentUser = apiUser2;
                            BuildLeftPanel();
                            // _id still holds the deleted index. Example: with 3 devices, deleting
                            // index 2 leaves 2, and SetControls sees 2 >= 2 and moves to the last
                            // item, index 1.
                            if (SetControls(false, false, false))
                                DisplayErrorMsg(phErrorMsgBox, GetSystemMessage("frmTitleMain_aspxMsgTokenHasBeenDeleted").Replace("%1", tokenPrintedSerialNumber), Color.Green, false);
                            return;
                        }
                        else
                        {
                            // If the user cannot be reloaded, the delete still counts as done and
                            // success is reported without a redraw.
                            DisplayErrorMsg(phErrorMsgBox, GetSystemMessage("frmTitleMain_aspxMsgTokenHasBeenDeleted").Replace("%1", tokenPrintedSerialNumber), Color.Green, false);
                            return;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                DisplayErrorMsg(phErrorMsgBox, ex.Message, Color.Red, false);
            }
        }

        /// <summary>
        /// Toggles the selected device between status 0 and non-zero on the server, then mirrors
        /// the change locally and in the controls.
        /// </summary>
        protected void btnDisable_Click(object sender, EventArgs e)
        {
            try
            {
                // Get current token
                _id = (int)Session["CurrentTokenArrayId"];

                // Get token status: Disabled = True, Enabled = False
                var isTOkenCurrentlyEmabled = m_ospSession.CurrentUser.Devices[_id].Status != 0;

                // Call API to toggle status
                var apiUser = GetAuthServerApi(Context);
                // The flag is true for any non-zero status and is passed straight to the API.
                // Example: Status 1 gives true, and the local Status becomes 0 below; Status 0
                // gives false and becomes 1.
                apiUser.UpdateDeviceStatus(m_ospSession.CurrentUser.LoginName, m_ospSession.CurrentUser.Devices[_id].PrintedSerialNumber, isTOkenCurrentlyEmabled);

                // Test for error
                if (apiUser.ErrorCode != 0)
                {
                    string msg = FormatApiErrorMessage(apiUser.ErrorCode, apiUser.ErrorMsg);
                    DisplayErrorMsg(phErrorMsgBox, msg, Color.Red, false);
                    // On error the local status and buttons are left unchanged.
                    return;
                }
                // Set local device status
                m_ospSession.CurrentUser.Devices[_id].Status = (short)(isTOkenCurrentlyEmabled ? 0 : 1);

                // Matches SetControls after the toggle: a new status of 0 uses the disable-change
                // setting and shows the Disable text; a new status of 1 uses the enable-change
                // setting and shows the Enable text.
                btnDisable.Enabled = (isTOkenCurrentlyEmabled) ? SyleLioConfiguration.IsTokenStatusDisableChangeAllowed() : SyleLioConfiguration.IsTokenStatusEnableChangeAllowed();
                btnDisable.Text = (!isTOkenCurrentlyEmabled) ? GetSystemMessage("GEN_ButtonEnableDevice") : GetSystemMessage("GEN_ButtonDisableDevice");
                tbxDeviceStatusData.Text = (isTOkenCurrentlyEmabled) ? GetSystemMessage("GEN_ButtonEnableDevice") : GetSystemMessage("GEN_ButtonDisableDevice");
                // Enrollment is allowed only when the new status is 0.
                btnEnroll.Disabled = !isTOkenCurrentlyEmabled;
                string script = string.Format("toggleEnrollButton({0});"
                    , m_ospSession.CurrentUser.Devices[_id].OtpType);
                // Registered under the key "text", the same key SetControls uses, so the two calls
                // do not both emit the script in one request.
                ScriptManager.RegisterStartupScript(Page, Page.GetType(), "text", script, true);

                //Display message for disable or enable event
                DisplayErrorMsg(phErrorMsgBox,
                                (isTOkenCurrentlyEmabled) ? GetSystemMessage("frmTitleMain_aspxMsgTokenHasBeenEnabled") : GetSystemMessage("frmTitleMain_aspxMsgTokenHasBeenDisabled"),
                                (isTOkenCurrentlyEmabled) ? Color.Green : Color.Red, false);
            }
            catch (Exception ex)
            {
                DisplayErrorMsg(phErrorMsgBox, ex.Message, Color.Red, false);
            }
        }

        /// <summary>
        /// Clears the stored session object and abandons the session, then redirects to the login
        /// page. The redirect carries the URL-encoded login name, still read from m_ospSession, and
        /// a logged-out flag.
        /// </summary>
        protected void btnLogout_Click(object sender, EventArgs e)
        {
            // Check session
            CheckSession(true);
            // Clear current session
            Session[spSession.SESSION_CONST] = null;

            // Abandon session
            Session.Abandon();

            Response.Redirect("default.aspx?u=" + HttpUtility.UrlEncode(m_ospSession.CurrentUser.LoginName) + "&userLoggedOut=true", true);
        }

        /// <summary>
        /// Saves a new name for a FIDO key from the rename dialog, then redraws the key grid. A
        /// blank or whitespace name skips the update but still redraws.
        /// </summary>
        protected void btnSetSecurityKeyName_Click(object sender, EventArgs e)
        {
            // The text box and hidden id are found by position (3 and 5) among the dialog's child
            // controls, so reordering the dialog markup changes what is read here and can make the
            // casts throw.
            var name = ((TextBox)dlgSecurityKeyName.ContentContainer.Controls[3]).Text;
            var apiUser = GetAuthServerApi(Context);

            if (!string.IsNullOrWhiteSpace(name))
            {
                int.TryParse(((HiddenField)dlgSecurityKeyName.ContentContainer.Controls[5]).Value, out int deviceId);

                // A missing or non-numeric id parses to 0 and is reported as device not found.
                if (deviceId == 0)
                {
                    DisplayErrorMsg(phErrorMsgBox, GetSystemMessage("DeviceNotFoundErrorMessage"), Color.Red, false);
                    return;
                }

                if (apiUser.UpdateDeviceUserDefinedName(m_ospSession.CurrentUser.LoginName, deviceId, name) == false)
                {
                    string msg = FormatApiErrorMessage(apiUser.ErrorCode, apiUser.ErrorMsg);
                    DisplayErrorMsg(phErrorMsgBox, msg, Color.Red, false);
                    return;
                }
            }

            // Reloads keys with the page header text as the token argument, as the other key
            // lookups here do.
            var keys = apiUser.GetKeys(m_ospSession.CurrentUser.LoginName, lblPageHeader.Text, SyleLioConfiguration.AppId);

            BuildDeviceFidoGrid(keys);
        }

        protected void btnSyncToken_Click(object sender, EventArgs e)
        {
            try
            {
                // Redirect with true ends the request once the response is sent.
                Response.Redirect("synctoken.aspx", true);
            }
            catch (Exception ex)
            {
                DisplayErrorMsg(phErrorMsgBox, ex.Message, Color.Red, false);
            }
        }

        /// <summary>
        /// Only reapplies the page texts and visibility.
        /// </summary>
        protected void btnVerify_Click(object sender, EventArgs e)
        {
            SetPageTitle();
        }

        protected void Menu1_Load(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// The item Value is the device index set in BuildLeftPanel, so it becomes the new
        /// selection; both status messages are allowed.
        /// </summary>
        protected void Menu1_MenuItemClick(Object sender, MenuEventArgs e)
        {
            _id = Convert.ToInt32(e.Item.Value);
            SetControls(false);
        }

        /// <summary>
        /// Receives the grid icon clicks produced by BuildGridIconAction. The command names match
        /// "Delete" and "Edit" ignoring case, and a non-numeric or non-positive key id is ignored.
        /// </summary>
        protected void scriptEvent_Command(object sender, System.Web.UI.WebControls.CommandEventArgs e)
        {
            int.TryParse(e.CommandArgument.ToString(), out int keyId);

            if (e.CommandName.Equals("Delete", StringComparison.OrdinalIgnoreCase) && keyId > 0)
            {
                DeleteItem(keyId);
            }
            else if (e.CommandName.Equals("Edit", StringComparison.OrdinalIgnoreCase) && keyId > 0)
            {
                // The key id is kept in a hidden field for the rename dialog;
                // btnSetSecurityKeyName_Click later reads it by position.
                hdnFidoTokenId.Value = keyId.ToString();

                var tokenId = lblPageHeader.Text;

                var apiUser = GetAuthServerApi(Context);
                var appId = SyleLioConfiguration.AppId;
                var key = apiUser.GetKeys(m_ospSession.CurrentUser.LoginName, tokenId, appId).FirstOrDefault(x => x.Id == keyId);

                // When no key matches, the name box is left blank.
                tbxSecurityKeyName.Text = key?.SecurityKeyName;

                // Opens the rename dialog when the page renders.
                dlgSecurityKeyName.InitialState = EO.Web.DialogState.Visible;
            }
        }

        #endregion

        /// <summary>
        /// Add a new Soft Token to the current user
        /// </summary>
        /// <param name="softTokenType">Soft token type</param>
        /// <param name="otpType">OTP token type</param>
        /// <param name="window">OTP WINDOW value</param>
        /// <param name="driftUnits">OTP DRIFT UNITS value</param>
        /// <param name="tokenUsage">Token Usage</param>
        private void AddSoftToken(short softTokenType, short otpType, short window, short driftUnits,
            Constants.DeviceUsage tokenUsage)
        {
            // Adds an OATH token with usage type 0, OTP-only push mode and HTTP callback
            // transport. It then reloads the user and selects the last menu item to show the
            // result.
            try
            {
                // Create api object
                var apiUser = GetAuthServerApi(Context);

                // A false result shows the server's message, or the generic code text from
                // FormatApiErrorMessage, and stops.
                if (apiUser.AddOathToken(m_ospSession.CurrentUser.LoginName, softTokenType, otpType, window,
                                         driftUnits, (short)0,
                                         tokenUsage,
                                         Constants.DevicePushAuthentication.phUseOtpOnly,
                                         Constants.NotificationTransport.HTTP_CALLBACK) == false)
                {
                    String apiErrorMessage = FormatApiErrorMessage(apiUser.ErrorCode, apiUser.ErrorMsg);

                    DisplayErrorMsg(phErrorMsgBox, apiErrorMessage, Color.Red, false);
                    return;
                }
                // Updated Tokens
                var apiUser2 = apiUser.FindUser(m_ospSession.CurrentUser.LoginName, false);
                if (apiUser2 != null)
                {
                    m_ospSession.CurrentUser = apiUser2;
                    BuildLeftPanel();
                    // The success message appears only when SetControls returns true.
                    if (SetControls(true, false, false)) // Display info message to user
                        DisplayErrorMsg(phErrorMsgBox, GetSystemMessage("frmTitleMain_aspxTokenAddToAccount"), Color.Green, false);

                    return;
                }
                else
                {
                    // The add succeeded even though the user could not be reloaded, so success is
                    // still reported without a redraw.
                    DisplayErrorMsg(phErrorMsgBox, GetSystemMessage("frmTitleMain_aspxTokenAddToAccount"), Color.Green, false);
                    return;
                }
            }
            catch (Exception ex)
            {
                DisplayErrorMsg(phErrorMsgBox, ex.Message, Color.Red, false);
            }
        }


        /// <summary>
        /// Fills the FIDO key grid. It sets up the columns, asks the server to delete stale keys,
        /// and shows only keys whose State is -1 with a status text and a local last-update time.
        /// It then re-registers the enroll-button script for the current device.
        /// </summary>
        private void BuildDeviceFidoGrid(U2FKeys[] keys)
        {
            // Column headers and the action icon format must be set before DataBind.
            InitializeDeviceFidoGrid();

            var apiUser = GetAuthServerApi(Context);

            //delete any stale keys before showing the grid
            if (apiUser.DeleteStaleKeys(m_ospSession.CurrentUser.LoginName) == false)
            {
                string msg = FormatApiErrorMessage(apiUser.ErrorCode, apiUser.ErrorMsg);
                // A failed stale-key cleanup is reported, but the grid is still drawn.
                DisplayErrorMsg(phErrorMsgBox, GetSystemMessage("DeleteStaleKeysFailed") + " " + msg, Color.Red, false);
            }

            var query = keys.Where(key => key.State == -1);

            // The filtered keys are held as an array so the loop below can set display fields on
            // them.
            U2FKeys[] arr = query as U2FKeys[] ?? query.ToArray();

            foreach (var item in arr)
            {
                item.StatusDisplay = Util.GetFidoDeviceStatusString(item.State, this);
                // Dates are converted to the user's stored time zone; a bad or missing zone leaves
                // them unchanged.
                item.LastUpdateDate = ConvertServerTimeToLocalTime(item.LastUpdateDate, m_ospSession.CurrentUser.TimeZone);
            }

            Grid1.DataSource = query;
            Grid1.DataBind();

            // The grid section is shown only when at least one key passed the filter; with none, a
            // not-registered text and a yellow message appear.
            divFidoApps.Visible = arr.Count() > 0;

            if (arr.Count() == 0)
            {
                tbxSecretKeyName.Text = GetSystemMessage("frmTitleMain_aspxLabelNotRegistedYet");
                DisplayErrorMsg(phErrorMsgBox, GetSystemMessage("frmTitleMain_aspxLabelNoU2FKeysRegistered"), Color.Yellow, false);
            }

            // Callers such as btnConfirm_Click do not set _id, so the index comes from the hidden
            // field SetControls wrote; a non-numeric value gives 0.
            int.TryParse(hdnTokenIndex.Value, out _id);

            //hide enroll button based on current user device
            string script = string.Format("toggleEnrollButton({0});", m_ospSession.CurrentUser.Devices[_id].OtpType);
            // Uses the key "enroll", separate from the "text" key used in SetControls, so both
            // scripts are emitted when SetControls calls this method.
            ScriptManager.RegisterStartupScript(Page, Page.GetType(), "enroll", script, true);
        }

        /// <summary>
        /// Builds one HTML fragment holding an icon link per action, separated by single spaces.
        /// With the default argument "{0}" the result still contains {0}, which the grid column's
        /// DataFormat fills with each row's value. Example: EDIT and DELETE give an Edit link, a
        /// space, and a Delete link.
        /// </summary>
        public string BuildGridIconAction(GridActionTypeEnum[] actionTypes, string eventArgValue = "{0}")
        {
            var actionGrids = new StringBuilder();
            foreach (var action in actionTypes)
            {
                if (actionGrids.Length > 0)
                {
                    actionGrids.Append(" ");
                }
                switch (action)
                {
                    case GridActionTypeEnum.EDIT:
                        actionGrids.AppendFormat(GRID_ACTION_ICON_FMT, "Edit", eventArgValue, GetSystemMessage("GEN_LabelGridActionEdit"), "images/icons-mini/edit.png");
                        break;
                    case GridActionTypeEnum.DELETE:
                        actionGrids.AppendFormat(GRID_ACTION_ICON_FMT, "Delete", eventArgValue, GetSystemMessage("GEN_LabelGridActionDelete"), "images/icons-mini/trash_black_white.png");
                        break;
                }
            }

            return actionGrids.ToString();
        }

        /// <summary>
        /// Rebuilds the side menu from CurrentUser.Devices, with at most 8 items, each item's Value
        /// being its array index. The count label shows items shown and total. Example: 11 devices
        /// give 8 items, and the label gets 8 for %1 and 11 for %2.
        /// </summary>
        private void BuildLeftPanel()
        {
            int i = 0;
            Menu1.Items.Clear();
            int max = m_ospSession.CurrentUser.Devices.Length;

            if (max > 8)
            {
                max = 8;
            }

            foreach (var device in m_ospSession.CurrentUser.Devices)
            {
                // Update routine wht tokens with alias is null
                var alias = device.PrintedSerialNumber;
                // The alias replaces the printed serial only when it is non-empty and not the
                // literal text NULL in any case.
                if (!device.TokenAlias.IsNullOrEmpty() &&
                    !device.TokenAlias.Equals(@"NULL", StringComparison.OrdinalIgnoreCase))
                {
                    alias = device.TokenAlias;
                }

                // Starts with the default USB key icon; the switch below swaps it by device type
                // and leaves it for unlisted types.
                MenuItem item = new MenuItem
                {
                    Text = @"&nbsp;&nbsp;" + alias,
                    ImageUrl = @"~/images/usb_key.png",
                    ToolTip = Util.GetDeviceTypeString(device.DeviceType, this),
                    Value = i.ToString()
                };

                // Selection of Icons
                switch (device.DeviceType)
                {
                    case (int)DeviceTypes.HARD_TOKEN:
                        item.ImageUrl = @"~/images/fob.png";
                        break;
                    case (int)DeviceTypes.SOFT_TOKEN:
                        item.ImageUrl = @"~/images/desktop.png";
                        break;
                    case (int)DeviceTypes.SMARTCARD:
                    case (int)DeviceTypes.SMARTCARD_DSC_SIGNING:
                        item.ImageUrl = @"~/images/credit-card.png";
                        break;
                    case (int)DeviceTypes.SPECTRUM_ENTERPRISES:
                        item.ImageUrl = @"~/images/iphone.png";
                        break;
                    case (int)DeviceTypes.SURKEY:
                    case (int)DeviceTypes.CIRRUS_MOBILE:
                    case (int)DeviceTypes.SP_CIRRUS_MOBILE:
                    case (int)DeviceTypes.PUSH_SOFT_TOKEN:
                    case (int)DeviceTypes.SP_WEAR:
                        item.ImageUrl = @"~/images/iphonesp.png";
                        break;
                    case (int)DeviceTypes.FIDO_U2F:
                        item.ImageUrl = @"~/images/FIDO2_token_icon_32x32.png";
                        // FIDO devices get a tooltip from their OTP type; any OTP type other than
                        // UV or 2FA is labelled obsolete.
                        switch (device.OtpType)
                        {
                            case (int)OTPTypes.FIDO_U2F_UV_TOKEN:
                                item.ToolTip = " " + GetSystemMessage("GEN_LabelOTPTypeFIDO2UV");
                                break;
                            case (int)OTPTypes.FIDO_U2F_2FA_TOKEN:
                                item.ToolTip = " " + GetSystemMessage("GEN_LabelOTPTypeFIDO22FA");
                                break;
                            default:
                                item.ToolTip = " " + GetSystemMessage("GEN_LabelOTPTypeFIDOU2FObsolete");
                                break;
                        }
                        // A fixed trademark notice is appended to every FIDO tooltip.
                        item.ToolTip += @". Fido2 is a trademark (registered in numerous countries) of Fido Alliance, Inc.";
                        break;
                    case (int)DeviceTypes.WEBAUTHN:
                        item.ImageUrl = @"~/images/usb_key.png";
                        break;
                }
                Menu1.Items.Add(item);
                i++;

                // Stops once max items are added; i is then the count shown in the label.
                if (i >= max)
                {
                    break;
                }
            }
            lblTokenCount.Text = GetSystemMessage("frmTitleMain_aspxLabelTokenCount").Replace("%1", i.ToString())
                                          .Replace("%2", m_ospSession.CurrentUser.Devices.Length.ToString());
        }

        /// <summary>
        /// True when none of the user's devices already has the given OTP type.
        /// </summary>
        private bool CanAddFidoToken(OTPTypes otpType)
        {
            return m_ospSession.CurrentUser.Devices.Any(device => device.OtpType == (int)otpType) == false;
        }

        /// <summary>
        /// Converts a date to the named system time zone. Any exception, such as a null or unknown
        /// zone id, is swallowed and the input value comes back unchanged.
        /// </summary>
        public static DateTime ConvertServerTimeToLocalTime(DateTime value, string browserTimeZoneId)
        {
            var rv = value;
            try
            {
                rv = TimeZoneInfo.ConvertTimeBySystemTimeZoneId(value, browserTimeZoneId);
            }
            catch
            {
            }
            return rv;
        }

        /// <summary>
        /// First step of a grid delete: stores the key id for btnConfirm_Click and opens the
        /// confirmation dialog.
        /// </summary>
        private void DeleteItem(int deviceId)
        {
            Session["DeletedDeviceId"] = deviceId;
            lblMessage.Text = GetSystemMessage("DeviceDeleteConfirmationMessage");
            DeleteDialog.InitialState = EO.Web.DialogState.Visible;
        }

        /// <summary>
        /// Expects the grid markup to define at least five columns. Column 0 gets width 60, the
        /// action icon format and a header; columns 1 to 4 get headers, index ending at 4.
        /// </summary>
        private void InitializeDeviceFidoGrid()
        {
            Grid1.ItemHeight = 25;

            var index = 0;
            Grid1.Columns[index].Width = 60;

            Grid1.Columns[index].DataFormat = BuildGridIconAction(SECURITY_KEY_GRID_ACTIONS, "{0}");
            Grid1.Columns[index++].HeaderText = GetSystemMessage("GEN_LabelGridAction");
            Grid1.Columns[index++].HeaderText = GetSystemMessage("GEN_LabelUserDefinedName");
            Grid1.Columns[index++].HeaderText = GetSystemMessage("GEN_LabelAppFriendlyName");
            Grid1.Columns[index++].HeaderText = GetSystemMessage("GEN_LabelDeviceStatuses");
            Grid1.Columns[index].HeaderText = GetSystemMessage("GEN_LabelLastActivityDate");
        }

        /// <summary>
        /// Shows the executing assembly's version and the date Util derives from that version
        /// string.
        /// </summary>
        private void SetBuildDate()
        {
            var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            lblBuild.Text = string.Format(@"&nbsp;Build:&nbsp;{0}&nbsp;[{1}]", version, Util.GetBuildDate(version.ToString()));
        }

        /// <summary>
        /// Returns the server's message when it has one. Otherwise it builds a generic text with
        /// the code. Example: code 9131 with an empty message gives "Server returned the following
        /// error code (9131). Not allowed."
        /// </summary>
        private String FormatApiErrorMessage(int serverResultCode, String serverMessage)
        {
            if (!String.IsNullOrEmpty(serverMessage)) return serverMessage;

            serverMessage = String.Format("Server returned the following error code ({0}).", serverResultCode);

            if (serverResultCode == 9131) serverMessage += " Not allowed.";

            return serverMessage;
        }

        /// <summary>
        /// Shows details for the device at _id and returns false only when the FIDO app id is
        /// missing or fetching FIDO keys fails. Callers use the result to decide whether to show
        /// their own success message. showLast picks the last menu item; the two flags allow the
        /// status and key-count messages.
        /// </summary>
        private bool SetControls(bool showLast, bool showU2FWarning = true, bool showTokenWarning = true)
        {
            divFidoApps.Visible = false;

            // With no menu items there is no device to show, so the fields are cleared and true is
            // returned.
            if (Menu1.Items.Count <= 0)
            {
                tbxDeviceStatusData.Text = String.Empty;
                tbxOTP_TypeData.Text = String.Empty;
                tbxSecretKeyName.Text = String.Empty;
                tbxTokenId.Text = String.Empty;
                tbxDeviceType.Text = String.Empty;
                btnDisable.Visible = false;
                return true;
            }
            // If _id = -1 and the List is greater then 0, set it to the first token
            if (_id >= m_ospSession.CurrentUser.Devices.Length || showLast)
            {
                _id = Menu1.Items.Count - 1;
                if (_id > 0) Menu1.Items[_id].Selected = true;
            }
            else
            {
                if (_id == -1)
                {
                    _id = 0;
                }

                Menu1.Items[_id].Selected = true;
            }

            // Written so later postbacks (BuildDeviceFidoGrid) can recover the index without
            // Session.
            hdnTokenIndex.Value = _id.ToString();

            // Set btnAction (Activate) to visible
            btnAction.Visible = true;

            // Set Layer 2 div.tr to hidden
            trFidoInfo.Visible = false;
            btnEnroll.Visible = false;
            btnSyncToken.Visible = false;

            // Set Layer 1 to true
            trActivationInfo.Visible = true;
            btnDisable.Visible = true;

            // Test is Activation_status = 2 Activated
            btnAction.Enabled = (!(m_ospSession.CurrentUser.Devices[_id].ActivationStatus == (int)ActivationStatus.ACTIVATED));
            tbxActivationStatus.Text = Util.GetActivationStatus(m_ospSession.CurrentUser.Devices[_id].ActivationStatus, this);

            // Set Label OTP Type
            lblOTP_Type.Text = GetSystemMessage("GEN_LabelOTPType");

            // Get Device Enabled Status
            if (m_ospSession.CurrentUser.Devices[_id].Status == 0)
            {
                btnDisable.Enabled = SyleLioConfiguration.IsTokenStatusDisableChangeAllowed();
                btnDisable.Text = GetSystemMessage("GEN_ButtonDisableDevice");
            }
            else
            {
                btnDisable.Enabled = SyleLioConfiguration.IsTokenStatusEnableChangeAllowed();
                btnDisable.Text = GetSystemMessage("GEN_ButtonEnableDevice");
            }

            // For a valid hard token the sync button appears only at status 0, and the activation
            // row is hidden.
            if (m_ospSession.CurrentUser.Devices[_id].IsDeviceValidHardToken())
            {
                if (m_ospSession.CurrentUser.Devices[_id].Status == 0)
                {
                    btnSyncToken.Visible = true;
                }
                // Hide info section; we only need to show the Serial Number and Type
                trActivationInfo.Visible = false;
            }

            trTokenInfo.Visible = true;

            // Hide "deleted security key" buttom by default
            btnDeleteKey.Visible = false;

            // Set the labels
            lblPageHeader.Text = GetSystemMessage("frmTitleMain_aspxPageHeader")
                      .Replace("%1", m_ospSession.CurrentUser.Devices[_id].PrintedSerialNumber);
            tbxDeviceStatusData.Text = Util.GetDeviceEnabledStatusString(m_ospSession.CurrentUser.Devices[_id].Status, this);

            tbxDeviceType.Text = Util.GetDeviceTypeString(m_ospSession.CurrentUser.Devices[_id].DeviceType, this);
            tbxOTP_TypeData.Text = Util.GetOtpTypeString(m_ospSession.CurrentUser.Devices[_id].OtpType, this);
            // The mask helper gets a third of the id length by integer division; a 12-character id
            // passes 4, a 10-character id passes 3.
            tbxTokenId.Text = m_ospSession.CurrentUser.Devices[_id].TokenID.MaskField(m_ospSession.CurrentUser.Devices[_id].TokenID.Length / 3, '*');
            tbxFidoTokenName.Text = m_ospSession.CurrentUser.Devices[_id].TokenAlias;

            // Store the index in the Session for later
            Session["CurrentTokenArrayId"] = _id;

            // test for the type of device type
            if (!(m_ospSession.CurrentUser.Devices[_id].DeviceType == (int)DeviceTypes.FIDO_U2F ||
                  m_ospSession.CurrentUser.Devices[_id].DeviceType == (int)DeviceTypes.WEBAUTHN))
            {
                if (showTokenWarning)
                {
                    if (m_ospSession.CurrentUser.Devices[_id].IsDeviceValidHardToken())
                    {
                        if (m_ospSession.CurrentUser.Devices[_id].Status == 0)
                        {
                            DisplayErrorMsg(phErrorMsgBox, GetSystemMessage("frmTitleMain_aspxLabelTokenIsEnabled"), Color.Green, false);
                        }
                        else
                        {
                            DisplayErrorMsg(phErrorMsgBox, GetSystemMessage("frmTitleMain_aspxLabelTokenIsDisabled"), Color.White, false);
                        }
                    }
                    else
                    {
                        if (m_ospSession.CurrentUser.Devices[_id].ActivationStatus == (int)ActivationStatus.ACTIVATED)
                        {
                            DisplayErrorMsg(phErrorMsgBox, GetSystemMessage("frmTitleMain_aspxLabelTokenIsActivated"), Color.Green, false);
                        }
                        else
                        {
                            DisplayErrorMsg(phErrorMsgBox, GetSystemMessage("frmTitleMain_aspxLabelTokenIsNotActivated"), Color.White, false);
                        }
                    }
                }

                if (m_ospSession.CurrentUser.Devices[_id].IsDeviceValidHardToken())
                {
                    btnAction.Visible = false;
                }

                return true;
            }

            // From here the device is FIDO U2F or WebAuthn: the FIDO rows and enroll button
            // replace the activation controls.
            lblOTP_Type.Text = GetSystemMessage("GEN_LabelOTPFidoType");
            // Set called_layer 2 stuff
            trActivationInfo.Visible = false;
            trFidoInfo.Visible = true;
            btnEnroll.Visible = true;
            btnAction.Visible = false;

            var apiUser = GetAuthServerApi(Context);

            var appId = SyleLioConfiguration.AppId;
            // Without a configured app id no keys can be fetched, so the method reports it and
            // returns false.
            if (appId.IsNullOrEmpty())
            {
                DisplayErrorMsg(phErrorMsgBox, GetSystemMessage("GEN_MessageNoFidoAppIdInConfig"), Color.Red, false);
                return false;
            }

            //delete any stale keys before showing the grid
            if (apiUser.DeleteStaleKeys(m_ospSession.CurrentUser.LoginName) == false)
            {
                DisplayErrorMsg(phErrorMsgBox, GetSystemMessage("DeleteStaleKeysFailed"), Color.Yellow, false);
            }

            // Get FIDO key info here
            var keys = apiUser.GetKeys(m_ospSession.CurrentUser.LoginName, m_ospSession.CurrentUser.Devices[_id].PrintedSerialNumber, appId);
            //test 9091 == no unpaired keys found
            if (apiUser.ErrorCode != 0 && apiUser.ErrorCode != 9091)
            {
                string msg = FormatApiErrorMessage(apiUser.ErrorCode, apiUser.ErrorMsg);

                if (string.IsNullOrEmpty(apiUser.ErrorMsg))
                {
                    msg = String.Format("Server returned the following error code ({0}).", apiUser.ErrorCode);

                    if (apiUser.ErrorCode == 9131) msg += " Not allowed.)";
                }
                DisplayErrorMsg(phErrorMsgBox, msg, Color.Red, false);
                return false;
            }

            if (keys.Length != 0)
            {
                // The 2FA and UV OTP types show the key grid. Other FIDO OTP types show up to
                // three key names in the text box instead, with a delete button.
                if (m_ospSession.CurrentUser.Devices[_id].OtpType == (int)OTPTypes.FIDO_U2F_2FA_TOKEN || m_ospSession.CurrentUser.Devices[_id].OtpType == (int)OTPTypes.FIDO_U2F_UV_TOKEN)
                {
                    BuildDeviceFidoGrid(keys);

                    btnEnroll.Visible = true;
                    btnDeleteKey.Visible = false;
                    divFidoApps.Visible = true;
                }
                else
                {
                    // loop through keys
                    var max = keys.Length < 3 ? keys.Length : 3;
                    tbxSecretKeyName.Text = String.Empty;

                    for (var a = 0; a < max; a++)
                    {
                        if (a != 0)
                        {
                            tbxSecretKeyName.Text += GetSystemMessage("GEN_LabelComma");
                        }
                        tbxSecretKeyName.Text += keys[a].SecurityKeyName;
                    }

                    if (keys.Length > 3)
                    {
                        tbxSecretKeyName.Text += GetSystemMessage("GEN_LabelCommaMore");
                    }

                    btnEnroll.Visible = true;
                    btnDeleteKey.Visible = true;
                    divFidoApps.Visible = false;

                    if (showU2FWarning) // Display info message to user
                        DisplayErrorMsg(phErrorMsgBox, GetSystemMessage("frmTitleMain_aspxLabelU2FKeysRegistered"), Color.Green, false);
                }
            }
            else
            {
                // With no keys, true is still returned; only the optional yellow message differs.
                tbxSecretKeyName.Text = GetSystemMessage("frmTitleMain_aspxLabelNotRegistedYet");

                if (showU2FWarning) // Display info message to user
                    DisplayErrorMsg(phErrorMsgBox, GetSystemMessage("frmTitleMain_aspxLabelNoU2FKeysRegistered"), Color.Yellow, false);
            }

            // Makes sure that device is enabled before it registers the key
            if (m_ospSession.CurrentUser.Devices[_id].DeviceType == (int)DeviceTypes.FIDO_U2F)
            {
                trFidoInfo.Visible = false;
                btnEnroll.Disabled = m_ospSession.CurrentUser.Devices[_id].Status == (int)DeviceEnabledStatus.DISABLED;
            }

            //hide enroll button based on current user device
            string script = string.Format("toggleEnrollButton({0});"
                , m_ospSession.CurrentUser.Devices[_id].OtpType);
            ScriptManager.RegisterStartupScript(Page, Page.GetType(), "text", script, true);

            return true;
        }

        /// <summary>
        /// Applies button texts and shows each optional action only when configuration allows it;
        /// the FIDO button needs both U2F creation and FIDO to be enabled.
        /// </summary>
        private void SetPageTitle()
        {
            // Menu buttons
            btnAction.Text = GetSystemMessage("GEN_ButtonActivateDevice");
            btnNew.Text = GetSystemMessage("GEN_ButtonNewDevice");
            btnNew.Visible = SyleLioConfiguration.IsSoftTokenCreationAllowed();
            btnDeleteToken.Text = GetSystemMessage("GEN_ButtonDeleteDevice");
            btnDeleteToken.Visible = SyleLioConfiguration.IsTokenDeleteAllowed();
            btnOffline.Text = GetSystemMessage("GEN_ButtonOffLineDevice");
            btnOffline.Visible = SyleLioConfiguration.IsOfflineTokenAllowed();
            btnChangePassword.Text = GetSystemMessage((SyleLioConfiguration.IsVpnResetPinAllowed())
                ? "frmTitleMain_aspxLabelChangePin"
                : "frmTitleMain_aspxLabelChangePassword");
            btnChangePassword.Visible = SyleLioConfiguration.IsChangePasswordAllowed();
            btnSyncToken.Text = GetSystemMessage("frmTitleMain_aspxLabelSyncToken");

            btnNewFidoU2F.Text = GetSystemMessage("GEN_ButtonNewU2FDevice");
            var of = SyleLioConfiguration.IsU2FTokenCreationAllowed() && SyleLioConfiguration.IsFidoEnabled();
            btnNewFidoU2F.Visible = of;
            btnNewFidoU2F.Enabled = of;
            btnLogout.Text = GetSystemMessage("GEN_ButtonLogoff");
            btnRefreshTokenList.Text = GetSystemMessage("GEN_ButtonRefreshDeviceList");

            // The window title is the prefix message, " :: ", and this page's title message.
            Title = GetSystemMessage("frmTitlePrefix") + @" :: " + GetSystemMessage("frmTitleMain_aspx");
            lblCopy.Text = GetSystemMessage("frmCopyright");
            PageTitleIcon.Href = GetSystemMessage("frmPageTitleIcon");
        }

        /// <summary>
        /// Page method callable from client script; EnableSession lets it read the signed-in user's
        /// session object and return its session token.
        /// </summary>
        [System.Web.Services.WebMethod(EnableSession = true)]
        public static string CreateFidoServerSessionToken()
        {
            var sessionToken = ((spSession)System.Web.HttpContext.Current.Session[spSession.SESSION_CONST]).SessionToken;

            return sessionToken;
        }
    }
}

/*
 * Shows one partner user's record in a detail form and lets support and admin roles act on it:
 * send a login email, reset a VPN pin, test SMS or voice delivery, set a new password, and run
 * per-device actions from a token grid. On the first request Page_Load checks the viewer's role
 * and finds the target user id from the query string or the session. It blocks support roles from
 * other partners' users and from admin accounts, fills the form and grids, and stores the id in
 * ViewState. Each postback restores that id into _id before any click handler runs. Each handler
 * then opens its own Connection, reloads the user by _id, reports through DisplayFormErrorMsg or
 * toasts, writes audit records, and closes the connection in finally.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

using EO.Web;

using Newtonsoft.Json;

using VelraVio.utilities.eo;

using SyleLioClassLib;
using SyleLioClassLib.AuthServerAPI.Database.Interfaces.PartnerUser;
using SyleLioClassLib.Constants;
using KeyManagement = SyleLioClassLib.Database.KeyProviderInfo;
using SyleLioClassLib.Database;
using SyleLioClassLib.Enums;
using SyleLioClassLib.Extensions;
using SyleLioClassLib.Models;
using SyleLioClassLib.Services.Notification.Models;
using SyleLioClassLib.Services.Notification;
using SyleLioClassLib.Utility;

using ElsaRix.Types;

namespace VelraVio
{
    public partial class PartnerUserDetailReadOnly : spCommonPage
    {
        /// <summary>
        /// Id of the partner user shown on the page, or -1 when none could be resolved. Page_Load
        /// sets it from the query string or session on the first request and from ViewState on
        /// postbacks, and every handler reads it to reload the user.
        /// </summary>
        public int _id = -1;

        /// <summary>
        /// Partner of the logged-in session, copied on every load. It scopes key-provider and
        /// settings lookups and is the value that ownership checks compare a user's or device's
        /// PartnerId against.
        /// </summary>
        private int _partnerId = -1;

        /// <summary>
        /// Runs before any button or grid handler on a postback, so the role gate and the
        /// restoration of _id here are in place whenever a handler executes.
        /// </summary>
        protected void Page_Load(object sender, EventArgs e)
        {
            CheckSession(GetType().Name);
            RegisterIconScriptBlock();

            // Only the listed admin roles may use the page. Any other role gets a role-violation
            // audit entry and is sent back to the home page before any user data is read.
            var userRole = SyleLioUserRoleUtility.GetAdminRole(m_ospSession.CurrentUser);
            if (userRole != AdminRoleEnum.SyleLioSysSupport && 
                userRole != AdminRoleEnum.PartnerSupport &&
                userRole != AdminRoleEnum.PartnerAdmin && 
                userRole != AdminRoleEnum.SyleLioSysSupport)
            {
                WriteRoleViolationAudit(GetType().Name, "invalid request");

                Response.Redirect("home.aspx", true);

                return;
            }

            // Set before the IsPostBack branch because IsTargetUserProtectedFromHelpDesk and
            // SetDataFields both compare the target user's partner to this value.
            _partnerId = m_ospSession.PartnerId;

            if (!IsPostBack)
            {
                // The query string takes priority. The session key is used only when no Id
                // parameter is present, for example when another page stored the user id before
                // redirecting here.
                if (Request.QueryString["Id"] == null)
                {
                    if (Session["FilterPartnerUserId"] != null)
                    {
                        try
                        {
                            // The unboxing cast fails if the session holds something other than a
                            // boxed int. The empty catch then leaves _id at -1, which triggers the
                            // audit and redirect just below.
                            _id = (int)Session["FilterPartnerUserId"];
                        }
                        catch
                        {
                        }
                    }
                }
                else
                {
                    _id = Request.QueryString["Id"].ConvertIdToInt32();
                }
                
                // -1 means neither source produced an id, so there is no user to show.
                if (_id == -1)
                {
                    WriteRoleViolationAudit(GetType().Name, "invalid request 2");

                    Response.Redirect("home.aspx", true);

                    return;
                }

                // The redirect has already been issued inside the check when it returns true, so
                // the page only needs to stop here.
                if (IsTargetUserProtectedFromHelpDesk(_id))
                {
                    return;
                }

                // Postbacks skip this whole block, so the id must survive in ViewState for the
                // restore in the else branch. The key is spelled the same way in both places.
                ViewState["AssginedPartnerId"] = _id;

                // Field captions reuse the add-user page's message keys, so editing those messages
                // changes both pages.
                lblFirst_Name.Text = GetSystemMessage("frmTitlePartnerUserDetailAdd_aspxLabelFirstName");
                lblLast_Name.Text = GetSystemMessage("frmTitlePartnerUserDetailAdd_aspxLabelLastName");
                lblLogin_Name.Text = GetSystemMessage("frmTitlePartnerUserDetailAdd_aspxLabelLoginName");
                lblLogin_Password.Text = GetSystemMessage("frmTitlePartnerUserDetailAdd_aspxLabelLoginPassword");
                lblStatus.Text = GetSystemMessage("frmTitlePartnerUserDetailAdd_aspxLabelDisabled");
                lblCellPhone.Text = GetSystemMessage("frmTitlePartnerUserDetailAdd_aspxLabelCellPhone");
                lblpdivLoginCredentials.Text = GetSystemMessage("frmTitlePartnerUserDetailAdd_aspxLabelDivLoginCredentials");
                lblpdivUserCredential.Text = GetSystemMessage("frmTitlePartnerUserDetailAdd_aspxLabelDivUserCredentials");
                lblpdivUserStatus.Text = GetSystemMessage("frmTitlePartnerUserDetailAdd_aspxLabelDivUserStatus");
                lblSSOFederationName.Text = GetSystemMessage("frmTitlePartnerUserDetailAdd_aspxLabelSSOFederationName");
                tbxCellPhone.ToolTip = GetSystemMessage("GEN_ToolTipCellPhone");

                btlSendLoginEmail.Text = GetSystemMessage("frmTitlePartnerUserDetailAdd_aspxLabelbtlSendEmailToUser");
                btlVpnPinRest.Text = GetSystemMessage("frmTitlePartnerUserDetailAdd_aspxLabelbtlVpnPasswordReset");
                btlTestSms.Text = GetSystemMessage("frmTitlePartnerUserDetailAdd_aspxLabelbtlTestSms");
                btlTestCall.Text = GetSystemMessage("frmTitlePartnerUserDetailAdd_aspxLabelbtlTestCall");
                btlSave.Text = GetSystemMessage("GEN_ButtonUpdate");
                btnNewPassword.ToolTip = GetSystemMessage("frmTitlePartnerUserDetailAdd_aspxToolTipGenerateNewPassword");
                // Kept hidden until SetDataFields has loaded the user successfully and turns it
                // back on.
                btnNewPassword.Visible = false;

                hplNew.Text = GetSystemMessage("GEN_LabelNewToken");
                lblAlternateEmail.Text = GetSystemMessage("frmTitlePartnerUserDetailAdd_aspxLabelAlternateEmail");
                lblPrimaryEmail.Text = GetSystemMessage("frmTitlePartnerUserDetailAdd_aspxLabelPrimaryEmail");
                lblBypassMFA.Text = GetSystemMessage("frmTitlePartnerUserDetailAdd_aspxLabelBypassMFA");
                lblUserAddedOnDate.Text = GetSystemMessage("frmTitlePartnerUserDetailAdd_aspxLabelUserAddedOnDate");
                lblVIP.Text = GetSystemMessage("frmTitlePartnerUserDetailAdd_aspxLabelVIP");

                // The order matters: SetControls selects index 1 (Disabled) when the user has a
                // DisabledDate and index 0 (Enabled) otherwise.
                ddlStatus.Items.Add("Enabled");
                ddlStatus.Items.Add("Disabled");

                btnClose.Text = GetSystemMessage("GEN_ButtonClose");
                btlClose.Text = GetSystemMessage("GEN_ButtonClose");

                string tokenActions;
                // Loads the user, checks partner ownership and the viewer's role (this can
                // redirect), fills the form, and adjusts the action column width for the viewer's
                // role.
                SetDataFields(_id, out tokenActions);

                // Grid1 columns are addressed by position: 0 is the select checkbox, 1 the action
                // icons, 2 the serial number read back by DeleteItems, and 7 the last-validation
                // date.
                Grid1.Columns[1].HeaderText = GetSystemMessage("GEN_LabelGridAction");
                Grid1.Columns[2].HeaderText = GetSystemMessage("GEN_LabelSerialNumber");
                Grid1.Columns[3].HeaderText = GetSystemMessage("GEN_UserDefinedName");
                Grid1.Columns[4].HeaderText = GetSystemMessage("GEN_LabelTokenId");
                Grid1.Columns[5].HeaderText = GetSystemMessage("GEN_LabelDeviceStatuses");
                Grid1.Columns[6].HeaderText = GetSystemMessage("GEN_LabelOTPDeviceType");
                Grid1.Columns[7].HeaderText = GetSystemMessage("GEN_LabelLastOTPValidation");
                Grid1.Columns[8].HeaderText = GetSystemMessage("GEN_LabelOTPLength");

                // Raw HTML header whose click calls the client-side check_all function. The rows
                // it ticks are read back through Grid1.CheckedItems in DeleteItems.
                Grid1.Columns[0].HeaderText = "<input type=\"checkbox\" onclick=\"check_all();\" />";
                
                // The icon markup contains a {0} placeholder that the grid fills for each row. The
                // commands those icons raise come back through scriptEvent_Command.
                Grid1.Columns[1].DataFormat = GridActionUtil.BuildGridIconAction(GridActionUtil.EMAIL_CHECKOTP_SYNCTOKEN_CREATETOKEN_RESETTOKEN_GRID_ACTION, "{0}");
                Grid1.Columns[7].DataFormat = m_ospSession.DateTimeGridColumnDataFormat;

                // Both grids are bound only on the first request. Handlers that change devices,
                // such as the delete confirmation and the token reset, rebind the device grid
                // themselves.
                BuildPartnerUserDeviceGrid();
                BuildPartnerUserAuthenticationHistoryGrid();
            }
            else
            {
                // Clears red highlighting left from an earlier validation failure. Handlers that
                // run after this can set a label red again for the current request.
                lblLogin_Name.ForeColor = Color.Black;
                lblLogin_Password.ForeColor = Color.Black;
                lblPrimaryEmail.ForeColor = Color.Black;
                lblCellPhone.ForeColor = Color.Black;

                // Restores the target id before any handler runs, so every handler works on the
                // same user that the first request loaded.
                _id = (int)ViewState["AssginedPartnerId"];

                // Repeats the protection check on every postback, so a restricted role cannot act
                // on a blocked user by posting the form back.
                if (IsTargetUserProtectedFromHelpDesk(_id))
                {
                    return;
                }
            }

            // Reached on both first load and postback unless an earlier branch returned, so the
            // title and navigation tab are set on every normal request.
            SetPageTitle();
        }

        /// <summary>
        /// Returns true only after it has audited and redirected. Only the SyleLioSysSupport and
        /// PartnerSupport roles are restricted, and they may always open their own record. A target
        /// is blocked when it belongs to another partner or is an admin or super admin. A failed
        /// connection or a missing user returns false, which lets SetDataFields report the missing
        /// user.
        /// </summary>
        private bool IsTargetUserProtectedFromHelpDesk(int partnerUserId)
        {
            var adminRole = SyleLioUserRoleUtility.GetAdminRole(m_ospSession.CurrentUser);

            if (adminRole != AdminRoleEnum.SyleLioSysSupport && adminRole != AdminRoleEnum.PartnerSupport)
            {
                return false;
            }

            if (m_ospSession.CurrentUser != null && m_ospSession.CurrentUser.Id == partnerUserId)
            {
                return false;
            }

            var conn = new Connection();

            try
            {
                // A connection failure is treated as not protected. The page continues, and its
                // later loads report the failure.
                if (!conn.Connect(false))
                {
                    return false;
                }

                conn.OpenConnection();

                var target = new InterfacePartnerUser().GetPartnerUser(conn, partnerUserId);

                if (target == null)
                {
                    return false;
                }

                // Any one of the three conditions is enough to block. For example, a
                // PartnerSupport viewer opening a PartnerAdmin of the same partner is blocked by
                // the admin test even though the partners match.
                if (target.PartnerId != _partnerId || SyleLioUserRoleUtility.IsUserAdmin(target) || SyleLioUserRoleUtility.IsUserSuperAdmin(target))
                {
                    WriteRoleViolationAudit(GetType().Name, "Help Desk user attempted to access a restricted admin resource");

                    Response.Redirect("home.aspx", true);

                    return true;
                }
            }
            finally
            {
                // Runs even when the redirect above ends the request, so the connection is always
                // released.
                conn.CloseConnection();
            }

            return false;
        }

        /// <summary>
        /// Only opens the confirmation dialog. The send itself happens in btnConfirmSendEmail_Click
        /// when the dialog is confirmed.
        /// </summary>
        protected void btlSendLoginEmail_Click(object sender, EventArgs e)
        {
            if (_id == -1) return;
            dlgSendLoginEmail.InitialState = DialogState.Visible;
        }

        /// <summary>
        /// Sends the User_Login notification to the shown user, optionally using the template
        /// picked in the dialog. The primary email must exist, and settings come from the user's
        /// own partner. On success a toast lists every recipient. An audit record is written for
        /// both success and failure.
        /// </summary>
        protected void btnConfirmSendEmail_Click(object sender, EventArgs e)
        {
            if (_id == -1)
            {
                return;
            }

            var conn = new Connection();
            var db = new InterfacePartnerUser();
            var dbPartnerSettings = new InterfacePartnerSettings();

            try
            {
                if (!conn.Connect(false))
                {
                    DisplayFormErrorMsg(conn.GetLastError(), Color.Red, phErrorMsgBoxLocal, false);

                    return;
                }

                conn.OpenConnection();

                var model = db.GetPartnerUser(conn, _id);

                if (model == null)
                {
                    DisplayFormErrorMsg(db.GetLastError(), Color.Red, phErrorMsgBoxLocal, false);

                    return;
                }

                // Stops before the settings lookup and the send when the account has no primary
                // email.
                if (model.Email.IsNullOrEmpty())
                {
                    DisplayFormErrorMsg(GetSystemMessage("frmTitlePartnerUserDetailUpdate_aspxMsgCannotSendEmailNoEmailForAccount"), Color.Red, phErrorMsgBoxLocal, false);

                    return;
                }

                var partnerSettings = dbPartnerSettings.FindPartnerSettingsByPartnerId(conn, model.PartnerId);

                if (partnerSettings == null)
                {
                    DisplayFormErrorMsg(dbPartnerSettings.GetLastError(), Color.Red, phErrorMsgBoxLocal, false);

                    return;
                }

                var confirmationMessage = string.Empty;
                var errorMsg = string.Empty;
                var ipAddressData = GetIpAddressData();
                var sendFailedMessage = GetSystemMessage("UserSendLoginEmailFailed");
                var selectedEnrollTemplate = ddlEnrollTemplate.SelectedValue;
                // The dropdown's default entry has an empty value, and it is turned into null here
                // so the send uses the standard template instead of one with an empty name.
                var enrollTemplateName = selectedEnrollTemplate.IsNullOrEmpty() ? (string)null : selectedEnrollTemplate;

                // A new, empty TableDevice is passed because this email is about the login rather
                // than a specific token. Both message strings are filled by reference.
                var ok = db.SendActivationEmail(conn, model, partnerSettings, new TableDevice(), NotificationTemplateEnum.User_Login, false, ipAddressData, ref confirmationMessage, ref errorMsg, enrollTemplateName);

                if (ok)
                {
                    var emailRecipients = new List<string>();

                    var primaryEmail = model.Email;

                    // The recipient list starts with the primary address. The alternate address is
                    // added only when a row for it exists, which Load signals with Id greater than
                    // zero. With both present, %1 becomes the two addresses joined by a comma and
                    // a space.
                    emailRecipients.Add(primaryEmail);

                    var alternateEmailDb = new InterfacePartnerUserEmail();

                    alternateEmailDb.Load(model.Id);

                    if (alternateEmailDb.Id > 0)
                    {
                        emailRecipients.Add(alternateEmailDb.EmailAddress);
                    }

                    sendFailedMessage = GetSystemMessage("UserSendLoginEmailSucceeded")
                        .Replace("%1", string.Join(", ", emailRecipients));
                    
                    // The chosen template name is appended to the toast text, and therefore also
                    // to the audit detail below.
                    if (!selectedEnrollTemplate.IsNullOrEmpty())
                    {
                        sendFailedMessage += " Template: " + selectedEnrollTemplate;
                    }

                    AddToastSuccessMessage(Page, GetType(), sendFailedMessage);
                }
                else
                {
                    AddToastErrorMessage(Page, GetType(), GetSystemMessage("UserSendLoginEmailFailed"));

                    DisplayFormErrorMsg(errorMsg, Color.Red, phErrorMsgBoxLocal, false);
                }

                // Result code and severity follow the send result. The audit detail is the success
                // text on success and the interface's last error on failure.
                WriteModifiedObjectAuditRecord(conn, _id, ok ?  AuditResultCode.Success : AuditResultCode.DatabaseError, ok ? AuditSeverity.Info : AuditSeverity.Warning, AuditObjectType.PartnerUser, AuditObjectAction.Update, model.LoginName, ok ? sendFailedMessage : db.GetLastError());
            }
            catch (Exception ex)
            {
                DisplayFormErrorMsg(ex.Message, Color.Red, phErrorMsgBoxLocal, false);
            }
            finally
            {
                conn.CloseConnection();
            }
        }

        /// <summary>
        /// Replaces the user's stored password with the PartnerUserPassword.Reset marker, encrypted
        /// the same way as any other password for the session partner's key provider. Admin and
        /// super-admin users are refused. The button is only visible under the conditions set in
        /// SetDataFields. On success the marker is shown in the disabled textbox and kept in
        /// ViewState for btnShowPassword_Click.
        /// </summary>
        protected void btlVpnPinRest_Click(object sender, EventArgs e)
        {
            var conn = new Connection();
            var db = new InterfacePartnerUser();
            var dbPartnerSetting = new InterfacePartnerSettings();

            try
            {
                if (!conn.Connect(false))
                {
                    DisplayFormErrorMsg(conn.GetLastError(), Color.Red, phErrorMsgBoxLocal, false);

                    return;
                }

                conn.OpenConnection();

                var model = db.GetPartnerUser(conn, _id);

                if (model == null)
                {
                    DisplayFormErrorMsg(db.GetLastError(), Color.Red, phErrorMsgBoxLocal, false);

                    return;
                }

                // Checked again on the server, so admin accounts cannot be reset even if the
                // button is shown.
                if (model.IsUserAdmin() || model.IsUserSuperAdmin())
                {
                    DisplayFormErrorMsg(GetSystemMessage("frmTitlePartnerUserDetailUpdate_aspxMsgVpnPasswordResetNotAllowedAdminUser"), Color.Red, phErrorMsgBoxLocal, false);

                    return;
                }

                // This is the same constant that SetDataFields compares the loaded password
                // against when it shows the reset-active notice.
                model.LoginPassword = InterfacePartnerUser.PartnerUserPassword.Reset;

                var keyManager = dbPartnerSetting.GetKeyProviderInfo(conn, _partnerId);

                // The Server provider encrypts locally, the listed cloud providers encrypt
                // remotely, and None stores the marker as it is, all written as Base64 where
                // encrypted. Any other enum value throws ArgumentOutOfRangeException, which the
                // catch below shows as the error text, and nothing is saved.
                switch (keyManager.KeyProvider)
                {
                    case KeyManagementProviderEnum.Server:
                        model.LoginPassword = keyManager.LocalEncVariableStringDataToBase64(model.LoginPassword);
                        break;
                    case KeyManagementProviderEnum.AwsKeyVault:
                    case KeyManagementProviderEnum.GoogleCloudSecretManager:
                    case KeyManagementProviderEnum.GoogleCloudKeyManagement:
                    case KeyManagementProviderEnum.AzureKeyVault:
                    case KeyManagementProviderEnum.AzureKeyManagement:
                    case KeyManagementProviderEnum.AwsKeyManagement:
                    case KeyManagementProviderEnum.AwsPublicPrivateKeyManagement:
                        model.LoginPassword = keyManager.RemoteEncVariableStringDataToBase64(model.LoginPassword);
                        break;
                    case KeyManagementProviderEnum.None:
                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }

                if (!db.UpdatePassword(conn, model))
                {
                    DisplayFormErrorMsg(db.GetLastError(), Color.Red, phErrorMsgBoxLocal, false);
                }
                else
                {
                    tbxLogin_PasswordData.Enabled = false;
                    tbxLogin_PasswordData.Text = InterfacePartnerUser.PartnerUserPassword.Reset;
                    // Saved so the show and hide toggle can restore the marker after it clears the
                    // textbox.
                    ViewState["CurrentPassword"] = tbxLogin_PasswordData.Text;

                    DisplayFormErrorMsg(GetSystemMessage("frmTitlePartnerUserDetailUpdate_aspxMsgVpnPasswordReset"), Color.Green, phErrorMsgBoxLocal, false);
                }
            }
            catch (Exception ex)
            {
                DisplayFormErrorMsg(ex.Message, Color.Red, phErrorMsgBoxLocal, false);
            }
            finally
            {
                conn.CloseConnection();
            }
        }

        /// <summary>
        /// Passes the voice delivery method and a fixed message text to the shared TestMobile
        /// routine.
        /// </summary>
        protected void btlTestCall_Click(object sender, EventArgs e)
        {
            TestMobile(SendOtpDeliveryMethod.Call, "Test voice call from SyleLioID");
        }

        /// <summary>
        /// Passes the SMS delivery method and a fixed message text to the shared TestMobile
        /// routine.
        /// </summary>
        protected void btlTestSms_Click(object sender, EventArgs e)
        {
            TestMobile(SendOtpDeliveryMethod.Sms, "Test sms message from SyleLioID");
        }

        /// <summary>
        /// Sends a test message to the number currently typed in the cell phone box, not the stored
        /// number, through AuthServerApi.TestSendSms. The call is marked as an admin request and
        /// carries the caller's IP data. The user and their partner must both load first. Failures
        /// show a method-specific message and write a SendOTP audit entry. Success shows a message
        /// naming the method and the number.
        /// </summary>
        private void TestMobile(SendOtpDeliveryMethod deliveryMethod, string message)
        {
            var conn = new Connection();
            var db = new InterfacePartnerUser();
            var dbPartner = new InterfacePartner();

            try
            {
                if (!conn.Connect(false))
                {
                    DisplayFormErrorMsg(conn.GetLastError(), Color.Red, phErrorMsgBoxLocal, false);

                    return;
                }

                conn.OpenConnection();

                var model = db.GetPartnerUser(conn, _id);

                if (model == null)
                {
                    DisplayFormErrorMsg(db.GetLastError(), Color.Red, phErrorMsgBoxLocal, false);

                    return;
                }

                var partner = dbPartner.GetPartner(conn, model.PartnerId);

                if (partner == null)
                {
                    DisplayFormErrorMsg(dbPartner.GetLastError(), Color.Red, phErrorMsgBoxLocal, false);

                    return;
                }

                // Both an empty box and a number that PhoneNumber.TryCreate cannot parse, with US
                // as the default region, turn the label red and show the same invalid-phone
                // message.
                if (!tbxCellPhone.Text.IsNullOrEmpty())
                {
                    var tuple = PhoneNumber.TryCreate(tbxCellPhone.Text, "US");
                    // TryCreate reports failure through a non-null exception in the second item of
                    // the returned tuple rather than by throwing.
                    if (tuple.Item2 != null) // has exception
                    {
                        lblCellPhone.ForeColor = Color.Red;
                        DisplayFormErrorMsg(GetSystemMessage("frmTitlePartnerUserDetailUpdate_aspxMsgInvalidCellPhone"), Color.Red, phErrorMsgBoxLocal, false);

                        return;
                    }
                }
                else
                {
                    lblCellPhone.ForeColor = Color.Red;
                    DisplayFormErrorMsg(GetSystemMessage("frmTitlePartnerUserDetailUpdate_aspxMsgInvalidCellPhone"), Color.Red, phErrorMsgBoxLocal, false);

                    return;
                }

                var api = new AuthServerApi
                {
                    AdminAuthRequest = true,
                    IpAddressData = GetIpAddressData()
                };

                if (!api.TestSendSms(conn, partner, model, message, tbxCellPhone.Text, deliveryMethod))
                {
                    var msgString = GetSystemMessage(deliveryMethod == SendOtpDeliveryMethod.Call ? "frmTitlePartnerUserDetailUpdate_aspxMsgMobileTestSendError" : "frmTitlePartnerUserDetailUpdate_aspxMsgMobileTestSendSmsError");

                    DisplayFormErrorMsg(msgString, Color.Red, phErrorMsgBoxLocal, false);

                    // The API's error detail is appended only after the on-screen message is
                    // shown, so it reaches the audit record but not the page.
                    msgString += api.ErrorMsg;

                    WriteAuditRecord(AuditAction.SendOTP, AuditResultCode.SMSSendError, AuditSeverity.Info, msgString, m_ospSession.CurrentUser);

                    return;
                }

                // Placeholder %1 becomes "call" or "sms message" and %2 becomes the number as
                // typed.
                var successString = GetSystemMessage("frmTitlePartnerUserDetailUpdate_aspxMsgMobileTestSendSuccess")
                    .Replace("%1", deliveryMethod == SendOtpDeliveryMethod.Call ? "call" : "sms message")
                    .Replace("%2", tbxCellPhone.Text);

                DisplayFormErrorMsg(successString, Color.Green, phErrorMsgBoxLocal, false);
            }
            catch (Exception ex)
            {
                DisplayFormErrorMsg(ex.Message, Color.Red, phErrorMsgBoxLocal, false);
            }
            finally
            {
                conn.CloseConnection();
            }
        }

        /// <summary>
        /// Save handler. It reloads the user and requires an SSO activation row for them.
        /// GetControls copies only the password from the form, so every other column is written
        /// back as it was loaded. If the stored password changed and the old one was not empty, a
        /// password-changed email is sent. Outcomes go to toasts, the message box and the audit
        /// log, and the header is refreshed on success.
        /// </summary>
        protected void btnAction_Click(object sender, EventArgs e)
        {
            var conn = new Connection();
            var db = new InterfacePartnerUser();
            var partnerUser = new TablePartnerUser();
            var partnerUserSsoActivation = new InterfacePartnerUserSsoActivation();

            // Seeds a blank record with the session partner. It is replaced by the loaded record
            // whenever _id is set.
            partnerUser.PartnerId = _partnerId;

            try
            {
                if (!conn.Connect(false))
                {
                    DisplayFormErrorMsg(conn.GetLastError(), Color.Red, phErrorMsgBoxLocal, false);

                    AddToastErrorMessage(Page, GetType(), GetSystemMessage("UserUpdateFailed"));

                    return;
                }

                conn.OpenConnection();

                // Loaded before the user branch because GetControls needs it to encrypt a new
                // password.
                var keyManager = new InterfacePartnerSettings().GetKeyProviderInfo(conn, _partnerId);

                if (_id != -1)
                {
                    partnerUser = db.GetPartnerUser(conn, _id);

                    if (partnerUser == null)
                    {
                        DisplayFormErrorMsg(db.GetLastError(), Color.Red, phErrorMsgBoxLocal, false);

                        AddToastErrorMessage(Page, GetType(), GetSystemMessage("UserUpdateFailed"));
                    }
                    else
                    {
                        // A missing activation row stops the save. SetDataFields creates that row
                        // on first load, so it normally exists here.
                        var upUserSsoActivation = partnerUserSsoActivation.GetPartnerUseSsoActivationByPartnerUserId(conn, partnerUser.PartnerId, partnerUser.Id);

                        if (upUserSsoActivation == null)
                        {
                            DisplayFormErrorMsg(partnerUserSsoActivation.GetLastError(), Color.Red, phErrorMsgBoxLocal, false);
                            AddToastErrorMessage(Page, GetType(), GetSystemMessage("UserUpdateFailed"));

                            return;
                        }

                        // Both values are captured before GetControls can replace LoginPassword.
                        // If the password textbox is disabled, GetControls leaves the password
                        // alone, the two values stay equal, and no password-changed email is sent.
                        var oldPassword = partnerUser.LoginPassword;
                        var originalEmail = partnerUser.Email;
                        ArrayList errorMsg, color;

                        //just get the control data for the update when updating.
                        if (GetControls(partnerUser, keyManager, out errorMsg, out color))
                        {
                            DisplayFormErrorMsg(errorMsg, color, phErrorMsgBoxLocal, false);

                            // The toast shows the first validation message, or the generic failure
                            // text if the list is empty.
                            AddToastErrorMessage(Page, GetType(), errorMsg.Count > 0 ? (string) errorMsg[0] : GetSystemMessage("UserUpdateFailed"));
                            
                            return;
                        }

                        var modificationAction = AuditObjectAction.Update;

                        if (db.UpdatePartnerUser(conn, partnerUser, upUserSsoActivation, true))
                        {
                            if (!oldPassword.IsNullOrEmpty() && !oldPassword.Equals(partnerUser.LoginPassword))
                            {
                                // Puts the email back to the value read before the update, so the
                                // notice goes to the address the record had when it was loaded.
                                partnerUser.Email = originalEmail;

                                WebUtil.SendPasswordChangedEmail(conn, partnerUser, true, Request, AuditAction.ForgotPassword, this);
                            }

                            AddToastSuccessMessage(Page, GetType(), GetSystemMessage("UserUpdateSucceeded"));

                            WriteModifiedObjectAuditRecord(conn, _partnerId, AuditResultCode.Success, AuditSeverity.Info, AuditObjectType.PartnerUser, modificationAction, partnerUser.LoginName, string.Empty);
                            
                            SetPageHeader(partnerUser);
                        }
                        else
                        {
                            // The lists from GetControls are empty whenever it returns false, so
                            // the database error becomes the only entry shown.
                            errorMsg.Add(db.GetLastError());
                            color.Add(Color.Red);

                            DisplayFormErrorMsg(errorMsg, color, phErrorMsgBoxLocal, false);
                            AddToastErrorMessage(Page, GetType(), GetSystemMessage("UserUpdateFailed"));

                            WriteModifiedObjectAuditRecord(conn, _partnerId, AuditResultCode.DatabaseError, AuditSeverity.Warning, AuditObjectType.PartnerUser, modificationAction, partnerUser.LoginName, db.GetLastError());
                        }
                    }
                }

                if (partnerUser == null)
                {
                    DisplayFormErrorMsg(db.GetLastError(), Color.Red, phErrorMsgBoxLocal, false);
                    AddToastErrorMessage(Page, GetType(), GetSystemMessage("UserUpdateFailed"));
                }
            }
            catch (Exception ex)
            {
                DisplayFormErrorMsg(ex.Message, Color.Red, phErrorMsgBoxLocal, false);
                AddToastErrorMessage(Page, GetType(), GetSystemMessage("UserUpdateFailed"));
            }
            finally
            {
                conn.CloseConnection();
            }
            
            // Runs after the finally block, whatever the outcome, so the title and tab stay set
            // after the postback.
            SetPageTitle();
        }

        protected void btnAction_Close(object sender, EventArgs e)
        {
            // Returns to the partner user list. Passing false lets the rest of the page lifecycle
            // finish instead of ending the response at once.
            Response.Redirect("partnerusers.aspx", false);
        }

        /// <summary>
        /// Confirm button of the delete dialog. It deletes the device ids that DeleteItems stored
        /// in session under DeletedDeviceIds, passes the DeleteDeviceAudit session list along,
        /// reports the result, and rebinds the device grid whether or not the delete succeeded.
        /// </summary>
        protected void btnConfirm_Click(object sender, EventArgs e)
        {
            string errorMsg;

            if (WebUtil.DeleteItems(DeleteDialogItemEnum.DeviceId, _partnerId, (ArrayList)Session["DeletedDeviceIds"], (ArrayList)Session["DeleteDeviceAudit"], false, out errorMsg, this))
            {
                DisplayFormErrorMsg(GetSystemMessage("GEN_DataDeletedSuccessfully"), Color.Green, phErrorMsgBoxLocal, false);
            }
            else
            {
                DisplayFormErrorMsg(errorMsg, Color.Red, phErrorMsgBoxLocal, false);
            }

            BuildPartnerUserDeviceGrid();
        }

        /// <summary>
        /// Generates a new password or pin and enables the textbox. An enabled textbox is what
        /// makes GetControls validate and save the password on the next save. The message key
        /// depends on whether an id is set.
        /// </summary>
        protected void btnNewPassword_Click(object sender, ImageClickEventArgs e)
        {
            tbxLogin_PasswordData.Enabled = true;
            SetPasswordField();

            DisplayFormErrorMsg(
                _id == -1 ? GetSystemMessage("frmTitlePartnerUserDetailAdd_aspxMsgNewPasswordCreated") : GetSystemMessage("frmTitlePartnerUserDetailUpdate_aspxMsgNewPasswordCreated"), 
                Color.Green, 
                phErrorMsgBoxLocal, 
                false);
        }

        /// <summary>
        /// Toggles the password between visible and hidden. Hiding moves the text into ViewState,
        /// clears the box, and disables it. Showing restores the text and enables the box, which
        /// means a later save will validate and store that restored value.
        /// </summary>
        protected void btnShowPassword_Click(object sender, ImageClickEventArgs e)
        {
            if (!tbxLogin_PasswordData.Text.IsNullOrEmpty())
            {
                tbxLogin_PasswordData.Enabled = false;
                ViewState["CurrentPassword"] = tbxLogin_PasswordData.Text;
                tbxLogin_PasswordData.Text = string.Empty;
            }
            else
            {
                tbxLogin_PasswordData.Enabled = true;
                tbxLogin_PasswordData.Text = (string) ViewState["CurrentPassword"];
            }
        }

        /// <summary>
        /// Opens the device detail page to create a new device. A device id of -1 means a new one,
        /// and the current user id is passed so the device is attached to this user.
        /// </summary>
        protected void hplNew_Click(object sender, EventArgs e)
        {
            Session["FilterDeviceId"] = -1;

            //set session to the correct values to be used on the detail page
            Session["FilterDevicePartnerUserId"] = _id;
            Session["FilterDeviceBatchId"] = -1;

            Response.Redirect("devicedetail.aspx", true);
        }

        /// <summary>
        /// Handles the grid's action icons. CommandArgument carries the device id, command names
        /// are compared case-insensitively, and an id of 0 means no valid row. Edit and New
        /// redirect at once. The other actions first check the id and, for Delete, ResetToken and
        /// assign, the token type and device ownership. Navigation actions store the device id and
        /// this page as the return page in session before redirecting.
        /// </summary>
        protected void scriptEvent_Command(object sender, CommandEventArgs e)
        {
            var itemId = e.CommandArgument.ToString().ToInt32();

            if (e.CommandName.Equals("Edit", StringComparison.OrdinalIgnoreCase) || e.CommandName.Equals("New", StringComparison.OrdinalIgnoreCase))
            {
                Session["FilterDeviceId"] = itemId;

                //set session to the correct values to be used on the detail page
                Session["FilterDevicePartnerUserId"] = _id;
                Session["FilterBatchId"] = -1;
                
                Response.Redirect("devicedetail.aspx", true);
            }
            else if (e.CommandName.Equals("Delete", StringComparison.OrdinalIgnoreCase))
            {
                // PartnerSupport can never delete. Otherwise the device must be a mobile or
                // desktop token owned by the viewer's partner, which IsTokenSoftToken checks and
                // audits.
                if (itemId == 0 || SyleLioUserRoleUtility.GetAdminRole(m_ospSession.CurrentUser) == AdminRoleEnum.PartnerSupport || !IsTokenSoftToken(itemId))
                {
                    return;
                }
                
                DeleteItems(itemId);
            }
            else if (e.CommandName.Equals("Email", StringComparison.OrdinalIgnoreCase))
            {
                if (itemId == 0 )
                {
                    return;
                }

                // The boolean result is not needed here because SendPartnerUserActivation shows
                // its own success or error message.
                SendPartnerUserActivationByEmail(itemId);
            }
            else if (e.CommandName.Equals("CreateOTP", StringComparison.OrdinalIgnoreCase))
            {
                if (itemId == 0)
                {
                    return;
                }
                
                Session["FilterDeviceId"] = itemId;
                Session["FilterDeviceTempOtpReturnPage"] = "partneruserdetailreadonly.aspx";

                Response.Redirect("devicetempotp.aspx", true);
            }
            else if (e.CommandName.Equals("ResetToken", StringComparison.OrdinalIgnoreCase))
            {
                // Only mobile or desktop tokens can have their provision dates reset.
                if (itemId == 0 || !IsTokenSoftToken(itemId))
                {
                    return;
                }

                ResetProvisionDates(itemId);
            }
            else if (e.CommandName.Equals("CheckOtp", StringComparison.OrdinalIgnoreCase))
            {
                if (itemId == 0)
                {
                    return;
                }

                Session["FilterDeviceId"] = itemId;
                Session["FilterDeviceCheckReturnPage"] = "partneruserdetailreadonly.aspx";

                Response.Redirect("devicecheckotp.aspx", true);
            }
            else if (e.CommandName.Equals("assign", StringComparison.OrdinalIgnoreCase))
            {
                // Only hard tokens can be assigned. The ownership check inside IsTokenHardToken
                // applies here as well.
                if (itemId == 0  || !IsTokenHardToken(itemId))
                {
                    return;
                }

                Session["FilterDeviceId"] = itemId;
                Session["FilterDeviceAssignReturnPage"] = "partneruserdetailreadonly.aspx";

                Response.Redirect("deviceassign.aspx", true);
            }
            else if (e.CommandName.Equals("SyncToken", StringComparison.OrdinalIgnoreCase))
            {
                if (itemId == 0)
                {
                    return;
                }

                Session["FilterDeviceId"] = itemId;
                Session["FilterDeviceSyncReturnPage"] = "partneruserdetailreadonly.aspx";

                Response.Redirect("deviceresyncotp.aspx", true);
            }
        }

        /// <summary>
        /// Labels the authentication history grid and binds it to the latest entries for _id, with
        /// times converted to the session's time zone and shown in the session's date-time format.
        /// </summary>
        private void BuildPartnerUserAuthenticationHistoryGrid()
        {
            grdAuthenticationHistory.Columns[0].HeaderText = string.Empty;
            grdAuthenticationHistory.Columns[1].HeaderText = GetSystemMessage("GEN_LabelGridLastAuthenticationDate");
            grdAuthenticationHistory.Columns[2].HeaderText = GetSystemMessage("GEN_LabelGridLastAuthenticationMethodName");
            grdAuthenticationHistory.Columns[3].HeaderText = GetSystemMessage("GEN_LabelAuditAction");
            grdAuthenticationHistory.Columns[4].HeaderText = GetSystemMessage("GEN_LabelGridLastAuthenticationResult");
            grdAuthenticationHistory.Columns[5].HeaderText = GetSystemMessage("GEN_LabelGridLastAuthenticationResultCode");
            grdAuthenticationHistory.Columns[6].HeaderText = GetSystemMessage("GEN_LabelSerialNumber");
            grdAuthenticationHistory.Columns[7].HeaderText = GetSystemMessage("GEN_LabelGridLastAuthenticationIPAddress");
            grdAuthenticationHistory.Columns[8].HeaderText = GetSystemMessage("GEN_LabelAuditApiKeyName");
            
            grdAuthenticationHistory.Columns[1].DataFormat = m_ospSession.DateTimeGridColumnDataFormat;

            // Column positions must match the fields returned by
            // GetLatestUserAuthenticationHistory, because headers are assigned by index.
            grdAuthenticationHistory.DataSource = InterfacePartnerUserAudit.GetLatestUserAuthenticationHistory(_id, m_ospSession.TimeZone);
            grdAuthenticationHistory.DataBind();
        }

        /// <summary>
        /// Binds Grid1 to the devices of _id within the session partner. When no user id is set it
        /// binds an empty table, so the grid always receives a data source. Errors and exceptions
        /// appear in the message box.
        /// </summary>
        private void BuildPartnerUserDeviceGrid()
        {
            var conn = new Connection();

            try
            {
                if (!conn.Connect(false))
                {
                    DisplayFormErrorMsg(conn.GetLastError(), Color.Red, phErrorMsgBoxLocal, false);

                    return;
                }

                conn.OpenConnection();

                var ds = new DataSet();

                if (_id != -1)
                {
                    ds = WebUtil.BuildDeviceGridEx(conn, null, -1, _partnerId, _id, -2, -1, -1, null, FilterQueryComparatorsEnum.IsEqualTo, null, 0, FilterQueryComparatorsEnum.IsEqualTo, this);
                }
                else
                {
                    // Adds one empty table so that Tables[0] exists for the bind below.
                    ds.Tables.Add();    // empty DataSet
                }
            
                Grid1.DataSource = ds.Tables[0];
                Grid1.DataBind();
            }
            catch (Exception ex)
            {
                DisplayFormErrorMsg(ex.Message, Color.Red, phErrorMsgBoxLocal, false);
            }
            finally
            {
                conn.CloseConnection();
            }
        }

        /// <summary>
        /// Prepares a device delete and opens the confirmation dialog. Ticked rows take priority:
        /// their keys become the id list and the clicked device is ignored. Only when nothing is
        /// ticked is the clicked device id used alone. The ids go into session for
        /// btnConfirm_Click. For example, two ticked rows give a list of two ids, whichever row's
        /// icon was clicked.
        /// </summary>
        private void DeleteItems(int deviceId)
        {
            var selectedIds = new ArrayList(); 
            var sb = new StringBuilder(GetSystemMessage("DeviceDeleteConfirmationMessage"))
                .Append("<br/><br/>");

            foreach (GridItem item in Grid1.CheckedItems)
            {
                sb.Append(item.Cells[2].Value).Append("<br/>");
                
                var curId = item.Key.ToString().ToInt32();
                selectedIds.Add(curId);
            }

            // Nothing ticked means the delete applies to the single row whose icon was clicked.
            if (selectedIds.Count == 0)
            {
                foreach (GridItem item in Grid1.Items)
                {
                    // a bit dangerous to search by local id
                    if (deviceId == item.Key.ToInt32())
                    {
                        sb.Append(item.Cells[2].Value).Append("<br/>");

                        break;
                    }
                }

                selectedIds.Add(deviceId);
            }

            Session["DeletedDeviceIds"] = selectedIds;
            Session["DeleteDeviceFromPartnerUser"] = true;

            lblMessage.Text = GetSystemMessage("DeviceDeleteConfirmationMessage");
            Dialog1.InitialState = DialogState.Visible;
        }
        
        /// <summary>
        /// Copies the form's password into the record and returns true when validation failed. An
        /// enabled textbox must pass IsPasswordOk. If it fails, the box is refilled with a freshly
        /// generated valid value and one red message is returned. A disabled textbox returns false
        /// without touching the record. Otherwise the password is encrypted for the key provider
        /// and stored in LoginPassword.
        /// </summary>
        private bool GetControls(TablePartnerUser partnerUser, KeyManagement keyManager, out ArrayList items, out ArrayList colors)
        {
            var retVal = false;
            items = new ArrayList();
            colors = new ArrayList();

            if (tbxLogin_PasswordData.Enabled && !IsPasswordOk())
            {
                ResetBadPasswordField();

                items.Add(GetSystemMessage("frmTitlePartnerUserDetailUpdate_aspxMsgPasswordNoLongerValid"));
                colors.Add(Color.Red);

                retVal = true;
            }

            // The non-short-circuit | evaluates both operands but behaves like || here: a disabled
            // box or an earlier failure ends the method.
            if (!tbxLogin_PasswordData.Enabled | retVal)
            {
                return retVal;
            }
           
            var strPassword = tbxLogin_PasswordData.Text;

            //encrypted : Base64 encoding
            switch (keyManager.KeyProvider)
            {
                case KeyManagementProviderEnum.Server:
                    strPassword = keyManager.LocalEncVariableStringDataToBase64(tbxLogin_PasswordData.Text);
                    break;
                case KeyManagementProviderEnum.AwsKeyVault:
                case KeyManagementProviderEnum.GoogleCloudKeyManagement:
                case KeyManagementProviderEnum.GoogleCloudSecretManager:
                case KeyManagementProviderEnum.AzureKeyVault:
                case KeyManagementProviderEnum.AzureKeyManagement:
                case KeyManagementProviderEnum.AwsKeyManagement:
                case KeyManagementProviderEnum.AwsPublicPrivateKeyManagement:
                    strPassword = keyManager.RemoteEncVariableStringDataToBase64(tbxLogin_PasswordData.Text);
                    break;
                case KeyManagementProviderEnum.None:
                    break;
            }

            partnerUser.LoginPassword = strPassword;

            return false;
        }

        /// <summary>
        /// Checks the entered password: admins and users without VPN pin reset need a strong password,
        /// other users need a valid pin.
        /// </summary>
        /// <returns>true  - password is valid</returns>
        private bool IsPasswordOk()
        {
            if (!Util.IsVpnResetPinAllowed() || IsUserRoleAnAdmin())
            {
                if (!tbxLogin_PasswordData.Text.IsPasswordStrong())
                {
                    lblLogin_Password.ForeColor = Color.Red;
                    return false;
                }

                return true;
            }

            if (IsPinOk())
            {
                return true;
            }
            
            return false;
        }

        /// <summary>
        /// Validates the textbox content with Util.IsPinOk.
        /// </summary>
        private bool IsPinOk()
        {
            return Util.IsPinOk(tbxLogin_PasswordData.Text);
        }

        /// <summary>
        /// checks if current token has the correct device type
        /// </summary>
        /// <param name="deviceId"></param>
        /// <returns>true -    device type is hard token
        ///         false -    otherwise</returns>
        private bool IsTokenHardToken(int deviceId)
        {
            var conn = new Connection();
            var db = new InterfaceDevice();

            try
            {
                if (!conn.Connect(false))
                {
                    DisplayFormErrorMsg(conn.GetLastError(), Color.Red, phErrorMsgBoxLocal, false);

                    return false;
                }

                conn.OpenConnection();

                if (deviceId != -1)
                {
                    var model = db.FindDeviceById(conn, deviceId);

                    if (model != null)
                    {
                        if (model.PartnerId != null && !SyleLioUserRoleUtility.IsUserSuperAdmin(m_ospSession.CurrentUser))
                        {
                            if (model.PartnerId != _partnerId)
                            {
                                WriteRoleViolationAudit(GetType().Name, "invalid request");

                                return false;
                            }
                        }

                        if (model.IsTokenHardToken())
                        {
                            return true;
                        }

                        DisplayFormErrorMsg(GetSystemMessage("frmTitlePartnerUserDetailUpdate_aspxMsgTokenNotEligible"), Color.Red, phErrorMsgBoxLocal, false);
                    }
                    else
                    {
                        WriteRoleViolationAudit(GetType().Name, "invalid request");

                        DisplayFormErrorMsg(db.GetLastError(), Color.Red, phErrorMsgBoxLocal, false);
                    }
                }
            }
            catch (Exception ex)
            {
                DisplayFormErrorMsg(ex.Message, Color.Red, phErrorMsgBoxLocal, false);
            }
            finally
            {
                conn.CloseConnection();
            }

            return false;
        }

        /// <summary>
        /// Same ownership and lookup rules as IsTokenHardToken, but a device qualifies when it is a
        /// mobile or a desktop token.
        /// </summary>
        private bool IsTokenSoftToken(int deviceId)
        {
            var conn = new Connection();
            var db = new InterfaceDevice();

            try
            {
                if (!conn.Connect(false))
                {
                    DisplayFormErrorMsg(conn.GetLastError(), Color.Red, phErrorMsgBoxLocal, false);

                    return false;
                }

                conn.OpenConnection();

                if (deviceId != -1)
                {
                    var model = db.FindDeviceById(conn, deviceId);

                    if (model != null)
                    {
                        if (model.PartnerId != null && !SyleLioUserRoleUtility.IsUserSuperAdmin(m_ospSession.CurrentUser))
                        {
                            if (model.PartnerId != _partnerId)
                            {
                                WriteRoleViolationAudit(GetType().Name, "invalid request");

                                return false;
                            }
                        }
                    
                        if (model.IsTokenMobileToken() || model.IsTokenDesktopToken())
                        {
                            return true;
                        }

                        DisplayFormErrorMsg(GetSystemMessage("frmTitlePartnerUserDetailUpdate_aspxMsgTokenNotEligible"), Color.Red, phErrorMsgBoxLocal, false);
                    }
                    else
                    {
                        WriteRoleViolationAudit(GetType().Name, "invalid request");

                        DisplayFormErrorMsg(db.GetLastError(), Color.Red, phErrorMsgBoxLocal, false);
                    }
                }
            }
            catch (Exception ex)
            {
                DisplayFormErrorMsg(ex.Message, Color.Red, phErrorMsgBoxLocal, false);
            }
            finally
            {
                conn.CloseConnection();
            }

            return false;
        }

        /// <summary>
        /// Checks the target user (_id), not the viewer. Only a loaded user whose role is
        /// PartnerUser gives false. A connection failure, a missing user or any exception gives
        /// true, so uncertain cases fall under the strong-password rules.
        /// </summary>
        private bool IsUserRoleAnAdmin()
        {
            var conn = new Connection();
            var db = new InterfacePartnerUser();

            try
            {
                if (!conn.Connect(false))
                {
                    return true;
                }

                conn.OpenConnection();

                var model = db.GetPartnerUser(conn, _id);

                if (model != null)
                {
                    var userRoleEnum = SyleLioUserRoleUtility.GetAdminRole(model);

                    if (userRoleEnum == AdminRoleEnum.PartnerUser)
                    {
                        return false;
                    }
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                conn.CloseConnection();
            }

            return true;
        }

        /// <summary>
        /// Refills a rejected password with a generated value of the kind the target needs: a
        /// numeric pin of the configured length, or a 15-character strong password. Unlike
        /// SetPasswordField it does not change whether the box is enabled.
        /// </summary>
        private void ResetBadPasswordField()
        {
            if (Util.IsVpnResetPinAllowed() && !IsUserRoleAnAdmin())
            {
                var resetPinLength = Util.GetVpnResetPinLength();
                
                tbxLogin_PasswordData.Text = Util.GenerateStrongNumericPassword(resetPinLength);
            }
            else
            {
                tbxLogin_PasswordData.Text = Util.GenerateStrongPassword(15,true);
            }
        }

        /// <summary>
        /// Resets the provision dates of one device through UpdateDeviceProvisionDates. It writes a
        /// token audit record with the printed serial number, and rebinds the grid on success. The
        /// target user must still load before the reset is attempted. Ownership and token type were
        /// already checked by the command handler.
        /// </summary>
        private void ResetProvisionDates(int deviceId)
        {
            var dbDevice = new InterfaceDevice();
            var db = new InterfacePartnerUser();
            var conn = new Connection();

            try
            {
                if (!conn.Connect(false))
                {
                    DisplayFormErrorMsg(conn.GetLastError(), Color.Red, phErrorMsgBoxLocal, false);

                    return;
                }

                conn.OpenConnection();

                if (deviceId != -1)
                {
                    var device = dbDevice.FindDeviceById(conn, deviceId);

                    if (device == null)
                    {
                        DisplayFormErrorMsg(dbDevice.GetLastError(), Color.Red, phErrorMsgBoxLocal, false);
                    }
                    else 
                    {
                        var partnerUser = db.GetPartnerUser(conn, _id);

                        if (partnerUser == null)
                        {
                            DisplayFormErrorMsg(db.GetLastError(), Color.Red, phErrorMsgBoxLocal, false);
                        }
                        else if (dbDevice.UpdateDeviceProvisionDates(conn, device, true))
                        {
                            DisplayFormErrorMsg(GetSystemMessage("frmTitleDeviceDetail_aspxMsgProvisionDatesReset"), Color.Green, phErrorMsgBoxLocal, false);

                            WriteModifiedObjectAuditRecord(conn, _partnerId, AuditResultCode.Success, AuditSeverity.Info, AuditObjectType.Token, AuditObjectAction.Update, device.PrintedSerialNumber, "Reset Token");

                            BuildPartnerUserDeviceGrid();
                        }
                        else
                        {
                            DisplayFormErrorMsg(GetSystemMessage("frmTitleDeviceDetail_aspxMsgProvisionDatesResetFailed") + dbDevice.GetLastError(), Color.Red, phErrorMsgBoxLocal, false);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                DisplayFormErrorMsg(ex.Message, Color.Red, phErrorMsgBoxLocal, false);
            }
            finally
            {
                conn.CloseConnection();
            }
        }

        /// <summary>
        /// Fills the form from a loaded user. The password box is cleared and disabled, so a save
        /// leaves the password alone unless a new one is generated. Name and email fields are set
        /// only when non-empty. The send-login button appears only when there is an email. The SSO
        /// name falls back to the login name when it is empty.
        /// </summary>
        private void SetControls(TablePartnerUser partnerUser, TablePartnerUserSSOActivation partnerUserSsoActivation)
        {
            tbxLogin_PasswordData.Text = string.Empty;
            tbxLogin_PasswordData.Enabled = false;

            tbxLogin_NameData.Text = partnerUser.LoginName;

            if (!partnerUser.FirstName.IsNullOrEmpty())
            {
                tbxFirst_NameData.Text = partnerUser.FirstName;
            }

            if (!partnerUser.LastName.IsNullOrEmpty())
            {
                tbxLast_NameData.Text = partnerUser.LastName;
            }

            if (!partnerUser.Email.IsNullOrEmpty())
            {
                tbxEmailData.Text = partnerUser.Email;
            }

            btlSendLoginEmail.Visible = !tbxEmailData.Text.IsNullOrEmpty();

            btlTestSms.Visible = true;
            btlTestCall.Visible = true;

            if (!partnerUser.CellPhone.IsNullOrEmpty())
            {
                // Uses the parsed number's display form when CellPhoneNumber is available and
                // falls back to the raw stored string otherwise.
                tbxCellPhone.Text = partnerUser.CellPhoneNumber?.Display ?? partnerUser.CellPhone;
            }

            var alternateEmailDb = new InterfacePartnerUserEmail();

            alternateEmailDb.Load(partnerUser.Id);

            // An alternate email exists only when Load found a row, which it signals with Id
            // greater than zero.
            tbxAlternateEmail.Text = alternateEmailDb.Id > 0 ? alternateEmailDb.EmailAddress : string.Empty;

            ddlStatus.SelectedIndex = partnerUser.DisabledDate.HasValue ? 1 : 0;

            tbxSSOFederationName.Text = partnerUserSsoActivation.SSOName.IsNullOrEmpty() ? partnerUser.LoginName : partnerUserSsoActivation.SSOName;

            SetPasswordLabel(partnerUser);
            SetUserAddedOnDateText(partnerUser);

            chkboxBypassMFA.Checked = partnerUser.BypassMFA.ToBoolean();
            chkboxVIP.Checked = partnerUser.VIP.ToBoolean();
        }

        /// <summary>
        /// Shows the creation time converted from server time to the session's time zone. A missing
        /// creation date leaves the box untouched.
        /// </summary>
        private void SetUserAddedOnDateText(TablePartnerUser partnerUser)
        {
            if (!partnerUser.CreatedDate.HasValue) return;

            tbxUserAddedOnDate.Text = partnerUser.CreatedDate.Value.ConvertServerTimeToLocalTime(m_ospSession.TimeZone).ToString();
        }

        /// <summary>
        /// Loads the partner user into the form fields.
        /// </summary>
        /// <param name="partnerUserId"></param>
        /// <param name="tokenActions"></param>
        private void SetDataFields(int partnerUserId, out string tokenActions)
        {
            tokenActions = string.Empty;
            var conn = new Connection();
            var db = new InterfacePartnerUser();
            var dbPartnerUserSso = new InterfacePartnerUserSsoActivation();
            var dbPartnerSettings = new InterfacePartnerSettings();

            try
            {
                var userRole = SyleLioUserRoleUtility.GetAdminRole(m_ospSession.CurrentUser);

                if (!conn.Connect(false))
                {
                    DisplayFormErrorMsg(conn.GetLastError(), Color.Red, phErrorMsgBoxLocal, false);

                    return;
                }

                conn.OpenConnection();

                dbPartnerSettings.GetKeyProviderInfo(conn, _partnerId);

                var partnerUser = db.GetPartnerUser(conn, partnerUserId);

                if (partnerUser == null)
                {
                    DisplayFormErrorMsg(GetSystemMessage("frmTitlePartnerUserDetailUpdate_aspxLabelUserNotFound"), Color.Red, phErrorMsgBoxLocal, false);

                    return;
                }

                // Any viewer role is redirected if the user belongs to another partner, including
                // roles that IsTargetUserProtectedFromHelpDesk does not restrict.
                if (partnerUser.PartnerId != _partnerId)
                {
                    WriteRoleViolationAudit(GetType().Name, "invalid request 3");

                    Response.Redirect("home.aspx", true);

                    return;
                }

                if (userRole == AdminRoleEnum.PartnerUser)
                {
                    Response.Redirect("partnerusers.aspx", true);

                    return;
                }

                if (userRole == AdminRoleEnum.PartnerSupport)
                {
                    hplNew.Visible = false;
                }

                btnNewPassword.Visible = true;

                // The VPN reset button shows only when the session's DirAuthType is 0, pin reset
                // is allowed, the target's AdminPrivilege is "N" (any case), and the target is not
                // the viewer. A viewer opening their own record never sees it.
                btlVpnPinRest.Visible = (m_ospSession.DirAuthType == 0 && Util.IsVpnResetPinAllowed() && partnerUser.AdminPrivilege.Equals("N", StringComparison.OrdinalIgnoreCase) && !(m_ospSession.CurrentUser.Id == partnerUser.Id));

                // Each role starts with five actions. Roles other than PartnerSupport add DELETE,
                // widening the column to 375. Roles other than both support roles also add
                // ASSIGN_TOKEN and 425. So PartnerAdmin gets seven actions at 425,
                // SyleLioSysSupport six at 375, and PartnerSupport five with the width unchanged.
                var allowedActions = new List<GridActionType> { GridActionType.EMAIL, GridActionType.CHECK_OTP, GridActionType.SYNC_TOKEN, GridActionType.CREATE_OTP, GridActionType.RESET_TOKEN }; 
                
                if (userRole != AdminRoleEnum.PartnerSupport)
                {
                    allowedActions.Add(GridActionType.DELETE);

                    Grid1.Columns[1].Width = 375;
                }

                if (userRole != AdminRoleEnum.PartnerSupport && userRole != AdminRoleEnum.SyleLioSysSupport)
                {
                    allowedActions.Add(GridActionType.ASSIGN_TOKEN);

                    Grid1.Columns[1].Width = 425;
                }

                tokenActions = GridActionUtil.BuildGridTextAction(allowedActions.ToArray(), "{0}");

                var partnerUserSsoActivation = dbPartnerUserSso.GetPartnerUseSsoActivationByPartnerUserId(conn, partnerUser.PartnerId, partnerUser.Id);

                // Opening the page creates an activation row with the login name as SSO name when
                // none exists. If the insert fails, loading stops before any field is filled.
                if (partnerUserSsoActivation == null)
                {
                    partnerUserSsoActivation = new TablePartnerUserSSOActivation
                    {
                        SSOName = partnerUser.LoginName,
                        PartnerUserId = partnerUser.Id,
                        PartnerId = partnerUser.PartnerId
                    };

                    if (!dbPartnerUserSso.InsertPartnerUserSsoActivation(conn, partnerUserSsoActivation))
                    {
                        DisplayFormErrorMsg(dbPartnerUserSso.GetLastError(), Color.Red, phErrorMsgBoxLocal, false);

                        return;
                    }
                }

                SetControls(partnerUser, partnerUserSsoActivation);

                // Load enrollment templates dropdown
                LoadEnrollTemplateDropdown(conn, partnerUser.PartnerId);

                if (partnerUser.LoginPassword.Equals(InterfacePartnerUser.PartnerUserPassword.Reset))
                {
                    // Informational notice shown when the loaded password equals the reset marker
                    // written by btlVpnPinRest_Click.
                    DisplayFormErrorMsg(GetSystemMessage("frmTitlePartnerUserDetailUpdate_aspxMsgVpnPasswordRetIsActive"), Color.White, phErrorMsgBoxLocal, false);
                }

                SetPageHeader(partnerUser);
            }
            catch (Exception ex)
            {
                DisplayFormErrorMsg(ex.Message, Color.Red, phErrorMsgBoxLocal, false);
            }
            finally
            {
                conn.CloseConnection();
            }
        }

        /// <summary>
        /// Puts the user's name into the header message's %1 placeholder. First and last names are
        /// joined with a space. When both are blank, the login name is used instead.
        /// </summary>
        private void SetPageHeader(TablePartnerUser partnerUser)
        {
            var fullUserName = Util.CreateFullUserName(partnerUser.FirstName, partnerUser.LastName, " ", false);

            if (fullUserName.Trim().IsNullOrEmpty() && !partnerUser.LoginName.IsNullOrEmpty())
            {
                fullUserName = partnerUser.LoginName;
            }

            lblPageHeader.Text = GetSystemMessage("frmTitlePartnerUserDetailUpdate_aspxLabelUpdateUser").Replace("%1", fullUserName);
        }

        /// <summary>
        /// Sets the devices group caption, the browser title from prefix and page messages, and
        /// marks the partner-user update tab as current.
        /// </summary>
        private void SetPageTitle()
        {
            lblGroupHeaderUser.Text = GetSystemMessage("GEN_LabelDevices");

            Title = GetSystemMessage("frmTitlePrefix") + " :: " + GetSystemMessage("frmTitlePartnerUserDetailUpdate_aspx");

            SetCurrentTab(NavigationTabs.m_PartnerUserTab, NavigationTabs.m_PartnerUserTabUpdate);
        }

        private bool SendPartnerUserActivationBySms(int deviceId)
        {
            return SendPartnerUserActivation(deviceId, true);
        }

        /// <summary>
        /// Email variant of SendPartnerUserActivation, used by the grid's Email command.
        /// </summary>
        private bool SendPartnerUserActivationByEmail(int deviceId)
        {
            return SendPartnerUserActivation(deviceId, false);
        }

        /// <summary>
        /// Sends a device activation by SMS or by email with the Token_Activation template. The
        /// device must exist and belong to the session partner unless the viewer is a super admin.
        /// Its assigned user is loaded and checked the same way. Settings and partner come from the
        /// session partner. Returns false on connection failure, ownership violations, a missing
        /// assigned user or a missing phone or email. Send failures are shown on the page rather
        /// than returned.
        /// </summary>
        private bool SendPartnerUserActivation(int deviceId, bool sms)
        {
            var db = new InterfaceDevice();
            var dbPartnerSettings = new InterfacePartnerSettings();
            var dbPartnerUser = new InterfacePartnerUser();
            var dbPartner = new InterfacePartner();
            var partnerUser = new TablePartnerUser();
            var conn = new Connection();

            try
            {
                if (!conn.Connect(false))
                {
                    DisplayFormErrorMsg(conn.GetLastError(), Color.Red, phErrorMsgBoxLocal, false);

                    return false;
                }

                conn.OpenConnection();

                if (deviceId != -1)
                {
                    var device = db.FindDeviceById(conn, deviceId);

                    if (device != null)
                    {
                        var isSuperAdmin = SyleLioUserRoleUtility.IsUserSuperAdmin(m_ospSession.CurrentUser);

                        if (device.PartnerId != null && !isSuperAdmin && device.PartnerId != _partnerId)
                        {
                            WriteRoleViolationAudit(GetType().Name, "invalid request");

                            return false;
                        }

                        if (device.AssignedPartnerUserId.HasValue)
                        {
                            partnerUser = dbPartnerUser.GetPartnerUser(conn, device.AssignedPartnerUserId.Value);

                            if (partnerUser == null)
                            {
                                DisplayFormErrorMsg(GetSystemMessage("frmTitleDeviceDetail_aspxMsgCannotSendEmailNoUser"), Color.Red, phErrorMsgBoxLocal, false);

                                return false;
                            }

                            if (!isSuperAdmin && partnerUser.PartnerId != _partnerId)
                            {
                                WriteRoleViolationAudit(GetType().Name, "invalid request");

                                return false;
                            }
                        }
                        else
                        {
                            DisplayFormErrorMsg(GetSystemMessage("frmTitleDeviceDetail_aspxMsgCannotSendEmailNoUser"), Color.Red, phErrorMsgBoxLocal, false);
                        }

                        // Settings are read for the session partner, which the ownership checks
                        // above have matched to the device and user for any viewer who is not a
                        // super admin.
                        var partnerSettings = dbPartnerSettings.FindPartnerSettingsByPartnerId(conn, _partnerId);

                        if (partnerSettings != null)
                        {
                            if (sms)
                            {
                                if (partnerUser.CellPhone.IsNullOrEmpty())
                                {
                                    DisplayFormErrorMsg(GetSystemMessage("frmTitleDeviceDetail_aspxMsgCannotSendSMSNoPhone"), Color.Red, phErrorMsgBoxLocal, false);

                                    return false;
                                }
                                
                                if (partnerUser.CellPhone.IsNullOrEmpty())
                                {
                                    DisplayFormErrorMsg(GetSystemMessage("frmTitleDeviceDetail_aspxMsgCannotSendSMSNoPhone"), Color.Red, phErrorMsgBoxLocal, false);

                                    return false;
                                }
                                
                                var partner = dbPartner.GetPartner(conn, _partnerId);

                                if (partner != null)
                                {
                                    string errMsg;

                                    if (dbPartnerUser.SendActivationSms(conn, partnerUser, partner, partnerSettings, device, out errMsg))
                                    {
                                        DisplayFormErrorMsg(GetSystemMessage("frmTitleDeviceDetail_aspxMsgSendSMSKeyCodeOk"), Color.Green, phErrorMsgBoxLocal, false);
                                    }
                                    else
                                    {
                                        DisplayFormErrorMsg(GetSystemMessage("frmTitleDeviceDetail_aspxMsgSendSMSKeyCodeFailed") + errMsg, Color.Red, phErrorMsgBoxLocal, false);
                                    }
                                }
                            }
                            else
                            {
                                if (partnerUser.Email.IsNullOrEmpty())
                                {
                                    DisplayFormErrorMsg(GetSystemMessage("frmTitleDeviceDetail_aspxMsgCannotSendEmailNoEmail"), Color.Red, phErrorMsgBoxLocal, false);

                                    return false;
                                }
                                
                                var emailAddress = string.Empty;
                                var errorMsg = string.Empty;
                                var ipAddressData = GetIpAddressData();

                                // The device itself is passed here, unlike the login email, so the
                                // notification can carry that token's activation data. The
                                // template name is null, so the standard template is used.
                                if (dbPartnerUser.SendActivationEmail(conn, partnerUser, partnerSettings, device, NotificationTemplateEnum.Token_Activation, false, ipAddressData, ref emailAddress, ref errorMsg, null)) //send email with key code and url
                                {
                                    DisplayFormErrorMsg(GetSystemMessage("frmTitleDeviceDetail_aspxMsgSendEmailKeyCodeOk"), Color.Green, phErrorMsgBoxLocal, false);
                                }
                                else
                                {
                                    DisplayFormErrorMsg(GetSystemMessage("frmTitleDeviceDetail_aspxMsgSendEmailKeyCodeFailed") + errorMsg, Color.Red, phErrorMsgBoxLocal, false);
                                }
                            }
                        }
                        else
                        {
                            DisplayFormErrorMsg(GetSystemMessage("frmTitleDeviceDetail_aspxMsgSendEmailKeyCodeFailedNoPartnerSettings"), Color.Red, phErrorMsgBoxLocal, false);
                        }
                    }
                    else
                    {
                        DisplayFormErrorMsg(db.GetLastError(), Color.Red, phErrorMsgBoxLocal, false);
                    }
                }
            }
            catch (Exception ex)
            {
                DisplayFormErrorMsg(ex.Message, Color.Red, phErrorMsgBoxLocal, false);
            }
            finally
            {
                conn.CloseConnection();
            }

            return true;
        }

        /// <summary>
        /// Generates a numeric pin of the configured length when pin reset is allowed and the
        /// target is not an admin, and a 15-character strong password otherwise. It enables the box
        /// so the next save validates and stores the value.
        /// </summary>
        private void SetPasswordField()
        {
            if (Util.IsVpnResetPinAllowed() && !IsUserRoleAnAdmin())
            {
                var pinLength = Util.GetVpnResetPinLength();
                tbxLogin_PasswordData.Text = Util.GenerateStrongNumericPassword(pinLength);
            }
            else
            {
                tbxLogin_PasswordData.Text = Util.GenerateStrongPassword(15, true);
            }

            tbxLogin_PasswordData.Enabled = true;
        }

        /// <summary>
        /// The pin caption is used only when pin reset is allowed and the target's AdminPrivilege
        /// is "N". In every other case the caption is the password caption.
        /// </summary>
        private void SetPasswordLabel(TablePartnerUser partnerUser)
        {
            if ((Util.IsVpnResetPinAllowed() && !partnerUser.AdminPrivilege.Equals("N", StringComparison.OrdinalIgnoreCase)) || !Util.IsVpnResetPinAllowed())
            {
                lblLogin_Password.Text = GetSystemMessage("frmTitlePartnerUserDetailAdd_aspxLabelLoginPassword");
            }
            else
            {
                lblLogin_Password.Text = GetSystemMessage("frmTitlePartnerUserDetailAdd_aspxLabelLoginPin");
            }
        }

        /// <summary>
        /// Rebuilds the template dropdown for the send-login dialog. A default entry with an empty
        /// value comes first, followed by the partner's active email User_Login templates,
        /// excluding system defaults. Each item's value is the template name, which
        /// btnConfirmSendEmail_Click passes to the send. A null query result leaves only the
        /// default entry.
        /// </summary>
        private void LoadEnrollTemplateDropdown(Connection conn, int partnerId)
        {
            var templateService = new NotificationTemplateService();
            var filter = new TemplateQueryFilter
            {
                PartnerId = partnerId,
                TemplateCode = NotificationTemplateEnum.User_Login,
                NotificationType = NotificationTransportEnum.Email,
                IsActive = true,
                IncludeSystemDefaults = false
            };

            var templates = templateService.QueryTemplates(conn, filter)?.ToList();

            ddlEnrollTemplate.Items.Clear();
            var defaultText = GetSystemMessage("GEN_LabelDefaultTemplate");
            ddlEnrollTemplate.Items.Add(new ListItem(defaultText, ""));

            if (templates != null)
            {
                foreach (var template in templates)
                {
                    ddlEnrollTemplate.Items.Add(new ListItem(template.TemplateName, template.TemplateName));
                }
            }

            var templateLabel = GetSystemMessage("GEN_LabelEmailTemplate");
            lblEnrollTemplate.Text = templateLabel;
        }
    }
}

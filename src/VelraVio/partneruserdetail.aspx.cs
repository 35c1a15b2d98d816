/*
 * Drives an admin page for adding or editing one partner user, along with that user's devices,
 * mobile SSO activation and recent authentication history. On the first request Page_Load works
 * out the partner scope and the user id, keeps the id in ViewState and fills the form through
 * SetDataFields and SetControls. On later postbacks the id is read back from ViewState. Saving
 * runs btnAction_Click, which copies and checks the form through GetControls, then inserts or
 * updates the user and writes an audit record. The other handlers send login emails, test SMS or
 * voice delivery, reset the PIN, mobile activation or failed-login counter, and stage device
 * deletions for a confirmation dialog. IsUpdate (_id > 0) selects between add and edit behaviour
 * throughout.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Web.UI;
using System.Web.UI.WebControls;
using VelraVio.utilities;
using VelraVio.utilities.eo;
using VelraVio.utilities.models;
using SyleLioClassLib;
using SyleLioClassLib.Constants;
using KeyManagement = SyleLioClassLib.Database.KeyProviderInfo;
using SyleLioClassLib.Database;
using SyleLioClassLib.Enums;
using SyleLioClassLib.Extensions;
using SyleLioClassLib.Services.Notification;
using SyleLioClassLib.Services.Notification.Models;
using SyleLioClassLib.Utility;
using ElsaRix;
using ElsaRix.Types;

namespace VelraVio
{
    /// <summary>
    /// Code-behind for the user detail page. Session state (m_ospSession), message lookup, error
    /// display, toasts and audit writing are called unqualified and come from the spCommonPage base
    /// class.
    /// </summary>
    public class PartnerUserDetail : spCommonPage
    {
        /// <summary>
        /// Server controls wired to the markup by ID. Several of them (password box, status list,
        /// role list, grids) carry state that later handlers read back, so renaming one here means
        /// renaming it in the markup too.
        /// </summary>
        protected System.Web.UI.UpdateProgress UpdateProgress2;
        protected System.Web.UI.HtmlControls.HtmlForm form1;
        protected System.Web.UI.ScriptManager ScriptManager1;
        protected System.Web.UI.UpdatePanel UpdatePanel;
        protected System.Web.UI.WebControls.PlaceHolder phErrorMsgBoxLocal;
        protected System.Web.UI.WebControls.Label lblPageHeader;
        protected System.Web.UI.WebControls.HyperLink hplNewUser;
        protected System.Web.UI.WebControls.LinkButton btlSave;
        protected System.Web.UI.WebControls.LinkButton btlClose;
        protected System.Web.UI.WebControls.LinkButton btlSendLoginEmail;
        protected System.Web.UI.WebControls.LinkButton btlVpnPinRest;
        protected System.Web.UI.WebControls.Label lblpdivLoginCredentials;
        protected System.Web.UI.WebControls.Label lblLogin_Name;
        protected System.Web.UI.WebControls.TextBox tbxLogin_NameData;
        protected System.Web.UI.WebControls.Label lblLogin_Password;
        protected System.Web.UI.WebControls.TextBox tbxLogin_PasswordData;
        protected System.Web.UI.WebControls.ImageButton btnNewPassword;
        protected System.Web.UI.WebControls.Label lblpdivUserCredential;
        protected System.Web.UI.WebControls.Label lblFirst_Name;
        protected System.Web.UI.WebControls.TextBox tbxFirst_NameData;
        protected System.Web.UI.WebControls.Label lblLast_Name;
        protected System.Web.UI.WebControls.TextBox tbxLast_NameData;
        protected System.Web.UI.WebControls.Label lblPrimaryEmail;
        protected System.Web.UI.WebControls.TextBox tbxPrimaryEmail;
        protected System.Web.UI.WebControls.Label lblCellPhone;
        protected System.Web.UI.WebControls.TextBox tbxCellPhone;
        protected System.Web.UI.WebControls.LinkButton btlTestSms;
        protected System.Web.UI.WebControls.LinkButton btlTestCall;
        protected System.Web.UI.WebControls.Label lblAlternateEmail;
        protected System.Web.UI.WebControls.TextBox tbxAlternateEmail;
        protected System.Web.UI.WebControls.Label lblpdivUserTimeZone;
        protected System.Web.UI.WebControls.Label lblTimeZone;
        protected System.Web.UI.WebControls.DropDownList ddlTimeZone;
        protected System.Web.UI.WebControls.Label lblpdivUserPriviledges;
        protected System.Web.UI.WebControls.RadioButtonList radioUserRole;
        protected System.Web.UI.WebControls.Label lbllpdivMobileSSOInfo;
        protected System.Web.UI.WebControls.Label lblSSOMobileActivationCode;
        protected System.Web.UI.WebControls.TextBox tbxSSOMobileActivationCode;
        protected System.Web.UI.WebControls.Label lblSSOMobileDateActivated;
        protected System.Web.UI.WebControls.TextBox tbxSSOMobileDateActivated;
        protected System.Web.UI.WebControls.LinkButton btlReset;
        protected System.Web.UI.WebControls.Label lblSSOMobileSecureSSOOptions;
        protected System.Web.UI.WebControls.DropDownList ddlSSOMobileSecureSSOOptions;
        protected System.Web.UI.WebControls.Label lblSSOFederationName;
        protected System.Web.UI.WebControls.TextBox tbxSSOFederationName;
        protected System.Web.UI.WebControls.Label lblpdivUserStatus;
        protected System.Web.UI.WebControls.Label lblStatus;
        protected System.Web.UI.WebControls.DropDownList ddlStatus;
        protected System.Web.UI.WebControls.Label lblDisabledDate;
        protected System.Web.UI.WebControls.TextBox tbxDisabledDate_Data;
        protected System.Web.UI.WebControls.Label lblUserAddedOnDate;
        protected System.Web.UI.WebControls.TextBox tbxUserAddedOnDate;
        protected System.Web.UI.HtmlControls.HtmlTableRow trFailedLoginAttempts;
        protected System.Web.UI.WebControls.Label lblFailedUsernamePasswordLoginAttempts;
        protected System.Web.UI.WebControls.TextBox tbxFailedUsernamePasswordLoginAttempts;
        protected System.Web.UI.WebControls.LinkButton btlResetFailedLoginAttempts;
        protected System.Web.UI.HtmlControls.HtmlTableRow trBypassMFA;
        protected System.Web.UI.WebControls.Label lblBypassMFA;
        protected System.Web.UI.WebControls.CheckBox chkboxBypassMFA;
        protected System.Web.UI.HtmlControls.HtmlTableRow trVIP;
        protected System.Web.UI.WebControls.Label lblVIP;
        protected System.Web.UI.WebControls.CheckBox chkboxVIP;
        protected System.Web.UI.WebControls.Button btnAction;
        protected System.Web.UI.WebControls.Button btnClose;
        protected System.Web.UI.WebControls.LinkButton hplDeleteSelected;
        protected System.Web.UI.WebControls.Label lblGroupHeaderUser;
        protected System.Web.UI.WebControls.LinkButton hplNew;
        /// <summary>
        /// Device grid. Page_Load sets its headers by position and DeleteItems reads Cells[2] as
        /// the device label, so the column order in the markup must match: checkbox, action, serial
        /// number, name, statuses, type, two dates, OTP length.
        /// </summary>
        protected EO.Web.Grid Grid1;
        protected EO.Web.ScriptEvent scriptEventCommand;
        protected System.Web.UI.WebControls.Label lblHistory;
        protected EO.Web.Grid grdAuthenticationHistory;
        /// <summary>
        /// Delete confirmation dialog. DeleteItems fills lblMessage and makes it visible, and its
        /// confirm button runs btnConfirm_Click, which reads the ids that DeleteItems left in
        /// session.
        /// </summary>
        protected EO.Web.Dialog Dialog1;
        protected System.Web.UI.WebControls.Button btnConfirm;
        protected System.Web.UI.WebControls.Button btnCancel;
        protected System.Web.UI.WebControls.Image iconurl;
        protected System.Web.UI.WebControls.Label lblMessage;
        /// <summary>
        /// Confirmation dialog for the login email. btlSendLoginEmail_Click only opens it; the
        /// email is sent from btnConfirmSendEmail_Click, using the template chosen in
        /// ddlEnrollTemplate.
        /// </summary>
        protected EO.Web.Dialog dlgSendLoginEmail;
        protected System.Web.UI.WebControls.Button btnConfirmSendEmail;
        protected System.Web.UI.WebControls.Button btnCancelSendEmail;
        protected System.Web.UI.WebControls.Label lblEnrollTemplate;
        protected System.Web.UI.WebControls.DropDownList ddlEnrollTemplate;
        protected System.Web.UI.WebControls.Label lblSendEmailMessage;

        /// <summary>
        /// Id of the user being edited; -1 means a new user. It is set from the query string or
        /// session on the first request, saved to ViewState, and restored from there on every
        /// postback.
        /// </summary>
        private int _id = -1;
        /// <summary>
        /// Partner scope for this request, recomputed in Page_Load each time. It stays -1 for a
        /// super-admin who has no FilterPartnerId in session.
        /// </summary>
        private int _partnerId = -1;

        /// <summary>
        /// Any positive id counts as editing; both -1 and 0 mean the page is adding a user. After a
        /// successful insert, btnAction_Click sets _id to the new id, so later postbacks switch to
        /// edit mode.
        /// </summary>
        public bool IsUpdate => _id > 0;

        protected void Page_Load(object sender, EventArgs e)
        {
            // Runs before anything else so a caller whose role is not in the admin list is handled
            // by CheckSession before any data is read.
            CheckSession(GetType().Name,
                SyleLioUserRoleUtility.GetAdminRoleApplicationOwnerList()); // this page is only available for admins

            RegisterIconScriptBlock();

            // Non-super-admins are pinned to their own partner. A super-admin uses the partner
            // filter kept in session; without one the scope stays -1.
            if (!SyleLioUserRoleUtility.IsUserSuperAdmin(m_ospSession.CurrentUser))
                _partnerId = m_ospSession.PartnerId;
            else if (Session["FilterPartnerId"] != null)
                _partnerId = (int)Session["FilterPartnerId"];

            // Labels, the status list, the form data and the grids are built on the first request
            // only; postbacks rely on the controls keeping their values between requests.
            if (!IsPostBack)
            {
                // A query-string Id takes precedence over the user id remembered in session.
                if (Request.QueryString["Id"] != null)
                {
                    _id = Request.QueryString["Id"].ToInt32();
                }
                else if (Request.QueryString["Id"] == null && Session["FilterPartnerUserId"] != null)
                {
                    // The session value is cast straight to int, so a missing or differently typed
                    // value throws here; the empty catch leaves _id at -1, which opens the page in
                    // add mode.
                    try
                    {
                        _id = (int)Session["FilterPartnerUserId"];
                    }
                    catch
                    {
                        //
                        // ignore - could be page was timed out.
                    }
                }

                // Ignore session direction
                if (SyleLioUserRoleUtility.IsUserSuperAdmin(m_ospSession.CurrentUser))
                    if (m_ospSession.CurrentUser != null && _id == m_ospSession.CurrentUser.Id)
                        // viewing myself as the super-admin, restore correct _partnerId
                        _partnerId = m_ospSession.CurrentUser.PartnerId;

                // save for later
                ViewState["AssginedPartnerId"] = _id;

                // These localized label texts are assigned only in the first-load branch, so
                // postbacks rely on the labels keeping the text they were given here.
                lblTimeZone.Text = GetSystemMessage("frmTitleClientSettings_aspxLabelTimeZone");
                lblDisabledDate.Text = GetSystemMessage("frmTitlePartnerUserDetailAdd_aspxLabelDisabledDate");
                lblFirst_Name.Text = GetSystemMessage("frmTitlePartnerUserDetailAdd_aspxLabelFirstName");
                lblLast_Name.Text = GetSystemMessage("frmTitlePartnerUserDetailAdd_aspxLabelLastName");
                lblLogin_Name.Text = GetSystemMessage("frmTitlePartnerUserDetailAdd_aspxLabelLoginName");
                lblLogin_Password.Text = GetSystemMessage("frmTitlePartnerUserDetailAdd_aspxLabelLoginPassword");
                lblStatus.Text = GetSystemMessage("frmTitlePartnerUserDetailAdd_aspxLabelDisabled");
                lblCellPhone.Text = GetSystemMessage("frmTitlePartnerUserDetailAdd_aspxLabelCellPhone");
                lblpdivLoginCredentials.Text = GetSystemMessage("frmTitlePartnerUserDetailAdd_aspxLabelDivLoginCredentials");
                lblpdivUserCredential.Text = GetSystemMessage("frmTitlePartnerUserDetailAdd_aspxLabelDivUserCredentials");
                lblpdivUserPriviledges.Text = GetSystemMessage("frmTitlePartnerUserDetailAdd_aspxLabelDivUserPriviledges");
                lblpdivUserStatus.Text = GetSystemMessage("frmTitlePartnerUserDetailAdd_aspxLabelDivUserStatus");
                lblpdivUserTimeZone.Text = GetSystemMessage("frmTitlePartnerUserDetailAdd_aspxLabelDivUserTimeZone");
                hplNewUser.Text = GetSystemMessage("GEN_LabelNew");
                lbllpdivMobileSSOInfo.Text = GetSystemMessage("frmTitlePartnerUserDetailAdd_aspxLabelDivUserMobileSSO");
                lblSSOMobileActivationCode.Text = GetSystemMessage("frmTitlePartnerUserDetailAdd_aspxLabelMobileSSOActivationCode");
                lblSSOMobileDateActivated.Text = GetSystemMessage("frmTitlePartnerUserDetailAdd_aspxLabelMobileSSOActivationDate");
                lblSSOMobileSecureSSOOptions.Text = GetSystemMessage("frmTitlePartnerUserDetailAdd_aspxLabelMobileSSOSecureSSOOptions");
                lblSSOFederationName.Text = GetSystemMessage("frmTitlePartnerUserDetailAdd_aspxLabelSSOFederationName");

                tbxCellPhone.ToolTip = GetSystemMessage("GEN_ToolTipCellPhone");
                btlReset.Text = GetSystemMessage("GEN_ButtonReset");
                btlSendLoginEmail.Text = GetSystemMessage("frmTitlePartnerUserDetailAdd_aspxLabelbtlSendEmailToUser");
                btlVpnPinRest.Text = GetSystemMessage("frmTitlePartnerUserDetailAdd_aspxLabelbtlVpnPasswordReset");
                btlTestSms.Text = GetSystemMessage("frmTitlePartnerUserDetailAdd_aspxLabelbtlTestSms");
                btlTestCall.Text = GetSystemMessage("frmTitlePartnerUserDetailAdd_aspxLabelbtlTestCall");
                btnNewPassword.ToolTip = GetSystemMessage("frmTitlePartnerUserDetailAdd_aspxToolTipGenerateNewPassword");
                btnClose.Text = GetSystemMessage("GEN_ButtonClose");
                lblUserAddedOnDate.Text = GetSystemMessage("frmTitlePartnerUserDetailAdd_aspxLabelUserAddedOnDate");
                lblFailedUsernamePasswordLoginAttempts.Text = GetSystemMessage("frmTitlePartnerUserDetailAdd_aspxLabelFailedUsernamePasswordLoginAttempts");
                btlResetFailedLoginAttempts.Text = GetSystemMessage("GEN_ButtonReset");
                lblBypassMFA.Text = GetSystemMessage("frmTitlePartnerUserDetailAdd_aspxLabelBypassMFA");
                lblAlternateEmail.Text = GetSystemMessage("frmTitlePartnerUserDetailAdd_aspxLabelAlternateEmail");
                lblPrimaryEmail.Text = GetSystemMessage("frmTitlePartnerUserDetailAdd_aspxLabelPrimaryEmail");
                lblVIP.Text = GetSystemMessage("frmTitlePartnerUserDetailAdd_aspxLabelVIP");
                lblHistory.Text = GetSystemMessage("frmTitlePartnerUserDetailAdd_aspxLabelDivUserHistory");
                hplDeleteSelected.Text = GetSystemMessage("GEN_DeleteSelected");

                // Index 0 is Enabled and index 1 is Disabled. SetControls, GetControls and
                // btnAction_Click select and test the status by these indexes, not by text.
                ddlStatus.Items.Add("Enabled");
                ddlStatus.Items.Add("Disabled");

                // Filling the form comes before the grid setup, and it can end the response with a
                // redirect when a non-super-admin opens a user from another partner.
                SetDataFields(_id);

                // Column cursor. Every header except the last advances it, so the headers land on
                // columns 0 through 8 in the order the markup defines.
                var x = 0;

                // The first column is the row checkbox. Its header is raw HTML that calls a
                // client-side check_all function to toggle all rows.
                Grid1.Columns[x++].HeaderText = "<input type=\"checkbox\" onclick=\"check_all();\" />";

                // The action column gets edit, delete and copy icons. The "{0}" in the format is a
                // grid placeholder for the row value.
                Grid1.Columns[x].DataFormat = GridActionUtil.BuildGridIconAction(GridActionUtil.EDIT_DELETE_COPY_GRID_ACTIONS, "{0}");
                Grid1.Columns[x++].HeaderText = GetSystemMessage("GEN_LabelGridAction");
                Grid1.Columns[x++].HeaderText = GetSystemMessage("GEN_LabelSerialNumber");
                Grid1.Columns[x++].HeaderText = GetSystemMessage("GEN_UserDefinedName");
                Grid1.Columns[x++].HeaderText = GetSystemMessage("GEN_LabelDeviceStatuses");
                Grid1.Columns[x++].HeaderText = GetSystemMessage("GEN_LabelOTPDeviceType");
                // Both date columns use the session's date-time format so they match dates shown
                // elsewhere for this admin.
                Grid1.Columns[x].DataFormat = m_ospSession.DateTimeGridColumnDataFormat;
                Grid1.Columns[x++].HeaderText = GetSystemMessage("GEN_LabelLastOTPValidation");
                Grid1.Columns[x].DataFormat = m_ospSession.DateTimeGridColumnDataFormat;
                Grid1.Columns[x++].HeaderText = GetSystemMessage("GEN_LabelLastPushValidation");
                // Last column; x is not advanced because nothing follows.
                Grid1.Columns[x].HeaderText = GetSystemMessage("GEN_LabelOTPLength");

                BuildPartnerUserDeviceGrid();

                // A new user has no authentication history, so that grid is left unbound.
                if (_id > 0) BuildPartnerUserAuthenticationHistoryGrid();
            }
            else
            {
                // On postback, labels that an earlier validation turned red go back to black.
                // GetControls and TestMobile then mark the fields that fail this time.
                lblLogin_Name.ForeColor = Color.Black;
                lblLogin_Password.ForeColor = Color.Black;
                lblPrimaryEmail.ForeColor = Color.Black;
                lblAlternateEmail.ForeColor = Color.Black;
                lblCellPhone.ForeColor = Color.Black;
                // Restores the user id saved on the first request or after an insert; an unboxing
                // cast, so it throws if the ViewState entry is missing.
                _id = (int)ViewState["AssginedPartnerId"];
            }

            // Runs on every request so the title, button captions and add or edit visibility match
            // the current IsUpdate value.
            SetPageTitle();
        }

        /// <summary>
        /// Forces the user's mobile SSO to be provisioned again. It clears the provisioning date,
        /// client IP, session token expiry, session token and password, then issues a new unique id
        /// that becomes the activation code shown on the form.
        /// </summary>
        protected void btlReset_Click(object sender, EventArgs e)
        {
            var conn = new Connection();
            var iPartnerUser = new InterfacePartnerUser();
            var iPartnerUserSsoActivation = new InterfacePartnerUserSsoActivation();

            try
            {
                if (conn.Connect())
                {
                    conn.OpenConnection();

                    // Nothing happens for a new user; the connection is still closed in finally.
                    if (_id != -1)
                    {
                        var partnerUser = iPartnerUser.GetPartnerUser(conn, _id);
                        if (partnerUser == null)
                        {
                            DisplayFormErrorMsg(iPartnerUser.GetLastError(), Color.Red, phErrorMsgBoxLocal);
                        }
                        else
                        {
                            // A user without an activation row cannot be reset. SetDataFields
                            // normally creates that row when the page first loads an existing
                            // user.
                            var partnerUserSsoActivation = iPartnerUserSsoActivation.GetPartnerUseSsoActivationByPartnerUserId(conn, partnerUser.PartnerId, partnerUser.Id);
                            if (partnerUserSsoActivation == null)
                            {
                                DisplayFormErrorMsg(iPartnerUserSsoActivation.GetLastError(), Color.Red, phErrorMsgBoxLocal);
                                return;
                            }

                            partnerUserSsoActivation.ProvisionDate = null;
                            partnerUserSsoActivation.ProvisionClientIpAddress = null;
                            partnerUserSsoActivation.SessionTokenExpiration = null;
                            partnerUserSsoActivation.SSOMobileSessionToken = null;
                            partnerUserSsoActivation.Password = null;
                            // A fresh identifier makes any previously issued activation code
                            // useless and is shown to the admin in the activation code box.
                            partnerUserSsoActivation.UniqueId = Util.GenerateUniqueIdentifier();

                            tbxSSOMobileActivationCode.Text = partnerUserSsoActivation.UniqueId;

                            var message = GetSystemMessage("frmTitlePartnerUserDetailUpdate_aspxMsgMobileDeviceReset");

                            // The cleared fields and the new id are written in one update of the
                            // activation row.
                            var result = iPartnerUserSsoActivation.UpdatePartnerUserSSoActivation(conn, partnerUserSsoActivation);
                            if (result)
                            {
                                DisplayFormErrorMsg(message, Color.Green, phErrorMsgBoxLocal);
                                tbxSSOMobileDateActivated.Text = string.Empty;

                                //
                                // hide reset button
                                //
                                btlReset.Visible = false;
                            }
                            else
                            {
                                DisplayFormErrorMsg(iPartnerUser.GetLastError(), Color.Red, phErrorMsgBoxLocal);
                            }

                            // The audit row is written on success and on failure. The result flag
                            // selects the result code, the severity and the detail text.
                            WriteModifiedObjectAuditRecord(conn, _id,
                                result ? AuditResultCode.Success : AuditResultCode.DatabaseError,
                                result ? AuditSeverity.Information : AuditSeverity.Error,
                                AuditObjectType.PartnerUser, AuditObjectAction.Update, partnerUser.LoginName,
                                result ? message : iPartnerUser.GetLastError());
                        }
                    }
                }
                else
                {
                    DisplayFormErrorMsg(conn.GetLastError(), Color.Red, phErrorMsgBoxLocal);
                }
            }
            catch (Exception ex)
            {
                DisplayFormErrorMsg(ex.Message, Color.Red, phErrorMsgBoxLocal);
            }
            finally
            {
                // Runs on the early return as well, so the connection is closed on every path;
                // that early return also skips the SetPageTitle call below.
                conn.CloseConnection();
            }

            SetPageTitle();
        }

        /// <summary>
        /// Opens the confirmation dialog and does nothing else; the email itself is sent by
        /// btnConfirmSendEmail_Click. Ignored in add mode.
        /// </summary>
        protected void btlSendLoginEmail_Click(object sender, EventArgs e)
        {
            if (!IsUpdate)
            {
                return;
            }

            dlgSendLoginEmail.InitialState = EO.Web.DialogState.Visible;
        }

        /// <summary>
        /// Re-sends the login notice (AdminUserResetPasswordNotice template) to an existing user
        /// after the admin confirms. It needs the user record, a primary email and the partner
        /// settings, and reports each missing piece as a red form error.
        /// </summary>
        protected void btnConfirmSendEmail_Click(object sender, EventArgs e)
        {
            if (!IsUpdate)
            {
                return;
            }

            var conn = new Connection();
            var iPartnerUser = new InterfacePartnerUser();
            var iPartnerSettings = new InterfacePartnerSettings();

            try
            {
                if (conn.Connect())
                {
                    conn.OpenConnection();

                    //
                    // Lookup partner user
                    var partnerUser = iPartnerUser.GetPartnerUser(conn, _id);
                    if (partnerUser == null)
                    {
                        DisplayFormErrorMsg(iPartnerUser.GetLastError(), Color.Red, phErrorMsgBoxLocal);
                        return;
                    }

                    // Checks the primary email only; a user with just an alternate email cannot be
                    // sent this notice.
                    if (partnerUser.Email.IsNullOrEmpty())
                    {
                        DisplayFormErrorMsg(GetSystemMessage("frmTitlePartnerUserDetailUpdate_aspxMsgCannotSendEmailNoEmailForAccount"), Color.Red, phErrorMsgBoxLocal);
                        return;
                    }

                    var setting = iPartnerSettings.FindPartnerSettingsByPartnerId(conn, partnerUser.PartnerId);
                    if (setting == null)
                    {
                        DisplayFormErrorMsg(iPartnerSettings.GetLastError(), Color.Red, phErrorMsgBoxLocal);
                        return;
                    }

                    var qrCodeUrl = string.Empty;
                    var errMsg = string.Empty;

                    var ipAddressData = GetIpAddressData();

                    var userNoticeMessage = GetSystemMessage("UserSendLoginEmailFailed");
                    // The empty-valued first option from LoadEnrollTemplateDropdown stands for the
                    // default template and is passed on as null; any other value is a template
                    // name.
                    var selectedTemplate = ddlEnrollTemplate.SelectedValue;
                    var templateName = selectedTemplate.IsNullOrEmpty() ? null : selectedTemplate;

                    // A blank TableDevice is passed because this notice is not tied to a device.
                    // qrCodeUrl and errMsg are filled by the call, and errMsg is shown if it
                    // fails.
                    if (iPartnerUser.SendActivationEmail(conn, partnerUser, setting,
                        new TableDevice(),
                        NotificationTemplateEnum.AdminUserResetPasswordNotice, false, ipAddressData, ref qrCodeUrl, ref errMsg, templateName))
                    {
                        // Builds the address list named in the success toast: the primary email,
                        // plus the stored alternate when its record Id is positive. With both,
                        // "%1" becomes the two addresses joined by a comma and a space.
                        var recipientsList = new List<string>();
                        var primaryEmailAddress = partnerUser.Email;
                        recipientsList.Add(primaryEmailAddress);

                        var iUserAlternateEmail = new SyleLioClassLib.AuthServerAPI.Database.Interfaces.PartnerUser.InterfacePartnerUserEmail();
                        iUserAlternateEmail.Load(partnerUser.Id);

                        if (iUserAlternateEmail.Id > 0)
                        {
                            recipientsList.Add(iUserAlternateEmail.EmailAddress);
                        }

                        userNoticeMessage = GetSystemMessage("UserSendLoginEmailSucceeded").Replace("%1", string.Join(", ", recipientsList));
                        if (!selectedTemplate.IsNullOrEmpty())
                        {
                            // When a named template was chosen, its name is appended to the toast
                            // so the admin can see which template was used.
                            userNoticeMessage += " Template: " + selectedTemplate;
                        }
                        AddToastSuccessMessage(Page, GetType(), userNoticeMessage);
                    }
                    else
                    {
                        // On failure the toast gives the generic message and the form box shows
                        // the detailed errMsg filled in by SendActivationEmail.
                        AddToastErrorMessage(Page, GetType(), GetSystemMessage("UserSendLoginEmailFailed"));
                        DisplayFormErrorMsg(errMsg, Color.Red, phErrorMsgBoxLocal);
                    }
                }
                else
                {
                    DisplayFormErrorMsg(conn.GetLastError(), Color.Red, phErrorMsgBoxLocal);
                }
            }
            catch (Exception ex)
            {
                DisplayFormErrorMsg(ex.Message, Color.Red, phErrorMsgBoxLocal);
            }
            finally
            {
                conn.CloseConnection();
            }
        }

        /// <summary>
        /// Same check as the SMS test, but asks TestMobile for a voice call.
        /// </summary>
        protected void btlTestCall_Click(object sender, EventArgs e)
        {
            TestMobile(SendOtpDeliveryMethod.Voice, "Test voice call from SyleLioID");
        }

        protected void btlTestSms_Click(object sender, EventArgs e)
        {
            TestMobile(SendOtpDeliveryMethod.Sms, "Test sms message from SyleLioID");
        }

        /// <summary>
        /// Replaces the stored login password with the InterfacePartnerUser reset marker, encrypted
        /// for the partner's key provider, so the user has to set a new PIN or password.
        /// </summary>
        protected void btlVpnPinRest_Click(object sender, EventArgs e)
        {
            var conn = new Connection();
            var iPartnerUser = new InterfacePartnerUser();
            var iPartnerSettings = new InterfacePartnerSettings();

            try
            {
                if (!conn.Connect())
                {
                    DisplayFormErrorMsg(conn.GetLastError(), Color.Red, phErrorMsgBoxLocal);
                    return;
                }

                conn.OpenConnection();

                var partnerUser = iPartnerUser.GetPartnerUser(conn, _id);
                if (partnerUser == null)
                {
                    DisplayFormErrorMsg(iPartnerUser.GetLastError(), Color.Red, phErrorMsgBoxLocal);
                    return;
                }

                //
                // do not let the password be reset for an admin
                //
                if (SyleLioUserRoleUtility.IsUserAdmin(partnerUser) || SyleLioUserRoleUtility.IsUserSuperAdmin(partnerUser))
                    if (_id != m_ospSession.CurrentUser.Id)
                    {
                        DisplayFormErrorMsg(GetSystemMessage("frmTitlePartnerUserDetailUpdate_aspxMsgVpnPasswordResetNotAllowedAdminUser"), Color.Red, phErrorMsgBoxLocal);
                        return;
                    }

                partnerUser.LoginPassword = InterfacePartnerUser.PartnerUserPassword.Reset;

                // The key provider is read for the session partner scope (_partnerId). Local keys
                // and the remote providers encrypt the marker to Base64, None stores it as is, and
                // any other enum value throws, which the catch below turns into a form error.
                var keyManager = iPartnerSettings.GetKeyProviderInfo(conn, _partnerId);
                switch (keyManager.KeyProvider)
                {
                    case KeyManagementProviderEnum.Local:
                        partnerUser.LoginPassword = keyManager.LocalEncVariableStringDataToBase64(partnerUser.LoginPassword);
                        break;
                    case KeyManagementProviderEnum.AzureManagedHsm:
                    case KeyManagementProviderEnum.AwsKeyManagementService:
                    case KeyManagementProviderEnum.FortanixDsm:
                    case KeyManagementProviderEnum.BlackBerryDsm:
                    case KeyManagementProviderEnum.SafeNetDsm:
                    case KeyManagementProviderEnum.AwsCloudHsm:
                    case KeyManagementProviderEnum.RemoteApi:
                        partnerUser.LoginPassword = keyManager.RemoteEncVariableStringDataToBase64(partnerUser.LoginPassword);
                        break;
                    case KeyManagementProviderEnum.None:
                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }

                var message = GetSystemMessage("frmTitlePartnerUserDetailUpdate_aspxMsgVpnPasswordReset");

                var result = iPartnerUser.UpdatePassword(conn, partnerUser);
                if (result)
                {
                    // After a successful reset the password box is disabled so the next save does
                    // not re-validate or overwrite the password.
                    tbxLogin_PasswordData.Enabled = false;
                    DisplayFormErrorMsg(message, Color.Green, phErrorMsgBoxLocal);
                }
                else
                {
                    DisplayFormErrorMsg(iPartnerUser.GetLastError(), Color.Red, phErrorMsgBoxLocal);
                }

                // Audited on success and failure alike, as the PIN reset touches stored
                // credentials.
                WriteModifiedObjectAuditRecord(conn, _id,
                    result ? AuditResultCode.Success : AuditResultCode.DatabaseError,
                    result ? AuditSeverity.Information : AuditSeverity.Error,
                    AuditObjectType.PartnerUser, AuditObjectAction.Update, partnerUser.LoginName,
                    result ? message : iPartnerUser.GetLastError());
            }
            catch (Exception ex)
            {
                DisplayFormErrorMsg(ex.Message, Color.Red, phErrorMsgBoxLocal);
            }
            finally
            {
                conn.CloseConnection();
            }
        }

        /// <summary>
        /// Save handler for both modes. Update: load the user and activation row, apply the form
        /// through GetControls, save, then send notifications and refresh the form. Add: apply the
        /// form to a blank user, insert it and switch the page to edit mode. Validation errors stop
        /// before any write.
        /// </summary>
        protected void btnAction_Click(object sender, EventArgs e)
        {
            var conn = new Connection();
            var iPartnerUser = new InterfacePartnerUser();
            var partnerUser = new TablePartnerUser();
            var iPartnerUserSsoActivation = new InterfacePartnerUserSsoActivation();
            var partnerUserSsoActivation = new TablePartnerUserSSOActivation();
            var auditDetail = string.Empty;
            // A new user belongs to the current partner scope; on update this object is replaced
            // by the loaded record.
            partnerUser.PartnerId = _partnerId;

            try
            {
                if (!conn.Connect())
                {
                    DisplayFormErrorMsg(conn.GetLastError(), Color.Red, phErrorMsgBoxLocal);
                    AddToastErrorMessage(Page, GetType(), GetSystemMessage("UserUpdateFailed"));
                    return;
                }

                conn.OpenConnection();

                // For an add the key provider comes from the session partner scope. For an update
                // it stays null here and is loaded below from the user's own partner, because
                // GetControls may need it to encrypt a new password.
                var keyManager = IsUpdate ? (KeyManagement)null : new InterfacePartnerSettings().GetKeyProviderInfo(conn, _partnerId);

                if (IsUpdate)
                {
                    //
                    // Lookup partner user
                    //
                    partnerUser = iPartnerUser.GetPartnerUser(conn, _id);
                    if (partnerUser == null)
                    {
                        DisplayFormErrorMsg(iPartnerUser.GetLastError(), Color.Red, phErrorMsgBoxLocal);
                        AddToastErrorMessage(Page, GetType(), GetSystemMessage("UserUpdateFailed"));
                    }
                    else
                    {
                        keyManager = new InterfacePartnerSettings().GetKeyProviderInfo(conn, partnerUser.PartnerId);

                        //
                        // Lookup partner user sso activation
                        //
                        partnerUserSsoActivation = iPartnerUserSsoActivation.GetPartnerUseSsoActivationByPartnerUserId(conn, partnerUser.PartnerId, partnerUser.Id);
                        if (partnerUserSsoActivation == null)
                        {
                            DisplayFormErrorMsg(iPartnerUserSsoActivation.GetLastError(), Color.Red, phErrorMsgBoxLocal);
                            AddToastErrorMessage(Page, GetType(), GetSystemMessage("UserUpdateFailed"));
                            return;
                        }

                        //
                        // Get current state for notifications
                        //
                        var wasDisabled = partnerUser.DisabledDate.HasValue;
                        var isNowEnabled = ddlStatus.SelectedIndex == 0;

                        // GetControls returns true when validation failed, with the messages and
                        // colours in matching positions of items and colors. The toast repeats the
                        // first message, or a generic one if none was collected.
                        if (GetControls(conn, partnerUser, partnerUserSsoActivation, keyManager, out var items, out var colors, out auditDetail))
                        {
                            DisplayFormErrorMsg(items, colors, phErrorMsgBoxLocal);
                            AddToastErrorMessage(Page, GetType(), items.Count > 0 ? (string)items[0] : GetSystemMessage("UserUpdateFailed"));
                            return;
                        }

                        // The alternate email is written straight from the text box before the
                        // main update and does not depend on its result.
                        UpdateAlternateEmail(partnerUser.Id);

                        //
                        // Do the update!
                        //
                        var result = iPartnerUser.UpdatePartnerUser(conn, partnerUser, partnerUserSsoActivation, true);
                        if (result)
                        {
                            //
                            // Check for unlock scenario
                            //
                            if (isNowEnabled && wasDisabled)
                            {
                                iPartnerUser.SendAccountUnlockedNotification(conn, partnerUser, GetIpAddressData());
                            }

                            // A password notice goes out when the password box held text that
                            // differs from the value now on the user record, which GetControls
                            // replaced with the stored (possibly encrypted) form.
                            string newPassword = tbxLogin_PasswordData.Text;
                            if (!newPassword.IsNullOrEmpty() && partnerUser.LoginPassword != newPassword)
                            {
                                WebUtil.SendPasswordChangedEmail(conn, partnerUser, true, Request, AuditAction.ForgotPassword, this);
                            }

                            // Clears and disables the password box so the new password is not sent
                            // back to the browser or saved again on the next postback.
                            HidePasswordFields();
                            SetStatusDisabledText(partnerUser);
                            SetFailedUsernamePasswordLoginAttempts(partnerUser);

                            // Keeps the push-notification record's user name in step with a
                            // possibly changed login name.
                            var moiPushPartnerUser = new InterfaceMobilePushNotification();
                            moiPushPartnerUser.UpdateMobilePushNotificationUserName(conn, partnerUser.PartnerId, partnerUser.Id, partnerUser.LoginName);

                            AddToastSuccessMessage(Page, GetType(), GetSystemMessage("UserUpdateSucceeded"));

                            SetPageHeader(partnerUser);
                        }
                        else
                        {
                            AddToastErrorMessage(Page, GetType(), GetSystemMessage("UserUpdateFailed"));
                            DisplayFormErrorMsg(iPartnerUser.GetLastError(), Color.Red, phErrorMsgBoxLocal);
                        }

                        WriteModifiedObjectAuditRecord(conn, _partnerId,
                            result ? AuditResultCode.Success : AuditResultCode.DatabaseError,
                            result ? AuditSeverity.Information : AuditSeverity.Error,
                            AuditObjectType.PartnerUser, AuditObjectAction.Update, partnerUser.LoginName,
                            result ? auditDetail : iPartnerUser.GetLastError());
                    }
                }
                else
                {
                    // Add path: the same validation and field copy as an update, applied to the
                    // blank user and activation objects.
                    if (GetControls(conn, partnerUser, partnerUserSsoActivation, keyManager, out var
                        items,
                        out var colors,
                        out auditDetail))
                    {
                        DisplayFormErrorMsg(items, colors, phErrorMsgBoxLocal);
                        AddToastErrorMessage(Page, GetType(), items.Count > 0 ? (string)items[0] : GetSystemMessage("UserAddFailed"));

                        return;
                    }

                    // The insert is expected to fill in partnerUser.Id; the alternate email, the
                    // enrollment email and the switch to edit mode below all use it.
                    var result = iPartnerUser.InsertPartnerUser(conn, partnerUser, partnerUserSsoActivation);
                    if (result)
                    {
                        UpdateAlternateEmail(partnerUser.Id);
                        AddToastSuccessMessage(Page, GetType(), GetSystemMessage("UserAddSucceeded"));

                        // Runs after the success toast. Failures here show as yellow warnings
                        // because the user already exists.
                        SendEnrollmentNotification(conn, partnerUser);

                        // Switches the page to edit mode. Storing the new id in ViewState makes
                        // the next postback an update instead of a second insert.
                        _id = partnerUser.Id;
                        ViewState["AssginedPartnerId"] = _id;
                        lblGroupHeaderUser.Text = GetSystemMessage("GEN_LabelDevices");
                        SetPageTitle();
                        SetDataFields(_id);

                        HidePasswordFields();
                    }
                    else
                    {
                        AddToastErrorMessage(Page, GetType(), GetSystemMessage("UserAddFailed"));
                        DisplayFormErrorMsg(iPartnerUser.GetLastError(), Color.Red, phErrorMsgBoxLocal);
                    }

                    WriteModifiedObjectAuditRecord(conn, _partnerId,
                        result ? AuditResultCode.Success : AuditResultCode.DatabaseError,
                        result ? AuditSeverity.Information : AuditSeverity.Error,
                        AuditObjectType.PartnerUser, AuditObjectAction.Add,
                        partnerUser.LoginName,
                        result ? auditDetail : iPartnerUser.GetLastError());
                }

                // Refreshes the disabled-date box after either path, so a status change saved here
                // shows its new date, or an empty box, right away.
                if (partnerUser != null)
                {
                    tbxDisabledDate_Data.Text = partnerUser.DisabledDate.HasValue
                        ? partnerUser.DisabledDate.Value.ConvertServerTimeToLocalTime(m_ospSession.TimeZone).ToString(CultureInfo.CurrentCulture)
                        : string.Empty;
                }
                else
                {
                    DisplayFormErrorMsg(iPartnerUser.GetLastError(), Color.Red, phErrorMsgBoxLocal);
                    AddToastErrorMessage(Page, GetType(), GetSystemMessage("UserUpdateFailed"));
                }
            }
            catch (Exception ex)
            {
                DisplayFormErrorMsg(ex.Message, Color.Red, phErrorMsgBoxLocal);
                AddToastErrorMessage(Page, GetType(), GetSystemMessage("UserUpdateFailed"));
            }
            finally
            {
                conn.CloseConnection();
            }

            SetPageTitle();
        }

        /// <summary>
        /// Returns to the user list. Passing false lets the current request finish instead of
        /// ending it at once.
        /// </summary>
        protected void btnAction_Close(object sender, EventArgs e)
        {
            Response.Redirect("partnerusers.aspx", false);
        }

        /// <summary>
        /// Runs when the admin confirms the delete dialog. It passes the ids and audit labels that
        /// DeleteItems left in session to the shared delete helper, then rebinds the device grid so
        /// removed tokens disappear.
        /// </summary>
        protected void btnConfirm_Click(object sender, EventArgs e)
        {
            if (WebUtil.DeleteItems(DeleteDialogItemEnum.Token, _partnerId,
                    (ArrayList)Session["DeletedDeviceIds"], (ArrayList)Session["DeleteDeviceAudit"],
                    false, out _, this))
                AddToastSuccessMessage(Page, GetType(), GetSystemMessage("DeviceDeleteSucceeded"));
            else
                AddToastErrorMessage(Page, GetType(), GetSystemMessage("DeviceDeleteFailed"));

            BuildPartnerUserDeviceGrid();
        }

        /// <summary>
        /// Generates a new PIN or password through SetPasswordField and enables the box; an enabled
        /// box is what makes GetControls validate and store a password on the next save.
        /// </summary>
        protected void btnNewPassword_Click(object sender, ImageClickEventArgs e)
        {
            tbxLogin_PasswordData.Enabled = true;
            SetPasswordField();
            DisplayFormErrorMsg(!IsUpdate
                ? GetSystemMessage("frmTitlePartnerUserDetailAdd_aspxMsgNewPasswordCreated")
                : GetSystemMessage("frmTitlePartnerUserDetailUpdate_aspxMsgNewPasswordCreated"), Color.Green, phErrorMsgBoxLocal);
        }

        protected void hplDeleteSelected_Click(object sender, EventArgs e)
        {
            DeleteItems();
        }

        /// <summary>
        /// Opens the device page to add a token for this user: a device id of -1 means new, and the
        /// user id preselects the owner. Passing true ends this response at the redirect.
        /// </summary>
        protected void hplNew_Click(object sender, EventArgs e)
        {
            Session["FilterDeviceId"] = -1;
            Session["FilterDevicePartnerUserId"] = _id;
            Session["FilterDeviceBatchId"] = -1;

            Response.Redirect("devicedetail.aspx", true);
        }

        /// <summary>
        /// Changing the role can change whether the credential is a PIN or a password, so the label
        /// and generated value are rebuilt and the admin is warned in the message box and by a
        /// toast.
        /// </summary>
        protected void radioUserRole_SelectedIndexChanged(object sender, EventArgs e)
        {
            SetPasswordLabel();
            lblLogin_Password.Enabled = true;
            SetPasswordField();
            var message = string.Empty;

            // With PIN reset enabled, the message says whether the user moved to an admin role
            // (password) or a regular role (PIN); without it a single password-changed message is
            // used.
            if (Util.IsVpnResetPinAllowed())
            {
                //
                // Set Pin value
                if (IsSelectedUserRoleAnAdmin())
                    message = GetSystemMessage(
                        "frmTitlePartnerUserDetailUpdate_aspxLabelAdminPinChangedUp");
                else
                    message =
                        GetSystemMessage(
                            "frmTitlePartnerUserDetailUpdate_aspxLabelAdminPinChangedDown");

                DisplayFormErrorMsg(message, Color.Yellow, phErrorMsgBoxLocal);
            }
            else
            {
                DisplayFormErrorMsg(
                    GetSystemMessage(
                        "frmTitlePartnerUserDetailUpdate_aspxLabelAdminPasswordChanged"),
                    Color.Yellow, phErrorMsgBoxLocal);
            }

            AddToastWarningMessage(Page, GetType(), "User password has changed.");

            //
            // Enable/disable Bypass MFA based on user privilege level
            //
            SetBypassMfaEnabled(radioUserRole.SelectedValue);
        }

        /// <summary>
        /// "N" is the regular-user privilege. The checkbox is editable only when the target is a
        /// regular user and the signed-in user is an admin or super-admin; otherwise it is disabled
        /// and unchecked. For example "N" edited by an admin stays editable, while "S" becomes
        /// disabled and cleared.
        /// </summary>
        private void SetBypassMfaEnabled(string adminPrivilege)
        {
            //
            // Only non-admin users (regular users) can have Bypass MFA enabled
            //
            var isRegularUser = (adminPrivilege == "N");

            //
            // Only super-admin and admin users can modify this setting
            //
            var canModify = isRegularUser &&
                            (SyleLioUserRoleUtility.IsUserSuperAdmin(m_ospSession.CurrentUser) ||
                             SyleLioUserRoleUtility.IsUserAdmin(m_ospSession.CurrentUser));

            chkboxBypassMFA.Enabled = canModify;

            //
            // Clear Bypass MFA when it cannot be modified
            //
            if (!canModify)
            {
                chkboxBypassMFA.Checked = false;
            }
        }

        /// <summary>
        /// Handles grid action icons. The command argument is the device id; Edit and New (any
        /// letter case) open the device page for that id, and "Delete" (exact case) stages that one
        /// device for confirmation.
        /// </summary>
        protected void scriptEvent_Command(object sender, CommandEventArgs e)
        {
            var deviceid = e.CommandArgument.ToString().ToInt32();

            if (e.CommandName.Equals("Edit", StringComparison.OrdinalIgnoreCase)
                || e.CommandName.Equals("New", StringComparison.OrdinalIgnoreCase))
            {
                Session["FilterDeviceId"] = deviceid;
                Session["FilterDevicePartnerUserId"] = _id;
                Session["FilterBatchId"] = -1;

                Response.Redirect("devicedetail.aspx", true);
            }
            else if (e.CommandName.Equals("Delete"))
            {
                // Zero or negative ids, and arguments that do not convert to a positive number,
                // are ignored for delete.
                if (deviceid > 0)
                    DeleteItems(deviceid);
            }
        }

        /// <summary>
        /// Headers are set by position; column 0 gets no header text. The history comes from
        /// InterfacePartnerUserAudit for this user, with the session time zone passed along for its
        /// dates.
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

            grdAuthenticationHistory.DataSource = InterfacePartnerUserAudit.GetLatestUserAuthenticationHistory(_id, m_ospSession.TimeZone);
            grdAuthenticationHistory.DataBind();
        }

        /// <summary>
        /// Binds the device grid. In add mode an empty table is bound so the grid renders without
        /// rows; connection failures and exceptions appear in the form message box.
        /// </summary>
        private void BuildPartnerUserDeviceGrid()
        {
            var conn = new Connection();

            try
            {
                if (conn.Connect())
                {
                    conn.OpenConnection();

                    var dataSet = new DataSet();
                    // Loads the devices of this user within the partner scope; the other arguments
                    // are fixed filter values passed to the shared grid builder.
                    if (IsUpdate)
                        dataSet = WebUtil.BuildDeviceGridEx(conn, null, -1, _partnerId, _id, -2, -1, -1, null,
                            FilterQueryComparatorsEnum.Equal, null, 0, FilterQueryComparatorsEnum.Equal, this);
                    else
                        dataSet.Tables.Add();

                    // Table 0 is the first table in the returned set, or the empty table added
                    // above.
                    Grid1.DataSource = dataSet.Tables[0];
                    Grid1.DataBind();
                }
                else
                {
                    DisplayFormErrorMsg(conn.GetLastError(), Color.Red, phErrorMsgBoxLocal);
                }
            }
            catch (Exception ex)
            {
                DisplayFormErrorMsg(ex.Message, Color.Red, phErrorMsgBoxLocal);
            }
            finally
            {
                conn.CloseConnection();
            }
        }

        /// <summary>
        /// Stages a device delete for confirmation. With no argument it takes the checked grid
        /// rows; with a device id it takes that single row. It fills the dialog message, stores the
        /// ids and audit labels in session for btnConfirm_Click, and shows the dialog; nothing is
        /// deleted here.
        /// </summary>
        private void DeleteItems(int? deviceId = null)
        {
            // Refuses when nothing is checked and no single id was given, so the dialog never
            // opens empty.
            if (Grid1.CheckedItems.Length == 0 && !deviceId.HasValue)
            {
                DisplayFormErrorMsg(GetSystemMessage("frmTitleAudit_aspxMsgNoItemsChecked"), Color.Red, phErrorMsgBoxLocal);
                return;
            }

            var deviceIds = new ArrayList();
            var auditItems = new ArrayList();
            // The confirmation text starts with a template whose "%1" becomes "tokens", followed
            // by one HTML line per device.
            var message = new StringBuilder(GetSystemMessage("DeleteConfirmationMessage").Replace("%1", "tokens")).Append("<br/><br/>");
            var index = -1;
            var checkedCount = Grid1.CheckedItems.Length;

            // Every checked row is queued for deletion; only the first 10 are listed. At the 11th
            // row an overflow line gives the remaining count, for example 12 checked gives 12 - 10
            // = 2. The Replace runs over the whole message built so far.
            foreach (EO.Web.GridItem item in Grid1.CheckedItems)
            {
                // A row's own delete icon names the one token to delete; the checked rows are left out.
                if (deviceId.HasValue)
                {
                    break;
                }
                index++;
                // Row keys are device ids; Cells[2] is the serial number column, used both in the
                // message and as the audit label.
                deviceIds.Add(IntExtensions.ToInt32(item.Key));
                auditItems.Add(item.Cells[2].Value);
                if (index < 10)
                {
                    // Serial numbers are HTML-encoded because lblMessage renders the text as HTML.
                    message.Append(Server.HtmlEncode(Convert.ToString(item.Cells[2].Value))).Append("<br/>");
                }
                else if (index == 10)
                {
                    message.Append(GetSystemMessage("ConfirmationOverflowMessage")).Append("<br/>")
                        .Replace("%1", (checkedCount - index).ToString());
                }
            }

            //
            // Single device from the grid action
            if (deviceIds.Count == 0 && deviceId.HasValue)
            {
                // The grid row for the single device is looked up only to show its serial number
                // and record it for the audit.
                foreach (EO.Web.GridItem item in Grid1.Items)
                {
                    if (deviceId == IntExtensions.ToInt32(item.Key))
                    {
                        message.Append(Server.HtmlEncode(Convert.ToString(item.Cells[2].Value))).Append("<br/>");
                        auditItems.Add(item.Cells[2].Value);
                        break;
                    }
                }

                // The id is queued even when no grid row matched, in which case the message lists
                // no serial.
                deviceIds.Add(deviceId.Value);
            }

            // Reached only when the checked-row path queued nothing and no single id was given.
            if (deviceIds.Count == 0)
                message = new StringBuilder(GetSystemMessage("DeleteNoItemsSelected").Replace("%1", "tokens"));

            // Session handoff to btnConfirm_Click, which reads DeletedDeviceIds and
            // DeleteDeviceAudit.
            Session["DeletedDeviceIds"] = deviceIds;
            Session["DeleteDeviceFromPartnerUser"] = true;
            Session["DeleteDeviceAudit"] = auditItems;

            lblMessage.Text = message.ToString();
            Dialog1.InitialState = EO.Web.DialogState.Visible;
        }

        /// <summary>
        /// Clears the password box and disables it, so GetControls will not treat the next update
        /// as a password change.
        /// </summary>
        private void HidePasswordFields()
        {
            tbxLogin_PasswordData.Enabled = false;
            tbxLogin_PasswordData.Text = string.Empty;
        }

        /// <summary>
        /// Checks the box text with the shared password-strength rule and turns the label red when
        /// it fails; GetControls adds the message.
        /// </summary>
        private bool IsPasswordOk()
        {
            if (!StringExtensions.IsPasswordStrong(tbxLogin_PasswordData.Text))
            {
                lblLogin_Password.ForeColor = Color.Red;
                return false;
            }

            return true;
        }

        private bool IsPinOk()
        {
            return Util.IsPinOk(tbxLogin_PasswordData.Text);
        }

        
        /// <summary>
        /// Any privilege other than "N" counts as an admin role, including super-admin and help
        /// desk. Case is ignored.
        /// </summary>
        private bool IsSelectedUserRoleAnAdmin()
        {
            return !radioUserRole.SelectedItem.Value.Equals("N", StringComparison.OrdinalIgnoreCase);
        }

        private bool IsSelectedUserRoleASuperAdmin()
        {
            return radioUserRole.SelectedItem.Value.Equals("S", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Fills the role list in a fixed order: super-admin, admin, help desk, none. Super-admin
        /// is selectable only by a super-admin; admin and none only by an admin or super-admin;
        /// help desk is never disabled. The target's current role is then selected, with a fallback
        /// to none.
        /// </summary>
        private static void PopulatePartnerUserRole(RadioButtonList listControl,
            AdminRoleEnum loggedInAdminRole,
            AdminRoleEnum currentUserRole)
        {
            listControl.Items.Clear();

            var superAdmin = new ListItem(
                SyleLioMessageUtility.GetHtmlEncodedSystemMessage("GEN_LabelSuperAdministratorRole"),
                SyleLioUserRoleUtility.ConvertAdminRoleToAdminPriv(AdminRoleEnum.SuperAdministratorRole));
            if (loggedInAdminRole != AdminRoleEnum.SuperAdministratorRole) superAdmin.Enabled = false;
            listControl.Items.Add(superAdmin);

            var admin = new ListItem(
                SyleLioMessageUtility.GetHtmlEncodedSystemMessage("GEN_LabelAdministratorRole"),
                SyleLioUserRoleUtility.ConvertAdminRoleToAdminPriv(AdminRoleEnum.AdministratorRole));
            listControl.Items.Add(admin);

            var helpdesk = new ListItem(
                SyleLioMessageUtility.GetHtmlEncodedSystemMessage("GEN_LabelHelpDeskRole"),
                SyleLioUserRoleUtility.ConvertAdminRoleToAdminPriv(AdminRoleEnum.HelpDesk));
            listControl.Items.Add(helpdesk);

            var none = new ListItem(
                SyleLioMessageUtility.GetHtmlEncodedSystemMessage("GEN_LabelNoAdministratorRole"),
                SyleLioUserRoleUtility.ConvertAdminRoleToAdminPriv(AdminRoleEnum.NoRole));
            listControl.Items.Add(none);

            if (loggedInAdminRole != AdminRoleEnum.AdministratorRole &&
                loggedInAdminRole != AdminRoleEnum.SuperAdministratorRole)
            {
                admin.Enabled = false;
                none.Enabled = false;
            }

            var noRoleIndex = -1;
            // Stops at the first item whose privilege value matches the target's role. For a help
            // desk target that is index 2, before the none item is reached.
            for (var index = 0; index < listControl.Items.Count; index++)
            {
                if (listControl.Items[index].Value ==
                    SyleLioUserRoleUtility.ConvertAdminRoleToAdminPriv(AdminRoleEnum.NoRole))
                    noRoleIndex = index;
                if (listControl.Items[index].Value ==
                    SyleLioUserRoleUtility.ConvertAdminRoleToAdminPriv(currentUserRole))
                {
                    listControl.SelectedIndex = index;
                    break;
                }
            }

            //
            // Not found?  Select 'No Administrator' role as a default
            if (listControl.SelectedIndex == -1) listControl.SelectedIndex = noRoleIndex;
        }

        /// <summary>
        /// Replaces a rejected PIN with a generated numeric PIN of the configured length, even when
        /// alphanumeric PINs are allowed.
        /// </summary>
        private void ResetBadPinField()
        {
            var pinLength = Util.GetVpnResetPinLength();
            tbxLogin_PasswordData.Text = Util.GenerateStrongNumericPassword(pinLength);
        }

        /// <summary>
        /// Fills the form from the loaded user and activation row; a null user or add mode sets up
        /// a blank form instead. Called from SetDataFields on the first request and after an
        /// insert.
        /// </summary>
        private void SetControls(Connection conn, TablePartnerUser partnerUser, TablePartnerUserSSOActivation partnerUserSsoActivation)
        {
            // Hide the Login PIN Reset button if auth type is Active Directory
            // because pin/PW can't be reset in the Active Directory
            btlVpnPinRest.Visible = true;
            // Hidden for a new user and whenever directory authentication is configured.
            // SetPasswordLabel and SetPageTitle also set this button's visibility, and the call
            // that runs last decides it.
            if (m_ospSession.DirAuthType != AuthenticationDirectorySettingType.None || !IsUpdate)
            {
                btlVpnPinRest.Visible = false;
            }

            // Blank form: the role list defaults to none, a credential is generated if the box is
            // empty, and the time zone defaults to the partner's.
            if (!IsUpdate || partnerUser == null)
            {
                PopulatePartnerUserRole(radioUserRole, SyleLioUserRoleUtility.GetAdminRole(m_ospSession.CurrentUser),
                    AdminRoleEnum.NoRole);
                // Existing text is kept so a regenerated form does not replace a value already in
                // the box.
                if (tbxLogin_PasswordData.Text.IsNullOrEmpty()) SetPasswordField();

                //
                // Time Zone
                //
                var partnerTimeZone = Util.GetPartnerTimeZone(conn, _partnerId);
                ddlTimeZone.PopulateTimeZone(partnerTimeZone);

                //
                // Mobile sso
                //
                ddlSSOMobileSecureSSOOptions.PopulateSsoSecureMobileOption("-1");

                //
                // Labels
                //
                if (Util.IsVpnResetPinAllowed()) lblLogin_Password.Text = GetSystemMessage("frmTitlePartnerUserDetailAdd_aspxLabelLoginPin");

                // SMS and voice tests need a saved user, so they are hidden until the user exists.
                btlTestSms.Visible = false;
                btlTestCall.Visible = false;

                ddlStatus.SelectedIndex = 0;

                return;
            }

            // The signed-in user's role decides which options are enabled; the edited user's role
            // decides which is selected.
            PopulatePartnerUserRole(radioUserRole, SyleLioUserRoleUtility.GetAdminRole(m_ospSession.CurrentUser),
                SyleLioUserRoleUtility.GetAdminRole(partnerUser));

            // Falls back to the partner's default zone when the user has none.
            if (!string.IsNullOrEmpty(partnerUser.TimeZone))
            {
                ddlTimeZone.PopulateTimeZone(partnerUser.TimeZone);
            }
            else
            {
                var defaultTimeZone = Util.GetPartnerTimeZone(conn, partnerUser.PartnerId);
                ddlTimeZone.PopulateTimeZone(defaultTimeZone);
            }

            // The stored password is never shown; the box stays empty and disabled until a new
            // password is generated or the role changes.
            tbxLogin_PasswordData.Text = string.Empty;
            tbxLogin_PasswordData.Enabled = false;
            tbxLogin_NameData.Text = partnerUser.LoginName;

            if (!string.IsNullOrEmpty(partnerUser.FirstName)) tbxFirst_NameData.Text = partnerUser.FirstName;
            if (!string.IsNullOrEmpty(partnerUser.LastName)) tbxLast_NameData.Text = partnerUser.LastName;
            if (!string.IsNullOrEmpty(partnerUser.Email)) tbxPrimaryEmail.Text = partnerUser.Email;

            // The alternate email lives in its own table; a record Id above zero means one is
            // stored.
            var alternateEmail = new SyleLioClassLib.AuthServerAPI.Database.Interfaces.PartnerUser.InterfacePartnerUserEmail();
            alternateEmail.Load(partnerUser.Id);
            tbxAlternateEmail.Text = alternateEmail.Id > 0 ? alternateEmail.EmailAddress : string.Empty;

            btlSendLoginEmail.Visible = !tbxPrimaryEmail.Text.IsNullOrEmpty() ||
                                        !tbxAlternateEmail.Text.IsNullOrEmpty();

            btlTestSms.Visible = true;
            btlTestCall.Visible = true;

            if (!string.IsNullOrEmpty(partnerUser.CellPhone))
                tbxCellPhone.Text = partnerUser.CellPhoneNumber?.Display ?? partnerUser.CellPhone;

            ddlStatus.SelectedIndex = partnerUser.DisabledDate.HasValue ? 1 : 0;
            SetStatusDisabledText(partnerUser);
            SetUserAddedOnDateText(partnerUser);
            SetFailedUsernamePasswordLoginAttempts(partnerUser);

            //
            // mobile sso
            //
            ddlSSOMobileSecureSSOOptions.PopulateSsoSecureMobileOption(partnerUserSsoActivation?.SecureSSOOption.ToString());
            // The federation name defaults to the login name when the activation row has no SSO
            // name.
            tbxSSOFederationName.Text = (partnerUserSsoActivation != null && !partnerUserSsoActivation.SSOName.IsNullOrEmpty()) ? partnerUserSsoActivation.SSOName : partnerUser.LoginName;
            if (partnerUserSsoActivation != null)
            {
                // The reset button and activation date appear only once the mobile app has been
                // provisioned.
                if (partnerUserSsoActivation.ProvisionDate.HasValue)
                {
                    //
                    // show reset button
                    //
                    btlReset.Visible = true;

                    tbxSSOMobileDateActivated.Text = partnerUserSsoActivation.ProvisionDate.Value.ConvertServerTimeToLocalTime(m_ospSession.TimeZone).ToString(CultureInfo.CurrentCulture);
                }
            }
            if (partnerUserSsoActivation != null) tbxSSOMobileActivationCode.Text = partnerUserSsoActivation.UniqueId;

            // Bypass MFA checkbox - only show for regular users, restrict to super-admin/admin users
            chkboxBypassMFA.Checked = partnerUser.BypassMFA.ToBoolean();
            // The checkbox is enabled or cleared from the user's stored privilege;
            // SetBypassMfaEnabled unchecks it when that privilege is not "N".
            SetBypassMfaEnabled(partnerUser.AdminPrivilege);

            // VIP checkbox - always visible, restricted to super-admin/admin users
            chkboxVIP.Checked = partnerUser.VIP.ToBoolean();
            SetVipEnabled();

            //
            // Set Pin value
            //
            SetPasswordLabel();
        }

        /// <summary>
        /// Loads the user and fills the form. -1 sets up a blank add form. Otherwise the user is
        /// fetched, partner access is checked, a missing activation row is created, and then the
        /// controls, template list, reset notice and header are set. Failures show as form errors.
        /// </summary>
        private void SetDataFields(int partnerUserId)
        {
            var conn = new Connection();
            var iPartnerUser = new InterfacePartnerUser();
            var iPartnerUserSsoActivation = new InterfacePartnerUserSsoActivation();
            var iPartnerSettings = new InterfacePartnerSettings();

            try
            {
                if (conn.Connect())
                {
                    conn.OpenConnection();

                    iPartnerSettings.GetKeyProviderInfo(conn, _partnerId);

                    if (partnerUserId == -1)
                    {
                        SetControls(conn, null, null);
                        return;
                    }

                    var partnerUser = iPartnerUser.GetPartnerUser(conn, partnerUserId);

                    if (partnerUser != null)
                    {
                        // A non-super-admin may only open users of their own partner. Anything
                        // else is audited as a role violation and sent to the home page.
                        if (!SyleLioUserRoleUtility.IsUserSuperAdmin(m_ospSession.CurrentUser) && partnerUser.PartnerId != _partnerId)
                        {
                            WriteRoleViolationAudit(GetType().Name, "invalid request");
                            Response.Redirect("home.aspx", true);
                            return;
                        }

                        // The new-password button is hidden when the edited user has the same
                        // admin role as the signed-in user but is someone else; for example, an
                        // admin viewing another admin cannot generate that admin's password here.
                        btnNewPassword.Visible = true;
                        // Do not allow super-admin/admin reset their own password from here
                        // use my profile menu instead
                        if (SyleLioUserRoleUtility.GetAdminRole(m_ospSession.CurrentUser) ==
                            SyleLioUserRoleUtility.GetAdminRole(partnerUser)
                            && m_ospSession.CurrentUser.Id != partnerUser.Id)
                            btnNewPassword.Visible = false;

                        //
                        // Lookup partner user sso activation
                        //
                        var partnerUserSsoActivation = iPartnerUserSsoActivation.GetPartnerUseSsoActivationByPartnerUserId(conn, partnerUser.PartnerId, partnerUser.Id);
                        // Creates the activation row on first view so the reset, save and edit
                        // handlers can assume it exists.
                        if (partnerUserSsoActivation == null)
                        {
                            //
                            // save in table
                            partnerUserSsoActivation = new TablePartnerUserSSOActivation
                            {
                                SSOName = partnerUser.LoginName,
                                PartnerUserId = partnerUser.Id,
                                PartnerId = partnerUser.PartnerId
                            };

                            if (!iPartnerUserSsoActivation.InsertPartnerUserSsoActivation(conn, partnerUserSsoActivation))
                            {
                                DisplayFormErrorMsg(iPartnerUserSsoActivation.GetLastError(), Color.Red, phErrorMsgBoxLocal);
                                return;
                            }
                        }

                        SetControls(conn, partnerUser, partnerUserSsoActivation);
                        LoadEnrollTemplateDropdown(conn, partnerUser.PartnerId);

                        // The notice appears when the stored password equals the reset marker set
                        // by the PIN reset handler.
                        if (partnerUser.LoginPassword.Equals(InterfacePartnerUser.PartnerUserPassword.Reset))
                            DisplayFormErrorMsg(
                                GetSystemMessage(
                                    "frmTitlePartnerUserDetailUpdate_aspxMsgVpnPasswordRetIsActive"),
                                Color.White, phErrorMsgBoxLocal);

                        SetPageHeader(partnerUser);
                    }
                    else
                    {
                        DisplayFormErrorMsg(
                            GetSystemMessage("frmTitlePartnerUserDetailUpdate_aspxLabelUserNotFound"), Color.Red,
                            phErrorMsgBoxLocal);
                    }
                }
                else
                {
                    DisplayFormErrorMsg(conn.GetLastError(), Color.Red, phErrorMsgBoxLocal);
                }
            }
            catch (Exception ex)
            {
                DisplayFormErrorMsg(ex.Message, Color.Red, phErrorMsgBoxLocal);
            }
            finally
            {
                conn.CloseConnection();
            }
        }

        /// <summary>
        /// Uses the combined first and last name. If that is empty or whitespace and a login name
        /// exists, the login name goes into the "%1" of the header text.
        /// </summary>
        private void SetPageHeader(TablePartnerUser partnerUser)
        {
            //
            // Make sure first/last name used if they exist
            var fullname = Util.CreateFullUserName(partnerUser.FirstName, partnerUser.LastName, " ");
            if (string.IsNullOrEmpty(fullname.Trim()) && !string.IsNullOrEmpty(partnerUser.LoginName))
                fullname = partnerUser.LoginName;

            lblPageHeader.Text = GetSystemMessage("frmTitlePartnerUserDetailUpdate_aspxLabelUpdateUser")
                .Replace("%1", fullname);
        }

        /// <summary>
        /// Chooses add or edit captions, title, navigation tab and button visibility from IsUpdate.
        /// It runs at the end of most requests, so its visibility settings override earlier ones.
        /// </summary>
        private void SetPageTitle()
        {
            lblGroupHeaderUser.Text = GetSystemMessage("GEN_LabelDevices");

            if (IsUpdate)
            {
                Title = GetSystemMessage("frmTitlePrefix") + " :: " +
                        GetSystemMessage("frmTitlePartnerUserDetailUpdate_aspx");
                hplNew.Text = GetSystemMessage("GEN_LabelNewToken");
                btnAction.Text = GetSystemMessage("GEN_ButtonUpdate");
                hplNew.Visible = true;
                hplNewUser.Visible = true;

                btlSendLoginEmail.Visible = true;
                btlVpnPinRest.Visible = true;
                btlSave.Text = GetSystemMessage("GEN_ButtonUpdate");

                SetCurrentTab(NavigationTabs.m_PartnerUserTab, NavigationTabs.m_PartnerUserTabUpdate);
            }
            else
            {
                //
                // editing new user - allow them to changed password
                //
                tbxLogin_PasswordData.Enabled = true;
                btnAction.Text = GetSystemMessage("GEN_ButtonAdd");

                Title = GetSystemMessage("frmTitlePrefix") + " :: " + GetSystemMessage("frmTitlePartnerUserDetailAdd_aspx");
                lblPageHeader.Text = GetSystemMessage("frmTitlePartnerUserDetailAdd_aspx");
                hplNew.Visible = false;
                btlSendLoginEmail.Visible = false;
                btlVpnPinRest.Visible = false;

                btlSave.Text = GetSystemMessage("GEN_ButtonAdd");

                SetCurrentTab(NavigationTabs.m_PartnerUserTab, NavigationTabs.m_PartnerUserTabNew);
                hplNewUser.Visible = false;
            }
        }

        /// <summary>
        /// Puts a generated credential in the password box and enables it. A regular user gets a
        /// PIN of the configured length, alphanumeric or numeric as configured, when PIN reset is
        /// allowed; otherwise a 15-character password is generated.
        /// </summary>
        private void SetPasswordField()
        {
            if (Util.IsVpnResetPinAllowed() && !IsSelectedUserRoleAnAdmin())
            {
                //
                // Set Pin value
                var pinLength = Util.GetVpnResetPinLength();
                tbxLogin_PasswordData.Text = Util.GetVpnResetPinAllowAlpha()
                    ? Util.GenerateStrongPassword(pinLength, false)
                    : Util.GenerateStrongNumericPassword(pinLength);
            }
            else
            {
                //
                // Set password value
                tbxLogin_PasswordData.Text =
                    Util.GenerateStrongPassword(15, true);
            }

            tbxLogin_PasswordData.Enabled = true;
        }


        /// <summary>
        /// Password label and no PIN reset button when PIN reset is disabled or the selected role
        /// is an admin role ("S" already passes the admin test); otherwise PIN label and reset
        /// button.
        /// </summary>
        private void SetPasswordLabel()
        {
            if ((Util.IsVpnResetPinAllowed() && (IsSelectedUserRoleAnAdmin() || IsSelectedUserRoleASuperAdmin()))
                || !Util.IsVpnResetPinAllowed())
            {
                //
                // Set password
                lblLogin_Password.Text = GetSystemMessage("frmTitlePartnerUserDetailAdd_aspxLabelLoginPassword");
                btlVpnPinRest.Visible = false;
            }
            else
            {
                //
                // Set Pin value
                lblLogin_Password.Text = GetSystemMessage("frmTitlePartnerUserDetailAdd_aspxLabelLoginPin");
                btlVpnPinRest.Visible = true;
            }

            // In add mode the generated value is redone to match the label just chosen.
            if (!IsUpdate) SetPasswordField();
        }

        /// <summary>
        /// The disabled-date label and box are shown only while the user has a disabled date,
        /// converted to the session time zone.
        /// </summary>
        private void SetStatusDisabledText(TablePartnerUser partnerUser)
        {
            tbxDisabledDate_Data.Visible = partnerUser.DisabledDate.HasValue;
            lblDisabledDate.Visible = partnerUser.DisabledDate.HasValue;

            if (partnerUser.DisabledDate.HasValue)
                tbxDisabledDate_Data.Text = partnerUser.DisabledDate.Value.ConvertServerTimeToLocalTime(m_ospSession.TimeZone)
                    .ToString(CultureInfo.CurrentCulture);
        }

        private void SetUserAddedOnDateText(TablePartnerUser partnerUser)
        {
            if (partnerUser.CreatedDate.HasValue)
            {
                tbxUserAddedOnDate.Text = partnerUser.CreatedDate.Value.ConvertServerTimeToLocalTime(m_ospSession.TimeZone).ToString(CultureInfo.CurrentCulture);
            }
        }

        /// <summary>
        /// Shows the counter. The reset button appears only when the count is above zero and the
        /// signed-in user is an admin or super-admin; for example, 3 attempts seen by a help desk
        /// user shows the count with no reset button.
        /// </summary>
        private void SetFailedUsernamePasswordLoginAttempts(TablePartnerUser partnerUser)
        {
            tbxFailedUsernamePasswordLoginAttempts.Text = partnerUser.FailedUsernamePasswordLoginAttempts.ToString();
            btlResetFailedLoginAttempts.Visible = partnerUser.FailedUsernamePasswordLoginAttempts > 0 &&
                                                (SyleLioUserRoleUtility.IsUserSuperAdmin(m_ospSession.CurrentUser) ||
                                                 SyleLioUserRoleUtility.IsUserAdmin(m_ospSession.CurrentUser));

            // Show the failed login attempts row only when editing existing user
            trFailedLoginAttempts.Visible = IsUpdate;
        }

        /// <summary>
        /// Clears the failed username/password counter for the edited user, updates the form to 0,
        /// hides the button and writes an audit record. The fallback text is used when the message
        /// key returns empty.
        /// </summary>
        protected void btlResetFailedLoginAttempts_Click(object sender, EventArgs e)
        {
            var conn = new Connection();
            var iPartnerUser = new InterfacePartnerUser();

            try
            {
                if (conn.Connect())
                {
                    conn.OpenConnection();

                    if (_id != -1)
                    {
                        var partnerUser = iPartnerUser.GetPartnerUser(conn, _id);
                        if (partnerUser == null)
                        {
                            DisplayFormErrorMsg(iPartnerUser.GetLastError(), Color.Red, phErrorMsgBoxLocal);
                        }
                        else
                        {
                            iPartnerUser.ResetFailedUsernamePasswordAttempts(conn, partnerUser);
                            var message = GetSystemMessage("frmTitlePartnerUserDetailUpdate_aspxMsgFailedLoginAttemptsReset");
                            if (string.IsNullOrEmpty(message))
                            {
                                message = "Failed username/password login attempts counter has been reset.";
                            }
                            tbxFailedUsernamePasswordLoginAttempts.Text = "0";
                            btlResetFailedLoginAttempts.Visible = false;
                            DisplayFormErrorMsg(message, Color.Green, phErrorMsgBoxLocal);

                            // Write audit record
                            WriteModifiedObjectAuditRecord(conn, _partnerId,
                                AuditResultCode.Success, AuditSeverity.Information,
                                AuditObjectType.PartnerUser, AuditObjectAction.Update,
                                partnerUser.LoginName, message);
                        }
                    }
                }
                else
                {
                    DisplayFormErrorMsg(conn.GetLastError(), Color.Red, phErrorMsgBoxLocal);
                }
            }
            catch (Exception ex)
            {
                DisplayFormErrorMsg(ex.Message, Color.Red, phErrorMsgBoxLocal);
            }
            finally
            {
                conn.CloseConnection();
            }

            SetPageTitle();
        }

        /// <summary>
        /// VIP can be changed by admins and super-admins. The checkbox stays visible for everyone
        /// else but disabled.
        /// </summary>
        private void SetVipEnabled()
        {
            //
            // Only users with isUserSuperAdmin or isUserAdmin privileges can modify VIP status
            //
            var canModifyVipStatus = SyleLioUserRoleUtility.IsUserSuperAdmin(m_ospSession.CurrentUser) ||
                                      SyleLioUserRoleUtility.IsUserAdmin(m_ospSession.CurrentUser);

            chkboxVIP.Enabled = canModifyVipStatus;
        }

        /// <summary>
        /// Sends a test SMS or voice call to the number typed in the form, not the stored one. The
        /// number must parse with "US" as the default region. A failure shows a form error and
        /// writes an audit record that includes the service's error text.
        /// </summary>
        private void TestMobile(SendOtpDeliveryMethod deliveryMethod, string message)
        {
            var conn = new Connection();
            var iPartnerUser = new InterfacePartnerUser();
            var iPartner = new InterfacePartner();

            try
            {
                if (!string.IsNullOrEmpty(tbxCellPhone.Text))
                {
                    // TryCreate returns a tuple whose second item is the parse error; a non-null
                    // error rejects the number before any database work.
                    if (PhoneNumber.TryCreate(tbxCellPhone.Text, "US").Item2 != null)
                    {
                        lblCellPhone.ForeColor = Color.Red;
                        DisplayFormErrorMsg(GetSystemMessage("frmTitlePartnerUserDetailUpdate_aspxMsgInvalidCellPhone"), Color.Red, phErrorMsgBoxLocal);

                        return;
                    }
                }
                else
                {
                    lblCellPhone.ForeColor = Color.Red;
                    DisplayFormErrorMsg(GetSystemMessage("frmTitlePartnerUserDetailUpdate_aspxMsgInvalidCellPhone"), Color.Red, phErrorMsgBoxLocal);

                    return;
                }

                if (!conn.Connect())
                {
                    DisplayFormErrorMsg(conn.GetLastError(), Color.Red, phErrorMsgBoxLocal);
                    return;
                }

                conn.OpenConnection();

                var partnerUser = iPartnerUser.GetPartnerUser(conn, _id);
                if (partnerUser == null)
                {
                    DisplayFormErrorMsg(iPartnerUser.GetLastError(), Color.Red, phErrorMsgBoxLocal);
                    return;
                }

                var partner = iPartner.GetPartner(conn, partnerUser.PartnerId);
                if (partner == null)
                {
                    DisplayFormErrorMsg(iPartner.GetLastError(), Color.Red, phErrorMsgBoxLocal);
                    return;
                }

                // The API object is flagged as an admin request and carries the caller's IP data
                // for the send.
                var syleLioAid = new SyleLioClassLib.AuthServerApi
                {
                    AdminAuthRequest = true,
                    IpAddressData = GetIpAddressData()
                };

                if (!syleLioAid.TestSendSms(conn, partner, partnerUser, message, tbxCellPhone.Text, deliveryMethod))
                {
                    // Voice and SMS failures use different message keys; the displayed text leaves
                    // out the service's detail, which is appended only for the audit.
                    var failureMessage = GetSystemMessage(deliveryMethod ==SendOtpDeliveryMethod.Voice
                        ? "frmTitlePartnerUserDetailUpdate_aspxMsgMobileTestSendError"
                        : "frmTitlePartnerUserDetailUpdate_aspxMsgMobileTestSendSmsError");

                    DisplayFormErrorMsg(failureMessage, Color.Red, phErrorMsgBoxLocal);

                    failureMessage += syleLioAid.ErrorMsg;
                    WriteAuditRecord(AuditAction.SendOTP, AuditResultCode.SMSSendError, AuditSeverity.Information,
                        failureMessage,
                        m_ospSession.CurrentUser);
                    return;
                }

                // "%1" becomes "call" or "sms message" and "%2" the number as typed.
                var orderedSmsMessage = GetSystemMessage("frmTitlePartnerUserDetailUpdate_aspxMsgMobileTestSendSuccess")
                    .Replace("%1", deliveryMethod == SendOtpDeliveryMethod.Voice ? "call" : "sms message")
                    .Replace("%2", tbxCellPhone.Text);

                DisplayFormErrorMsg(orderedSmsMessage, Color.Green, phErrorMsgBoxLocal);
            }
            catch (Exception ex)
            {
                DisplayFormErrorMsg(ex.Message, Color.Red, phErrorMsgBoxLocal);
            }
            finally
            {
                conn.CloseConnection();
            }
        }

        /// <summary>
        /// Validates the form and copies it into partnerUser and partnerUserSsoActivation, changing
        /// both in place. It returns true on any error. Error texts and colours go into items and
        /// colors at matching positions, and a change summary goes into auditDetail. Checks
        /// continue after a failure so every problem is reported together.
        /// </summary>
        private bool GetControls(Connection conn, TablePartnerUser partnerUser, TablePartnerUserSSOActivation partnerUserSsoActivation, KeyManagement keyManager, out ArrayList items, out ArrayList colors, out string auditDetail)
        {
            #region Local Variables

            var isError = false;
            items = new ArrayList();
            colors = new ArrayList();
            var builder = new StringBuilder();


            #endregion

            #region Login Name

            //
            // Validate input
            //
            if (tbxLogin_NameData.Text.Trim().IsNullOrEmpty())
            {
                lblLogin_Name.ForeColor = Color.Red;
                items.Add(GetSystemMessage("frmTitlePartnerUserDetailUpdate_aspxMsgInvalidUsername"));
                colors.Add(Color.Red);
                isError = true;
            }
            else
            {
                // Names starting with "-" or "+" are rejected before the in-use lookup.
                if (!string.IsNullOrEmpty(tbxLogin_NameData.Text) &&
                    (tbxLogin_NameData.Text.StartsWith("-") || tbxLogin_NameData.Text.StartsWith("+")))
                {
                    lblLogin_Name.ForeColor = Color.Red;
                    items.Add(GetSystemMessage("frmTitlePartnerUserDetailUpdate_aspxMsgInvalidUsernameStartCharacters"));
                    colors.Add(Color.Red);
                    isError = true;
                }
                else
                {
                    //
                    // Check if username is in use
                    //
                    var iPartnerUser = new InterfacePartnerUser();
                    // The name is set on the record before the in-use check so the lookup sees the
                    // candidate name. The check uses the untrimmed text; trimming happens just
                    // after.
                    partnerUser.LoginName = tbxLogin_NameData.Text;
                    if (iPartnerUser.IsUserNameInUse(conn, partnerUser))
                    {
                        lblLogin_Name.ForeColor = Color.Red;
                        items.Add(GetSystemMessage("frmTitlePartnerUserDetailUpdate_aspxMsgUsernameInUse")
                            .Replace("%1", tbxLogin_NameData.Text));
                        colors.Add(Color.Red);
                        isError = true;
                    }
                }
            }

            tbxLogin_NameData.Text = tbxLogin_NameData.Text.Trim();
            partnerUser.LoginName = tbxLogin_NameData.Text;
            builder.Append(FormatAuditModificationChangeItem(lblLogin_Name.Text, tbxLogin_NameData.Text));

            #endregion

            #region First/Last Name

            partnerUser.FirstName = tbxFirst_NameData.Text;
            partnerUser.LastName = tbxLast_NameData.Text;

            builder.Append(FormatAuditModificationChangeItem(lblFirst_Name.Text, tbxFirst_NameData.Text));
            builder.Append(FormatAuditModificationChangeItem(lblLast_Name.Text, tbxLast_NameData.Text));

            #endregion

            #region Password Fields

            //
            // Login Password
            //
            var isPasswordBoxEnabled = tbxLogin_PasswordData.Enabled;
            // A password is processed for a new user, or on update only when the box was enabled
            // by the new-password button or a role change.
            if (!IsUpdate || isPasswordBoxEnabled) // newly entered user.  Must have a password
            {
                //
                // Check if Useing PIN or Password
                if (Util.IsVpnResetPinAllowed() && !IsSelectedUserRoleAnAdmin())
                {
                    if (!IsPinOk())
                    {
                        // A rejected PIN is replaced so the admin sees a valid value on the
                        // returned form; the message names the required length, using the
                        // alphanumeric wording when letters are allowed.
                        ResetBadPinField();

                        var requiredPinLength = Util.GetVpnResetPinLength();
                        var message = GetSystemMessage("frmTitlePartnerUserDetailUpdate_aspxMsgInvalidPin")
                            .Replace("%1", requiredPinLength.ToString());

                        if (Util.GetVpnResetPinAllowAlpha())
                            message = GetSystemMessage("frmTitlePartnerUserDetailUpdate_aspxMsgInvalidAlphaPin")
                                .Replace("%1", requiredPinLength.ToString());

                        items.Add(message);
                        colors.Add(Color.Red);
                        isError = true;
                    }
                }
                else
                {
                    if (!IsPasswordOk())
                    {
                        items.Add(GetSystemMessage("frmTitlePartnerUserDetailUpdate_aspxMsgSmallPasssword"));
                        colors.Add(Color.Red);
                        isError = true;
                    }
                }


                // The audit records only that a credential was set, never its value.
                builder.Append(FormatAuditModificationChangeItem(lblLogin_Password.Text, "set"));

                var generatedPassword = tbxLogin_PasswordData.Text;

                // The text is encrypted to Base64 for local or remote key providers; for None or
                // other values it is stored as typed. keyManager must be non-null here, which
                // btnAction_Click provides in both modes.
                switch (keyManager.KeyProvider)
                {
                    case KeyManagementProviderEnum.Local:
                        generatedPassword = keyManager.LocalEncVariableStringDataToBase64(tbxLogin_PasswordData.Text);
                        break;
                    case KeyManagementProviderEnum.AzureManagedHsm:
                    case KeyManagementProviderEnum.AwsKeyManagementService:
                    case KeyManagementProviderEnum.FortanixDsm:
                    case KeyManagementProviderEnum.BlackBerryDsm:
                    case KeyManagementProviderEnum.SafeNetDsm:
                    case KeyManagementProviderEnum.AwsCloudHsm:
                    case KeyManagementProviderEnum.RemoteApi:
                        generatedPassword = keyManager.RemoteEncVariableStringDataToBase64(tbxLogin_PasswordData.Text);
                        break;
                    default:
                        break;
                }

                partnerUser.LoginPassword = generatedPassword;

                //
                // reset the expiration time
                //
                var iPartnerSettings = new InterfacePartnerSettings();
                // Partner settings fall back to defaults. If they have an expiry, the date is
                // counted from the server's local clock; for example 90 days sets expiry to now
                // plus 90 days.
                var partnerSettings = iPartnerSettings.FindPartnerSettingsByPartnerId(conn, partnerUser.PartnerId) ??
                                      iPartnerSettings.GetDefaultSettings();

                //
                // if there is an expiration
                if (partnerSettings.PasswordExpirationDays.HasValue)
                    partnerUser.PasswordExpirationDate = DateTime.Now.AddDays(partnerSettings.PasswordExpirationDays.Value);
            }

            #endregion

            #region Time Zone

            // The session time zone is changed whenever the edited user belongs to the signed-in
            // user's partner.
            partnerUser.TimeZone = ddlTimeZone.SelectedValue;
            //
            // Update current sessions timezone
            if (partnerUser.PartnerId == m_ospSession.CurrentUser.PartnerId)
                m_ospSession.TimeZone = ddlTimeZone.SelectedValue;

            #endregion

            #region Email Fields

            //
            // Check for valid emails
            // Email Address
            //
            if (IsSelectedUserRoleAnAdmin() && tbxPrimaryEmail.Text.IsNullOrEmpty())
            {
                lblPrimaryEmail.ForeColor = Color.Red;
                items.Add(GetSystemMessage("frmTitlePartnerUserDetailUpdate_aspxMsgNoAdminEmail"));
                colors.Add(Color.Red);
                isError = true;
            }

            if (!string.IsNullOrEmpty(tbxPrimaryEmail.Text))
            {
                // Lowercased and stripped of spaces before validation, and written back to the box
                // so the admin sees the stored form.
                tbxPrimaryEmail.Text = tbxPrimaryEmail.Text.ToLower().Replace(" ", "");
                if (!StringExtensions.IsEmailValid(tbxPrimaryEmail.Text))
                {
                    lblPrimaryEmail.ForeColor = Color.Red;
                    items.Add(GetSystemMessage("frmTitlePartnerUserDetailUpdate_aspxMsgInvalidEmail"));
                    colors.Add(Color.Red);
                    isError = true;
                }
            }


            if (!string.IsNullOrEmpty(tbxAlternateEmail.Text))
            {
                tbxAlternateEmail.Text = tbxAlternateEmail.Text.ToLower().Replace(" ", "");
                if (!StringExtensions.IsEmailValid(tbxAlternateEmail.Text))
                {
                    lblAlternateEmail.ForeColor = Color.Red;
                    items.Add(GetSystemMessage("frmTitlePartnerUserDetailUpdate_aspxMsgInvalidEmail"));
                    colors.Add(Color.Red);
                    isError = true;
                }
            }

            partnerUser.Email = tbxPrimaryEmail.Text.TrimEnd();

            builder.Append(FormatAuditModificationChangeItem(lblPrimaryEmail.Text, partnerUser.Email));
            builder.Append(FormatAuditModificationChangeItem(lblAlternateEmail.Text, tbxAlternateEmail.Text));

            #endregion

            #region Cell Phone

            //
            // Check for valid cell phone number format
            // Cell Phone
            //

            if (!string.IsNullOrEmpty(tbxCellPhone.Text))
            {
                // A valid number is stored in E.164 form; an empty box clears the stored number.
                var (phone, error, _) = PhoneNumber.TryCreate(tbxCellPhone.Text, "US");
                if (error != null)
                {
                    lblCellPhone.ForeColor = Color.Red;
                    items.Add(GetSystemMessage("frmTitlePartnerUserDetailUpdate_aspxMsgInvalidCellPhone"));
                    colors.Add(Color.Red);
                    isError = true;
                }
                else
                {
                    //
                    // Format as E.164
                    partnerUser.CellPhone = phone.E164;
                }
            }
            else
            {
                partnerUser.CellPhone = string.Empty;
            }

            #endregion

            #region User Status

            //
            // Preserve disabled and admin states
            //

            // Get current state before changes
            var oldDisabledDate = partnerUser.DisabledDate;
            var wasDisabled = oldDisabledDate.HasValue;
            var isNowEnabled = ddlStatus.SelectedIndex == 0;

            partnerUser.DisabledDate = ddlStatus.SelectedIndex == 1
                ? (DateTime?)DateTime.Now
                : null;

            // Reset failed login attempts when unlocking account
            if (isNowEnabled && wasDisabled && partnerUser.FailedUsernamePasswordLoginAttempts > 0)
            {
                partnerUser.FailedUsernamePasswordLoginAttempts = 0;
                builder.Append(FormatAuditModificationChangeItem("Failed Login Attempts", "reset to 0 (user re-enabled)"));
            }

            // The privilege comes from the selected role; the separate super-admin flag is always
            // written as "N".
            partnerUser.AdminPrivilege = radioUserRole.SelectedItem.Value;
            partnerUser.SuperAdminPrivilege = "N";

            builder.Append(FormatAuditModificationChangeItem(lblCellPhone.Text, tbxCellPhone.Text.TrimEnd()));
            builder.Append(FormatAuditModificationChangeItem(
                GetSystemMessage("frmTitleDeviceDetail_aspxLabelStatus"),
                !partnerUser.DisabledDate.HasValue ? "enabled" : "disabled"));
            builder.Append(
                FormatAuditModificationChangeItem(lblpdivUserPriviledges.Text, radioUserRole.SelectedItem.Text));

            //
            // Bypass MFA - only allowed for regular users
            //
            if (SyleLioUserRoleUtility.GetAdminRole(partnerUser) == AdminRoleEnum.NoRole)
            {
                partnerUser.BypassMFA = chkboxBypassMFA.Checked ? (short)1 : (short)0;
            }
            else
            {
                //
                // Not a regular user - ignore checkbox value
                chkboxBypassMFA.Checked = false;
            }
            builder.Append(FormatAuditModificationChangeItem(lblBypassMFA.Text, chkboxBypassMFA.Checked));

            //
            // VIP - always visible, can only be changed by superAdmin or admin users
            //
            partnerUser.VIP = chkboxVIP.Checked ? (short)1 : (short)0;
            builder.Append(FormatAuditModificationChangeItem(lblVIP.Text, chkboxVIP.Checked));

            //
            // mobile sso
            //
            partnerUserSsoActivation.SecureSSOOption = ddlSSOMobileSecureSSOOptions.SelectedValue.ToInt32();
            partnerUserSsoActivation.SSOName = !tbxSSOFederationName.Text.IsNullOrEmpty() ? tbxSSOFederationName.Text : partnerUser.LoginName;

            builder.Append(FormatAuditModificationChangeItem(lblSSOMobileSecureSSOOptions.Text, ddlSSOMobileSecureSSOOptions.SelectedItem.Text));
            builder.Append(FormatAuditModificationChangeItem(lblSSOFederationName.Text, partnerUserSsoActivation.SSOName));

            auditDetail = builder.ToString();

            #endregion

            return isError;
        }

        /// <summary>
        /// Syncs the alternate email with the text box. No record and text means add, a record and
        /// empty text means delete, a record and text means update, and no record with empty text
        /// does nothing.
        /// </summary>
        private void UpdateAlternateEmail(int partnerUserId)
        {
            var iUserAlternateEmail = new SyleLioClassLib.AuthServerAPI.Database.Interfaces.PartnerUser.InterfacePartnerUserEmail();
            iUserAlternateEmail.Load(partnerUserId);

            string alternateEmail = tbxAlternateEmail.Text.Trim();

            if (iUserAlternateEmail.Id == 0 && !alternateEmail.IsNullOrEmpty())
            {
                iUserAlternateEmail.Add(partnerUserId, alternateEmail);
            }
            else if (iUserAlternateEmail.Id > 0)
            {
                if (alternateEmail.IsNullOrEmpty())
                {
                    iUserAlternateEmail.Delete(iUserAlternateEmail.Id);
                }
                else
                {
                    iUserAlternateEmail.Update(iUserAlternateEmail.Id, alternateEmail);
                }
            }
        }

        /// <summary>
        /// Sends an enrollment notification email to newly created user.
        /// </summary>
        /// <param name="conn">Database connection</param>
        /// <param name="partnerUser">The newly created partner user</param>
        private void SendEnrollmentNotification(Connection conn, TablePartnerUser partnerUser)
        {
            try
            {
                // Check if partner user has an email address
                if (partnerUser == null || string.IsNullOrEmpty(partnerUser.Email))
{
                    return;
                }

                // Get partner settings
                var iPartnerSettings = new InterfacePartnerSettings();
                var partnerSettings = iPartnerSettings.FindPartnerSettingsByPartnerId(conn, partnerUser.PartnerId);

                if (partnerSettings == null)
{
                    return;
                }

                var iPartnerUser = new InterfacePartnerUser();
                var qrCodeUrl = string.Empty;
                var errMsg = string.Empty;
                var ipAddressData = GetIpAddressData();
                var selectedTemplate = ddlEnrollTemplate.SelectedValue;
                var templateName = string.IsNullOrEmpty(selectedTemplate) ? null : selectedTemplate;

                // Sends the Enrollment template, or the named template picked in the drop-down,
                // with a blank device.
                if (!iPartnerUser.SendActivationEmail(conn, partnerUser, partnerSettings, new TableDevice(),
                    NotificationTemplateEnum.Enrollment, false,
                    ipAddressData, ref qrCodeUrl, ref errMsg, templateName))
{
                    // Uses the localized failure text when the key exists; otherwise the built-in
                    // text plus the send error.
                    DisplayFormErrorMsg(GetSystemMessage("frmTitlePartnerUserDetailUpdate_aspxMsgEnrollEmailFailed").IsNullOrEmpty()
                        ? "Enrollment notification email failed: " + errMsg
                        : GetSystemMessage("frmTitlePartnerUserDetailUpdate_aspxMsgEnrollEmailFailed"), Color.Yellow, phErrorMsgBoxLocal);
                }
            }
            catch (Exception ex)
            {
                DisplayFormErrorMsg("Enrollment notification email failed: " + ex.Message, Color.Yellow, phErrorMsgBoxLocal);
            }
        }

        /// <summary>
        /// Rebuilds the template drop-down with the partner's active email enrollment templates,
        /// leaving out system defaults. The first item has an empty value meaning the default
        /// template, which the send handlers turn into null.
        /// </summary>
        private void LoadEnrollTemplateDropdown(Connection conn, int partnerId)
        {
            var templateService = new NotificationTemplateService();

            var filter = new TemplateQueryFilter
            {
                PartnerId = partnerId,
                TemplateCode = NotificationTemplateEnum.Enrollment,
                NotificationType = NotificationTransportEnum.Email,
                IsActive = true,
                IncludeSystemDefaults = false
            };

            // Null-conditional, so a null result leaves only the default option.
            var templates = templateService.QueryTemplates(conn, filter)?.ToList();

            ddlEnrollTemplate.Items.Clear();

            // add default option
            var defaultText = GetSystemMessage("GEN_LabelDefaultTemplate");
            ddlEnrollTemplate.Items.Add(new ListItem(defaultText, ""));

            // add templates
            if (templates != null)
            {
                foreach (var template in templates)
                {
                    ddlEnrollTemplate.Items.Add(new ListItem(template.TemplateName, template.TemplateName));
                }
            }

            // apply label from resources
            var label = GetSystemMessage("GEN_LabelEmailTemplate");
            lblEnrollTemplate.Text = label;
        }
    }
}

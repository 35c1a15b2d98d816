/*
 * Runs a logged-in user's password change and then switches the form into a "go to login" state.
 * Page_Load sets the labels on the first view and, on postbacks, restores _setLoginButton from
 * ViewState. btnSend_Click either redirects, when that flag is already set, or calls
 * UpdatePassword. UpdatePassword loads the user, decrypts the stored password with the tenant's
 * key provider, and checks the entries in a fixed order, stopping at the first failure. It then
 * encrypts and saves the new password, clears the session's change-required flag and sends a
 * notification mail. The flag must be written back to ViewState on every path, because only
 * ViewState carries it from one request to the next.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Globalization;
using SyleLioClassLib.Database;
using SyleLioClassLib.Constants;
using SyleLioClassLib.Crypto;
using SyleLioClassLib.Enums;
using SyleLioClassLib.Extensions;

namespace VelraVio
{
    public partial class ChangePassword : spCommonPage
    {
        /// <summary>
        /// True once a change has succeeded; it turns the send button into a login button that
        /// redirects on its next click.
        /// </summary>
        private bool _setLoginButton;

        /// <summary>
        /// Hides the base page's Page_Load rather than overriding it.
        /// </summary>
        protected new void Page_Load(object sender, EventArgs e)
        {
            // Runs first on every request, before any control is filled or any ViewState is read.
            CheckSessionChangePassword();

            Title = GetSystemMessage(SystemMsgConstant.frmTitlePrefix) + " :: " + GetSystemMessage(SystemMsgConstant.frmTitleChangePassword_aspx);
            if (!IsPostBack)
            {
                btnSend.Text = GetSystemMessage(SystemMsgConstant.GEN_ButtonUpdate);
                btnClose.Text = GetSystemMessage(SystemMsgConstant.GEN_ButtonClose);
                // populate the form fields
                lblCurrentPassword.Text = GetSystemMessage(SystemMsgConstant.frmTitleChangePassword_aspxLabelOldPassword);
                lblNewPassword.Text = GetSystemMessage(SystemMsgConstant.frmTitleChangePassword_aspxLabelNewPassword);
                lblConfirmPassword.Text = GetSystemMessage(SystemMsgConstant.frmTitleChangePassword_aspxLabelConfirmPassword);

                // save the login bool to the ViewState
                ViewState["forgotpasswordrecovery.aspx_SetLoginButton"] = _setLoginButton;

                // On the first view only, a session that demands a change (for example an expired
                // password) shows the reason in red.
                if (m_ospSession.PasswordChangeRequired)
                    WebUtil.SetErrorMsg(PlaceHolder1, GetSystemMessage(SystemMsgConstant.frmTitleChangePassword_aspxMsgPasswordExpired), Color.Red);
            }
            else
            {
                // Reads the value written by an earlier request of this page; the cast assumes
                // that value is there.
                _setLoginButton = (bool)ViewState["forgotpasswordrecovery.aspx_SetLoginButton"];
                // Resets the label colours that a failed check on the previous postback may have
                // turned red.
                lblNewPassword.ForeColor = Color.Black;
                lblConfirmPassword.ForeColor = Color.Black;
                lblCurrentPassword.ForeColor = Color.Black;
            }
        }

        /// <summary>
        ///     Handler User clicks cancel.
        /// </summary>
        protected void btnClose_Click(object sender, EventArgs e)
        {
        }


        /// <summary>
        ///     Handler User clicks send new password button.
        /// </summary>
        protected void btnSend_Click(object sender, EventArgs e)
        {
            try
            {
                // After a successful change this button acts as Login.
                if (_setLoginButton)
                {
                    // Passing false does not end the response, so the return is what stops the
                    // update from running again.
                    Response.Redirect("default.aspx", false);
                    return;
                }

                // Example: "de-DE;q=0.8" gives "de-DE", and CreateSpecificCulture("de") gives
                // "de-DE". The culture is set before UpdatePassword runs, so it holds during the
                // update.
                if (Request.UserLanguages != null && Request.UserLanguages.Length > 0)
                {
                    try
                    {
                        // the first tag without its quality suffix (";q=0.8")
                        string language = Request.UserLanguages[0].Split(';')[0];
                        Thread.CurrentThread.CurrentCulture = CultureInfo.CreateSpecificCulture(language);
                        Thread.CurrentThread.CurrentUICulture = new CultureInfo(language);
                    }
                    catch (CultureNotFoundException)
                    {
                        // a wildcard or unknown tag leaves the culture as it is
                    }
                }

                // Update the password.
                UpdatePassword();
            }
            catch (Exception generatedExceptionName)
            {
                // Catches what escapes the redirect, the culture switch or UpdatePassword; the
                // audit record then has no user, so both ids are -1.
                var msg = generatedExceptionName.Message;
                WebUtil.SetErrorMsg(PlaceHolder1, msg, Color.Red);

                WriteAuditRecord(null, AuditResultCode.PartnerUserSendPasswordEmailFailed,
                    AuditSeverity.Error, msg);
            }
        }

        /// <summary>
        ///     Grey out the current controls and display the Go To Login button.
        /// </summary>
        private void SetControlsForFinish()
        {
            // Read again on the next postback only because UpdatePassword stores it in ViewState
            // after this call.
            _setLoginButton = true;
            btnSend.Text = GetSystemMessage(SystemMsgConstant.GEN_ButtonLogin);

            lblNewPassword.Visible = false;
            lblConfirmPassword.Visible = false;
            lblCurrentPassword.Visible = false;
            tbxCurrentPassword.Visible = false;
            tbxNewPassword.Visible = false;
            tbxConfirmPassword.Visible = false;
            btnSend.Text = GetSystemMessage(SystemMsgConstant.GEN_ButtonLogin);
        }

        /// <summary>
        ///     Update the password.
        /// </summary>
        private void UpdatePassword()
        {
            // Declared outside the try so the catch can audit against the user once the user has
            // been loaded.
            TablePartnerUser partnerUser = null;
            var conn = new Connection();
            var partnerUsercache = new InterfacePartnerUser();

            try
            {
                // The finally block closes the connection on every path, including the early
                // returns after a failed check.
                if (conn.Connect(false))
                {
                    conn.OpenConnection();
                    partnerUser = partnerUsercache.FindPartnerUser(conn, m_ospSession.CurrentUser.PartnerId,
                        m_ospSession.CurrentUser.LoginName, false);

                    //------------------------------------
                    // Check that the user exists
                    //------------------------------------
                    if (partnerUser == null)
                    {
                        // With no matching user the page shows the error, writes an audit record
                        // and skips every other step, and no mail is sent.
                        string strError = GetSystemMessage(SystemMsgConstant.frmTitleChangePassword_aspxMsgNoUser);
                        WebUtil.SetErrorMsg(PlaceHolder1, strError, Color.Red);

                        WriteAuditRecord(null, AuditResultCode.PartnerLoginFailed, AuditSeverity.Informational,
                            strError);
                    }
                    else
                    {
                        // get the login password according to the key management provider
                        var decryptedPassword = partnerUser.LoginPassword;

                        // The key provider decides how the stored password is read: Local decrypts
                        // in-process, any other provider except None decrypts remotely, and None
                        // compares the stored text as it is.
                        var settingscache = new InterfacePartnerSettings();
                        var keyManager = settingscache.GetKeyProviderInfo(conn, partnerUser.PartnerId);

                        if (keyManager.KeyProvider == KeyManagementProviderEnum.Local)
                            decryptedPassword = keyManager.LocalDecVariableStringFromBase64(partnerUser.LoginPassword);
                        else if (keyManager.KeyProvider != KeyManagementProviderEnum.None)
                            decryptedPassword = keyManager.RemoteDecVariableStringFromBase64(partnerUser.LoginPassword);

                        /****************************
                        * Error check User input
                        ****************************/
                        if (tbxCurrentPassword.Text.IsNullOrEmpty())
                        {
                            // Each failed check colours its label, shows its message and saves the
                            // flag itself, because returning skips the save at the end of the
                            // method.
                            lblCurrentPassword.ForeColor = Color.Red;
                            WebUtil.SetErrorMsg(PlaceHolder1,
                                GetSystemMessage(
                                    SystemMsgConstant.frmTitleChangePassword_aspxMsgCurrentPasswordMissing),
                                Color.Red);
                            ViewState["forgotpasswordrecovery.aspx_SetLoginButton"] = _setLoginButton;
                            return;
                        }

                        // An ordinal, case-sensitive comparison against the decrypted password.
                        if (!tbxCurrentPassword.Text.Equals(decryptedPassword))
                        {
                            lblCurrentPassword.ForeColor = Color.Red;
                            WebUtil.SetErrorMsg(PlaceHolder1,
                                GetSystemMessage(
                                    SystemMsgConstant.frmTitleChangePassword_aspxMsgCurrentPasswordIsIncorrect),
                                Color.Red);

                            ViewState["forgotpasswordrecovery.aspx_SetLoginButton"] = _setLoginButton;
                            return;
                        }

                        // The new password may not equal the current one in plain text.
                        if (tbxNewPassword.Text.Equals(decryptedPassword))
                        {
                            lblNewPassword.ForeColor = Color.Red;
                            WebUtil.SetErrorMsg(PlaceHolder1,
                                GetSystemMessage(
                                    SystemMsgConstant.frmTitleChangePassword_aspxMsgSameCurrentPassword),
                                Color.Red);

                            ViewState["forgotpasswordrecovery.aspx_SetLoginButton"] = _setLoginButton;
                            return;
                        }

                        // This check compares with the stored value of the column, not with the
                        // decrypted one.
                        if (tbxNewPassword.Text.Equals(partnerUser.LoginPassword))
                        {
                            lblNewPassword.ForeColor = Color.Red;
                            WebUtil.SetErrorMsg(PlaceHolder1,
                                GetSystemMessage(SystemMsgConstant.frmTitleChangePassword_aspxMsgPasswordsSame),
                                Color.Red);

                            ViewState["forgotpasswordrecovery.aspx_SetLoginButton"] = _setLoginButton;
                            return;
                        }

                        if (!tbxNewPassword.Text.Equals(tbxConfirmPassword.Text))
                        {
                            lblConfirmPassword.ForeColor = Color.Red;
                            WebUtil.SetErrorMsg(PlaceHolder1,
                                GetSystemMessage(SystemMsgConstant.frmTitleChangePassword_aspxMsgPasswordsDoNotMatch),
                                Color.Red);

                            ViewState["forgotpasswordrecovery.aspx_SetLoginButton"] = _setLoginButton;
                            return;
                        }

                        // Strength is only checked after the new password and its confirmation
                        // match.
                        if (!tbxNewPassword.Text.IsPasswordStrong())
                        {
                            lblNewPassword.ForeColor = Color.Red;
                            WebUtil.SetErrorMsg(PlaceHolder1,
                                GetSystemMessage(SystemMsgConstant.frmTitleChangePassword_aspxMsgSmallPasssword),
                                Color.Red);

                            ViewState["forgotpasswordrecovery.aspx_SetLoginButton"] = _setLoginButton;
                            return;
                        }

                        /****************************
                        * Save the user in the DB
                        ****************************/
                        var partnerSettings = settingscache.FindPartnerSettingsByPartnerId(conn, partnerUser.PartnerId);
                        // Tenant settings with an expiry period set the new expiry date here.
                        // Otherwise partnerSettings is replaced by the defaults, whose period is
                        // applied at the second check below.
                        if (partnerSettings != null && partnerSettings.PasswordExpirationDays.HasValue)
                            partnerUser.PasswordExpirationDate =
                                DateTime.Now.AddDays(partnerSettings.PasswordExpirationDays.Value);
                        else
                            partnerSettings = settingscache.GetDefaultSettings();

                        // The new password is saved in the same form that the key provider reads
                        // back above; with None it is stored as typed.
                        var encryptedPassword = tbxNewPassword.Text;

                        // Use the data encryption
                        if (keyManager.KeyProvider == KeyManagementProviderEnum.Local)
                            encryptedPassword = keyManager.LocalEncVariableStringDataToBase64(tbxNewPassword.Text);
                        else if (keyManager.KeyProvider != KeyManagementProviderEnum.None)
                            encryptedPassword = keyManager.RemoteEncVariableStringDataToBase64(tbxNewPassword.Text);
                        partnerUser.LoginPassword = encryptedPassword;

                        // Example: a 90-day period gives a new expiry date 90 days from now, by
                        // server local time.
                        if (partnerSettings.PasswordExpirationDays != null)
                            partnerUser.PasswordExpirationDate =
                                DateTime.Now.AddDays(partnerSettings.PasswordExpirationDays.Value);
                        // The notification mail is sent whether or not the save succeeded, and
                        // this flag tells it which case happened.
                        bool boolRes = true;
                        if (partnerUsercache.UpdatePassword(conn, partnerUser))
                        {
                            // Success.

                            WebUtil.SetErrorMsg(PlaceHolder1,
                                GetSystemMessage(SystemMsgConstant.GEN_DataPasswordUpdatedSuccessfully), Color.Green);

                            //update the User password change flag
                            m_ospSession.PasswordChangeRequired = false;
                            // Keeps the session's copy of the user in step with the new expiry
                            // date.
                            m_ospSession.CurrentUser.PasswordExpirationDate = partnerUser.PasswordExpirationDate;
                            SetControlsForFinish();
                        }
                        else
                        {
                            boolRes = false;
                            // The message of the failed update replaces the form's message.
                            WebUtil.SetErrorMsg(PlaceHolder1, partnerUsercache.GetLastError(), Color.Red);
                        }

                        //Send Notification email
                        WebUtil.SendPasswordChangedEmail(conn, partnerUser, boolRes, Request,
                            AuditAction.ChangePassword, this);
                    }
                }
                else
                {
                    // A failed connect is audited as Fatal, with no user, so both ids are -1.
                    var strError = conn.GetLastError();
                    WebUtil.SetErrorMsg(PlaceHolder1, strError, Color.Red);

                    WriteAuditRecord(null, AuditResultCode.PartnerUserSendPasswordEmailFailed,
                        AuditSeverity.Fatal, strError);
                }
            }
            catch (Exception generatedExceptionName)
            {
                // A failure after the user was loaded is audited with that user's tenant and id.
                var msg = generatedExceptionName.Message;
                WebUtil.SetErrorMsg(PlaceHolder1, msg, Color.Red);

                WriteAuditRecord(partnerUser, AuditResultCode.PartnerUserSendPasswordEmailFailed,
                    AuditSeverity.Error, msg);
            }
            finally
            {
                conn.CloseConnection();
            }

            //save the login bool to the ViewState
            ViewState["forgotpasswordrecovery.aspx_SetLoginButton"] = _setLoginButton;
        }


        /// <summary>
        /// Fills in -1 for both ids when there is no user, then writes the record through the
        /// page's fuller overload with the ChangePassword action.
        /// </summary>
        private void WriteAuditRecord(TablePartnerUser partnerUser, AuditResultCode errorCode, AuditSeverity severity,
            string msg)
        {
            var partnerId = -1;
            var partnerUserId = -1;
            if (partnerUser != null)
            {
                partnerId = partnerUser.PartnerId;
                partnerUserId = partnerUser.Id;
            }

            WriteAuditRecord(partnerId, partnerUserId, errorCode, severity, AuditAction.ChangePassword, msg);
        }
    }
}

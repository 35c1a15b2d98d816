/*
 * Drives a password reset page reached from a recovery link. The first request reads the MId and
 * RId query values, keeps them in ViewState and checks them with CheckRid before showing the
 * new-password fields. A postback restores those values and the finish flag from ViewState.
 * btnSend_Click then either sends the user to default.aspx once the flow has finished, or calls
 * CheckRid again in submit mode to validate, encrypt and store the new password.
 * SetControlsForFinish ends the flow, each outcome is audited through WriteAuditRecord, and the
 * finish flag has to reach ViewState after SetControlsForFinish so the next postback sees it.
 */
using System;
using System.Web.UI;
using System.Drawing;
using SyleLioClassLib;
using SyleLioClassLib.Constants;
using SyleLioClassLib.Database;
using SyleLioClassLib.Enums;
using SyleLioClassLib.Crypto;
using System.Threading;
using System.Web;
using System.Globalization;
using SyleLioClassLib.Extensions;
using SyleLioClassLib.Models;
using KeyManagement = SyleLioClassLib.Database.KeyProviderInfo;

namespace VelraVio
{
    public partial class ForgotPasswordRecovery : spCommonPage
    {
        /// <summary>
        /// Hold the query values across postbacks; they stay empty on the first request and are
        /// refilled from ViewState in Page_Load.
        /// </summary>
        private string _mid = string.Empty;
        private string _rid = string.Empty;
        /// <summary>
        /// Set to true by SetControlsForFinish; when true, the next click on btnSend redirects to
        /// default.aspx instead of checking the token again.
        /// </summary>
        private bool _setLoginButton;

        protected void Page_Load(object sender, EventArgs e)
        {
            // The page takes its culture from the browser's first preferred language, so
            // GetSystemMessage texts and formatting follow it; the same block repeats in
            // btnSend_Click and CheckRid.
            if (Request.UserLanguages != null && Request.UserLanguages.Length > 0)
            {
                try
                {
                    // the first tag without its quality suffix (";q=0.8")
                    string language = Request.UserLanguages[0].Split(';')[0];
                    // CreateSpecificCulture gives a specific culture for formatting even from a
                    // neutral tag such as "de", while the UI culture keeps the tag as sent.
                    Thread.CurrentThread.CurrentCulture = CultureInfo.CreateSpecificCulture(language);
                    Thread.CurrentThread.CurrentUICulture = new CultureInfo(language);
                }
                catch (CultureNotFoundException)
                {
                    // a wildcard or unknown tag leaves the culture as it is
                }
            }
            // The title joins two system messages with " :: ".
            this.Title = this.GetSystemMessage("frmTitlePrefix") + " :: " + this.GetSystemMessage("frmTitleForgotPassswordRecoveryReset_aspx");
            if (!Page.IsPostBack)
            {
                this.btnSend.Text = this.GetSystemMessage("GEN_ButtonUpdate");
                this.btnClose.Text = this.GetSystemMessage("GEN_ButtonClose");
                this.lblCurrentPassword.Text = this.GetSystemMessage("frmTitleForgotPassswordRecovery_aspxLabelOldPassword");
                this.lblNewPassword.Text = this.GetSystemMessage("frmTitleForgotPassswordRecovery_aspxLabelNewPassword");
                this.lblConfirmPassword.Text = this.GetSystemMessage("frmTitleForgotPassswordRecovery_aspxLabelConfirmPassword");

                // Stores the initial false so a postback can always cast this key to bool; the
                // early exits below write it again after SetControlsForFinish has set it to true.
                this.ViewState["forgotpasswordrecovery.aspx_SetLoginButton"] = _setLoginButton;

                if (Request.QueryString["MId"] != null)
                {
                    // A present but empty MId is handled like a missing one: error shown, audited
                    // as Critical, and the flow ends with the login button.
                    if (Request.QueryString["MId"].IsNullOrEmpty())
                    {
                        string tempMsg = this.GetSystemMessage("frmTitleForgotPasswordRecovery_aspxLabelRecoverIdNotFoundorInvalid");
                        WebUtil.SetErrorMsg(PlaceHolder1, tempMsg, Color.Red);
                        this.WriteAuditRecord(null, AuditResultCode.PartnerUserPasswordRecoveryInvalidOrMissingMid, AuditSeverity.Critical, tempMsg);
                        this.SetControlsForFinish();
                        this.ViewState["forgotpasswordrecovery.aspx_SetLoginButton"] = _setLoginButton;
                        return;
                    }
                    else
                    {
                        // Kept so the submit postback can run the same check without the query
                        // string.
                        this.ViewState["forgotpasswordrecovery.aspx_MId"] = Request.QueryString["MId"];
                    }
                }
                else
                {
                    string msg = this.GetSystemMessage("frmTitleForgotPasswordRecovery_aspxLabelRecoverIdNotFoundorInvalid");
                    WebUtil.SetErrorMsg(PlaceHolder1, msg, Color.Red);
                    this.WriteAuditRecord(null, AuditResultCode.PartnerUserPasswordRecoveryInvalidOrMissingMid, AuditSeverity.Critical, msg);
                    this.SetControlsForFinish();
                    this.ViewState["forgotpasswordrecovery.aspx_SetLoginButton"] = _setLoginButton;
                    return;
                }
                if (Request.QueryString["RId"] != null)
                {
                    // An empty RId ends the flow the same way, with its own audit code.
                    if (Request.QueryString["RId"].IsNullOrEmpty())
                    {
                        string tempMsg = this.GetSystemMessage("frmTitleForgotPasswordRecovery_aspxLabelRecoverIdNotFoundorInvalid");
                        WebUtil.SetErrorMsg(PlaceHolder1, tempMsg, Color.Red);
                        this.WriteAuditRecord(null, AuditResultCode.PartnerUserPasswordRecoveryInvalidOrMissingRid, AuditSeverity.Critical, tempMsg);
                        this.SetControlsForFinish();
                        this.ViewState["forgotpasswordrecovery.aspx_SetLoginButton"] = _setLoginButton;
                        return;
                    }
                    else
                    {
                        this.ViewState["forgotpasswordrecovery.aspx_RId"] = Request.QueryString["RId"];
                    }
                }
                else
                {
                    // Without an RId the page continues only for an existing session; otherwise it
                    // redirects and, with true, ends the rest of the response.
                    if (Session[spSession.SESSION_CONST] != null)
                    {
                        this.m_ospSession = (spSession)Session[spSession.SESSION_CONST];
                    }
                    else
                    {
                        Response.Redirect("default.aspx", true);
                        return;
                    }
                }
                // Precheck mode only validates the link and shows the prompt; CheckRid writes the
                // finish flag to ViewState itself. When the session path was taken, rId is null
                // here.
                this.CheckRid(Request.QueryString["RId"], Request.QueryString["MId"], true);
            }
            else
            {
                // Casting a missing key to string gives null; the bool key is always present
                // because the first request writes it before any check.
                this._rid = (string)this.ViewState["forgotpasswordrecovery.aspx_RId"];
                this._mid = (string)this.ViewState["forgotpasswordrecovery.aspx_MId"];
                this._setLoginButton = (bool)this.ViewState["forgotpasswordrecovery.aspx_SetLoginButton"];
                // Clears the red marks a failed attempt put on these labels, since label colours
                // persist across postbacks.
                this.lblNewPassword.ForeColor = Color.Black;
                this.lblConfirmPassword.ForeColor = Color.Black;
            }
        }

        protected void btnClose_Click(object sender, EventArgs e)
        {
        }

        protected void btnSend_Click(object sender, EventArgs e)
        {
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

            try
            {
                // After a finished flow the button reads Login, so it redirects; passing false
                // does not end the response, which leaves the catch below for CheckRid failures.
                if (this._setLoginButton)
                {
                    Response.Redirect("default.aspx", false);
                }
                else
                {
                    // Submit mode reuses the RId and MId restored from ViewState.
                    this.CheckRid(this._rid, this._mid, false);
                }
            }
            catch (Exception err)
            {
                // The exception text is shown to the user and audited without a user, as no user
                // is known at this level.
                string tempMsg = err.Message;

                WebUtil.SetErrorMsg(PlaceHolder1, tempMsg, Color.Red);
                this.WriteAuditRecord(null, AuditResultCode.PartnerUserSendPasswordEmailFailed, AuditSeverity.Error, tempMsg);
            }
        }

        /// <summary>
        /// Returns true only when precheck is set and the token is valid and not expired; every
        /// other path returns false after putting a message in PlaceHolder1. With precheck false it
        /// also runs the password checks and the update.
        /// </summary>
        private bool CheckRid(string rId, string mId, bool precheck)
        {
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

            // Declared outside the try so the catch can attach the user to its audit record once
            // found.
            TablePartnerUser partnerUser = null;
            SyleLioClassLib.Database.Connection conn = new SyleLioClassLib.Database.Connection();
            InterfacePartnerUser partnerUserService = new InterfacePartnerUser();
            bool redisplayWidgets = false;

            try
            {
                // Any database work happens only after Connect succeeds; otherwise the
                // connection's last error is shown.
                if (conn.Connect(false))
                {
                    conn.OpenConnection();
                    // Finds the user who holds this recovery value; null means no user matches the
                    // RId.
                    partnerUser = partnerUserService.FindPartnerUserByRecoveryPassword(conn, -1, rId);

                    // Unknown tokens get the expired-token message on screen, while the audit code
                    // tells the two cases apart. Next, MId must equal the signature of the stored
                    // token followed by its expiration date, formatted with the invariant culture
                    // so the browser-chosen thread culture cannot change the signed text; a
                    // mismatch falls to the final else.
                    if (partnerUser == null)
                    {
                        string tempMsg = this.GetSystemMessage("frmTitleForgotPasswordRecovery_aspxLabelRecoveryTokenExpired");

                        WebUtil.SetErrorMsg(PlaceHolder1, tempMsg, Color.Red);
                        this.WriteAuditRecord(null, AuditResultCode.PartnerUserPasswordRecoveryTokenNotFound, AuditSeverity.Critical, tempMsg);

                        this.SetControlsForFinish();
                    }
                    else if (EncryptionTools.CreateSignature(string.Format(CultureInfo.InvariantCulture, "{0}{1}", partnerUser.PasswordRecoveryToken, partnerUser.PasswordRecoveryTokenExpirationDate)).Equals(mId))
                    {
                        // Expiry is inclusive: with an expiration of 10:00, a request at exactly
                        // 10:00 gives Compare 0 and is rejected. A null expiration makes Value
                        // throw, which the outer catch reports.
                        if (DateTime.Compare(DateTime.Now, partnerUser.PasswordRecoveryTokenExpirationDate.Value) >= 0)
                        {
                            string tempMsg = this.GetSystemMessage("frmTitleForgotPasswordRecovery_aspxLabelRecoveryTokenExpired");
                            WebUtil.SetErrorMsg(PlaceHolder1, tempMsg, Color.Red);
                            this.WriteAuditRecord(partnerUser, AuditResultCode.PartnerUserPasswordRecoveryExpiredToken, AuditSeverity.Error, tempMsg);

                            this.SetControlsForFinish();
                        }
                        else
                        {
                            string tempMsg = this.GetSystemMessage("frmTitleForgotPasswordRecovery_aspxURLParmsValidated");
                            // A valid link is audited as a success in both modes, before any
                            // password is checked.
                            this.WriteAuditRecord(partnerUser, AuditResultCode.Success, AuditSeverity.Information, tempMsg);

                            if (precheck)
                            {
                                // The blue prompt invites the user to enter the new password;
                                // redisplayWidgets becomes the return value.
                                tempMsg = this.GetSystemMessage("frmTitleForgotPasswordRecovery_aspxPleaseEnterYourNewCredentials");
                                WebUtil.SetErrorMsg(PlaceHolder1, tempMsg, Color.Blue);
                                redisplayWidgets = true;
                            }
                            else
                            {
                                // Checks run in this order and stop at the first failure: same as
                                // the stored LoginPassword, confirmation mismatch, then strength.
                                // Each early return writes the flag itself because the ViewState
                                // write at the end is skipped, while finally still closes the
                                // connection.
                                if (this.tbxNewPassword.Text.Equals(partnerUser.LoginPassword))
                                {
                                    this.lblNewPassword.ForeColor = Color.Red;
                                    WebUtil.SetErrorMsg(this.PlaceHolder1, this.GetSystemMessage("frmTitleForgotPasswordRecovery_aspxMsgPasswordsSame"), Color.Red);
                                    this.ViewState["forgotpasswordrecovery.aspx_SetLoginButton"] = _setLoginButton;
                                    return false;
                                }
                                else if (!this.tbxNewPassword.Text.Equals(this.tbxConfirmPassword.Text))
                                {
                                    this.lblConfirmPassword.ForeColor = Color.Red;
                                    WebUtil.SetErrorMsg(this.PlaceHolder1, this.GetSystemMessage("frmTitleForgotPasswordRecovery_aspxMsgPasswordsDoNotMatch"), Color.Red);
                                    this.ViewState["forgotpasswordrecovery.aspx_SetLoginButton"] = _setLoginButton;
                                    return false;
                                }

                                if (!tbxNewPassword.Text.IsPasswordStrong())
                                {
                                    lblNewPassword.ForeColor = System.Drawing.Color.Red;
                                    WebUtil.SetErrorMsg(PlaceHolder1, GetSystemMessage("frmTitleChangePassword_aspxMsgSmallPasssword"), System.Drawing.Color.Red);
                                    this.ViewState["forgotpasswordrecovery.aspx_SetLoginButton"] = _setLoginButton;
                                    return false;
                                }

                                InterfacePartnerSettings partnerSettingManager = new InterfacePartnerSettings();

                                // The partner's key provider decides below how the new password is
                                // stored.
                                KeyManagement keyManagement = partnerSettingManager.GetKeyProviderInfo(conn, partnerUser.PartnerId);

                                TablePartnerSettings partnerSettings = partnerSettingManager.FindPartnerSettingsByPartnerId(conn, partnerUser.PartnerId);

                                // Without settings, or without PasswordExpirationDays, the user's
                                // expiration date is left unchanged; with 90 days it becomes the
                                // current time plus 90 days.
                                if (partnerSettings != null)
                                {
                                    if (partnerSettings.PasswordExpirationDays.HasValue)
                                    {
                                        partnerUser.PasswordExpirationDate = DateTime.Now.AddDays(partnerSettings.PasswordExpirationDays.Value);
                                    }
                                }

                                // update
                                string lpass = tbxNewPassword.Text;
                                // Local and remote providers store a Base64 string of the
                                // encrypted password, None keeps the text as typed, and every
                                // other provider value takes the remote path.
                                switch (keyManagement.KeyProvider)
                                {
                                    case KeyManagementProviderEnum.Local:
                                        lpass = keyManagement.LocalEncVariableStringDataToBase64(tbxNewPassword.Text);
                                        break;
                                    case KeyManagementProviderEnum.None:
                                        break;
                                    default:
                                        lpass = keyManagement.RemoteEncVariableStringDataToBase64(tbxNewPassword.Text);
                                        break;
                                }

                                partnerUser.LoginPassword = lpass;

                                // Tells SendPasswordChangedEmail whether the update succeeded; the
                                // email call runs in both cases.
                                bool emailResult = true;

                                if (partnerUserService.UpdatePassword(conn, partnerUser))
                                {
                                    WebUtil.SetErrorMsg(PlaceHolder1, GetSystemMessage("GEN_DataPasswordUpdatedSuccessfully"), System.Drawing.Color.Green);
                                    // Only a successful update ends the flow; on failure the
                                    // inputs stay visible for another try.
                                    this.SetControlsForFinish();
                                }
                                else
                                {
                                    emailResult = false;
                                    // The service's own last error is shown in place of a system
                                    // message.
                                    WebUtil.SetErrorMsg(PlaceHolder1, partnerUserService.GetLastError(), System.Drawing.Color.Red);
                                }
                                WebUtil.SendPasswordChangedEmail(conn, partnerUser, emailResult, Request, AuditAction.PasswordRecovery, this);
                            }
                        }
                    }
                    else
                    {
                        string tempMsg = this.GetSystemMessage("frmTitleForgotPasswordRecovery_aspxLabelRecoverIdNotFoundorInvalid");
                        WebUtil.SetErrorMsg(PlaceHolder1, tempMsg, Color.Red);
                        this.WriteAuditRecord(partnerUser, AuditResultCode.PartnerUserPasswordRecoveryInvalidOrMissingMid, AuditSeverity.Critical, tempMsg);
                    }
                }
                else
                {
                    // A failed connection is shown with the connection's error text and audited at
                    // Information severity.
                    string tempMsg = conn.GetLastError();
                    WebUtil.SetErrorMsg(PlaceHolder1, tempMsg, Color.Red);
                    this.WriteAuditRecord(null, AuditResultCode.PartnerUserSendPasswordEmailFailed, AuditSeverity.Information, tempMsg);
                }
            }
            catch (Exception ex)
            {
                // The audit carries the user when the lookup had already found one.
                string tempMsg = ex.Message;
                WebUtil.SetErrorMsg(PlaceHolder1, tempMsg, Color.Red);
                this.WriteAuditRecord(partnerUser, AuditResultCode.PartnerUserSendPasswordEmailFailed, AuditSeverity.Error, tempMsg);
            }
            finally
            {
                // Runs on every path, including the early returns inside the try.
                conn.CloseConnection();
            }
            // Written after any SetControlsForFinish call above, so the next postback sees a
            // finished flow.
            this.ViewState["forgotpasswordrecovery.aspx_SetLoginButton"] = _setLoginButton;
            return redisplayWidgets;
        }

        /// <summary>
        /// Ends the flow on the page by hiding the new-password inputs and turning btnSend into a
        /// login button. It writes nothing to ViewState, so callers store _setLoginButton
        /// afterwards.
        /// </summary>
        private void SetControlsForFinish()
        {
            this._setLoginButton = true;
            this.btnSend.Text = this.GetSystemMessage("GEN_ButtonLogin");

            lblNewPassword.Visible = false;
            lblConfirmPassword.Visible = false;
            tbxNewPassword.Visible = false;
            tbxConfirmPassword.Visible = false;

            this.btnSend.Text = this.GetSystemMessage("GEN_ButtonLogin");
        }

        /// <summary>
        /// Uses -1 for both partner and user id when no user is known, and tags every record with
        /// the PasswordRecovery action before calling the six-argument overload.
        /// </summary>
        private void WriteAuditRecord(TablePartnerUser partnerUser, AuditResultCode errorCode, AuditSeverity severity, string msg)
        {
            int pId = -1;
            int puId = -1;

            if (partnerUser != null)
            {
                pId = partnerUser.PartnerId;
                puId = partnerUser.Id;
            }
            this.WriteAuditRecord(pId, puId, errorCode, severity, AuditAction.PasswordRecovery, msg);
        }
    }
}

/*
 * Lets a user set a new password or PIN by entering a login name, a one-time passcode and the new
 * value twice. Page_Load decides who may stay: a visitor without a session passes only when
 * anonymous PIN resets are allowed and the session flag "ChangePasswordo.aspx_OtpVerified" is
 * true. On the first request it loads label texts and pre-fills from session keys. btnAction_Click
 * validates the inputs, looks up the user and submits the passcode and new value in one call. The
 * back and close buttons clear the verified flag and leave the page.
 */
namespace BellaFen
{
    using QuariVo;
    using QuariVo.Constants;
    using BellaFen.Extensions;
    using System;
    using System.Collections;
    using System.Drawing;
    using System.Globalization;
    using System.Threading;
    using System.Web.UI;
    using System.Web.UI.HtmlControls;
    using System.Web.UI.WebControls;

    public partial class ChangePasswordOtp : spCommonPage
    {
        /// <summary>
        /// Handles the Load event of the Page control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="EventArgs"/> instance containing the event data.</param>
        protected void Page_Load(object sender, EventArgs e)
        {
            // When CheckSession(false) reports no session, the visitor must have been marked
            // OTP-verified. GoBack uses the same call to choose between main.aspx and
            // default.aspx.
            if (!CheckSession(false))
            {
                var lAuthed = false;
                // A missing flag counts as not verified. A present flag is cast directly, so it
                // must have been stored as a bool.
                if (Session["ChangePasswordo.aspx_OtpVerified"] != null)
                {
                    lAuthed = (bool)Session["ChangePasswordo.aspx_OtpVerified"];
                }

                // Both conditions must hold. Turning off anonymous resets sends even a verified
                // visitor away.
                if (!SyleLioConfiguration.AreAnonymousPinResetsAllowed() || !lAuthed)
                {
                    // The page name and empty parameters are recorded in the session before the
                    // redirect to default.aspx.
                    Session["QuickStartPage"] = "changepasswordo.aspx";
                    Session["QuickStartParameters"] = string.Empty;
                    Response.Redirect("default.aspx");
                    return;
                }
            }
            else
            {
                // Only the presence of this key matters, not its value. Any stored value clears
                // the session entry under spSession.SESSION_CONST.
                if (Session["ChangePasswordo.aspx_UserNotAuthed"] != null)
                {
                    Session[spSession.SESSION_CONST] = null;
                }
            }

            // Texts are set only on the first request. On postbacks the controls keep them through
            // view state.
            if (!IsPostBack)
            {
                btnBack.ToolTip = GetSystemMessage("GEN_ButtonBack", false);
                btnClose.Text = GetSystemMessage("GEN_ButtonClose", false);
                // Both branches set the same passcode and login labels. Only the intro text and
                // the two password labels switch between PIN and password wording.
                if (SyleLioConfiguration.IsVpnResetPinAllowed())
                {
                    lblLogin_Name.Text = GetSystemMessage("frmTitleRegister_aspxLabelLoginName", false);
                    lblLogin_Name.ToolTip = GetSystemMessage("GEN_ToolTipLoginName", false);
                    lblLeftContent.Text = GetSystemMessage("frmTitleChangePasswordo_aspxLeftContentIntro", true);

                    lblConfirmPassword.Text = GetSystemMessage("frmTitleChangePasswordo_aspxLblConfirmPin", false);
                    lblNewPassword.Text = GetSystemMessage("frmTitleChangePasswordo_aspxLblNewPin", false);
                    lblOtp.Text = GetSystemMessage("frmTitleRegister_aspxLabelVerifyOtp", false);
                    lblOtp.ToolTip = GetSystemMessage("GEN_ToolTipOtp", false);
                }
                else
                {
                    lblLeftContent.Text = GetSystemMessage("frmTitleChangePassword_aspxLeftContentIntro", true);

                    lblConfirmPassword.Text = GetSystemMessage("frmTitleChangePassword_aspxLblConfirmPassword", false);
                    lblNewPassword.Text = GetSystemMessage("frmTitleChangePassword_aspxLblNewPassword", false);
                    lblOtp.Text = GetSystemMessage("frmTitleRegister_aspxLabelVerifyOtp", false);
                    lblOtp.ToolTip = GetSystemMessage("GEN_ToolTipOtp", false);
                    lblLogin_Name.Text = GetSystemMessage("frmTitleRegister_aspxLabelLoginName", false);
                    lblLogin_Name.ToolTip = GetSystemMessage("GEN_ToolTipLoginName", false);
                }
                SetControls();
            }
            else
            {
                // This resets the red marks left by a failed CheckControls on the previous post.
                // CheckControls then runs in the click handler after Load and marks again only the
                // fields that still fail.
                lblConfirmPassword.ForeColor = Color.Black;
                lblNewPassword.ForeColor = Color.Black;
                lblOtp.ForeColor = Color.Black;
            }
            // This runs on every request, so the button text, title and header always match the
            // current PIN or password mode.
            SetPageTitle();
        }

        /// <summary>
        /// Handles the Click event of the btnAction control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="EventArgs"/> instance containing the event data.</param>
        protected void btnAction_Click(object sender, EventArgs e)
        {
            // The thread culture follows the browser's first preferred language.
            // CreateSpecificCulture turns a neutral tag such as "de" into a specific culture for
            // formatting, while the UI culture keeps the tag as sent.
            if (Request.UserLanguages != null)
                if (Request.UserLanguages.Length > 0)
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
                // If the configuration lookup throws, the zero value stays. The Intraa-only
                // strength check in CheckControls then applies only if zero equals Intraa.
                AuthenticationDirectory authenticationDirectory = 0;

                try
                {
                    authenticationDirectory = SyleLioConfiguration.GetDirectoryEndpointType();
                }
                catch (Exception)
                {
                }

                // CheckControls has already shown its own error list, so the handler simply stops.
                if (!CheckControls(authenticationDirectory))
                {
                    return;
                }
                var api = GetAuthServerApi(Context);

                var fromAddress = SyleLioConfiguration.DefaultFromEmailAddress;
                var fromName = SyleLioConfiguration.DefaultFromEmailName;
                var body = ReadWebServerFile(Request, "pw_change_body.txt");
                var subject = ReadWebServerFile(Request, "pw_change_subject.txt");
                var loginName = tbxLogin_NameData.Text;

                // An unknown login name shows the same message as a rejected passcode.
                User user = api.FindUser(tbxLogin_NameData.Text, true);
                if (user == null)
                {
                    DisplayErrorMsg(phErrorMsgBox, SyleLioConfiguration.IsVpnResetPinAllowed() ? GetSystemMessage("frmTitleChangePasswordo_aspxMsgOTPInvalid", false) : GetSystemMessage("frmTitleChangePassword_aspxMsgOTPInvalid", false), Color.Red, false);
                    return;
                }

                // The login name passed here comes from the found user record, not from the text
                // box. A true result means the passcode and the new value were accepted.
                if (api.ValidateOtpPinMode(user.LoginName, tbxOtp.Text, tbxNewPassword.Text, string.Empty))
                {
                    DisplayErrorMsg(phErrorMsgBox, GetSystemMessage("frmTitleChangePasswordo_aspxMsgPinChanged", false), Color.Green, false);

                    // Hiding every input and the action button leaves Close as the only way
                    // onward, so the form cannot be posted again.
                    lblConfirmPassword.Visible = false;
                    lblNewPassword.Visible = false;
                    tbxConfirmPassword.Visible = false;
                    tbxNewPassword.Visible = false;
                    tbxLogin_NameData.Visible = false;
                    lblLogin_Name.Visible = false;
                    lblOtp.Visible = false;
                    tbxOtp.Visible = false;
                    btnClose.Visible = true;
                    btnAction.Visible = false;
                    // Clearing the flag means a visitor without a session must be verified again
                    // before Page_Load lets them back in. The pre-filled user key is cleared as
                    // well.
                    Session["ChangePasswordo.aspx_OtpVerified"] = null;
                    Session["ChangePasswordo.aspx_IntialUser"] = null;
                }
                else
                {
                    DisplayErrorMsg(phErrorMsgBox, SyleLioConfiguration.IsVpnResetPinAllowed() ? GetSystemMessage("frmTitleChangePasswordo_aspxMsgOTPInvalid", false) : GetSystemMessage("frmTitleChangePassword_aspxMsgOTPInvalid", false), Color.Red, false);
                }
            }
            catch (Exception ex)
            {
                // Any exception from the lookup, the file reads or the validation call ends up
                // here. Its raw message is shown in red.
                DisplayErrorMsg(phErrorMsgBox, ex.Message, Color.Red, false);
            }
            // This reapplies the mode-dependent texts after the handler has run.
            SetPageTitle();
        }

        /// <summary>
        /// Handles the Click event of the btnActionClose control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="EventArgs"/> instance containing the event data.</param>
        protected void btnActionClose_Click(object sender, EventArgs e)
        {
            GoBack();
        }

        /// <summary>
        /// Handles the Click event of the btnBack control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="ImageClickEventArgs"/> instance containing the event data.</param>
        protected void btnBack_Click(object sender, ImageClickEventArgs e)
        {
            GoBack();
        }

        /// <summary>
        /// Handles the Click event of the btnClose control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="EventArgs"/> instance containing the event data.</param>
        protected void btnClose_Click(object sender, EventArgs e)
        {
            GoBack();
        }

        /// <summary>
        /// Checks the controls.
        /// </summary>
        /// <param name="authenticationDirectory">The authentication directory.</param>
        /// <returns>System.Boolean.</returns>
        private bool CheckControls(AuthenticationDirectory authenticationDirectory)
        {
            // All failing checks are collected first, so the user sees every problem in one
            // message box.
            var lErrorMsgList = new ArrayList();

            // This is an exact, case-sensitive comparison. Two empty boxes pass this check.
            if (!tbxNewPassword.Text.Equals(tbxConfirmPassword.Text))
            {
                lblConfirmPassword.ForeColor = Color.Red;
                if (SyleLioConfiguration.IsVpnResetPinAllowed())
                {
                    lErrorMsgList.Add(GetSystemMessage("frmTitleChangePasswordo_aspxMsgPinsDoNotMatch", false));
                }
                else
                {
                    lErrorMsgList.Add(GetSystemMessage("frmTitleChangePassword_aspxMsgPasswordsDoNotMatch", false));
                }
            }

            // A missing passcode is reported with the password-wording key in both modes.
            if (tbxOtp.Text.IsNullOrEmpty())
            {
                lblOtp.ForeColor = Color.Red;
                lErrorMsgList.Add(GetSystemMessage("frmTitleChangePassword_aspxMsgOtpMissing", false));
            }

            // Length or strength rules are checked here only for the Intraa directory. For other
            // directories, acceptance is left to ValidateOtpPinMode.
            if (authenticationDirectory == AuthenticationDirectory.Intraa)
            {
                if (SyleLioConfiguration.IsVpnResetPinAllowed())
                {
                    // In PIN mode the value must pass IsPinGood, while password mode uses
                    // IsPasswordStrong. Each failure marks the new-password label red.
                    if (!tbxNewPassword.Text.IsPinGood())
                    {
                        lblNewPassword.ForeColor = Color.Red;
                        lErrorMsgList.Add(GetSystemMessage("frmTitleChangePasswordo_aspxMsgInvalidPin", false));
                    }
                }
                else
                {
                    if (!tbxNewPassword.Text.IsPasswordStrong())
                    {
                        lblNewPassword.ForeColor = Color.Red;
                        lErrorMsgList.Add(GetSystemMessage("frmTitleChangePassword_aspxMsgSmallPasssword", false));
                    }
                }
            }

            // Returning false makes btnAction_Click stop before the user lookup.
            if (lErrorMsgList.Count > 0)
            {
                DisplayErrorMsg(phErrorMsgBox, lErrorMsgList, Color.Red, false);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Clears the session varaibles.
        /// </summary>
        private void ClearSessionVaraibles()
        {
            // Only the verified flag is removed. The initial message and user keys are handled in
            // SetControls and btnAction_Click.
            Session["ChangePasswordo.aspx_OtpVerified"] = null;
        }

        /// <summary>
        /// Goes the back.
        /// </summary>
        private void GoBack()
        {
            ClearSessionVaraibles();
            // Passing true ends the response after the redirect. Visitors with a session go to
            // main.aspx, others to default.aspx.
            Response.Redirect(CheckSession(false) ? "main.aspx" : "default.aspx", true);
        }

        /// <summary>
        /// Sets the controls.
        /// </summary>
        private void SetControls()
        {
            // The message is read from the session. The login name is pre-filled only when a
            // message is also present, because the user check is nested inside the message check.
            var lIntialMessage = Session["ChangePasswordo.aspx_IntialMessage"] != null ? Session["ChangePasswordo.aspx_IntialMessage"].ToString() : string.Empty;
            if (!lIntialMessage.IsNullOrEmpty())
            {
                var errorMsgList = new ArrayList() { lIntialMessage };
                DisplayErrorMsg(phErrorMsgBox, errorMsgList, Color.Green, false);
                // This clears the key read above, so the page-specific message is shown
                // only once.
                Session["ChangePasswordo.aspx_IntialMessage"] = null;

                var lIntialUser = Session["ChangePasswordo.aspx_IntialUser"] != null ? Session["ChangePasswordo.aspx_IntialUser"].ToString() : string.Empty;
                if (!lIntialUser.IsNullOrEmpty())
                {
                    // The text box is filled and disabled, so the login name supplied through the
                    // session cannot be edited. Its session key is cleared once it has been used.
                    tbxLogin_NameData.Text = lIntialUser;
                    Session["ChangePasswordo.aspx_IntialUser"] = null;
                    tbxLogin_NameData.Enabled = false;
                }
            }

            // In password mode the text boxes keep whatever MaxLength the markup gives them.
            if (!SyleLioConfiguration.IsVpnResetPinAllowed())
            {
                return;
            }

            // With a configured length of 6, both PIN boxes accept at most 6 characters. This
            // limit is applied in the browser; CheckControls still runs IsPinGood on the server.
            var lResetPinLength = SyleLioConfiguration.GetVpnResetPinLength();
            tbxConfirmPassword.MaxLength = lResetPinLength;
            tbxNewPassword.MaxLength = lResetPinLength;
        }

        /// <summary>
        /// Sets the page title.
        /// </summary>
        private void SetPageTitle()
        {
            if (SyleLioConfiguration.IsVpnResetPinAllowed())
            {
                btnAction.Text = GetSystemMessage("GEN_ButtonChangePin", false);
                Title = GetSystemMessage("frmTitlePrefix", false) + " :: " + GetSystemMessage("frmTitleChangePasswordo_aspx", false);

                lblCopy.Text = GetSystemMessage("frmCopyright", false);
                PageTitleIcon.Href = GetSystemMessage("frmPageTitleIcon", false);
                lblPageHeader.Text = GetSystemMessage("frmTitleChangePasswordo_aspx", false);
            }
            else
            {
                btnAction.Text = GetSystemMessage("GEN_ButtonChangePassword", false);
                Title = GetSystemMessage("frmTitlePrefix", false) + " :: " + GetSystemMessage("frmTitleChangePassword_aspx", false);

                lblCopy.Text = GetSystemMessage("frmCopyright", false);
                PageTitleIcon.Href = GetSystemMessage("frmPageTitleIcon", false);
                lblPageHeader.Text = GetSystemMessage("frmTitleChangePassword_aspx", false);
            }
        }
    }
}

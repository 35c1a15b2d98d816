/*
 * Serves the page reached from a password recovery link. On first load it reads the MId and RId
 * query values into view state, and on a later postback it lets the user set a new password or,
 * when PIN reset is configured, a new PIN. On each postback Page_Load runs before the button
 * handlers, so its postback branch restores the two ids and a login flag into fields that
 * btnSend_Click and CheckRid then read. CheckRid checks that both entries match and meet the
 * password or PIN rule, then passes the value and e-mail settings to the auth server API.
 * Page_Load, btnSend_Click and CheckRid each first set the thread cultures from the browser's
 * first preferred language, so localized messages follow it.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Web.UI;
using System.Collections;
using System.Globalization;
using QuariVo;
using BellaFen.Extensions;

namespace BellaFen
{
    /// <summary>
    /// On every request, the configuration switch IsVpnResetPinAllowed decides whether labels,
    /// titles, field lengths and validation refer to a PIN or to a password.
    /// </summary>
    public class ForgotPasswordRecovery : spCommonPage
    {

        #region HtmlControls
        protected System.Web.UI.HtmlControls.HtmlHead Head1;
        protected System.Web.UI.HtmlControls.HtmlLink PageTitleIcon;
        protected System.Web.UI.HtmlControls.HtmlForm form1;
        #endregion

        protected System.Web.UI.WebControls.Label lblLeftContent;
        protected System.Web.UI.WebControls.ImageButton btnBack;
        protected System.Web.UI.WebControls.Label lblPageHeader;
        protected System.Web.UI.HtmlControls.HtmlGenericControl divMessageBar;
        protected System.Web.UI.WebControls.PlaceHolder phErrorMsgBox;
        protected System.Web.UI.WebControls.Label lblNewPassword;
        protected System.Web.UI.WebControls.TextBox tbxNewPassword;
        protected System.Web.UI.WebControls.Label lblConfirmPassword;
        protected System.Web.UI.WebControls.TextBox tbxConfirmPassword;
        protected System.Web.UI.WebControls.Button btnSend;
        protected System.Web.UI.WebControls.Button btnClose;
        protected System.Web.UI.WebControls.Label lblCopy;


        /// <summary>
        /// These values last for the current request only: Page_Load fills them from view state on
        /// postback, and on the first load they keep these defaults.
        /// </summary>
        private string _mid = string.Empty;
        private string _rid = string.Empty;
        private bool _setLoginButton;


        /// <summary>
        /// On first load, stores MId and RId from the query string in view state and shows an error
        /// when MId is missing or empty; on postback, restores those values into the fields.
        /// </summary>
        protected void Page_Load(object sender, System.EventArgs e)
        {
            if (Request.UserLanguages != null && Request.UserLanguages.Length > 0)
            { 
                try
                {
                    // the first tag without its quality suffix (";q=0.8")
                    string language = Request.UserLanguages[0].Split(';')[0];
                    // CreateSpecificCulture is used for CurrentCulture because formatting needs a
                    // specific culture: a tag of "de" gives "de-DE" here, while the UI culture
                    // below stays the neutral "de".
                    Thread.CurrentThread.CurrentCulture = System.Globalization.CultureInfo.CreateSpecificCulture(language);
                    Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo(language);
                }
                catch (CultureNotFoundException)
                {
                    // a wildcard or unknown tag leaves the culture as it is
                }
            }
            PageTitleIcon.Href = GetSystemMessage("frmPageTitleIcon");
    
            // Title, header and intro text are set on every request, postbacks included, and not
            // only on the first load.
            if (SyleLioConfiguration.IsVpnResetPinAllowed())
            {
                lblLeftContent.Text = GetSystemMessage("frmTitleForgotPasswordRecoveryResetPin_aspxLeftContentIntro", true);
                lblPageHeader.Text = GetSystemMessage("frmTitleForgotPassswordRecoveryResetPin_aspx");
                Title  = GetSystemMessage("frmTitlePrefix") + " :: " + GetSystemMessage("frmTitleForgotPassswordRecoveryResetPin_aspx");
            }
            else
            {
                lblLeftContent.Text = GetSystemMessage("frmTitleForgotPasswordRecoveryReset_aspxLeftContentIntro", true);
                lblPageHeader.Text = GetSystemMessage("frmTitleForgotPassswordRecoveryReset_aspx");
                Title  = GetSystemMessage("frmTitlePrefix") + " :: " + GetSystemMessage("frmTitleForgotPassswordRecoveryReset_aspx");
            }



            if (!IsPostBack)
            {

                btnSend.Text = GetSystemMessage("GEN_ButtonUpdate");
                btnClose.Text = GetSystemMessage("GEN_ButtonClose");

                if (SyleLioConfiguration.IsVpnResetPinAllowed())
                {
                    // Both text boxes get the configured PIN length as their maximum; password
                    // mode leaves MaxLength unchanged.
                    int maxLen = SyleLioConfiguration.GetVpnResetPinLength();
                    tbxConfirmPassword.MaxLength = maxLen;
                    tbxNewPassword.MaxLength = maxLen;
                    lblNewPassword.Text = GetSystemMessage("frmTitleForgotPassswordRecovery_aspxLabelNewPin");
                    lblConfirmPassword.Text = GetSystemMessage("frmTitleForgotPassswordRecovery_aspxLabelConfirmPin");
                }
                else
                { 
                    lblNewPassword.Text = GetSystemMessage("frmTitleForgotPassswordRecovery_aspxLabelNewPassword");
                    lblConfirmPassword.Text = GetSystemMessage("frmTitleForgotPassswordRecovery_aspxLabelConfirmPassword");
                }

                // Written before any early return below, so the bool cast in the postback branch
                // finds a value even when the ids were rejected.
                ViewState["forgotpasswordrecovery.aspx_SetLoginButton"] = false;

                if (Request.QueryString["MId"] != null)
                {
                    // The key is present but its value is empty. This case and the missing-key
                    // case below show the same message and end the first load before RId is read.
                    if (Request.QueryString["MId"].IsNullOrEmpty())
                    {
                        string msg = GetSystemMessage("frmTitleForgotPasswordRecovery_aspxLabelRecoverIdNotFoundorInvalid");
                        DisplayErrorMsg(phErrorMsgBox, msg, System.Drawing.Color.Red);
                        WriteAuditRecord(9103, 4, msg);
                        return;
                    }
                    else
                    {
                        ViewState["forgotpasswordrecovery.aspx_MId"] = Request.QueryString["MId"];
                    }
                }
                else
                {
                    string msg = GetSystemMessage("frmTitleForgotPasswordRecovery_aspxLabelRecoverIdNotFoundorInvalid");
                    DisplayErrorMsg(phErrorMsgBox, msg, System.Drawing.Color.Red);
                    WriteAuditRecord(9103, 4, msg);
                    return;
                }


                // An empty RId is reported and audited, but unlike MId it does not return, so the
                // empty value is still stored in view state.
                if (Request.QueryString["RId"] != null)
                {
                    if (Request.QueryString["RId"].IsNullOrEmpty())
                    {
                        string msg = GetSystemMessage("frmTitleForgotPasswordRecovery_aspxLabelRecoverIdNotFoundorInvalid");
                        DisplayErrorMsg(phErrorMsgBox, msg, System.Drawing.Color.Red);
                        WriteAuditRecord(9101, 4, msg);
                    }

                    ViewState["forgotpasswordrecovery.aspx_RId"] = Request.QueryString["RId"];
                }
                else
                {
                    // Without RId the page only picks up the existing session object, or redirects
                    // to default.aspx and ends the response when there is none; RId then stays
                    // absent from view state.
                    if (Session[spSession.SESSION_CONST] != null)
                        m_ospSession = (spSession)Session[spSession.SESSION_CONST];
                    else
                        Response.Redirect("default.aspx", true);

                    return;
                }
            }
            else
            {
                // An id that the first load never stored comes back as null, so _rid or _mid can
                // be null on later postbacks.
                _rid = (string)ViewState["forgotpasswordrecovery.aspx_RId"];
                _mid =  (string)ViewState["forgotpasswordrecovery.aspx_MId"];
                _setLoginButton = (bool)ViewState["forgotpasswordrecovery.aspx_SetLoginButton"];
                // Control colors persist in view state, so labels turned red by a failed attempt
                // are reset here. CheckRid marks them red again only if the new entry still fails.
                lblNewPassword.ForeColor = System.Drawing.Color.Black;
                lblConfirmPassword.ForeColor = System.Drawing.Color.Black;
            }
        }

        /// <summary>
        /// Swaps the page name in the current URL and keeps the query string:
        /// .../forgotpassword_recovery.aspx?MId=a&amp;RId=b becomes
        /// .../default.aspx?MId=a&amp;RId=b. String.Replace is case-sensitive, so a differently
        /// cased page name leaves the URL unchanged.
        /// </summary>
        protected void btnClose_Click(object sender, System.EventArgs e)
        {
            Response.Redirect(Request.Url.ToString().Replace("forgotpassword_recovery.aspx", "default.aspx"), true);
        }

        /// <summary>
        /// Handles the send button: validates the new password or PIN and
        /// applies it through the recovery request.
        /// </summary>
        /// <param name="sender">Send Button</param>
        /// <param name="e">Event arguments</param>
        protected void btnSend_Click(object sender, System.EventArgs e)
        {
            if (Request.UserLanguages != null && Request.UserLanguages.Length > 0)
            { 
                try
                {
                    // the first tag without its quality suffix (";q=0.8")
                    string language = Request.UserLanguages[0].Split(';')[0];
                    Thread.CurrentThread.CurrentCulture = System.Globalization.CultureInfo.CreateSpecificCulture(language);
                    Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo(language);
                }
                catch (CultureNotFoundException)
                {
                    // a wildcard or unknown tag leaves the culture as it is
                }
            }
            try
            {
                if (_setLoginButton)
                {
                    // Passing false lets the request run to its end instead of stopping at the
                    // redirect.
                    Response.Redirect("default.aspx", false);
                }
                else if (CheckRid())
                {
                    // Runs only after the API reports success: Send is hidden and Close is shown
                    // in its place.
                    btnClose.Visible = true;
                    btnSend.Visible = false;
                }
            }
            catch (System.Exception ex)
            {
                // Exceptions thrown outside CheckRid's own try block, such as during validation or
                // message display, end up here, where their raw message is shown and audited.
                string msg = ex.Message;
                DisplayErrorMsg(phErrorMsgBox, msg, System.Drawing.Color.Red);
                WriteAuditRecord(9017, 3, msg);
            }
        }


        /// <summary>
        /// Validates the two entries, then asks the auth server to change the credential. Returns
        /// true only when the API reports success, and false after a validation failure, an API
        /// failure or an exception.
        /// </summary>
        private bool CheckRid()
        {
            if (Request.UserLanguages != null && Request.UserLanguages.Length > 0)
            { 
                try
                {
                    // the first tag without its quality suffix (";q=0.8")
                    string language = Request.UserLanguages[0].Split(';')[0];
                    Thread.CurrentThread.CurrentCulture = System.Globalization.CultureInfo.CreateSpecificCulture(language);
                    Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo(language);
                }
                catch (CultureNotFoundException)
                {
                    // a wildcard or unknown tag leaves the culture as it is
                }
            }
            bool bRtn = false;
            // Collects validation messages. Each else-if chain below adds at most one, because a
            // mismatch is reported before the strength rule is tried.
            ArrayList msg = new ArrayList();

            if (SyleLioConfiguration.IsVpnResetPinAllowed())
            {
                // The string comparison is ordinal and case-sensitive, so "Abc1" and "abc1" count
                // as a mismatch.
                if (!tbxNewPassword.Text.Equals(tbxConfirmPassword.Text))
                {
                    lblConfirmPassword.ForeColor = System.Drawing.Color.Red;
                    msg.Add(GetSystemMessage("frmTitleChangePassword_aspxMsgPinsDoNotMatch"));
                    ViewState["forgotpasswordrecovery.aspx_SetLoginButton"] = _setLoginButton;
                }
                else if (!tbxNewPassword.Text.IsPinGood())
                {
                    lblNewPassword.ForeColor = System.Drawing.Color.Red;
                    string length = SyleLioConfiguration.GetVpnResetPinLength().ToString();
                    // The message carries a %1 placeholder for the configured length; a length of
                    // 6 turns "%1" into "6".
                    msg.Add(GetSystemMessage("frmTitleForgotPasswordRecovery_aspx_aspxMsgInvalidPin").Replace("%1", length));
                    ViewState["forgotpasswordrecovery.aspx_SetLoginButton"] = _setLoginButton;
                }

            }
            else
            {

                if (!tbxNewPassword.Text.Equals(tbxConfirmPassword.Text))
                {
                    lblConfirmPassword.ForeColor = System.Drawing.Color.Red;
                    msg.Add(GetSystemMessage("frmTitleChangePassword_aspxMsgPasswordsDoNotMatch"));
                    ViewState["forgotpasswordrecovery.aspx_SetLoginButton"] = _setLoginButton;
                }
                else if (!tbxNewPassword.Text.IsPasswordStrong())
                {
                    lblNewPassword.ForeColor = System.Drawing.Color.Red;
                    msg.Add(GetSystemMessage("frmTitleChangePassword_aspxMsgSmallPasssword"));
                    ViewState["forgotpasswordrecovery.aspx_SetLoginButton"] = _setLoginButton;
                }
            }
            // Any validation message stops here, before the API is called.
            if (msg.Count > 0)
            {
                DisplayErrorMsg(phErrorMsgBox, msg, System.Drawing.Color.Red);
                return false;
            }

            try
            {
                // The sender and the two text files make up the confirmation e-mail that the API
                // call receives along with the new value.
                string fromAddress = SyleLioConfiguration.DefaultFromEmailAddress;
                string fromName = SyleLioConfiguration.DefaultFromEmailName;
                string messagebody = ReadWebServerFile(Request, "pw_change_body.txt");
                string subject = ReadWebServerFile(Request, "pw_change_subject.txt");
                AuthServerRestApi objApi = GetAuthServerApi(this.Context);
                // _rid and _mid were restored from view state by Page_Load earlier in this
                // postback.
                bRtn = objApi.PasswordRecoveryChangePassword(_rid, _mid, tbxNewPassword.Text, fromAddress, fromName, subject, messagebody, SyleLioConfiguration.IsHtml());
                if (bRtn)
                {
                    // On success the entry fields and their labels are hidden, leaving only the
                    // green message.
                    DisplayErrorMsg(phErrorMsgBox, GetSystemMessage("frmTitleForgotPasswordRecovery_aspxURLPasswordChanged"), System.Drawing.Color.Green);
                    lblConfirmPassword.Visible = false;
                    lblNewPassword.Visible = false;
                    tbxConfirmPassword.Visible = false;
                    tbxNewPassword.Visible = false;

                }
                else
                {
                    // A false result shows the API's own error text instead of a localized
                    // message.
                    DisplayErrorMsg(phErrorMsgBox, objApi.ErrorMsg, System.Drawing.Color.Red);
                }
            }
            catch (System.Exception ex)
            {
                // Catches failures in reading the files or calling the API; the localized prefix
                // is joined directly to the exception text.
                DisplayErrorMsg(phErrorMsgBox, GetSystemMessage("frmTitleForgotPassword_aspxMsgExceptionSendEmail") + ex.Message, System.Drawing.Color.Red);
            }
            // Stores the flag again so the cast in Page_Load on the next postback still finds it.
            ViewState["forgotpasswordrecovery.aspx_SetLoginButton"] = _setLoginButton;
            return bRtn;
        }
    }
}

/*
 * Lets a signed-in user resynchronize one of their OTP devices by entering two one-time password
 * values and a sync window, which are then sent to the authentication server. Page_Load first
 * requires an existing session. It builds the localized labels on the first request and resets
 * label colors on postbacks. btnAction_Click validates the input, takes the device whose index is
 * stored in Session["CurrentTokenArrayId"], calls SyncOtp and shows the outcome in phErrorMsgBox.
 * If that session index is absent, the cast fails and the exception text is shown as an error.
 */
using QuariVo;
using System;
using System.Collections;
using System.Drawing;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.Globalization;
using System.Threading;
using BellaFen.Extensions;

namespace BellaFen
{
    public partial class SyncToken : spCommonPage
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            // With transferHomePage false, CheckSession neither redirects nor enforces a pending
            // password change, so this branch handles the missing-session case itself.
            if (!CheckSession(transferHomePage: false))
            {
                // The page name and its query string are kept in session so they survive the
                // redirect to default.aspx.
                Session["QuickStartPage"] = "synctoken.aspx";
                Session["QuickStartParameters"] = Request.QueryString.ToString();
                Response.Redirect("default.aspx");
            }
            else
            {
                if (!IsPostBack)
                {
                    btnBack.ToolTip = GetSystemMessage("GEN_ButtonBack");

                    btnClose.Text = GetSystemMessage("GEN_ButtonClose");

                    lblConfirmOtp.Text = GetSystemMessage("frmTitleSyncPassword_aspxLblConfirmOtp");
                    // raw:true skips HTML encoding, so any markup in this resource text is
                    // rendered as HTML.
                    lblLeftContent.Text = GetSystemMessage("frmTitleSyncPassword_aspxLeftContentIntro", raw:true);
                    lblConfirmOtp2.Text = GetSystemMessage("frmTitleSyncPassword_aspxLblConfirmOtp2");
                    lblSyncWindow.Text = GetSystemMessage("frmTitleSyncPassword_aspxLblSyncWindow");

                    // Only the first load fills in the default sync window; on postbacks the value
                    // the user posted is kept.
                    SetControls();
                }
                else
                {
                    // CheckControls paints a label red when its field is empty, and Page_Load runs
                    // before click handlers, so resetting to black here clears the highlight
                    // before validation runs again.
                    lblConfirmOtp.ForeColor = Color.Black;
                    lblConfirmOtp2.ForeColor = Color.Black;
                }
                // Runs on every request, so the title, button text and footer are set on postbacks
                // too.
                SetPageTitle();
            }
        }

        protected void btnAction_Click(object sender, EventArgs e)
        {
            // Same Accept-Language culture selection as in CheckSession, repeated for this
            // handler.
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
                if (!CheckControls())
                    return;

                // Index into CurrentUser.Devices; a missing session entry or an out-of-range index
                // throws and is reported by the catch below.
                int id = (int)Session["CurrentTokenArrayId"];
                var auth = GetAuthServerApi(Context);
                // Sends the login name, both OTP values, the sync window as an integer and the
                // selected device's printed serial number.
                if (auth.SyncOtp(m_ospSession.CurrentUser.LoginName, tbxConfirmOtp.Text, tbxConfirmOtp2.Text, tbxSyncWindow.Text.ToInt32(60), m_ospSession.CurrentUser.Devices[id].PrintedSerialNumber))
                {
                    // The %1 placeholder in the success text becomes the device serial number;
                    // afterwards the sync button is hidden and the close button shown, so the same
                    // sync cannot be resent from this view.
                    DisplayErrorMsg(phErrorMsgBox, GetSystemMessage("frmTitleSyncPassword_aspxMsgTokenSyncGood").Replace("%1", m_ospSession.CurrentUser.Devices[id].PrintedSerialNumber), Color.Green);
                    btnClose.Visible = true;
                    btnAction.Visible = false;
                }
                else
                {
                    // On failure, the server client's own error text is shown.
                    DisplayErrorMsg(phErrorMsgBox, auth.ErrorMsg, Color.Red);
                }
            }
            catch (Exception opEx)
            {
                // Exceptions from the cast, the device lookup or the server call appear as a red
                // message instead of an error page.
                DisplayErrorMsg(phErrorMsgBox, opEx.Message, Color.Red);
            }
            SetPageTitle();
        }

        protected void btnActionClose_Click(object sender, EventArgs e)
        {
            Response.Redirect("main.aspx");
        }

        protected void btnBack_Click(object sender, ImageClickEventArgs e)
        {
            // true ends the response right after the redirect.
            Response.Redirect("main.aspx", true);
        }

        protected void btnClose_Click(object sender, EventArgs e)
        {

        }


        #region User Interface Settings

        /// <summary>
        /// Only the first OTP field is required; the second OTP and the sync window are not checked
        /// here. Errors are gathered in a list so they are displayed together.
        /// </summary>
        private bool CheckControls()
        {
            var errorMsgs = new ArrayList();

            if (StringExtensions.IsNullOrEmpty(tbxConfirmOtp.Text))
            {
                lblConfirmOtp.ForeColor = Color.Red;
                errorMsgs.Add(GetSystemMessage("frmTitleSyncPassword_aspxMsgOtp1Missing"));
            }

            if (errorMsgs.Count > 0)
            {
                DisplayErrorMsg(phErrorMsgBox, errorMsgs, Color.Red);
                return false;
            }
            return true;
        }

        private void SetControls()
        {
            // The default window comes from configuration, converted by ToInt16 with 60 passed in,
            // then back to text.
            tbxSyncWindow.Text = SyleLioConfiguration.EventSyncWindow.ToInt16(60).ToString();
        }

        private void SetPageTitle()
        {
            btnAction.Text = GetSystemMessage("GEN_ButtonSync");

            Title = GetSystemMessage("frmTitlePrefix") + " :: " + GetSystemMessage("frmTitleSyncPassword_aspx");

            lblCopy.Text = GetSystemMessage("frmCopyright");
            PageTitleIcon.Href = GetSystemMessage("frmPageTitleIcon");
            lblPageHeader.Text = GetSystemMessage("frmTitleSyncPassword_aspx");
        }

        #endregion
    }
}
